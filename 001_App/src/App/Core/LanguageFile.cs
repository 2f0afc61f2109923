/*
 * Reads and writes a language setting kept as lines of a DocumentSource, by default a file store.
 * Reading returns the first meaningful line: either a bare value without '=' or the value of a key
 * named language, matched ignoring case. Blank lines and lines starting with '#' are skipped.
 * Writing rebuilds the same lines, replaces the first such entry and drops any later ones, then
 * passes the list to the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Icons;
using Bookmarks;

namespace App.Core;

public sealed class LanguageFile
{
    private readonly DocumentSource source;

    public const string LanguageKey = "language";

    public LanguageFile(string path)
    : this(new FileLineStore(path))
    {
    }

    public LanguageFile(DocumentSource store)
    {
        source = store ?? new FileLineStore("");
    }

    public string StorePath
    {
        get { return source.Location; }
    }

    public static string DefaultStorePath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JallaNex", "language.txt"); }
    }

    public string ReadLanguage()
    {
        foreach (string rawLine in source.GetEntries())
        {
            string line = (rawLine ?? "").Trim();

            if (line.Length == 0 || line[0] == '#')
                continue;

            int separator = line.IndexOf('=');

            if (separator < 0)
                return line;

            if (string.Equals(line.Substring(0, separator).Trim(), "language", StringComparison.OrdinalIgnoreCase))
                return line.Substring(separator + 1).Trim();
        }

        return "";
    }

    public string WriteLanguage(string language)
    {
        string value = (language ?? "").Trim();
        List<string> lines = new List<string>();
        bool written = false;

        foreach (string rawLine in source.GetEntries())
        {
            string line = (rawLine ?? "").Trim();
            int separator = line.IndexOf('=');

            // A line counts as a language entry if it has no '=' and is neither blank nor a '#'
            // comment, or if its key before '=' is language; e.g. ["# c", "en", "language=de"]
            // written with "fr" becomes ["# c", "language=fr"].
            if (!(separator < 0 ? line.Length > 0 && line[0] != '#' : string.Equals(line.Substring(0, separator).Trim(), "language", StringComparison.OrdinalIgnoreCase)))
            {
                // Other lines are kept untrimmed, with null turned into "".
                lines.Add(rawLine ?? "");
                continue;
            }

            if (!written)
            {
                lines.Add("language=" + value);
                written = true;
            }
        }

        // With no existing entry, including an empty source, the setting is appended at the end.
        if (!written)
            lines.Add("language=" + value);

        return source.ResolveEntries(lines);
    }
}
