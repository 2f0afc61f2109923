using System.Text;
using JallaNex.Decompiler.Service.AspNetCore;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks;

/// <summary>
/// Outil « cfg » : ouvre un binaire VB6 et localise ses procédures. Il vide le graphe
/// de l'une d'elles (« --of NOM ») ou résume celui de toutes (« --all »).
/// Le 2e argument positionnel est le FICHIER DE SORTIE.
/// </summary>
internal static class ReportRunner
{
    public static async Task<int> RunAsync(string[] args)
    {
        // Requires at least two arguments; args[1] is the binary path, and args[0] is never read
        // here.
        var binary = args[1];

        // The 2nd positional argument, when it is not an option, names the output file.
        string? target = args.Length >= 3 && !args[2].StartsWith("--") ? args[2] : null;
        // Because the loop stops one short of the end, a trailing "--of" with no value is ignored,
        // and with no break a later "--of" overrides an earlier one: "x.exe out.txt --of A --of B"
        // selects B.
        string? of = null;
        var dumpAll = Array.IndexOf(args, "--all") >= 0;
        for (var i = 2; i < args.Length - 1; i++)
        {
            if (args[i] == "--of")
            {
                of = args[i + 1];
            }
        }

        var report = new StringBuilder();
        // Every report line ends in a bare '\n', whatever the platform's newline is.
        void Line(string text = "") => report.Append(text).Append('\n');
        // Compares against target, the output-file argument, so that a procedure name given in
        // that position can be caught: target "Main" matches "Form1.Main" through the ".Main"
        // suffix, and also matches "Main" exactly.
        bool Match((string Name, string NodeId) m) =>
            string.Equals(m.Name, target, StringComparison.OrdinalIgnoreCase) || m.Name.EndsWith("." + target, StringComparison.OrdinalIgnoreCase);

        using var service = PathHelpers.OpenDecompilerService();
        IDecompilerService decompiler = service;
        var info = await decompiler.GetInfoAsync();
        Line($"contrat {info.ContractVersion} — moteur {info.EngineVersion}");
        Line("capacité « control-flow » annoncée : "
            + (Array.Exists(info.Capabilities, cap => cap == "control-flow") ? "OUI" : "non"));
        Line("binaire : " + binary);
        Line();

        var opened = await decompiler.OpenDocumentAsync(new OpenDocumentRequest { Path = binary });
        // The service reports success with an empty Error string; no document was opened, so there
        // is nothing to close before returning 1.
        if (opened.Error != "")
        {
            Line($"ÉCHEC {opened.Error} : {opened.Message}");
            return WriteReport(report.ToString(), target, 1);
        }

        var procs = await ProceduresOf(decompiler, opened.DocumentId);
        // Only when no --of was given: if the would-be output path names a procedure, the run
        // stops with code 2 and writes no report at all, not even to the console.
        if (target is not null && of is null && procs.Any(Match))
        {
            Console.Error.WriteLine(
                $"« {target} » est une PROCÉDURE de ce document, pas un fichier de sortie : le 2e argument positionnel est le fichier où écrire. Pour cibler une procédure, écrivez « --of {target} ». Rien n'a été écrit.");
            await decompiler.CloseDocumentAsync(new CloseDocumentRequest { DocumentId = opened.DocumentId });
            return 2;
        }

        Line($"{procs.Count} procédure(s) localisée(s).");
        Line();

        if (dumpAll)
        {
            Line("── TOUTES LES PROCÉDURES ──────────────────────────────────────────────────────");
            Line($"{"PROCÉDURE",-40} {"BLOCS",6} {"ARÊTES",7} {"BOUCLES",8} {"ARRIÈRE",8} {"ISOLÉS",7} STRUCTURÉ");
            // These counters count procedures, not loops or blocks: a procedure with three loops
            // adds one to withLoops.
            var withLoops = 0;
            var withUnreachable = 0;
            var nonStructured = 0;
            var refused = 0;
            var blockTotal = 0;
            foreach (var proc in procs)
            {
                // Issues one control-flow request per procedure, in list order; a refusal becomes
                // a row of dashes, and the loop goes on to the next procedure.
                var response = await decompiler.GetControlFlowAsync(new GetControlFlowRequest { DocumentId = opened.DocumentId, NodeId = proc.NodeId });
                if (response.Error != "" || response.Graph is null)
                {
                    refused++;
                    Line($"{Short(proc.Name, 40),-40} {"—",6} {"—",7} {"—",8} {"—",8} {"—",7} refus {response.Error}");
                    continue;
                }

                var g = response.Graph;
                // blockTotal sums blocks over accepted graphs only; refused procedures add nothing
                // to it.
                blockTotal += g.Blocks.Length;
                if (g.Loops > 0)
                {
                    withLoops++;
                }

                if (g.UnreachableBlocks > 0)
                {
                    withUnreachable++;
                }

                if (!g.Structured)
                {
                    nonStructured++;
                }

                Line($"{Short(proc.Name, 40),-40} {g.Blocks.Length,6} {g.Edges.Length,7} {g.Loops,8} {g.BackEdges,8} {g.UnreachableBlocks,7} {(g.Structured ? "oui" : "NON")}");
            }

            Line();
            Line($"total blocs : {blockTotal}   avec boucle(s) : {withLoops}   avec bloc(s) isolé(s) : {withUnreachable}   non structurées : {nonStructured}   refusées : {refused}");
        }
        else
        {
            // With --of, the procedure is looked up in the list; without it, the first procedure
            // holding a loop is taken, else the first one.
            string? nodeId = null;
            string? name = null;
            // The --of lookup uses the same exact-or-".suffix" test as Match, case-insensitively,
            // and takes the first hit in tree order.
            if (of is not null)
            {
                foreach (var proc in procs)
                {
                    if (string.Equals(proc.Name, of, StringComparison.OrdinalIgnoreCase)
                        || proc.Name.EndsWith("." + of, StringComparison.OrdinalIgnoreCase))
                    {
                        nodeId = proc.NodeId;
                        name = proc.Name;
                        break;
                    }
                }

                // Reports the miss, closes the document and exits with 1.
                if (nodeId is null)
                {
                    Line($"procédure « {of} » introuvable.");
                    await decompiler.CloseDocumentAsync(new CloseDocumentRequest { DocumentId = opened.DocumentId });
                    return WriteReport(report.ToString(), target, 1);
                }
            }
            else
            {
                foreach (var proc in procs)
                {
                    // Each probe fetches a full graph, and the procedure that is chosen is fetched
                    // again below, so its graph is requested twice.
                    var probe = await decompiler.GetControlFlowAsync(new GetControlFlowRequest { DocumentId = opened.DocumentId, NodeId = proc.NodeId });
                    if (probe.Error == "" && probe.Graph is not null && probe.Graph.Loops > 0)
                    {
                        nodeId = proc.NodeId;
                        name = proc.Name;
                        break;
                    }
                }

                // Falls back to the first procedure when no graph shows a loop, including when
                // every probe failed.
                if (nodeId is null && procs.Count > 0)
                {
                    nodeId = procs[0].NodeId;
                    name = procs[0].Name;
                }
            }

            // Reached only without --of and with an empty procedure list, since a failed --of
            // lookup has already returned.
            if (nodeId is null)
            {
                Line("aucune procédure localisée.");
                await decompiler.CloseDocumentAsync(new CloseDocumentRequest { DocumentId = opened.DocumentId });
                return WriteReport(report.ToString(), target, 1);
            }

            var response = await decompiler.GetControlFlowAsync(new GetControlFlowRequest { DocumentId = opened.DocumentId, NodeId = nodeId });
            if (response.Error != "" || response.Graph is null)
            {
                Line($"ÉCHEC {response.Error} : {response.Message}");
                await decompiler.CloseDocumentAsync(new CloseDocumentRequest { DocumentId = opened.DocumentId });
                return WriteReport(report.ToString(), target, 1);
            }

            Line($"── {name} ───────────────────────────────────────────────────────────────");
            Line($"nœud     : {response.NodeId}");
            // A native address is shown as 8 uppercase hex digits, for example 0x00401A2C.
            Line($"adresse  : {(response.Address.HasValue ? $"0x{response.Address.Value:X8}" : "—")}");
            Line($"note     : {response.Graph.Note}");
            foreach (var d in response.Diagnostics)
            {
                Line($"  [{d.Severity}] {d.Code} — {d.Message}");
            }

            Line();

            foreach (var block in response.Graph.Blocks)
            {
                var tags = new List<string>();
                if (block.IsEntry) { tags.Add("ENTRÉE"); }
                if (block.IsLoopHeader) { tags.Add("EN-TÊTE DE BOUCLE"); }
                if (block.IsRegionRoot) { tags.Add("section étiquetée"); }
                if (!block.Reachable) { tags.Add("ISOLÉ"); }
                // Location preference: a native address (@0x plus 8 digits), else a P-code offset
                // (+0x plus 4 digits), else "@—"; the tags follow in the fixed order entry, loop
                // header, labelled section, isolated.
                Line($"[{block.Id}] {block.Label}{(block.Address.HasValue ? $"  @0x{block.Address.Value:X8}" : block.PcodeOffset.HasValue ? $"  +0x{block.PcodeOffset.Value:X4} (P-code)" : "  @—")}  ({block.Terminator}){(tags.Count > 0 ? "  " + string.Join(", ", tags) : "")}");
                foreach (var line in block.Lines)
                {
                    Line($"      {line}");
                }

                // A block with an empty Condition gets no "?" line.
                if (block.Condition.Length != 0)
                {
                    Line($"      ? {block.Condition}");
                }

                // Scans the whole edge array once per block to list that block's outgoing edges,
                // keeping their array order.
                foreach (var edge in response.Graph.Edges.Where(e => e.From == block.Id))
                {
                    Line($"      → [{edge.To}] {edge.Kind}{(edge.BackEdge ? "  (ARRIÈRE)" : "")}");
                }

                Line();
            }
        }

        // The document is closed before the report is written, so a write failure cannot leave it
        // open.
        await decompiler.CloseDocumentAsync(new CloseDocumentRequest { DocumentId = opened.DocumentId });
        return WriteReport(report.ToString(), target, 0);
    }

