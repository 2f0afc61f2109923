/*
 * Reads and writes a plain text file as a list of lines, behind the same DocumentSource shape that
 * SettingsStore uses for its sections. Reads give an empty list when the file is missing or
 * unreadable. Writes create the parent folder first and report any failure as text instead of
 * throwing, with "" meaning success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Bookmarks;

namespace App.Icons;

public sealed class FileLineStore : DocumentSource
{
    private readonly string _chemin;

    public FileLineStore(string chemin)
    {
        _chemin = chemin ?? "";
    }

    public string Location => _chemin;

    public IReadOnlyList<string> GetEntries()
    {
        try
        {
            if (!File.Exists(Location))
            {
                return Array.Empty<string>();
            }
            return File.ReadAllLines(Location, Encoding.UTF8);
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    public string ResolveEntries(IReadOnlyList<string> lines)
    {
        try
        {
            var dossier = Path.GetDirectoryName(Location);
            if (!string.IsNullOrEmpty(dossier))
            {
                Directory.CreateDirectory(dossier);
            }
            // UTF8Encoding(false) writes no byte-order mark, and a null list writes an empty file.
            File.WriteAllLines(Location, lines ?? Array.Empty<string>(), new UTF8Encoding(false));
            return "";
        }
        catch (Exception ex)
        {
            return ex.GetType().Name + " — " + ex.Message;
        }
    }
}
