using System.IO;
using App.Icons;
using Bookmarks;

namespace App.Core;

/// <summary>One entry of the recent files list.</summary>
public sealed class RecentItem
{
    public RecentItem(string path)
    {
        Path = path;
        Exists = RecentStore.Exists(path);
    }

    public string Path { get; }

    public bool Exists { get; }

    /// <summary>The menu header: its number as access key, then the path.</summary>
    public string GetHeader(int number) => "_" + number + "  " + Path;
}

/// <summary>
/// The recent files, newest first, one path a line in a line store (a file of its own or the
/// settings file's [recent] section).
/// </summary>
public sealed class RecentStore
{
    public const int MaxEntries = 10;

    private readonly DocumentSource source;
    private readonly List<string> paths = new List<string>();

    public RecentStore(string path)
    : this(new FileLineStore(path))
    {
    }

    public RecentStore(DocumentSource store)
    {
        source = store ?? new FileLineStore("");
    }

    public static string DefaultStorePath
    {
        get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JallaNex", "recent.txt"); }
    }

    public static bool Exists(string path)
    {
        try { return File.Exists(path); }
        catch (Exception) { return false; }
    }

    public void Load()
    {
        paths.Clear();
        foreach (string line in source.GetEntries())
        {
            string path = (line ?? "").Trim();
            if (path.Length != 0 && !path.StartsWith('#') && !paths.Contains(path, StringComparer.OrdinalIgnoreCase) && paths.Count < MaxEntries)
                paths.Add(path);
        }
    }

    public IReadOnlyList<RecentItem> GetItems() => paths.Select(path => new RecentItem(path)).ToList();

    /// <summary>Puts the path first, dropping an older entry for it and the oldest past the limit.</summary>
    public void Add(string path)
    {
        Remove(path);
        paths.Insert(0, path);
        if (paths.Count > MaxEntries)
            paths.RemoveRange(MaxEntries, paths.Count - MaxEntries);
    }

    public void Remove(string path) => paths.RemoveAll(entry => string.Equals(entry, path, StringComparison.OrdinalIgnoreCase));

    public void Clear() => paths.Clear();

    /// <summary>Drops the entries whose file is gone; returns how many.</summary>
    public int Purge() => paths.RemoveAll(path => !Exists(path));

    /// <summary>Writes the list; returns the error text, empty on success.</summary>
    public string Save() => source.ResolveEntries(paths);
}
