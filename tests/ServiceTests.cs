/*
 * Exercises the service side without any window: a licence access gate built for the desktop tier,
 * the transport JSON and gzip helpers, a JSON round-trip wrapper compared against the engine it
 * wraps, an in-memory device anchor with a transfer cooldown, and machine-id creation. Each gate
 * test builds and disposes its own gate. The machine-id test reaches fresh static state by loading
 * a separate copy of the assembly.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Api.Auth;
using JallaNex.Decompiler.Service.AspNetCore;
using JallaNex.Decompiler.Service.Contract.Access;
using JallaNex.Decompiler.Service.Contract.Dto;
using JallaNex.Decompiler.Service.Json;
using JallaNex.Decompiler.Service.Remote;

namespace Tests;

public class ServiceTests
{
    private static LicenceAccessGate DesktopGate()
    {
        // Adds the test program's public key to the desktop-tier options, so that a token not
        // signed by a known key fails with BadSignature, as the first test shows.
        var options = LicenceTiers.PourLeBureau(new LicenceOptions());
        options.PublicKeys.Add(LicensingTests.ProgramKey);
        return new LicenceAccessGate(options);
    }

    private static Task<AccessVerdict> Check(LicenceAccessGate gate, string operation, string view = "", string? token = null)
        => gate.CheckAsync(new AccessContext(operation, "s", name => name == "Authorization" ? token : null, view: view), default);

    [Fact]
    public async Task DesktopGateWithoutTokenPassesAnonymousPreviewsSourceAndRefusesLicensedWork()
    {
        using var gate = DesktopGate();
        // These operations need no token at all.
        foreach (string operation in new[] { "info", "open", "children", "read-bytes", "resources", "search", "browse-libraries", "find-vb-programs" })
            Assert.True((await Check(gate, operation)).Allowed, operation);
        // These views are served in full without a token, while source, ir and the empty view
        // below are allowed but marked with the preview restriction.
        foreach (string view in new[] { "disassembly", "pcode", "designer", "project" })
        {
            AccessVerdict v = await Check(gate, "decompile", view);
            Assert.True(v.Allowed && v.Restriction == "", view);
        }
        foreach (string view in new[] { "source", "ir", "" })
        {
            AccessVerdict v = await Check(gate, "decompile", view);
            Assert.True(v.Allowed, view);
            Assert.Equal(Restrictions.Preview, v.Restriction);
        }
        // A malformed bearer token is not treated as absent: licensed operations are refused with
        // 401, and the gate records why the token failed.
        foreach (string operation in new[] { "symbol", "rename-symbol", "references", "list-symbols", "control-flow", "call-graph", "format-map", "export-project" })
        {
            AccessVerdict v = await Check(gate, operation, token: "Bearer abc.def");
            Assert.False(v.Allowed, operation);
            Assert.Equal(401, v.StatusCode);
            Assert.Equal("Jeton de licence absent, invalide ou expiré.", v.Reason);
        }
        Assert.Equal(Licensing.TokenFailure.BadSignature, gate.LastFailure);
        Assert.Equal(401, (await Check(gate, "decompile", "structure")).StatusCode);
    }

    [Fact]
    public async Task EmptyViewIsServedInFullOnlyWhenNoBodyWasRead()
    {
        using var gate = DesktopGate();
        AccessVerdict unread = await gate.CheckAsync(new AccessContext("decompile", "s", _ => null, bodyRead: false), default);
        Assert.True(unread.Allowed);
        Assert.Equal("", unread.Restriction);
    }

    [Fact]
    public void TransportJsonOmitsDefaultsAndRestoresThemOnRead()
    {
        // Only NodeId differs from its default, so it is the only property written.
        var response = new ResolveAddressResponse { NodeId = "n1" };
        string json = Encoding.UTF8.GetString(TransportJson.Serialize(response));
        Assert.Equal("{\"NodeId\":\"n1\"}", json);
        ResolveAddressResponse back = TransportJson.Deserialize<ResolveAddressResponse>(Encoding.UTF8.GetBytes(json))!;
        // The defaults that come back are -1 and "unmapped", not zero and null, so reading keeps
        // the type's own initial values.
        Assert.Equal(-1, back.Line);
        Assert.Equal("unmapped", back.Target);
        // Malformed JSON yields null rather than an exception.
        Assert.Null(TransportJson.Deserialize<ResolveAddressResponse>(Encoding.UTF8.GetBytes("{oops")));
    }

    [Fact]
    public void GunzipEnforcesItsBound()
    {
        // The bound applies to the unpacked length and is inclusive: 10,000 bytes pass a limit of
        // 10,000 and fail a limit of 9,999.
        byte[] raw = new byte[10_000];
        byte[] packed = TransportJson.Gzip(raw);
        Assert.Equal(raw, TransportJson.Gunzip(new MemoryStream(packed), 10_000));
        Assert.Throws<InvalidOperationException>(() => TransportJson.Gunzip(new MemoryStream(packed), 9_999));
    }

    [Fact]
    public async Task JsonRoundTripKeepsEveryValueOfTheEngineAnswers()
    {
        string sample = TestApp.Sample();
        using var engine = new Stubs.Engine.SourceEngine();
        // Every answer passes through JSON serialisation and back before it reaches the test, so
        // any value lost in transport shows up against the engine's direct answer.
        var tripped = new JsonRoundTripDecompilerService(engine);
        OpenDocumentResponse opened = await tripped.OpenDocumentAsync(new OpenDocumentRequest { Path = sample });
        Assert.Equal("", opened.Error);
        // Fields too: a value the JSON contract drops shows up as a difference.
        var all = new JsonSerializerOptions { IncludeFields = true };
        var children = new GetChildrenRequest { DocumentId = opened.DocumentId, NodeId = "o|Form1" };
        GetChildrenResponse nodes = await tripped.GetChildrenAsync(children);
        Assert.Contains(nodes.Nodes, n => n.Name == "Bump");
        Assert.Equal(JsonSerializer.Serialize(await engine.GetChildrenAsync(children), all), JsonSerializer.Serialize(nodes, all));
        foreach (var node in nodes.Nodes.Where(n => n.Views.Length > 0).Prepend(new TreeNodeDto { Id = "o|Form1" }))
        {
            var decompile = new DecompileRequest { DocumentId = opened.DocumentId, NodeId = node.Id };
            DecompileResponse code = await tripped.DecompileAsync(decompile);
            Assert.NotEmpty(code.Code!.Lines);
            Assert.Equal(JsonSerializer.Serialize(await engine.DecompileAsync(decompile), all), JsonSerializer.Serialize(code, all));
        }
    }

    [Fact]
    public async Task InMemoryAnchorEnforcesTheTransferCooldown()
    {
        var anchors = new AncrageEnMemoire();
        var t0 = DateTimeOffset.UnixEpoch;
        var day = TimeSpan.FromHours(24);
        Assert.Equal("a", (await anchors.AncrerOuLireAsync("L", "a", t0)).Device);
        // A second device reads the existing anchor instead of replacing it.
        Assert.Equal("a", (await anchors.AncrerOuLireAsync("L", "b", t0)).Device);
        Assert.True((await anchors.TransfererAsync("L", "b", t0, day)).Transfere);
        // The cooldown runs from the transfer at t0: an hour later the move to c is refused with
        // Disponible at t0 plus 24 hours, and at exactly that instant it succeeds.
        ResultatTransfert early = await anchors.TransfererAsync("L", "c", t0.AddHours(1), day);
        Assert.False(early.Transfere);
        Assert.Equal(t0 + day, early.Disponible);
        Assert.True((await anchors.TransfererAsync("L", "c", t0 + day, day)).Transfere);
    }

    [Fact]
    public void MachineIdentityFallsBackToAPersistentPosteFile()
    {
        // MachineIdentity memoises per process: load a fresh copy of 003 to see its first call.
        var context = new System.Runtime.Loader.AssemblyLoadContext("machine", isCollectible: true);
        var type = context.LoadFromAssemblyPath(typeof(MachineIdentity).Assembly.Location).GetType(typeof(MachineIdentity).FullName!)!;
        // A new temp folder under a fresh GUID, so no poste.txt from an earlier run can be read
        // back.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string id = (string)type.GetMethod("GetMachineId")!.Invoke(null, new object[] { dir })!;
        Assert.Equal("fichier", type.GetProperty("Source")!.GetValue(null));
        Assert.Equal(id, File.ReadAllText(Path.Combine(dir, "poste.txt")));
        Assert.True(MachineIdentity.ValidateId(id));
        // Normalizing the upper-cased id gives the original back, so a generated id is already in
        // normalized form.
        Assert.Equal(id, MachineIdentity.NormalizeId(id.ToUpperInvariant()));
        context.Unload();
    }
}
