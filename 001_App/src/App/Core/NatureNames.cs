namespace App.Core;

public static class NatureNames
{
    public static string DescribeNature(string? kind, Language2? catalog = null)
    {
        catalog ??= Language2.Current;
        // Matching is exact and case-sensitive; any other kind, including null, falls back to the
        // unknown label.
        return kind switch
        {
            "method"  => catalog.A("nature.method"),
            "param"   => catalog.A("nature.param"),
            "local"   => catalog.A("nature.local"),
            "static"  => catalog.A("nature.static"),
            "field"   => catalog.A("nature.field"),
            "global"  => catalog.A("nature.global"),
            _         => catalog.A("nature.unknown"),
        };
    }
}
