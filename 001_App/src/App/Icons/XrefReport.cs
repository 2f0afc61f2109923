using System.Globalization;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Icons;

/// <summary>
/// One-shot, headless report of the cross-reference engine.
///
/// Lists the direct callers of every procedure of a binary and the coverage of
/// the scan. Optionally it shows the references of one named procedure
/// (<c>--of</c>) and of the token at a given position (<c>--at</c>).
/// </summary>
internal static class XrefReport
{
    /// <param name="args">The whole argv; <c>args[1]</c> is the binary.</param>
    public static async Task<int> RunAsync(string[] args)
    {
        // Callers must pass at least two arguments; args[0] is not read here.
        var binaryPath = args[1];
        // The third argument names the output file only when it is not an option: "bin out.txt
        // --of A.B" writes out.txt, while "bin --of A.B" prints to the console only.
        var outFile = args.Length >= 3 && !args[2].StartsWith("--") ? args[2] : null;
        var objectName = (string?)null;
        var callSites = new List<string>();
        // The bound stops one short of the end so args[i + 1] always exists; a trailing "--of"
        // without a value is ignored, a repeated --of keeps the last value, and each --at adds
        // another spec.
        for (var i = 2; i < args.Length - 1; i++)
        {
            if (args[i] == "--of") objectName = args[i + 1];
            else if (args[i] == "--at") callSites.Add(args[i + 1]);
        }

        var output = new System.Text.StringBuilder();
        // Lines end with an explicit '\n' rather than Environment.NewLine, so the file gets the
        // same line endings everywhere.
        void Line(string text = "") => output.Append(text).Append('\n');

        // The using declaration disposes the service when the method returns, including the early
        // return after a failed open.
        using var service = PathHelpers.OpenDecompilerService();

        var info = await service.GetInfoAsync(CancellationToken.None);
        Line($"contrat {info.ContractVersion} — moteur {info.EngineVersion}");
        Line($"capacités : {string.Join(", ", info.Capabilities)}");
        // This only reports whether the capability is advertised; the reference queries below run
        // either way.
        Line($"capacité « xrefs » annoncée : {(info.Capabilities.Contains("xrefs") ? "OUI" : "non")}");
        Line($"binaire : {binaryPath}");
        Line();

        var open = await service.OpenDocumentAsync(new OpenDocumentRequest { Path = binaryPath }, CancellationToken.None);
        // Responses signal success with an empty Error string, the same test used for every later
        // response.
        if (open.Error != "")
        {
            Line($"ÉCHEC {open.Error} : {open.Message}");
            return Write(output, outFile, 1);
        }

        // OwnerId is the name of the nearest ancestor that is not a folder or member group;
        // top-level procedures get the document's DisplayName.
        var procedures = new List<(string OwnerId, TreeNodeDto Node)>();
        await CollectProceduresAsync(service, open.DocumentId, open.RootNodeId, open.DisplayName, procedures);

        Line($"===== APPELANTS DIRECTS, MÉTHODE PAR MÉTHODE ({procedures.Count} méthodes) =====");
        Line();

        var calledElsewhere = 0;
        ReferenceCoverageDto? coverage = null;
        foreach (var (ownerId, node) in procedures)
        {
            var refs = await service.GetReferencesAsync(new GetReferencesRequest
            {
                DocumentId = open.DocumentId,
                NodeId = node.Id,
            }, CancellationToken.None);

            if (refs.Error != "")
            {
                Line($"  ! {ownerId}.{node.Name} : {refs.Error} — {refs.Message}");
                continue;
            }
            // Only the first successful response's coverage is kept, and the section below prints
            // it as the whole document's figures without comparing it to later responses.
            coverage ??= refs.Coverage;

            // Callers are distinct NodeIds, so three references coming from two procedures print
            // "2 appelant(s), 3 occurrence(s)".
            var callers = refs.References.Select(r => r.NodeId).Distinct().Count();
            if (callers > 0)
            {
                calledElsewhere++;
            }
            Line($"  {ownerId + "." + node.Name,-32} @0x{node.Address:X8}  {refs.Coverage.TargetCallSites,3} site(s), {callers,2} appelant(s), {refs.References.Length,2} occurrence(s)");
        }

        Line();
        Line($"→ {calledElsewhere} méthode(s) sur {procedures.Count} ont AU MOINS un appelant direct.");

        // ===================== COUVERTURE =====================
        if (coverage is { Method: "rendered-call-sites" })
        {
            // Symbol matching over rendered text has no machine code, so the call and byte
            // counters of the other branch are not printed.
            Line();
            Line("===== COUVERTURE (document entier) =====");
            Line($"  moyen employé              : {coverage.Method}   ← pas de code machine : appariement par SYMBOLE");
            Line($"  procédures reconstruites   : {coverage.CallersScanned}   ← par cible interrogée");
            Line($"  liste exhaustive ?         : {Bool(coverage.Complete)}");
            Line("  (les comptes d'appels DIRECTS/INDIRECTS et d'octets de code n'ont pas d'objet sur ce");
            Line("   binaire : il ne contient aucune instruction machine.)");
        }
        else if (coverage is not null)
        {
            // The four destination counters should add up to DirectCallSites; with 40 direct sites
            // and 30 + 5 + 3 + 1 = 39 the report shows a gap of 1.
            var attributed = coverage.AttributedCallSites + coverage.RuntimeCallSites
                           + coverage.ApiCallSites + coverage.UnattributedCallSites;
            Line();
            Line("===== COUVERTURE (document entier) =====");
            Line($"  méthodes balayées          : {coverage.ScannedMethods}");
            Line($"  appels DIRECTS vus         : {coverage.DirectCallSites}");
            Line($"    → méthode localisée      : {coverage.AttributedCallSites}   ← les SEULS listables");
            Line($"    → runtime MSVBVM60       : {coverage.RuntimeCallSites}");
            Line($"    → API Declare            : {coverage.ApiCallSites}");
            Line($"    → adresse sans méthode   : {coverage.UnattributedCallSites}   ← trou de localisation");
            Line(attributed == coverage.DirectCallSites
                ? $"    somme des destinations   : {attributed}   (= total, le compte boucle)"
                : $"    somme des destinations   : {attributed}   ⚠ ÉCART DE {coverage.DirectCallSites - attributed}");
            Line($"  instructions d'appel INDIRECT : {coverage.IndirectCallSites + coverage.ImportCallSites}");
            Line($"    → sans cible statique    : {coverage.IndirectCallSites}   ← JAMAIS attribués (vtable, pointeurs)");
            Line($"    → par un slot d'IMPORT   : {coverage.ImportCallSites}   ← runtime/API, hors de ce binaire");
            Line($"  octets de code examinés    : {coverage.ScannedCodeBytes} / {coverage.CodeBytes}   ← le reste n'a pas été LU (bourrage, thunks, procédures non localisées)");
            Line($"  liste exhaustive ?         : {Bool(coverage.Complete)}");
        }

        // ===================== SITE D'APPEL UNIQUE (--at) =====================
        // --at reçoit « Objet.Méthode:ligne:colonne », coordonnées 1-basées.
        if (objectName is not null)
        {
            Line();
            Line($"===== {objectName} =====");
            // FirstOrDefault over value tuples yields a default tuple with a null Node when
            // nothing matches, which the next check relies on; with duplicate names the first in
            // tree order wins.
            var found = procedures.FirstOrDefault(p => p.OwnerId + "." + p.Node.Name == objectName);
            if (found.Node is null)
            {
                Line("(introuvable)");
            }
            else
            {
                var refs = await service.GetReferencesAsync(new GetReferencesRequest
                {
                    DocumentId = open.DocumentId,
                    NodeId = found.Node.Id,
                }, CancellationToken.None);
                Dump(Line, refs);
            }
        }

        foreach (var spec in callSites)
        {
            Line();
            Line($"===== {spec} =====");
            var columnAt = spec.LastIndexOf(':');
            var splitAt = columnAt > 0 ? spec.LastIndexOf(':', columnAt - 1) : -1;
            if (splitAt <= 0
                || !int.TryParse(spec.Substring(splitAt + 1, columnAt - splitAt - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var coordinateLine)
                || !int.TryParse(spec.Substring(columnAt + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var coordinateColumn))
            {
                Line("(--at attend « Objet.Méthode:ligne:colonne », coordonnées 1-basées)");
                continue;
            }

            var qualifiedName = spec[..splitAt];
            var proc = procedures.FirstOrDefault(p => p.OwnerId + "." + p.Node.Name == qualifiedName);
            if (proc.Node is null)
            {
                Line("(introuvable)");
                continue;
            }

            var decompile = await service.DecompileAsync(new DecompileRequest
            {
                DocumentId = open.DocumentId,
                NodeId = proc.Node.Id,
            }, CancellationToken.None);
            if (decompile.Error != "" || decompile.Code is null)
            {
                Line($"(rendu impossible : {decompile.Error})");
                continue;
            }

            // Coordinates become 0-based; only the line is range-checked, and an out-of-range
            // column simply finds no segment below.
            var line0 = coordinateLine - 1;
            var column0 = coordinateColumn - 1;
            if (line0 < 0 || line0 >= decompile.Code.Lines.Length)
            {
                Line("(ligne hors du texte rendu)");
                continue;
            }
            Line($"texte visé   : « {decompile.Code.Lines[line0]} »");

            // Le segment SOUS le curseur.
            var segment = decompile.Code.Segments.FirstOrDefault(
                s => s.Line == line0 && column0 >= s.Start && column0 < s.Start + s.Length);
            // Segments cover the half-open range [Start, Start + Length): Start 4 and Length 3
            // cover 0-based columns 4 to 6, that is 1-based columns 5 to 7.
            if (segment is null)
            {
                Line("(aucun segment ne couvre cette position)");
                continue;
            }

            // Start and Length index into the rendered line, so the substring shows exactly the
            // token that matched.
            Line($"segment      : « {decompile.Code.Lines[line0].Substring(segment.Start, segment.Length)} »  rôle={segment.Role}  " +
                 $"SymbolId={(segment.SymbolId.Length == 0 ? "(aucun)" : segment.SymbolId)}");

            if (segment.SymbolId.Length == 0)
            {
                Line("(ce lexème ne désigne aucune entité connue du moteur)");
                continue;
            }

            // Querying by SymbolId instead of NodeId lets the token be any entity the engine
            // identifies, not only a procedure node.
            var querySite = await service.GetReferencesAsync(new GetReferencesRequest
            {
                DocumentId = open.DocumentId,
                SymbolId = segment.SymbolId,
            }, CancellationToken.None);
            Dump(Line, querySite);
        }

        // Only reached after a successful open; the early return above has no document to close.
        await service.CloseDocumentAsync(new CloseDocumentRequest { DocumentId = open.DocumentId }, CancellationToken.None);
        return Write(output, outFile, 0);
    }

    /// <summary>
    /// Depth-first, pre-order walk that issues one GetChildrenAsync call per node with children. A
    /// procedure is added before its own children are visited, and it becomes their owner because
    /// only folders and member groups pass the current owner down.
    /// </summary>
    private static async Task CollectProceduresAsync(
        IDecompilerService service,
        string documentId,
        string nodeId,
        string ownerId,
        List<(string OwnerId, TreeNodeDto Node)> output)
    {
        var children = await service.GetChildrenAsync(new GetChildrenRequest
        {
            DocumentId = documentId,
            NodeId = nodeId,
        }, CancellationToken.None);

        foreach (var child in children.Nodes)
        {
            if (NodeKinds.IsProcedure(child.Kind))
            {
                output.Add((ownerId, child));
            }

            // Folders and member groups keep the current owner name; any other
            // parent node becomes the owner of its children.
            var isMemberGroup = child.Kind == "folder" || NodeKinds.IsMemberGroup(child.Kind);
            if (child.HasChildren)
            {
                // Children are awaited one after another, so the list keeps tree order, which the
                // "first match wins" lookups depend on.
                await CollectProceduresAsync(service, documentId, child.Id,
                    isMemberGroup ? ownerId : child.Name, output);
            }
        }
    }

    /// <summary>
    /// Prints one reference response; shared by the --of and --at sections, which pass the report's
    /// Line function as the sink.
    /// </summary>
    private static void Dump(Action<string> line, GetReferencesResponse refs)
    {
        // A refused or failed query has no fields to show, only its reason.
        if (refs.Error != "")
        {
            line($"  ! {refs.Error} — {refs.Message}");
            return;
        }
        line("SymbolId     : " + refs.SymbolId);
        line("Kind         : " + refs.Kind);
        line("OwnerNodeId  : " + refs.OwnerNodeId);
        // Any method other than "rendered-call-sites" is labelled as machine call sites.
        var machine = refs.Coverage.Method != "rendered-call-sites";
        line($"Couverture   : {refs.Coverage.Method}, complète = {Bool(refs.Coverage.Complete)}, {refs.Coverage.TargetCallSites} site(s) {(machine ? "machine" : "d'appel dans le RENDU")}, {refs.Coverage.CallersScanned} procédure(s) décompilée(s), {refs.Coverage.Unidentified} occurrence(s) SANS identité (mêmes lettres, non listées)");
        line("");
        foreach (var reference in refs.References)
        {
            // A negative Line marks a reference found by address rather than in rendered text;
            // otherwise the 0-based line and column are shown 1-based.
            var location = reference.Line < 0
                ? $"@0x{reference.Address:X8}  |  {reference.Text}"
                : $"ligne {(reference.Line + 1).ToString(CultureInfo.InvariantCulture)}, col {reference.Column + 1}  |  {reference.Text}";
            line($"  [{reference.Kind}] {reference.ObjectName}.{reference.NodeName}  " + location + "   → NodeId " + reference.NodeId);
        }
        // An empty result still prints a marker so the section is never blank.
        if (refs.References.Length == 0)
        {
            line("  (aucune)");
        }
        line("");
        foreach (var diagnostic in refs.Diagnostics)
        {
            line($"[{diagnostic.Severity}] {diagnostic.Code} — {diagnostic.Message}");
        }
    }

    /// <summary>
    /// Three states: null means the engine could not establish the answer, which is reported apart
    /// from a proven false.
    /// </summary>
    private static string Bool(bool? value) => value switch
    {
        true => "OUI (prouvé)",
        false => "NON (prouvé)",
        null => "NON ÉTABLIE",
    };

    /// <summary>
    /// Writes the report to the optional file (UTF-8 without BOM), then to the
    /// console, and returns the given exit code.
    /// </summary>
    private static int Write(System.Text.StringBuilder output, string? outFile, int code)
    {
        var text = output.ToString();
        if (outFile is not null)
        {
            try
            {
                // A failed write does not change the exit code; the error is appended to the
                // console text instead.
                File.WriteAllText(outFile, text, new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                text += $"\n(écriture de {outFile} impossible : {ex.Message})\n";
            }
        }
        // Console errors are swallowed so the exit code is still returned when no console is
        // attached.
        try { Console.Out.Write(text); Console.Out.Flush(); } catch { /* no console */ }
        return code;
    }
}
