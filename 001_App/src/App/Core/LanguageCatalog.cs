using System;
using System.Collections.Generic;
using System.IO;

namespace App.Core;

/// <summary>
/// One language of the program: its texts by key, read from the embedded "Strings.&lt;code&gt;.txt"
/// (key=value lines, '#' comments, "@name=" for the display name, "\n" for a newline).
/// </summary>
public sealed class LanguageCatalog
{
    private static readonly LanguageCatalog English = new LanguageCatalog("en", null);

    private static readonly LanguageCatalog[] all = { English, new LanguageCatalog("fr", English) };

    private static Action<LanguageCatalog>? changed;

    private readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);

    private readonly LanguageCatalog? fallback;

    private LanguageCatalog(string code, LanguageCatalog? fallback)
    {
        Language = code;
        DisplayName = code;
        this.fallback = fallback;
        using Stream? stream = typeof(LanguageCatalog).Assembly.GetManifestResourceStream("Strings." + code + ".txt");
        if (stream == null)
            return;
        using StreamReader reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            int separator = line.IndexOf('=');
            if (separator <= 0 || line[0] == '#')
                continue;
            string key = line.Substring(0, separator).Trim();
            string value = line.Substring(separator + 1).Replace("\\n", "\n");
            if (key == "@name")
                DisplayName = value;
            else
                texts[key] = value;
        }
    }

    /// <summary>The language in use; English until another one is set.</summary>
    public static LanguageCatalog Current { get; private set; } = English;

    public static IReadOnlyList<LanguageCatalog> Available => all;

    /// <summary>The language code, such as "en" or "fr".</summary>
    public string Language { get; }

    public string DisplayName { get; }

    public IEnumerable<string> Keys => texts.Keys;

    /// <summary>
    /// The text of a key, falling back to English and then to the key itself. Without arguments the
    /// text is returned as written, placeholders included.
    /// </summary>
    public string Translate(string key, params object[] args)
    {
        if (texts.TryGetValue(key, out string? text))
            return args is { Length: > 0 } ? string.Format(text, args) : text;
        return fallback != null ? fallback.Translate(key, args) : key;
    }

    public static void Subscribe(Action<LanguageCatalog> handler) => changed += handler;

    public static void Unsubscribe(Action<LanguageCatalog> handler) => changed -= handler;

    /// <summary>Makes the language with this code current and tells the subscribers; false for an unknown code.</summary>
    public static bool TrySetCurrent(string code)
    {
        foreach (LanguageCatalog language in all)
        {
            if (string.Equals(language.Language, code, StringComparison.OrdinalIgnoreCase))
            {
                Current = language;
                changed?.Invoke(language);
                return true;
            }
        }
        return false;
    }
}
