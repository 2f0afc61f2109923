/*
 * Drives the object-browser service the way a client would and builds a plain-text report of what
 * it returns. RunAsync reads the capability list and opens the binary. With --warm, it first
 * requests the source view of every procedure that CollectProceduresAsync finds. It then calls
 * BrowseLibrariesAsync twice: without a LibraryId for the inventory, and with the selected
 * library's Id for its classes. All output accumulates in one StringBuilder, and every exit path
 * goes through WriteReport, which chooses a file or stdout and settles the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Bookmarks;
using JallaNex.Decompiler.Service.AspNetCore;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>
/// Probe de l'onglet « Navigateur d'objets » : pilote le service comme le ferait un client — <c>ServiceInfo</c> (le
/// contrat annonce-t-il <c>object-browser</c> ?), <c>OpenDocument</c>, <c>BrowseLibraries</c> (inventaire), puis
/// <c>BrowseLibraries</c> avec <c>LibraryId</c> (les classes de la bibliothèque demandée par <c>--lib</c>, sinon du premier projet).
/// </summary>
internal static class Program
{
    public static async Task<int> RunAsync(string[] args)
    {
        // args[0] is not read here, and args[1] must hold the binary path.
        var binaryPath = args[1];
        // The third argument counts as the output file only when it does not start with "--". For
        // example, with args {x, a.exe, --lib, Foo}, outFile stays null and the report goes to
        // stdout.
        string? outFile = args.Length >= 3 && !args[2].StartsWith("--") ? args[2] : null;
        string? libraryName = null, className = null;
        var warm = Array.IndexOf(args, "--warm") >= 0;
        // The loop stops one short of the end so that args[i + 1] always exists, which means a
        // trailing --lib with no value is ignored. A later --lib or --class overrides an earlier
        // one.
        for (var i = 2; i < args.Length - 1; i++)
        {
            if (args[i] == "--lib") libraryName = args[i + 1];
            else if (args[i] == "--class") className = args[i + 1];
        }
        var output = new StringBuilder();
        // Lines end with '\n' whatever Environment.NewLine is, because StringBuilder.AppendLine is
        // not used.
        void AppendLine(string text = "") => output.Append(text).Append('\n');

        // The using declaration disposes the service when RunAsync returns, including on the early
        // failure returns.
        using var gated = PathHelpers.OpenDecompilerService();
        var service = (IDecompilerService)gated;

        var info = await service.GetInfoAsync();
        AppendLine($"contrat {info.ContractVersion} — moteur {info.EngineVersion}");
        AppendLine($"capacité « object-browser » annoncée : {(info.Capabilities.Contains("object-browser") ? "OUI" : "non")}");
        AppendLine($"binaire : {binaryPath}");
        AppendLine();

        var opened = await service.OpenDocumentAsync(new OpenDocumentRequest { Path = binaryPath });
        // An empty Error string means success. Any other value ends the run with exit code 1 and
        // writes the report built so far.
        if (opened.Error != "") { AppendLine($"ÉCHEC {opened.Error} : {opened.Message}"); return WriteReport(output, outFile, 1); }

        // Each procedure is requested once in source view. Only successful replies are counted,
        // and failures are neither listed nor fatal.
        if (warm)
        {
            var decompiled = 0;
            foreach (var nodeId in await CollectProceduresAsync(service, opened.DocumentId))
            {
                var result = await service.DecompileAsync(new DecompileRequest
                { DocumentId = opened.DocumentId, NodeId = nodeId, View = "source" });
                if (result.Error == "") decompiled++;
            }
            AppendLine($"préchauffage : {decompiled} procédure(s) décompilée(s) — les TypeLibs externes ne se chargent qu'alors.");
            AppendLine();
        }

        var inventory = await service.BrowseLibrariesAsync(new BrowseLibrariesRequest { DocumentId = opened.DocumentId });   // pas de LibraryId => l'inventaire
        if (inventory.Error != "") { AppendLine($"ÉCHEC {inventory.Error} : {inventory.Message}"); return WriteReport(output, outFile, 1); }

        AppendLine("── BIBLIOTHÈQUES ──────────────────────────────────────────────────────────────");
        AppendLine($"{"NATURE",-9} {"NOM",-12} {"DISPONIBLE",-11} DESCRIPTION / EMPLACEMENT");
        foreach (var library in inventory.Libraries)
            AppendLine($"{library.Kind,-9} {Truncate(library.Name, 12),-12} {(library.Available ? "oui" : "NON"),-11} {library.Description}  [{library.Location}]");
        foreach (var diagnostic in inventory.Diagnostics) AppendLine($"  [{diagnostic.Severity}] {diagnostic.Code} — {diagnostic.Message}");
        AppendLine();

        // Without --lib, the first library whose Kind is "project" is chosen. With --lib, names
        // are compared ignoring case and the first match wins.
        var selected = libraryName == null
            ? inventory.Libraries.FirstOrDefault(lib => lib.Kind == "project")              // par défaut : un projet de l'utilisateur, si l'inventaire en offre un
            : inventory.Libraries.FirstOrDefault(lib => string.Equals(lib.Name, libraryName, StringComparison.OrdinalIgnoreCase));
        if (selected == null) { AppendLine($"bibliothèque « {libraryName} » absente de l'inventaire."); return WriteReport(output, outFile, 1); }

        var browsed = await service.BrowseLibrariesAsync(new BrowseLibrariesRequest { DocumentId = opened.DocumentId, LibraryId = selected.Id });
        if (browsed.Error != "") { AppendLine($"ÉCHEC {browsed.Error} : {browsed.Message}"); return WriteReport(output, outFile, 1); }
        // The classes are read from this second reply rather than from the inventory entry. First
        // throws if the reply lacks the requested Id.
        var loaded = browsed.Libraries.First(lib => lib.Id == selected.Id);
        AppendLine($"── {loaded.Name} ({loaded.Kind}) — {loaded.Description}");
        AppendLine($"   contenu chargé : {(loaded.ClassesLoaded ? "oui" : "NON")} — {loaded.Classes.Length} classe(s)");
        foreach (var diagnostic in browsed.Diagnostics) AppendLine($"  [{diagnostic.Severity}] {diagnostic.Code} — {diagnostic.Message}");
        AppendLine();

        var printedMembers = 0;
        foreach (var cls in loaded.Classes)
        {
            // --class filters classes by name, ignoring case. Without it, every class gets a
            // summary line but no member lines.
            if (className != null && !string.Equals(cls.Name, className, StringComparison.OrdinalIgnoreCase)) continue;
            AppendLine($"  {cls.Kind,-10} {cls.Name}" + (cls.Iid.Length != 0 ? $"   iid={cls.Iid}" : "") +
                (cls.NodeId.Length != 0 ? $"   nœud={cls.NodeId}" : "") + (cls.HasCode ? "   [a du code]" : "") + $"   {cls.Members.Length} membre(s)");
            if (className == null) continue;
            foreach (var member in cls.Members)
            {
                printedMembers++;
                // A negative Key prints a dash. Otherwise the key is shown with at least four hex
                // digits, so 10 prints clé=0x000A.
                AppendLine($"      {member.Kind,-13} {(member.Key < 0 ? "clé=—" : "clé=0x" + member.Key.ToString("X4")),-11} {member.Declaration}");
            }
        }
        if (className != null) AppendLine($"   → {printedMembers} membre(s) imprimé(s).");
        AppendLine();
        AppendLine("── TOTAUX ─────────────────────────────────────────────────────────────────────");
        // The totals cover every class of the library, even when --class narrowed the listing
        // above.
        AppendLine($"classes : {loaded.Classes.Length}   membres : {loaded.Classes.Sum(cls => cls.Members.Length)}");
        // Classes are grouped by exact Kind and the groups are sorted ordinally, so the order does
        // not depend on the current culture.
        foreach (var group in loaded.Classes.GroupBy(cls => cls.Kind, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
            AppendLine($"  {group.Key,-11} {group.Count()}");

        await service.CloseDocumentAsync(new CloseDocumentRequest { DocumentId = opened.DocumentId });
        return WriteReport(output, outFile, 0);
    }

    /// <summary>Les identifiants des procédures du document : depuis la racine, redescendre chaque nœud qui a des enfants et garder ce qui est
    /// reconnu comme procédure. Sert au préchauffage seul.</summary>
    private static async Task<List<string>> CollectProceduresAsync(IDecompilerService service, string documentId)
    {
        var procedures = new List<string>();
        async Task WalkNodesAsync(string nodeId)
        {
            // The walk is depth-first, and procedures keep the order in which they are visited. A
            // node whose children cannot be listed is skipped silently along with its whole
            // subtree.
            var children = await service.GetChildrenAsync(new GetChildrenRequest { DocumentId = documentId, NodeId = nodeId });
            if (children.Error != "") return;
            foreach (var node in children.Nodes)
            {
                if (NodeKinds.IsProcedure(node.Kind)) procedures.Add(node.Id);
                if (node.HasChildren) await WalkNodesAsync(node.Id);
            }
        }
        // The walk starts from the node id "root".
        await WalkNodesAsync("root");
        return procedures;
    }

    /// <summary>
    /// Keeps maxLength - 1 characters and adds an ellipsis, so the result is exactly maxLength
    /// long. With 12, a 15-character name becomes 11 characters plus "…". Null gives an empty
    /// string, and maxLength must be at least 1 for non-empty text.
    /// </summary>
    private static string Truncate(string text, int maxLength) => text is null ? "" : text.Length > maxLength ? text[..(maxLength - 1)] + "…" : text;

    /// <summary>Écrit le rapport dans <c>outFile</c>, ou sur stdout s'il est nul. Si l'écriture échoue, le rapport est imprimé sur
    /// stdout et le code vaut 2 quand il aurait valu 0, pour ne pas masquer l'échec.</summary>
    private static int WriteReport(StringBuilder report, string? outFile, int exitCode)
    {
        var text = report.ToString();
        if (outFile == null) { Console.Out.Write(text); return exitCode; }
        // UTF8Encoding(false) writes the file without a byte-order mark.
        try { File.WriteAllText(outFile, text, new UTF8Encoding(false)); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"écriture de « {outFile} » impossible : {ex.Message} — le rapport est imprimé ci-dessous, rien n'est perdu.");
            Console.Out.Write(text);
            return exitCode != 0 ? exitCode : 2;
        }
        return exitCode;
    }
}
