/*
 * Copies the current LanguageCatalog's translations into an application resource dictionary and
 * refreshes it whenever the catalog changes.
 */
using Avalonia;
using Avalonia.Controls;

namespace App.Core;

internal static class LanguageResources
{
    private static ResourceDictionary published;

    private static bool subscribed;

    public static void Apply(Application application)
    {
        if (application == null)
            return;

        // Each call merges a new dictionary; earlier ones stay merged but are no longer refreshed.
        ResourceDictionary dictionary = new ResourceDictionary();
        application.Resources.MergedDictionaries.Add(dictionary);
        published = dictionary;

        // The catalog handler is registered only once, however often Apply runs.
        if (!subscribed)
        {
            LanguageCatalog.Subscribe(delegate(LanguageCatalog language) { LanguageResources.Refresh(); });
            subscribed = true;
        }

        Refresh();
    }

    public static void Refresh()
    {
        // Refresh can be triggered off the UI thread, so it reposts itself there before touching
        // resources.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(delegate() { Refresh(); });
            return;
        }

        ResourceDictionary dictionary = published;
        LanguageCatalog current = LanguageCatalog.Current;

        if (dictionary == null)
            return;

        // Keys are only added or overwritten here, never removed.
        foreach (string key in current.Keys)
            dictionary[key] = current.Translate(key);
    }

    public static IResourceDictionary Published
    {
        get { return published; }
    }
}
