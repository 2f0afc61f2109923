/*
 * The constructor binds a free loopback port and starts ServeAsync in the background. ServeAsync
 * records each request's path, body (gunzipped when marked gzip), encoding and session header in
 * seen. It then answers with what the reply field returns for that path. Tests replace reply
 * before each call, then check seen and the mapped Error and Message. Dispose closes the listener,
 * which ends the serving loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using JallaNex.Decompiler.Service.Contract.Dto;
using JallaNex.Decompiler.Service.Remote;

namespace Tests;

// HttpDecompilerService against a loopback listener that answers each request with a scripted reply.
public sealed class HttpServiceTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string address;
    /// <summary>
    /// Requests are added from the serving task, so additions are made under a lock.
    /// </summary>
    private readonly List<(string Path, string Body, string? Encoding, string? Session)> seen = new();
    /// <summary>
    /// By default every request gets 200, an empty JSON object and no deny header.
    /// </summary>
    private Func<string, (int Status, string Body, string? Deny)> reply = _ => (200, "{}", null);

    public HttpServiceTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        address = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(address);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes the pending wait throw, and the loop then returns.
            try { context = await listener.GetContextAsync(); } catch { return; }
            string? encoding = context.Request.Headers["Content-Encoding"];
            byte[] raw;
            using (var buffer = new MemoryStream())
            {
                await context.Request.InputStream.CopyToAsync(buffer);
                buffer.Position = 0;
                // The gunzip limit is 1 << 20, that is 1,048,576 bytes.
                raw = encoding == "gzip" ? TransportJson.Gunzip(buffer, 1 << 20) : buffer.ToArray();
            }
            string path = context.Request.Url!.AbsolutePath;
            lock (seen) seen.Add((path, Encoding.UTF8.GetString(raw), encoding, context.Request.Headers["X-Decompiler-Session"]));
            var (status, body, deny) = reply(path);
            context.Response.StatusCode = status;
            if (deny != null) context.Response.Headers["X-Decompiler-Deny"] = deny;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();

    [Fact]
    public async Task RefusalsMapToLicenceCodesAndOtherFailuresToTransportFailed()
    {
        using var client = new HttpDecompilerService(address);
        // On 403 with a deny header, Error takes the header value and Message adds the status and
        // the operation name to the body text.
        reply = _ => (403, "Licence sur un autre poste.", "licence_on_other_device");
        DecompileResponse other = await client.DecompileAsync(new DecompileRequest());
        Assert.Equal("licence_on_other_device", other.Error);
        Assert.Equal("Licence sur un autre poste. (403, opération « decompile »)", other.Message);

        // On 401 an unrecognised deny code falls back to licence_required with the client's own
        // message; the JSON body is not taken as the response.
        reply = _ => (401, "{\"Error\":\"x\"}", "something_else");
        SymbolInfoResponse refused = await client.GetSymbolAsync(new SymbolInfoRequest());
        Assert.Equal("licence_required", refused.Error);
        Assert.StartsWith("Cette opération n'est pas couverte par votre licence. (401", refused.Message);

        // A 500 without a deny code, and a 200 whose body is not JSON, both become
        // transport_failed; an empty JSON object gives an empty Error.
        reply = _ => (500, "boom", null);
        Assert.Equal("transport_failed", (await client.GetChildrenAsync(new GetChildrenRequest())).Error);
        reply = _ => (200, "not json", null);
        Assert.Equal("transport_failed", (await client.GetChildrenAsync(new GetChildrenRequest())).Error);
        reply = _ => (200, "{}", null);
        Assert.Equal("", (await client.GetChildrenAsync(new GetChildrenRequest())).Error);

        // Every request from one client carries the same session id.
        Assert.All(seen, s => Assert.Equal(client.SessionId, s.Session));
        Assert.Equal("/api/decompiler/decompile", seen[0].Path);
    }

    [Fact]
    public async Task OpenSendsThePathOnlyToAServiceSharingTheFilesystem()
    {
        // 5000 bytes is above the 4096-byte threshold, so the upload must be gzipped.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".frm");
        File.WriteAllText(file, new string('x', 5000));
        using var client = new HttpDecompilerService(address);
        // An open request needs exactly one source: no Path, or both Path and Content, is
        // invalid_request.
        Assert.Equal("invalid_request", (await client.OpenDocumentAsync(new OpenDocumentRequest())).Error);
        Assert.Equal("invalid_request", (await client.OpenDocumentAsync(new OpenDocumentRequest { Path = file, Content = new byte[1] })).Error);

        // A remote service without local-filesystem gets the bytes, gzipped above 4096 bytes.
        reply = path => (200, path.EndsWith("/info") ? "{\"Capabilities\":[\"search\"]}" : "{\"DocumentId\":\"d1\"}", null);
        Assert.Equal("d1", (await client.OpenDocumentAsync(new OpenDocumentRequest { Path = file })).DocumentId);
        var open = seen.Last();
        Assert.Equal("gzip", open.Encoding);
        Assert.Contains("\"FileName\":\"" + Path.GetFileName(file) + "\"", open.Body);
        Assert.DoesNotContain("\"Path\"", open.Body);
        // A path that does not exist gives not_found.
        Assert.Equal("not_found", (await client.OpenDocumentAsync(new OpenDocumentRequest { Path = file + ".none" })).Error);

        // A second client, now told the service has local-filesystem, sends only the path as plain
        // JSON without gzip.
        using var local = new HttpDecompilerService(address);
        reply = path => (200, path.EndsWith("/info") ? "{\"Capabilities\":[\"local-filesystem\"]}" : "{\"DocumentId\":\"d2\"}", null);
        await local.OpenDocumentAsync(new OpenDocumentRequest { Path = file });
        Assert.Equal("{\"Path\":" + System.Text.Json.JsonSerializer.Serialize(file) + "}", seen.Last().Body);
        Assert.Null(seen.Last().Encoding);
    }
}
