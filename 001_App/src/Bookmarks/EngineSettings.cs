using System.Net.Http.Headers;
using Api.Auth;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Remote;
using Licensing;

namespace Bookmarks;

/// <summary>
/// Which engine serves the window: the local engine behind the licence gate, or a remote engine
/// reached over HTTP at <see cref="Url"/>. Stored as general/engine = "local" or the URL.
/// </summary>
public sealed class EngineSettings
{
    public const string Local = "local";

    public EngineSettings(bool isRemote, string url)
    {
        IsRemote = isRemote;
        Url = url ?? "";
    }

    public bool IsRemote { get; }

    public string Url { get; }

    /// <summary>
    /// "--engine local" or "--engine URL"; null when the option is absent or refused. A value that
    /// is neither gives the refusal key and the value as detail.
    /// </summary>
    public static EngineSettings? FromCommandLine(string[] args, out string? refusalKey, out string? detail)
    {
        refusalKey = null;
        detail = null;
        int index = Array.IndexOf(args, "--engine");
        if (index < 0)
            return null;
        string value = index + 1 < args.Length ? args[index + 1] : "";
        EngineSettings? parsed = Parse(value);
        if (parsed == null)
        {
            refusalKey = "log.engine.arg.invalid";
            detail = value;
        }
        return parsed;
    }

    public static EngineSettings FromSettings(SettingsStore store)
        => Parse(store.GetValue(SettingsStore.GeneralSection, "engine", Local)) ?? new EngineSettings(false, "");

    public void WriteTo(SettingsStore store)
        => store.SetValue(SettingsStore.GeneralSection, "engine", IsRemote ? Url : Local);

    public static bool HasPublicKeys(IEnumerable<string>? keys)
        => keys != null && keys.Any(key => !string.IsNullOrWhiteSpace(key));

    /// <summary>Local: the gated local engine. Remote: the HTTP client, with the token as Bearer.</summary>
    public IDecompilerService CreateService(Func<string>? token, IEnumerable<string>? keys)
    {
        if (!IsRemote)
            return PathHelpers.OpenDecompilerService(token, keys);
        var client = new HttpClient(new BearerHandler(token)) { BaseAddress = new Uri(Url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(10) };
        return new HttpDecompilerService(client, ownsClient: true) { Device = Device() };
    }

    /// <summary>The device identity sent with each call: the hashed machine id.</summary>
    internal static string Device() => PosteHash.ComputeHash(MachineIdentity.GetMachineId(PathHelpers.Dossier));

    /// <summary>"local", or an http(s) URL for a remote engine; null for anything else.</summary>
    internal static EngineSettings? Parse(string value)
    {
        if (string.Equals(value, Local, StringComparison.OrdinalIgnoreCase))
            return new EngineSettings(false, "");
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? new EngineSettings(true, value)
            : null;
    }

    /// <summary>Adds the current licence token to each request, read at send time.</summary>
    private sealed class BearerHandler(Func<string>? token) : DelegatingHandler(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string value = token?.Invoke() ?? "";
            if (value.Length > 0)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", value);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
