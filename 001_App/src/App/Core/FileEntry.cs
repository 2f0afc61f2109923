namespace App.Core;

/// <summary>One row of the analyzer list: a reference and where it stands.</summary>
public sealed class FileEntry
{
    public string NodeId { get; init; } = "";

    /// <summary>0-based line in the node's source view; below 0 when the place has no line.</summary>
    public int Line { get; init; } = -1;

    public int Column { get; init; }

    public int Length { get; init; }

    /// <summary>The object and node that hold the reference.</summary>
    public string Where { get; init; } = "";

    /// <summary>The line and column, or the address, and the referencing text.</summary>
    public string Position { get; init; } = "";
}
