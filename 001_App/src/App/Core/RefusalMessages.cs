namespace App.Core;

public static class RefusalMessages
{
    public static string GetTitle(string? word, Language2? catalog = null)
    {
        // Without a given catalog, the current language is used.
        catalog ??= Language2.Current;
        return word is null
            ? catalog.A("refusal.title.nothing")
            : catalog.A("refusal.title.word", word);
    }

    public static string GetBody(string? word, Language2? catalog = null)
    {
        catalog ??= Language2.Current;
        return word is null
            ? catalog.A("refusal.body.nothing")
            : catalog.A("refusal.body.word", word);
    }

    public static string GetLog(string? word, Language2? catalog = null)
    {
        catalog ??= Language2.Current;
        // A null word is replaced by the catalog's own placeholder text, so the log line always
        // uses the same key with one argument.
        return catalog.A("refusal.log", word ?? catalog.A("refusal.log.nothing"));
    }
}
