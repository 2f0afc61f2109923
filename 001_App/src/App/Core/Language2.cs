using System;
using System.Collections.Generic;
using System.IO;

namespace App.Core;

/// <summary>
/// One language of the program: its texts by key, read from the embedded "Strings.&lt;code&gt;.txt"
/// (key=value lines, '#' comments, "@name=" for the display name, "\n" for a newline).
/// </summary>
public sealed class Language2
{
    private static readonly Language2 English = new Language2("en", null);

    private static readonly Language2[] all = { English, new Language2("fr", English) };

    private static Action<Language2>? changed;

    private readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);

    private readonly Language2? fallback;

    private Language2(string code, Language2? fallback)
    {
        Language = code;
        DisplayName = code;
        this.fallback = fallback;
        using Stream? stream = typeof(Language2).Assembly.GetManifestResourceStream("Strings." + code + ".txt");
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
    public static Language2 Current { get; private set; } = English;

    public static IReadOnlyList<Language2> Available => all;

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

    public static void Subscribe(Action<Language2> handler) => changed += handler;

    public static void Unsubscribe(Action<Language2> handler) => changed -= handler;

    /// <summary>Makes the language with this code current and tells the subscribers; false for an unknown code.</summary>
    public static bool TrySetCurrent(string code)
    {
        foreach (Language2 language in all)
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
