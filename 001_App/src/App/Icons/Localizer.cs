using App.Core;

namespace App.Icons;

/// <summary>
/// Texts of the current language by key. Each property reads its key again on every get, so it
/// follows a language change.
/// </summary>
public static class Localizer
{
    /// <summary>The text of a key; without arguments it is returned unformatted.</summary>
    public static string Translate(string key, params object[] args) => LanguageCatalog.Current.Translate(key, args);

    public static string ApiBrowserTitle => Translate("api.title");

    public static string ApiBrowserUnavailableTitle => Translate("notice.apibrowser.unavailable.title");

    public static string CallGraphNoDocumentTitle => Translate("notice.nodocument.title");

    public static string CallGraphNoDocumentBody => Translate("notice.callgraph.nodoc.body");

    public static string CallGraphUnavailableTitle => Translate("notice.callgraph.unavailable.title");

    public static string CallGraphNoProcedureTitle => Translate("notice.callgraph.noprocedure.title");

    public static string CallGraphNoProcedureBody => Translate("notice.callgraph.noprocedure.body");

    public static string GraphNoProcedureTitle => Translate("notice.controlflow.noprocedure.title");

    public static string GraphNoProcedureBody => Translate("notice.controlflow.noprocedure.body");

    public static string GraphGroupLabel => Translate("cfg.group");

    public static string GraphGroupExplanation => Translate("cfg.group.explain");

    public static string RecentMenuHeader => Translate("recent.menu");

    public static string RecentPurge => Translate("recent.purge");

    public static string RecentClear => Translate("recent.clear");

    public static string RecentMissingTitle => Translate("recent.missing.title");

    public static string RecentMissingBody => Translate("recent.missing.body");
}
