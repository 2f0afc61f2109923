using System.IO;
using App.Core;
using JallaNex.Decompiler.Service.AspNetCore;

namespace Bookmarks;

internal static class PathHelpers
{
    /// <summary>
    /// Falls back to "." when the default path has no directory part.
    /// </summary>
    internal static string Dossier => Path.GetDirectoryName(SettingsStore.DefaultStorePath) ?? ".";

    /// <summary>
    /// The program's public licence keys (PEM). Their private half is kept nowhere.
    /// </summary>
    internal static IReadOnlyList<string> ClesDeLicence { get; } = new[]
    {
        new StreamReader(typeof(PathHelpers).Assembly.GetManifestResourceStream("licence-public.pem")!).ReadToEnd(),
    };

    /// <summary>
    /// The local engine behind the desktop licence gate. Without arguments it uses the licence
    /// token of <see cref="Licence"/> and the program's keys.
    /// </summary>
    internal static GatedDecompilerService OpenDecompilerService(Func<string>? token = null, IEnumerable<string>? keys = null)
    {
        var options = LicenceTiers.PourLeBureau(new LicenceOptions());
        foreach (string key in keys ?? ClesDeLicence)
            options.PublicKeys.Add(key);
        return new GatedDecompilerService(new Stubs.Engine.SourceEngine(), new LicenceAccessGate(options),
            token ?? (() => Licence.CurrentToken), device: EngineSettings.Device);
    }
}
