/*
 * Builds localized refusal title, body and log text, using the given catalog or the current one if
 * null.
 */
namespace App.Core;

public static class RefusalMessages
{
    public static string GetTitle(string? word, LanguageCatalog? catalog = null)
    {
        catalog ??= LanguageCatalog.Current;
        // A null word selects the nothing key; otherwise the word fills the word key.
        return word is null
            ? catalog.Translate("refusal.title.nothing")
            : catalog.Translate("refusal.title.word", word);
    }

    public static string GetBody(string? word, LanguageCatalog? catalog = null)
    {
        catalog ??= LanguageCatalog.Current;
        return word is null
            ? catalog.Translate("refusal.body.nothing")
            : catalog.Translate("refusal.body.word", word);
    }

    public static string GetLog(string? word, LanguageCatalog? catalog = null)
    {
        catalog ??= LanguageCatalog.Current;
        // The log uses one key in both cases, with a translated placeholder standing in for a null
        // word.
        return catalog.Translate("refusal.log", word ?? catalog.Translate("refusal.log.nothing"));
    }
}
