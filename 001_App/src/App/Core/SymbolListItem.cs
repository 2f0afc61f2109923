namespace App.Core;

/// <summary>A scope of the symbol list: the node whose symbols are listed, and its label.</summary>
public sealed class SymbolListItem
{
    public SymbolListItem(string nodeId, string label, TreeNode? parent = null)
    {
        NodeId = nodeId;
        Label = label;
        Parent = parent;
    }

    public string NodeId { get; }
    public string Label { get; }

    /// <summary>The tree node the scope stands for; null for the whole document.</summary>
    public TreeNode? Parent { get; }

    public override string ToString() => Label;
}

/// <summary>A choice of the kind picker; the empty kind stands for all kinds.</summary>
public sealed class KindChoice
{
    public KindChoice(string kind, string label)
    {
        Kind = kind;
        Label = label;
    }

    public string Kind { get; }
    public string Label { get; }

    public override string ToString() => Label;
}
