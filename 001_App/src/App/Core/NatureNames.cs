/*
 * Maps a kind string to a localized label by choosing a fixed catalog key per recognized kind and
 * translating it.
 */
namespace App.Core;

public static class NatureNames
{
    public static string DescribeNature(string? kind, LanguageCatalog? catalog = null)
    {
        catalog ??= LanguageCatalog.Current;
        // Null, or any other string such as a differently cased kind, falls to the nature.unknown
        // key.
        return kind switch
        {
            "method"  => catalog.Translate("nature.method"),
            "param"   => catalog.Translate("nature.param"),
            "local"   => catalog.Translate("nature.local"),
            "static"  => catalog.Translate("nature.static"),
            "field"   => catalog.Translate("nature.field"),
            "global"  => catalog.Translate("nature.global"),
            _         => catalog.Translate("nature.unknown"),
        };
    }
}
