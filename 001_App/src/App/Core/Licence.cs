using System.IO;
using Bookmarks;
using Licensing;

namespace App.Core;

/// <summary>
/// The licence of this machine: the licence file in <see cref="PathHelpers.Dossier"/>, checked
/// against the program's public keys. No file, or a file that does not verify, means no licence.
/// </summary>
internal static class Licence
{
    public const string FileName = "licence.txt";

    private static readonly Lazy<LicenceResult?> read = new(() =>
    {
        string path = Path.Combine(PathHelpers.Dossier, FileName);
        return File.Exists(path) ? LicenceParser.ParseLicence(File.ReadAllText(path), PathHelpers.ClesDeLicence) : null;
    });

    /// <summary>Null when there is no licence file; otherwise the parse result's failure.</summary>
    public static LicenceFailure? Status => read.Value?.Failure;

    public static string LicenceId => read.Value is { Ok: true } result ? result.File.LicenceId : "";

    /// <summary>
    /// The access token is issued by the licence server, for which this program has no client,
    /// so none is held.
    /// </summary>
    public static string CurrentToken => "";

    /// <summary>The localisation key of a licence status.</summary>
    public static string StatusKey(LicenceFailure? status)
        => status == null ? "log.licence.absent"
            : status == LicenceFailure.None ? "log.licence.valid"
            : "log.licence." + status.Value.ToString().ToLowerInvariant();
}