    /// <summary>Liste des procédures : FORM → membres → procédures.</summary>
    private static async Task<List<(string Name, string NodeId)>> ProceduresOf(IDecompilerService s, string documentId)
    {
        // Walks four levels: the children of "root", their children taken as forms, and under each
        // form either member groups, whose children are procedures, or direct procedure nodes; any
        // other kind is skipped.
        var procs = new List<(string, string)>();
        var members = await ChildrenOf(s, documentId, "root");
        foreach (var section in members)
        {
            var forms = await ChildrenOf(s, documentId, section.Id);
            foreach (var form in forms)
            {
                var groups = await ChildrenOf(s, documentId, form.Id);
                foreach (var group in groups)
                {
                    if (NodeKinds.IsMemberGroup(group.Kind))
                    {
                        foreach (var p in await ChildrenOf(s, documentId, group.Id))
                        {
                            // Member procedures are named form.group_proc: form "Form1", group
                            // "Command1" and procedure "Click" give "Form1.Command1_Click".
                            procs.Add(($"{form.Name}.{group.Name}_{p.Name}", p.Id));
                        }

                        // Skips the procedure test so that a member group is never also listed as
                        // a procedure itself.
                        continue;
                    }

                    if (NodeKinds.IsProcedure(group.Kind))
                    {
                        procs.Add(($"{form.Name}.{group.Name}", group.Id));
                    }
                }
            }
        }

        return procs;
    }

