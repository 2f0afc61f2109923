using System.Net;
using System.Net.Sockets;
using App.Core;
using App.Icons;
using Bookmarks;
using JallaNex.Decompiler.Service.AspNetCore;
using JallaNex.Decompiler.Service.Contract.Dto;
using JallaNex.Decompiler.Service.Remote;
using Licensing;

namespace Tests;

// The five tools through the program's Main on the sample, and the rules of the engine factory.
// No licence exists: every licensed operation comes back refused by the gate.
public class CliTests
{
    /// <summary>
    /// Stdout and stderr go to the same writer, so the returned text holds both in the order they
    /// were written. The finally restores the original writers even when Main throws, so later
    /// tests do not write into a stale capture.
    /// </summary>
    private static (int Code, string Text) Run(params string[] args)
    {
        TextWriter stdout = Console.Out, stderr = Console.Error;
        var captured = new StringWriter();
        Console.SetOut(captured);
        Console.SetError(captured);
        try { return (Startup.Main(args), captured.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    [Fact]
    public void CfgListsTheProceduresAndGivesEachRefusedGraphARowOfDashes()
    {
        string sample = TestApp.Sample();
        string report = sample + ".cfg.txt";
        // With a report path and --all, the command exits 0 even though every graph is refused,
        // because refusals become rows of the report.
        Assert.Equal(0, Run("cfg", sample, report, "--all").Code);
        string[] lines = File.ReadAllLines(report);
        Assert.Contains("5 procédure(s) localisée(s).", lines);
        // Assert.Equal compares sequences, so this also fixes the order of the refused rows.
        Assert.Equal(new[] { "Form1.Form_Load", "Form1.cmdGo_Click", "Form1.tmrTick_Timer", "Form1.mnuQuit_Click", "Form1.Bump" },
            lines.Where(l => l.EndsWith(" refus licence_required")).Select(l => l.Split(' ')[0]));
        // A refused row is the name padded to 40 characters, then a dash in each metric column,
        // then the refusal code.
        Assert.Contains("Form1.Bump".PadRight(40) + "      —       —        —        —       — refus licence_required", lines);
        Assert.Contains("total blocs : 0   avec boucle(s) : 0   avec bloc(s) isolé(s) : 0   non structurées : 0   refusées : 5", lines);

        // With only the sample given, the refusal fails the command with exit 1, and the last line
        // carries the code, the reason and the HTTP status in parentheses.
        var (code, text) = Run("cfg", sample);
        Assert.Equal(1, code);
        Assert.EndsWith("ÉCHEC licence_required : Jeton de licence absent, invalide ou expiré. (401)\n", text);
        // An output file named like a procedure is refused: exit 2, nothing written.
        Assert.Equal(2, Run("cfg", sample, "Form1.Bump").Code);
        // The path is relative, so this checks that nothing was created in the current directory.
        Assert.False(File.Exists("Form1.Bump"));
    }

    [Fact]
    public void ProbeListsTheLibrariesAndTheMembersOfOneClass()
    {
        string sample = TestApp.Sample();
        string report = sample + ".probe.txt";
        // The expected lines below are bounded by newlines, so each one must appear as a whole
        // line of the report.
        Assert.Equal(0, Run("probe", sample, report, "--class", "Form1").Code);
        string text = File.ReadAllText(report);
        Assert.Contains("\nproject   Form1        oui         Projet du document Form1.frm  [" + sample + "]\n", text);
        Assert.Contains("\ntypelib   MSCOMCTL     NON         MSCOMCTL.OCX {831FDD16-0C5C-11D2-A9FC-0000F8754DA1}#2.0#0  [MSCOMCTL.OCX]\n", text);
        // The form's member count on this line matches the printed total checked at the end.
        Assert.Contains("\n  form       Form1   nœud=o|Form1   [a du code]   18 membre(s)\n", text);
        Assert.Contains("\n      method        clé=—       Private Function Bump(ByVal value As Long, Optional ByVal stepBy As Long = 1) As Long\n", text);
        Assert.Contains("\n   → 18 membre(s) imprimé(s).\n", text);
    }

    [Fact]
    public void XrefReportsEachRefusedProcedureAndStillSucceeds()
    {
        string sample = TestApp.Sample();
        var (code, text) = Run("xref", sample, "--at", "Form1.Bump:3:9");
        Assert.Equal(0, code);
        // Each refused procedure gives one line starting "  ! Form1.", so five lines means one per
        // procedure and none missing.
        string[] refused = text.Split('\n').Where(l => l.StartsWith("  ! Form1.")).ToArray();
        Assert.Equal(5, refused.Length);
        Assert.All(refused, l => Assert.Contains(" : licence_required — Jeton de licence absent", l));
        Assert.Contains("→ 0 méthode(s) sur 5 ont AU MOINS un appelant direct.", text);
        // --at reads the previewed source to find the token under the position.
        Assert.Contains("segment      : « i »  rôle=symbol  SymbolId=s|", text);
        // The refused query under the token shows its reason, not empty fields.
        Assert.Contains("|DB6\n  ! licence_required — Jeton de licence absent", text);
        Assert.DoesNotContain("Couverture   :", text);
    }

    [Fact]
    public void RenameShowsThePreviewAndIsRefusedAtTheSymbol()
    {
        string sample = TestApp.Sample();
        string output = sample + ".rename.txt";
        // The command exits 0 even though the rename is refused at the symbol; the refusal shows
        // in the output file, and no RENOMMÉ line is written.
        Assert.Equal(0, Run("rename", sample, "--show", "Form1.Bump", "--at", "Form1.Bump:3:9=j", "--out", output).Code);
        string text = File.ReadAllText(output);
        Assert.Contains("----- AVANT : Form1.Bump -----\nPrivate Function Bump(", text);
        // The preview ends after the For line and is marked by a VB comment line.
        Assert.Contains("\n    For i = 1 To stepBy\n' … aperçu", text);
        Assert.Contains("  segment    : « i »  rôle=symbol", text);
        Assert.Contains("\n  ! licence_required : Jeton de licence absent, invalide ou expiré. (401)\n", text);
        Assert.DoesNotContain("RENOMMÉ", text);

        // Without the column the --at value does not parse, so the command stops with exit 2 and
        // prints only the expected format.
        var (code, error) = Run("rename", sample, "--at", "Form1.Bump:3=j");
        Assert.Equal(2, code);
        Assert.Equal("--at attend « Objet.Méthode:ligne:colonne=NouveauNom ».", error.Trim());
    }

    [Fact]
    public void NoticesAuditFindsOnlyTheTestHostUncovered()
    {
        // The report is written into the sample's folder.
        string output = Path.Combine(Path.GetDirectoryName(TestApp.Sample())!, "notices.txt");
        // The test folder ships xunit and the test host, which no notice covers.
        Assert.Equal(1, Run("notices", output).Code);
        string text = File.ReadAllText(output);
        Assert.StartsWith("MENTIONS DES COMPOSANTS TIERS", text);
        Assert.Contains("Avalonia — MIT", text);
        // Uncovered files are listed on lines starting with four spaces and "! ". l[6..] drops
        // those six characters, and TrimEnd removes a CR left by CRLF line ends.
        string[] unlisted = text.Split('\n').Where(l => l.StartsWith("    ! ")).Select(l => l[6..].TrimEnd('\r')).ToArray();
        Assert.Contains("xunit.core.dll", unlisted);
        Assert.DoesNotContain(unlisted, f => Path.GetFileName(f).StartsWith("Avalonia") || Path.GetFileName(f).StartsWith("libSkiaSharp")
            || f is "SkiaSharp.dll" or "JallaNex.dll" or "StubEngine.dll" or "Licensing.dll");
    }

    [Fact]
    public async Task EngineChoiceAndLicenceGateFollowTheirRules()
    {
        string sample = TestApp.Sample();
        // With no --engine, the method returns null and no message key, meaning the command line
        // makes no choice.
        Assert.Null(EngineSettings.FromCommandLine(new[] { sample }, out string? key, out string? detail));
        Assert.Null(key);
        Assert.False(EngineSettings.FromCommandLine(new[] { "--engine", "local" }, out key, out _)!.IsRemote);
        Assert.Null(key);
        EngineSettings remote = EngineSettings.FromCommandLine(new[] { "--engine", "http://127.0.0.1:5099" }, out key, out _)!;
        Assert.True(remote.IsRemote);
        Assert.Equal("http://127.0.0.1:5099", remote.Url);
        // An invalid value also returns null, but it sets the key and the offending text as the
        // detail.
        Assert.Null(EngineSettings.FromCommandLine(new[] { "--engine", "nonsense" }, out key, out detail));
        Assert.Equal(("log.engine.arg.invalid", "nonsense"), (key, detail));
        // --engine given last with nothing after it gives the same key with an empty detail.
        Assert.Null(EngineSettings.FromCommandLine(new[] { sample, "--engine" }, out key, out detail));
        Assert.Equal(("log.engine.arg.invalid", ""), (key, detail));

        // The choice is kept in the settings file; none stored means the local engine.
        string file = Path.Combine(Path.GetDirectoryName(sample)!, "engine.txt");
        // The file does not exist yet, so the local engine is chosen.
        Assert.False(EngineSettings.FromSettings(new SettingsStore(file)).IsRemote);
        var store = new SettingsStore(file);
        // Writes the choice, saves it, and then reads it back through a fresh store to prove it
        // was persisted.
        remote.WriteTo(store);
        store.Save();
        EngineSettings back = EngineSettings.FromSettings(new SettingsStore(file));
        Assert.Equal((true, remote.Url), (back.IsRemote, back.Url));

        // Null, or entries that are all blank, count as no keys; the program's shipped keys count.
        Assert.False(EngineSettings.HasPublicKeys(null));
        Assert.False(EngineSettings.HasPublicKeys(new[] { "", " " }));
        Assert.True(EngineSettings.HasPublicKeys(PathHelpers.ClesDeLicence));

        // No licence file: no licence, and the local engine's gate refuses the licensed operations.
        Assert.Null(Licence.Status);
        Assert.Equal("", Licence.LicenceId);
        var english = LanguageCatalog.Available.Single(l => l.Language == "en").Keys.ToHashSet();
        // Each LicenceFailure value, plus null for no failure, must map to a status key that the
        // English catalog has.
        Assert.All(Enum.GetValues<LicenceFailure>().Select(f => (LicenceFailure?)f).Append(null), s => Assert.Contains(Licence.StatusKey(s), english));
        // Without a licence, the local engine comes wrapped in the gate. Browsing children passes
        // with an empty Error, while symbol and control-flow queries return licence_required.
        using var local = Assert.IsType<GatedDecompilerService>(new EngineSettings(false, "").CreateService(null, null));
        OpenDocumentResponse opened = await local.OpenDocumentAsync(new OpenDocumentRequest { Path = sample });
        GetChildrenResponse children = await local.GetChildrenAsync(new GetChildrenRequest { DocumentId = opened.DocumentId, NodeId = opened.RootNodeId });
        Assert.Equal("", children.Error);
        Assert.NotEmpty(children.Nodes);
        Assert.Equal("licence_required", (await local.GetSymbolAsync(new SymbolInfoRequest { DocumentId = opened.DocumentId, SymbolId = "s" })).Error);
        Assert.Equal("licence_required", (await local.GetControlFlowAsync(new GetControlFlowRequest { DocumentId = opened.DocumentId, NodeId = "o|Form1" })).Error);
    }

    [Fact]
    public async Task RemoteEngineSendsTheTokenAsBearerAndTheDevice()
    {
        TestApp.Sample();
        // Listening on port 0 lets the system pick a free port, which is read and released, then
        // used for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        // The wait for the request starts before the client call is made and is awaited after it.
        Task<HttpListenerContext> received = listener.GetContextAsync();
        // The token provider returns "tok", which must arrive as a Bearer Authorization header.
        using var remote = Assert.IsType<HttpDecompilerService>(new EngineSettings(true, address).CreateService(() => "tok", null));
        Task<GetChildrenResponse> answer = remote.GetChildrenAsync(new GetChildrenRequest());
        HttpListenerContext context = await received;
        Assert.Equal("Bearer tok", context.Request.Headers["Authorization"]);
        Assert.Equal(EngineSettings.Device(), context.Request.Headers["X-Decompiler-Device"]);
        // Closing with the default status and an empty body lets the client's call finish; its
        // result is not checked.
        context.Response.Close();
        await answer;
    }
}
