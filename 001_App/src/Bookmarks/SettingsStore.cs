/*
 * Keeps an INI-like text file of named sections, each a list of raw lines, in memory and writes it
 * back whole. Load parses "[name]" headers and puts the lines that follow under the latest header.
 * When the file is absent, Load imports the older separate recent, bookmarks and language files
 * from the same folder. The key=value helpers load on first use and edit lines in place, and
 * section names match without regard to case. SectionStore exposes one section as a DocumentSource
 * whose writes save the entire file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Icons;

namespace Bookmarks;

public sealed class SettingsStore
{
    public const string GeneralSection = "general";
    public const string ColorsSection = "colors";
    public const string RecentSection = "recent";
    public const string BookmarksSection = "bookmarks";

    /// <summary>
    /// Section name to its lines, compared without case, so "Colors" and "colors" are one section;
    /// sectionOrder keeps first-seen order for Save.
    /// </summary>
    private readonly Dictionary<string, List<string>> sections = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> sectionOrder = new();
    /// <summary>
    /// Set at the start of Load, even when the read then fails, so the lazy helpers never call Load
    /// a second time.
    /// </summary>
    private bool isLoaded;
    /// <summary>
    /// Why the existing file could not be read, or "". Save then refuses, so the file is not
    /// overwritten with an empty store.
    /// </summary>
    private string readFailure = "";

    public SettingsStore(string cheminStore)
    {
        StorePath = cheminStore ?? "";
    }

    public string StorePath { get; }

    internal static string? TestStorePath { get; set; }

    /// <summary>
    /// TestStorePath, when set, replaces the per-user application-data location.
    /// </summary>
    public static string DefaultStorePath
        => TestStorePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JallaNex", "settings.txt");

    public void Load()
    {
        isLoaded = true;
        readFailure = "";
        // Load throws away any unsaved in-memory changes.
        sections.Clear();
        sectionOrder.Clear();

        bool existe;
        try { existe = File.Exists(StorePath); }
        catch (Exception) { existe = false; }
        if (!existe)
        {
            // Migration runs only when the settings file is absent, and it saves only if it
            // produced at least one section.
            MigrerAncienStore();
            return;
        }

        string[] lignes;
        // On a read error the store stays empty and readFailure makes Save refuse.
        try { lignes = File.ReadAllLines(StorePath, Encoding.UTF8); }
        catch (Exception ex) { readFailure = ex.GetType().Name + " — " + ex.Message; return; }

        var sectionCourante = "";
        foreach (var ligneBrute in lignes)
        {
            var ligne = ligneBrute ?? "";
            var tetiteSection = EnteteDeSection(ligne);
            if (tetiteSection is not null)
            {
                sectionCourante = tetiteSection;
                // Touching the section registers it, so an empty section keeps its place in the
                // order and is written back.
                GetSection(sectionCourante);
                continue;
            }
            if (sectionCourante.Length == 0) { continue; } // avant la première section
            GetSection(sectionCourante).Add(ligne);
        }
    }

    private void MigrerAncienStore()
    {
        string dossier;
        try { dossier = Path.GetDirectoryName(StorePath) ?? ""; }
        catch (Exception) { return; }
        if (dossier.Length == 0)
        {
            return;
        }

        var contenu = new FileLineStore(Path.Combine(dossier, "recent.txt")).GetEntries();
        if (contenu.Count > 0)
        {
            GetSection(RecentSection).AddRange(contenu);
        }

        contenu = new FileLineStore(Path.Combine(dossier, "bookmarks.txt")).GetEntries();
        if (contenu.Count > 0)
        {
            GetSection(BookmarksSection).AddRange(contenu);
        }

        var langue = new FileLineStore(Path.Combine(dossier, "language.txt")).GetEntries();
        foreach (var ligne in langue)
        {
            var coupee = (ligne ?? "").Trim();
            // Only the first line of language.txt that is not blank and not a # comment is taken,
            // stored as language=<value> under general.
            if (coupee.Length == 0 || coupee[0] == '#')
            {
                continue;
            }

            GetSection(GeneralSection).Add("language=" + coupee);
            break;
        }

        if (sectionOrder.Count > 0)
        {
            Save();
        }
    }

    public List<string> GetSection(string nom)
    {
        // A null name is kept as the "" section.
        var cle = nom ?? "";
        if (!sections.TryGetValue(cle, out var lignes))
        {
            sections[cle] = lignes = new List<string>();
            sectionOrder.Add(cle);
        }
        return lignes;
    }

    public string Save()
    {
        // Gives back the read error instead of writing; otherwise the result is FileLineStore's ""
        // on success or its error text.
        if (readFailure.Length > 0) { return readFailure; }
        // A fixed comment line comes first; Load skips it on the next read because it precedes any
        // section header.
        var sortie = new List<string> { "# JallaNex" };
        foreach (var nom in sectionOrder)
        {
            var lignes = sections[nom];
            sortie.Add("[" + nom + "]");
            sortie.AddRange(lignes);
        }
        return new FileLineStore(StorePath).ResolveEntries(sortie);
    }

    public DocumentSource GetSectionStore(string nom) => new SectionStore(this, nom);

    public string GetValue(string section, string cle, string defaut = "")
    {
        if (!isLoaded) { Load(); }
        // GetSection creates a missing section, so a lookup alone can add an empty section that
        // the next Save writes.
        foreach (var brute in GetSection(section))
        {
            var ligne = (brute ?? "").Trim();
            if (ligne.Length == 0 || ligne[0] == '#')
            {
                continue;
            }
            var egal = ligne.IndexOf('=');
            // A key must be non-empty (egal > 0) and the first matching line wins; e.g. "Lang =
            // fr" answers key "lang" with "fr".
            if (egal > 0 && string.Equals(ligne.Substring(0, egal).Trim(), cle, StringComparison.OrdinalIgnoreCase))
            {
                return ligne.Substring(egal + 1).Trim();
            }
        }
        return defaut;
    }

    public void SetValue(string section, string cle, string valeur)
    {
        if (!isLoaded) { Load(); }
        var lignes = GetSection(section);
        for (var i = 0; i < lignes.Count; i++)
        {
            var ligne = (lignes[i] ?? "").Trim();
            var egal = ligne.IndexOf('=');
            if (egal > 0 && string.Equals(ligne.Substring(0, egal).Trim(), cle, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first match is replaced, written as cle=valeur with the caller's casing
                // and no spaces; any later duplicates stay as they were.
                lignes[i] = cle + "=" + valeur;
                return;
            }
        }
        lignes.Add(cle + "=" + valeur);
    }

    public void RemoveValue(string section, string cle)
    {
        if (!isLoaded) { Load(); }
        var lignes = GetSection(section);
        // Walking backwards lets RemoveAt drop every matching line without skipping the one that
        // shifts into the freed slot.
        for (var i = lignes.Count - 1; i >= 0; i--)
        {
            var ligne = (lignes[i] ?? "").Trim();
            var egal = ligne.IndexOf('=');
            if (egal > 0 && string.Equals(ligne.Substring(0, egal).Trim(), cle, StringComparison.OrdinalIgnoreCase))
            {
                lignes.RemoveAt(i);
            }
        }
    }

    public IReadOnlyList<KeyValuePair<string, string>> GetEntries(string section)
    {
        if (!isLoaded) { Load(); }
        var sortie = new List<KeyValuePair<string, string>>();
        foreach (var brute in GetSection(section))
        {
            var ligne = (brute ?? "").Trim();
            if (ligne.Length == 0 || ligne[0] == '#')
            {
                continue;
            }
            var egal = ligne.IndexOf('=');
            if (egal > 0)
            {
                sortie.Add(new KeyValuePair<string, string>(
                    ligne.Substring(0, egal).Trim(),
                    ligne.Substring(egal + 1).Trim()));
            }
        }
        return sortie;
    }

    private static string? EnteteDeSection(string ligneBrute)
    {
        var ligne = (ligneBrute ?? "").Trim();
        // A header needs at least one name character between the brackets, all letters, digits,
        // '_', '-' or '.'; e.g. "[my colors]" is not a header and stays as a plain line of the
        // current section.
        if (ligne.Length < 3 || ligne[0] != '[' || ligne[ligne.Length - 1] != ']')
        {
            return null;
        }
        var nom = ligne.Substring(1, ligne.Length - 2);
        foreach (var car in nom)
        {
            if (!char.IsLetterOrDigit(car) && car != '_' && car != '-' && car != '.')
            {
                return null;
            }
        }
        return nom;
    }

    private sealed class SectionStore : DocumentSource
    {
        private readonly SettingsStore _reglages;
        private readonly string _nom;

        public SectionStore(SettingsStore reglages, string nom)
        {
            _reglages = reglages;
            _nom = nom;
        }

        public string Location => _reglages.StorePath + " [" + _nom + "]";

        public IReadOnlyList<string> GetEntries()
        {
            if (!_reglages.isLoaded) { _reglages.Load(); }
            // ToArray hands out a copy, so changing the result does not change the section.
            return _reglages.GetSection(_nom).ToArray();
        }

        public string ResolveEntries(IReadOnlyList<string> lines)
        {
            if (!_reglages.isLoaded) { _reglages.Load(); }
            var cible = _reglages.GetSection(_nom);
            // The section is replaced wholesale, null leaves it empty, and the whole store is then
            // saved, so pending edits in other sections are written too.
            cible.Clear();
            if (lines is not null)
            {
                cible.AddRange(lines);
            }
            return _reglages.Save();
        }
    }
}