    private static async Task<TreeNodeDto[]> ChildrenOf(IDecompilerService s, string documentId, string nodeId)
    {
        var response = await s.GetChildrenAsync(new GetChildrenRequest { DocumentId = documentId, NodeId = nodeId });
        // A failed child request yields an empty array, so that branch adds no procedures; a
        // failure at "root" leaves the whole list empty.
        return response.Error == "" ? response.Nodes : Array.Empty<TreeNodeDto>();
    }

    private static string Short(string text, int width)
    {
        if (text is null)
        {
            return "";
        }

        // Keeps the result at width characters: a 45-character name at width 40 becomes its first
        // 39 characters plus "…". width must be at least 1.
        return text.Length > width ? text[..(width - 1)] + "…" : text;
    }

    /// <summary>
    /// Imprime le rapport et, s'il y a un fichier de sortie, l'y écrit à la place. L'écriture est à
    /// l'intérieur du try : si elle échoue, le rapport est imprimé et aucun résultat n'est perdu.
    /// </summary>
    private static int WriteReport(string report, string? file, int code)
    {
        // With no output file, the report goes to standard output and code is returned unchanged.
        if (file is null)
        {
            Console.Out.Write(report);
            return code;
        }

        try
        {
            // Writes UTF-8 without a byte-order mark and replaces any existing file.
            File.WriteAllText(file, report, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"écriture de « {file} » impossible : {ex.Message} — le rapport est imprimé ci-dessous, rien n'est perdu.");
            Console.Out.Write(report);
            // A failed write turns a success code 0 into 2, while an earlier failure code such as
            // 1 is kept.
            return code != 0 ? code : 2;
        }

        return code;
    }
}
