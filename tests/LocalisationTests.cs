/*
 * Checks the English and French catalogs and the language settings. A scan of the app's sources
 * finds each literal key passed to Translate, and every key must have a text in both languages.
 * Other tests cover when a lookup formats, how the current language is switched and who is
 * notified, and how LanguageFile reads and rewrites the language line. LanguageCatalog.Current is
 * shared, so a test that changes it puts it back in finally.
 */
using System.Text.RegularExpressions;
using App.Core;
using App.Icons;

namespace Tests;

public class LocalisationTests
{
    /// <summary>
    /// Single throws if a code is missing or listed twice.
    /// </summary>
    private static LanguageCatalog Of(string code) => LanguageCatalog.Available.Single(l => l.Language == code);

    /// <summary>
    /// CallerFilePath is this source file's path at compile time, and two levels up is the
    /// repository root, so the source tree must be present at that path.
    /// </summary>
    private static string RepositoryRoot([System.Runtime.CompilerServices.CallerFilePath] string file = "")
        => Path.GetDirectoryName(Path.GetDirectoryName(file))!;

    [Fact]
    public void EveryLiteralKeyInTheCodeHasATextInBothLanguages()
    {
        // The first argument of each lookup, up to its first ',' or ')': a literal key or a
        // condition choosing between literal keys.
        var lookup = new Regex(@"\b(?:Localizer|language|catalog|current)\.Translate\(([^,)]*)");
        // A key starts with a lowercase letter and has at least one dot-separated segment, such as
        // "symlist.count"; segments after the first may contain ':'.
        var literal = new Regex("\"([a-z][a-z0-9-]*(?:\\.[a-z0-9:-]+)+)\"");
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string file in Directory.EnumerateFiles(Path.Combine(RepositoryRoot(), "001_App", "src"), "*.cs", SearchOption.AllDirectories))
            foreach (Match call in lookup.Matches(File.ReadAllText(file)))
                foreach (Match key in literal.Matches(call.Groups[1].Value))
                    keys.Add(key.Groups[1].Value);

        // More than 300 keys must be found, so a scan that matches nothing cannot pass.
        Assert.True(keys.Count > 300, "only " + keys.Count + " keys found");
        foreach (string code in new[] { "en", "fr" })
        {
            var texts = Of(code).Keys.ToHashSet(StringComparer.Ordinal);
            // Missing keys are listed as "code: key", so a failure names each one.
            Assert.Empty(keys.Where(k => !texts.Contains(k)).Select(k => code + ": " + k));
        }
    }

    [Fact]
    public void LookupFormatsOnlyWhenGivenArguments()
    {
        LanguageCatalog english = Of("en"), french = Of("fr");

        // Without arguments the template is returned unformatted, {0} included.
        Assert.Equal("{0} symbols", english.Translate("symlist.count"));
        Assert.Equal("3 symbols", english.Translate("symlist.count", 3));
        Assert.Equal("3 symboles sur 40", french.Translate("symlist.count.filtered", new object[] { 3, 40 }));
        // An unknown key comes back as itself.
        Assert.Equal("no.such.key", french.Translate("no.such.key"));
        // Localizer.Translate goes through the current catalog.
        Assert.Equal(LanguageCatalog.Current.Translate("symlist.count", 5), Localizer.Translate("symlist.count", 5));
    }

    [Fact]
    public void SettingTheLanguageRefusesAnUnknownCodeAndNotifiesOnAKnownOne()
    {
        LanguageCatalog before = LanguageCatalog.Current;
        var seen = new List<string>();
        Action<LanguageCatalog> handler = l => seen.Add(l.Language);
        LanguageCatalog.Subscribe(handler);
        try
        {
            // An unknown code returns false and leaves the current catalog as it was.
            Assert.False(LanguageCatalog.TrySetCurrent("xx"));
            Assert.Same(before, LanguageCatalog.Current);
            Assert.True(LanguageCatalog.TrySetCurrent("fr"));
            Assert.Equal("Prêt", Localizer.Translate("status.ready"));
            // Only "fr" was notified, so the refused "xx" raised nothing.
            Assert.Equal(new[] { "fr" }, seen);
        }
        finally
        {
            LanguageCatalog.Unsubscribe(handler);
            // The handler is removed before the restore, so the switch back is not recorded, as
            // the final Single confirms.
            LanguageCatalog.TrySetCurrent(before.Language);
        }
        Assert.Single(seen);
    }

    [Fact]
    public void LanguageFileReadsTheFirstLanguageLineAndRewritesItInPlace()
    {
        // A unique temporary folder, which finally deletes with its contents.
        string path = Path.Combine(Path.GetTempPath(), "lang-" + Guid.NewGuid().ToString("N"), "settings.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            var file = new LanguageFile(path);
            // A missing file reads as no language.
            Assert.Equal("", file.ReadLanguage());

            File.WriteAllLines(path, new[] { "# chosen by hand", "fr", "other=1", "Language = de" });
            // The first line that is not a comment wins, even the bare "fr"; the later "Language =
            // de" is ignored.
            Assert.Equal("fr", file.ReadLanguage());

            // The value is trimmed and written as "language=en" in place of the first language
            // line; the later language line is removed and the other lines stay.
            Assert.Equal("", file.WriteLanguage(" en "));
            Assert.Equal(new[] { "# chosen by hand", "language=en", "other=1" }, File.ReadAllLines(path));
            Assert.Equal("en", file.ReadLanguage());

            File.WriteAllLines(path, new[] { "# only a comment" });
            Assert.Equal("", file.ReadLanguage());
            // With no language line, one is appended at the end.
            file.WriteLanguage("fr");
            Assert.Equal(new[] { "# only a comment", "language=fr" }, File.ReadAllLines(path));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }
}
