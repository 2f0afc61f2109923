using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks;

/// <summary>One entry row of the API browser.</summary>
public sealed class ApiListItem
{
    public ApiListItem(ApiEntryDto dto)
    {
        Dto = dto;
    }

    public ApiEntryDto Dto { get; }

    public string Name => Dto.Name;

    public string Group => Dto.Group;

    /// <summary>What the search box matches: the name, the group and the declaration.</summary>
    public string Haystack => Dto.Name + " " + Dto.Group + " " + Dto.Declaration;
}

/// <summary>One catalog of the API browser's picker; the picker shows its name.</summary>
public sealed class CatalogItem
{
    public CatalogItem(ApiCatalogDto dto)
    {
        Dto = dto;
    }

    public ApiCatalogDto Dto { get; }

    public override string ToString() => Dto.Name;
}
