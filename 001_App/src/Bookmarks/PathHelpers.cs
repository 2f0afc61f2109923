using System.IO;

namespace Bookmarks;

internal static class PathHelpers
{
    /// <summary>
    /// Falls back to "." when the default path has no directory part.
    /// </summary>
    internal static string Dossier => Path.GetDirectoryName(SettingsStore.DefaultStorePath) ?? ".";
}
