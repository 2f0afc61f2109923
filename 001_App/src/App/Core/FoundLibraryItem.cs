using App.Icons;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>One row of the library finder: a library the program uses and where it was found.</summary>
public sealed class FoundLibraryItem
{
    public FoundLibraryItem(FoundLibraryDto dto)
    {
        Note = dto.Name + "  ·  " + Localizer.Translate("libfinder.presence." + dto.Presence);
        Detail = string.Join("  ·  ", new[] { dto.Path, dto.Note }.Where(text => text.Length != 0));
    }

    /// <summary>The library's name and presence.</summary>
    public string Note { get; }

    /// <summary>Where it was found and the service's note; empty when there is neither.</summary>
    public string Detail { get; }
}
