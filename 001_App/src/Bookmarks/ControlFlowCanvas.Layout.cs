/*
 * Turns the current graph into positioned block rectangles, lane columns and an overall extent,
 * all unzoomed. RebuildLayout resets the shared fields, then builds and sizes one BlockVisual per
 * block for the current view mode. It then runs ranking, in-rank ordering, lane assignment and
 * placement in that order, each step reading what the previous one wrote. Reachable blocks form
 * the main layers and unreachable ones are stacked in later ranks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using App.Icons;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks
{
public sealed partial class ControlFlowCanvas {
    private void RebuildLayout()
    {
        blocks.Clear();
        blocksById.Clear();
        edgeLanes.Clear();
        unreachableSeparatorY = -1;
        bandLeft = MarginX;
        extent = new Size();

        var g = graph;
        if (g == null || g.Blocks.Length == 0)
        {
            InvalidateMeasure();
            InvalidateVisual();
            return;
        }

        var typeface = CreateTypeface();

        foreach (var b in g.Blocks)
        {
            var node = new BlockVisual();
            node.Block = b;
            node.Title = b.Label;
            // Example: address 4096 shows as 0x00001000; blocks with no address show none.
            node.AddressText = b.Address != null ? "0x" + b.Address.Value.ToString("X8", global::System.Globalization.CultureInfo.InvariantCulture) : "";
            // Only Pseudocode mode shows the branch condition, prefixed with a question mark and
            // truncated like body rows.
            node.ConditionText = blockMode == ViewKind.Pseudocode && b.Condition.Length > 0 ? "? " + Truncate(b.Condition) : "";
            node.BodyLines = BuildBodyLines(b);

            double w = MeasureWidth(node.Title + "   " + node.AddressText, typeface, bold: true);
            foreach (var ln in node.BodyLines)
                w = Math.Max(w, MeasureWidth(ln, typeface, false));
            if (node.ConditionText.Length > 0)
                w = Math.Max(w, MeasureWidth(node.ConditionText, typeface, false));

            int lineCount = node.BodyLines.Length + (node.ConditionText.Length > 0 ? 1 : 0);
            // Height is a title row, one row per body or condition line, and 20 more; example: 3
            // body lines give 17.4 + 52.2 + 20 = 89.6. Width is at least 150.
            node.Bounds = new Rect(0, 0, Math.Max(150, w + 2 * BlockPadding), LineH + lineCount * LineH + 16 + 4);
            blocks.Add(node);
            blocksById[b.Id] = node;
        }

        AssignRanks(g);
        OrderWithinRanks(g);
        AssignLanes(g);
        PlaceBlocks(g);

        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Longest-path layering over forward edges, with at most one pass per block and an early stop
    /// when nothing changes. Edges from unreachable into reachable blocks are ignored, so dead code
    /// cannot push live blocks down. Example: A to B, A to C, B to C gives ranks 0, 1, 2.
    /// </summary>
    private void AssignRanks(ControlFlowGraphDto g)
    {
        foreach (var node in blocks)
            node.Rank = 0;

        var fwd = g.Edges.Where(e => !e.BackEdge).ToList();

        for (int pass = 0; pass < blocks.Count; pass++)
        {
            bool changed = false;
            foreach (var e in fwd)
            {
                if (!blocksById.TryGetValue(e.From, out var src) || !blocksById.TryGetValue(e.To, out var dst))
                    continue;
                if (!src.Block.Reachable && dst.Block.Reachable)
                    continue;
                if (dst.Rank < src.Rank + 1)
                {
                    dst.Rank = src.Rank + 1;
                    changed = true;
                }
            }
            if (!changed)
                break;
        }

        int maxMainLayer = 0;
        foreach (var node in blocks)
            if (node.Block.Reachable)
                maxMainLayer = Math.Max(maxMainLayer, node.Rank);

        // Dead ranks are shifted so their lowest becomes two past the deepest reachable rank;
        // example: deepest live rank 4 and dead ranks 1 to 3 become 6 to 8.
        int unreachableBase = maxMainLayer + 2;

        int minDeadLayer = int.MaxValue;
        foreach (var node in blocks)
            if (!node.Block.Reachable)
                minDeadLayer = Math.Min(minDeadLayer, node.Rank);

        if (minDeadLayer != int.MaxValue)
            foreach (var node in blocks)
                if (!node.Block.Reachable)
                    node.Rank = unreachableBase + (node.Rank - minDeadLayer);
    }

    /// <summary>
    /// Starts each rank in id order, then makes two top-down sweeps sorting every rank after the
    /// first by the mean order of its forward parents, ties by id. Each rank therefore sees its
    /// parents' already updated order.
    /// </summary>
    private void OrderWithinRanks(ControlFlowGraphDto g)
    {
        var sorted = blocks
            .GroupBy(n => n.Rank)
            .OrderBy(gr => gr.Key)
            .ToList();

        foreach (var layer in sorted)
        {
            int ord = 0;
            foreach (var node in layer.OrderBy(n => n.Block.Id))
                node.Order = ord++;
        }

        for (int pass = 0; pass < 2; pass++)
        {
            foreach (var layer in sorted.Skip(1))
            {
                var keyed = layer
                    .Select(n => (n, D: ComputeLaneAverage(n, g)))
                    .OrderBy(t => t.D)
                    .ThenBy(t => t.n.Block.Id)
                    .ToList();
                for (int k = 0; k < keyed.Count; k++)
                    keyed[k].n.Order = k;
            }
        }
    }

    /// <summary>
    /// Parents at orders 0 and 3 give 1.5; a block with no known forward parent keys on its own
    /// current Order.
    /// </summary>
    private double ComputeLaneAverage(BlockVisual node, ControlFlowGraphDto g)
    {
        var parentOrders = g.Edges
            .Where(e => e.To == node.Block.Id && !e.BackEdge)
            .Select(e => blocksById.TryGetValue(e.From, out var src) ? (double?)src.Order : null)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .ToList();
        return parentOrders.Count > 0 ? parentOrders.Average() : node.Order;
    }

    /// <summary>
    /// Back edges and forward edges spanning more than one rank get separate lane numbers, stored
    /// under the edge's index. Adjacent-rank edges get no entry, which tells Render to draw them
    /// direct.
    /// </summary>
    private void AssignLanes(ControlFlowGraphDto g)
    {
        edgeLanes.Clear();

        int retainN = 0;
        int downN = 0;
        for (int i = 0; i < g.Edges.Length; i++)
        {
            var e = g.Edges[i];
            if (!blocksById.TryGetValue(e.From, out var src) || !blocksById.TryGetValue(e.To, out var dst))
                continue;

            if (e.BackEdge)
                edgeLanes[i] = retainN++;
            else if (dst.Rank - src.Rank > 1)
                edgeLanes[i] = downN++;
        }

        downLaneX = MarginX;
        // Example: 3 long edges put blocks at 26 + 39 + 16 = 81; with none they start at 26.
        bandLeft = MarginX + downN * LaneWidth + (downN > 0 ? 16 : 0);
    }

    /// <summary>
    /// Bands start at y 26 and are centred within the widest band, offset by bandLeft. Blocks in a
    /// band are 34 apart in Order sequence, and each band's tallest block plus GapY sets the next
    /// y.
    /// </summary>
    private void PlaceBlocks(ControlFlowGraphDto g)
    {
        var sorted = blocks
            .GroupBy(n => n.Rank)
            .OrderBy(gr => gr.Key)
            .ToList();

        double bandTop = bandLeft;
        double y       = 26;

        var slotWidths = new Dictionary<int, double>();
        double maxBandWidth = 0;

        foreach (var band in sorted)
        {
            double w = band.Sum(n => n.Bounds.Width) + 34 * (band.Count() - 1);
            slotWidths[band.Key] = w;
            maxBandWidth = Math.Max(maxBandWidth, w);
        }

        foreach (var band in sorted)
        {
            double x = bandTop + (maxBandWidth - slotWidths[band.Key]) / 2;
            double h = 0;
            foreach (var node in band.OrderBy(n => n.Order))
            {
                node.Bounds = new Rect(x, y, node.Bounds.Width, node.Bounds.Height);
                x += node.Bounds.Width + 34;
                h = Math.Max(h, node.Bounds.Height);
            }

            // Set once, 23 units above the first all-unreachable band, and only when a reachable
            // block exists.
            if (unreachableSeparatorY < 0 && band.All(n => !n.Block.Reachable) && blocks.Any(n => n.Block.Reachable))
                unreachableSeparatorY = y - 23;

            y += h + GapY;
        }

        // Back-edge lanes start 18 right of the rightmost block; the width adds one LaneWidth per
        // back edge plus the margin.
        double mainRight = blocks.Count == 0 ? 0 : blocks.Max(n => n.Bounds.Right);
        int entryEdgeCount = g.Edges.Count(e => e.BackEdge);
        double sideX = mainRight + 18;
        backLaneX = sideX;

        double width  = sideX + entryEdgeCount * LaneWidth + MarginX;
        double height = y - GapY + 26;
        extent = new Size(width, height);
    }

    private string[] BuildBodyLines(ControlFlowBlockDto block)
    {
        switch (blockMode)
        {
            case ViewKind.Summary:
                return SummarizeInstructions(block);
            case ViewKind.Assembly:
            case ViewKind.PCode:
                // Assembly and PCode rows come from RawSlices; a missing dictionary or block entry
                // gives one localized placeholder row.
                if (rawSlices == null)
                    return ClipLines(new[] { Localizer.Translate(blockMode == ViewKind.Assembly ? "cfg.canvas.noasm" : "cfg.canvas.nopcode") });
                if (!rawSlices.TryGetValue(block.Id, out var slice))
                    return ClipLines(new[] { Localizer.Translate(blockMode == ViewKind.Assembly ? "cfg.canvas.noslice" : "cfg.canvas.noslice.pcode") });
                return ClipLines(slice);
            case ViewKind.VisualBasic:
                var lines = new List<string>(block.Lines);
                string? terminator = graph != null ? FlowText.RenderTerminator(graph, block, Localizer.Translate("cfg.vb.returns")) : null;
                if (terminator != null)
                    lines.Add(terminator);
                return ClipLines(lines);
            default:
                return ClipLines(block.Lines);
        }
    }

    /// <summary>
    /// Lists over 14 keep the first 13 rows and add one localized line with the remaining count;
    /// example: 20 lines give 13 plus a line carrying 7.
    /// </summary>
    private static string[] ClipLines(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
            return Array.Empty<string>();
        if (lines.Count <= MaxLinesPerBlock)
            return lines.Select(Truncate).ToArray();

        var head = lines.Take(13).Select(Truncate).ToList();
        head.Add("… " + Localizer.Translate("cfg.canvas.more", new object[] { lines.Count - 13 }));
        return head.ToArray();
    }

    private static string[] SummarizeInstructions(ControlFlowBlockDto block)
    {
        if (block.Lines.Length != 0)
            return new[] { Localizer.Translate("cfg.block.instructions", new object[] { block.Lines.Length }) };
        return Array.Empty<string>();
    }

    /// <summary>
    /// Over 68 characters becomes the first 67 plus an ellipsis, 68 in all.
    /// </summary>
    private static string Truncate(string text)
    {
        if (text.Length > TruncateLength)
            return text.Substring(0, 67) + "…";
        return text;
    }

    private static double LineH => 17.4;

    private static Typeface CreateTypeface() =>
        new Typeface(new FontFamily("Cascadia Mono,Consolas,monospace"), FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

    private static double MeasureWidth(string? text, Typeface tf, bool bold)
    {
        var ft = new FormattedText(text ?? "", global::System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            bold ? new Typeface(tf.FontFamily, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal) : tf, FontSize, BodyTextBrush);
        return ft.Width;
    }
}
}
