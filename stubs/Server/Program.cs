// Stand-in for the decompiler engine, served over loopback HTTP: the real engine is not part of this code.
// Usage: StubServer --port 5099   → POST http://127.0.0.1:5099/api/decompiler/<operation>
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text;
using JallaNex.Decompiler.Service.AspNetCore;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;
using JallaNex.Decompiler.Service.Remote;
using Stubs.Engine;

int at = Array.IndexOf(args, "--port");
if (at < 0 || at + 1 >= args.Length || !int.TryParse(args[at + 1], out int port))
{
    Console.Error.WriteLine("usage : StubServer --port <port>   (écoute sur 127.0.0.1)");
    return 2;
}

// The licence check stays in force as on the online service: the program's public key, the online tier.
var options = LicenceTiers.PourEnLigne(new LicenceOptions());
using (var pem = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("licence-public.pem")!))
    options.PublicKeys.Add(pem.ReadToEnd());
using var gate = new LicenceAccessGate(options);
var sessions = new ConcurrentDictionary<string, SourceEngine>();

var operations = new Dictionary<string, Func<IDecompilerService, byte[], Task<byte[]?>>>
{
    [RemoteOperations.GetInfo] = async (s, _) => TransportJson.Serialize(await s.GetInfoAsync()),
    [RemoteOperations.OpenDocument] = Serve<OpenDocumentRequest, OpenDocumentResponse>((s, r) => s.OpenDocumentAsync(r)),
    [RemoteOperations.CloseDocument] = Serve<CloseDocumentRequest, CloseDocumentResponse>((s, r) => s.CloseDocumentAsync(r)),
    [RemoteOperations.GetChildren] = Serve<GetChildrenRequest, GetChildrenResponse>((s, r) => s.GetChildrenAsync(r)),
    [RemoteOperations.ExportProject] = Serve<ExportProjectRequest, ExportProjectResponse>((s, r) => s.ExportProjectAsync(r)),
    [RemoteOperations.GetSymbol] = Serve<SymbolInfoRequest, SymbolInfoResponse>((s, r) => s.GetSymbolAsync(r)),
    [RemoteOperations.RenameSymbol] = Serve<RenameSymbolRequest, RenameSymbolResponse>((s, r) => s.RenameSymbolAsync(r)),
    [RemoteOperations.GetReferences] = Serve<GetReferencesRequest, GetReferencesResponse>((s, r) => s.GetReferencesAsync(r)),
    [RemoteOperations.ListSymbols] = Serve<ListSymbolsRequest, ListSymbolsResponse>((s, r) => s.ListSymbolsAsync(r)),
    [RemoteOperations.Search] = Serve<SearchRequest, SearchResponse>((s, r) => s.SearchAsync(r)),
    [RemoteOperations.ResolveAddress] = Serve<ResolveAddressRequest, ResolveAddressResponse>((s, r) => s.ResolveAddressAsync(r)),
    [RemoteOperations.BrowseLibraries] = Serve<BrowseLibrariesRequest, BrowseLibrariesResponse>((s, r) => s.BrowseLibrariesAsync(r)),
    [RemoteOperations.BrowseApi] = Serve<BrowseApiRequest, BrowseApiResponse>((s, r) => s.BrowseApiAsync(r)),
    [RemoteOperations.GetControlFlow] = Serve<GetControlFlowRequest, GetControlFlowResponse>((s, r) => s.GetControlFlowAsync(r)),
    [RemoteOperations.GetCallGraph] = Serve<GetCallGraphRequest, GetCallGraphResponse>((s, r) => s.GetCallGraphAsync(r)),
    [RemoteOperations.GetDesignerLayout] = Serve<GetDesignerLayoutRequest, GetDesignerLayoutResponse>((s, r) => s.GetDesignerLayoutAsync(r)),
    [RemoteOperations.ReadBytes] = Serve<ReadBytesRequest, ReadBytesResponse>((s, r) => s.ReadBytesAsync(r)),
    [RemoteOperations.GetFormatMap] = Serve<GetFormatMapRequest, GetFormatMapResponse>((s, r) => s.GetFormatMapAsync(r)),
    [RemoteOperations.GetDesignerProperties] = Serve<GetDesignerPropertiesRequest, GetDesignerPropertiesResponse>((s, r) => s.GetDesignerPropertiesAsync(r)),
    [RemoteOperations.PatchBinary] = Serve<PatchBinaryRequest, PatchBinaryResponse>((s, r) => s.PatchBinaryAsync(r)),
    [RemoteOperations.GetResources] = Serve<GetResourcesRequest, GetResourcesResponse>((s, r) => s.GetResourcesAsync(r)),
    [RemoteOperations.ExtractResource] = Serve<ExtractResourceRequest, ExtractResourceResponse>((s, r) => s.ExtractResourceAsync(r)),
    [RemoteOperations.ExtractAllResources] = Serve<ExtractAllResourcesRequest, ExtractAllResourcesResponse>((s, r) => s.ExtractAllResourcesAsync(r)),
    [RemoteOperations.FindLibraries] = Serve<FindLibrariesRequest, FindLibrariesResponse>((s, r) => s.FindLibrariesAsync(r)),
    [RemoteOperations.FindVbPrograms] = Serve<FindVbProgramsRequest, FindVbProgramsResponse>((s, r) => s.FindVbProgramsAsync(r)),
};

