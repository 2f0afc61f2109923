using System.Collections.Generic;
using System.Globalization;
using App.Icons;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks;

public static class BlockSlicer
{
    public sealed class SliceLayout
    {
        public SliceLayout(Dictionary<int, string[]> parBloc, int blocsAvecUneAdresse, int blocsSansAdresse, int lignesDecompilees, bool pcode = false)
        {
            Pcode = pcode;
            ByBlock = parBloc;
            BlocksWithAddress = blocsAvecUneAdresse;
            BlocksWithoutAddress = blocsSansAdresse;
            DisassemblyLines = lignesDecompilees;
        }

        public bool Pcode { get; }

        public IReadOnlyDictionary<int, string[]> ByBlock { get; }

        /// <summary>
        /// Counts blocks that received a slice; a block whose key matches no listing line is
        /// counted neither here nor in BlocksWithoutAddress.
        /// </summary>
        public int BlocksWithAddress { get; }

        public int BlocksWithoutAddress { get; }

        public int DisassemblyLines { get; }
    }

    public static SliceLayout BuildByAddress(ControlFlowGraphDto graph, CodeDto code)
    {
        return Build(graph, code, static b => b.Address is { } a ? a : null, pcode: false);
    }

    public static SliceLayout BuildByPcodeOffset(ControlFlowGraphDto graph, CodeDto code)
    {
        // The offset is converted to uint and then widened to the ulong key that the slicing
        // compares against listing addresses.
        return Build(graph, code, static b => b.PcodeOffset is { } o ? (uint)o : null, pcode: true);
    }

    private static SliceLayout Build(ControlFlowGraphDto graph, CodeDto code, System.Func<ControlFlowBlockDto, ulong?> addressOf, bool pcode)
    {
        var result = new Dictionary<int, string[]>();
        // With no graph, no code or an empty listing, no slice is made and every block counts as
        // without address; e.g. 5 blocks and null code give 0 sliced, 5 without address, 0 lines.
        if (graph is null || code is null || code.Lines.Length == 0)
        {
            return new SliceLayout(result, 0, graph?.Blocks.Length ?? 0, code?.Lines.Length ?? 0, pcode);
        }

        var rangees = LineByAddress(code);
        var attribuees = new List<(ulong Adresse, int Id)>();
        var sansAdresse = 0;
        foreach (var block in graph.Blocks)
        {
            var adresse = addressOf(block);
            if (adresse is { } a)
            {
                attribuees.Add((a, block.Id));
            }
            else
            {
                sansAdresse++;
            }
        }
        // Sorting by key, then by id, lets the end search look only at later entries; blocks with
        // equal keys both start at the same line and so get identical slices.
        attribuees.Sort((x, y) => x.Adresse != y.Adresse ? x.Adresse.CompareTo(y.Adresse) : x.Id.CompareTo(y.Id));

        for (var i = 0; i < attribuees.Count; i++)
        {
            var rangee = IndexExact(rangees, attribuees[i].Adresse);
            if (rangee < 0)
            {
                continue;
            }

            var fin = code.Lines.Length;
            for (var apres = i + 1; apres < attribuees.Count; apres++)
            {
                var suivant = IndexExact(rangees, attribuees[apres].Adresse);
                if (suivant > rangee)
                {
                    fin = suivant; break;
                }
            }

            // A block id seen twice keeps the slice from its first, lower-keyed entry.
            if (fin <= rangee || result.ContainsKey(attribuees[i].Id))
            {
                continue;
            }

            var avec = new string[fin - rangee];
            for (var k = 0; k < avec.Length; k++)
            {
                avec[k] = code.Lines[rangee + k];
            }
            result[attribuees[i].Id] = avec;
        }

        return new SliceLayout(result, result.Count, sansAdresse, code.Lines.Length, pcode);
    }

