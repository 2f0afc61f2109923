using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Icons;

/// <summary>One row of the symbol list, read from the service's symbol entry.</summary>
public sealed class SymbolEntryViewModel
{
    public SymbolEntryViewModel(SymbolEntryDto dto)
    {
        SymbolId = dto.SymbolId;
        Name = dto.Name;
        KindText = dto.Kind;
        // The owner node's name is preferred; the owner's own name stands in when the node has none.
        ScopeText = dto.OwnerNodeName.Length != 0 ? dto.OwnerNodeName : dto.OwnerName;
        Location = dto.Location;
        OwnerNodeId = dto.OwnerNodeId;
        CanRename = dto.CanRename;
        // The original name is part of the filter text, so a renamed symbol is found by either name.
        Haystack = Name + " " + dto.DefaultName + " " + ScopeText;
    }

    public string SymbolId { get; }
    public string Name { get; }
    public string KindText { get; }
    public string ScopeText { get; }
    public string Location { get; }
    public string OwnerNodeId { get; }
    public string Haystack { get; }
    public bool CanRename { get; }
}