using var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("moteur de substitution à l'écoute : http://127.0.0.1:" + port + RemoteOperations.DefaultPrefix + "/<opération>");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => HandleAsync(context));
}

async Task HandleAsync(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    try
    {
        string path = request.Url!.AbsolutePath, prefix = RemoteOperations.DefaultPrefix + "/";
        string operation = path.StartsWith(prefix, StringComparison.Ordinal) ? path[prefix.Length..] : "";
        if (request.HttpMethod != "POST" || operation != RemoteOperations.Decompile && !operations.ContainsKey(operation))
        {
            Text(response, 404, "Opération inconnue : " + path);
            return;
        }
        byte[] body;
        if (string.Equals(request.Headers["Content-Encoding"], TransportJson.RequestEncoding, StringComparison.OrdinalIgnoreCase))
            body = TransportJson.Gunzip(request.InputStream, 64 << 20);
        else
        {
            using var buffer = new MemoryStream();
            await request.InputStream.CopyToAsync(buffer);
            body = buffer.ToArray();
        }
        string session = request.Headers[RemoteOperations.SessionHeader] ?? "";
        var decompile = operation == RemoteOperations.Decompile ? TransportJson.Deserialize<DecompileRequest>(body) : null;
        var verdict = await gate.CheckAsync(new AccessContext(operation, session, name => request.Headers[name],
            view: decompile?.View ?? "", nodeId: decompile?.NodeId ?? "", bodyRead: true), CancellationToken.None);
        if (!verdict.Allowed)
        {
            if (verdict.Code.Length > 0) response.AddHeader(RemoteOperations.DenyCodeHeader, verdict.Code);
            Text(response, verdict.StatusCode, verdict.Reason);
            return;
        }
        var engine = sessions.GetOrAdd(session, _ => new SourceEngine());
        byte[]? reply;
        if (operation == RemoteOperations.Decompile)
        {
            if (decompile != null) decompile.Preview = verdict.Restriction == Restrictions.Preview;
            reply = decompile == null ? null : TransportJson.Serialize(await engine.DecompileAsync(decompile));
        }
        else reply = await operations[operation](engine, body);
        if (reply == null)
        {
            Text(response, 400, "Requête illisible pour l'opération « " + operation + " ».");
            return;
        }
        if (reply.Length > TransportJson.CompressRequestsAbove)
        {
            reply = TransportJson.Gzip(reply);
            response.AddHeader("Content-Encoding", TransportJson.RequestEncoding);
        }
        response.StatusCode = 200;
        response.ContentType = "application/json";
        response.ContentLength64 = reply.Length;
        await response.OutputStream.WriteAsync(reply);
        response.Close();
    }
    catch (Exception ex)
    {
        try { Text(response, 500, "Échec du moteur de substitution : " + ex.Message); } catch { }
    }
}

static void Text(HttpListenerResponse response, int status, string text)
{
    byte[] bytes = Encoding.UTF8.GetBytes(text);
    response.StatusCode = status;
    response.ContentType = "text/plain; charset=utf-8";
    response.ContentLength64 = bytes.Length;
    response.OutputStream.Write(bytes);
    response.Close();
}

static Func<IDecompilerService, byte[], Task<byte[]?>> Serve<TRequest, TResponse>(Func<IDecompilerService, TRequest, Task<TResponse>> call) where TRequest : class =>
    async (service, body) => TransportJson.Deserialize<TRequest>(body) is { } request ? TransportJson.Serialize(await call(service, request)) : null;