    /// <summary>
    /// Collects (address, line) pairs from "address" segments parsed as hexadecimal, ordered by
    /// line. A line is claimed by its first address segment even if that segment's text then fails
    /// to parse, and out-of-range segments are dropped.
    /// </summary>
    private static List<(ulong Address, int Line)> LineByAddress(CodeDto code)
    {
        var rows = new List<(ulong Address, int Line)>();
        var seen = new HashSet<int>();
        foreach (var seg in code.Segments)
        {
            if (seg.Role != "address" || seg.Line < 0 || seg.Line >= code.Lines.Length || !seen.Add(seg.Line))
            {
                continue;
            }

            var ligne = code.Lines[seg.Line];
            if (seg.Start >= 0 && seg.Start + seg.Length <= ligne.Length
                && ulong.TryParse(ligne.Substring(seg.Start, seg.Length).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var adresse))
            {
                rows.Add((adresse, seg.Line));
            }
        }
        rows.Sort((x, y) => x.Line.CompareTo(y.Line));
        return rows;
    }

    /// <summary>
    /// The scan stops at the first row whose address is not below the key, so it relies on
    /// addresses rising with line number; e.g. rows (0x10, 2) and (0x20, 5) with key 0x18 stop at
    /// 0x20 and give -1.
    /// </summary>
    private static int IndexExact(List<(ulong Address, int Line)> rows, ulong address)
    {
        foreach (var row in rows)
        {
            if (row.Address >= address)
            {
                return row.Address == address ? row.Line : -1;
            }
        }
        return -1;
    }
}

public static class FlowText
{
    /// <summary>
    /// Gives the text to show after a block, or null when the terminator is unknown or a needed
    /// edge or target label is missing; for "return" the caller's text comes back unchanged.
    /// </summary>
    public static string? RenderTerminator(ControlFlowGraphDto graph, ControlFlowBlockDto block, string leRetourne)
    {
        switch (block.Terminator)
        {
            case "return":
                return leRetourne;

            case "jump":
            {
                // A jump prefers an edge of kind "unconditional" and otherwise takes the block's
                // first outgoing edge of any kind.
                var suite = Cible(graph, block.Id, "unconditional")
                    ?? Cible(graph, block.Id);
                return suite is null ? null : "GoTo " + suite;
            }
            case "branch":
            {
                var si = Cible(graph, block.Id, "true");
                var non = Cible(graph, block.Id, "false");
                if (si is null || non is null)
                {
                    return null;
                }
                // An empty condition shows as "?", e.g. "If ? Then GoTo L2 Else GoTo L3".
                var garde = block.Condition.Length != 0 ? block.Condition : "?";
                return "If " + garde + " Then GoTo " + si + " Else GoTo " + non;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Edges are scanned in order and the first match wins; the result is the target block's Label,
    /// or null when no block has that id.
    /// </summary>
    private static string? Cible(ControlFlowGraphDto graph, int from, string kind)
    {
        foreach (var edge in graph.Edges)
        {
            if (edge.From == from && edge.Kind == kind)
            {
                return Libelle(graph, edge.To);
            }
        }
        return null;
    }

    private static string? Cible(ControlFlowGraphDto graph, int from)
    {
        foreach (var edge in graph.Edges)
        {
            if (edge.From == from)
            {
                return Libelle(graph, edge.To);
            }
        }
        return null;
    }

    private static string? Libelle(ControlFlowGraphDto graph, int id)
    {
        foreach (var b in graph.Blocks)
        {
            if (b.Id == id)
            {
                return b.Label;
            }
        }
        return null;
    }
}

public static class SliceNotes
{
    /// <summary>
    /// Joins two localized parts: a summary carrying the sliced-block and listing-line counts, then
    /// a "complete" text when no block lacked a key or a "partial" text carrying that count. The
    /// Pcode flag picks the pcode variant of each key.
    /// </summary>
    public static string DescribeSlices(BlockSlicer.SliceLayout result)
    {
        var resume = result.Pcode
            ? Localizer.Translate("slices.note.pcode", result.BlocksWithAddress, result.DisassemblyLines)
            : Localizer.Translate("slices.note", result.BlocksWithAddress, result.DisassemblyLines);
        return resume
            + " " + (result.BlocksWithoutAddress == 0
                ? (result.Pcode ? Localizer.Translate("slices.note.complete.pcode") : Localizer.Translate("slices.note.complete"))
                : (result.Pcode ? Localizer.Translate("slices.note.partial.pcode", result.BlocksWithoutAddress) : Localizer.Translate("slices.note.partial", result.BlocksWithoutAddress)));
    }
}
