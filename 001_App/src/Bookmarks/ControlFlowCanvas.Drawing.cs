/*
 * Paints the laid-out graph onto an Avalonia drawing context in unzoomed coordinates, with Render
 * calling these methods in order: separator, edges, then blocks. A forward edge leaves from a
 * point under its source that EdgeStart spreads by the edge's place among its siblings. It ends at
 * the top centre of the target under a downward arrow. Long forward edges and back edges run
 * through vertical lanes whose x origins come from AssignLanes and PlaceBlocks.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using App.Icons;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks
{
public sealed partial class ControlFlowCanvas {
    /// <summary>
    /// Dashed rule across the layout at the y PlaceBlocks stored above the first all-unreachable
    /// band, with a localized caption just under it.
    /// </summary>
    private void DrawUnreachableSeparator(DrawingContext dc, Typeface tf)
    {
        var dashPen = new Pen(UnreachableBrush, 1.0, new DashStyle([4, 4], 0));
        dc.DrawLine(dashPen, new Point(MarginX, unreachableSeparatorY), new Point(extent.Width - MarginX, unreachableSeparatorY));

        var lbl = new FormattedText(Localizer.Translate("cfg.canvas.unreachable"), global::System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, tf, 11, UnreachableBrush);
        dc.DrawText(lbl, new Point(MarginX, unreachableSeparatorY + 4));
    }

    private void DrawBlock(DrawingContext dc, BlockVisual node, Typeface tf)
    {
        var dto = node.Block;

        var borderBrush = !dto.Reachable ? UnreachableBrush
                        : dto.IsEntry ? EntryBorderBrush
                        : dto.IsLoopHeader ? LoopHeaderBorderBrush
                        : BlockBorderBrush;

        // Selection overrides the border with a thicker pen; otherwise unreachable blocks get a
        // dashed border, and their colour outranks entry and loop-header colours.
        var pen = dto.Id == selectedBlockId
            ? new Pen(SelectedBorderBrush, 2.5)
            : !dto.Reachable
                ? new Pen(borderBrush, 1.4, new DashStyle([4, 3], 0))
                : new Pen(borderBrush, 1.4);

        dc.DrawRectangle(BlockFillBrush, pen, node.Bounds, 3, 3);

        double tx = node.Bounds.X + BlockPadding;
        double ty = node.Bounds.Y + BlockPadding - 2;

        var ccName = new FormattedText(node.Title, global::System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(tf.FontFamily, weight: FontWeight.SemiBold), FontSize, TitleBrush);
        dc.DrawText(ccName, new Point(tx, ty));

        if (node.AddressText.Length > 0)
        {
            var addr = new FormattedText(node.AddressText, global::System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                tf, 11, AddressBrush);
            dc.DrawText(addr, new Point(node.Bounds.Right - BlockPadding - addr.Width, ty + 1));
        }

        // Rows advance by LineH with a rule 2 units above the first body row, matching the height
        // RebuildLayout reserved for title, body and condition.
        ty += LineH;

        dc.DrawLine(new Pen(BlockBorderBrush),
            new Point(node.Bounds.X + 1, ty - 2),
            new Point(node.Bounds.Right - 1, ty - 2));
        ty += 2;

        foreach (var ln in node.BodyLines)
        {
            var t = new FormattedText(ln, global::System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, FontSize, BodyTextBrush);
            dc.DrawText(t, new Point(tx, ty));
            ty += LineH;
        }

        if (node.ConditionText.Length > 0)
        {
            var underline = new FormattedText(node.ConditionText, global::System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, FontSize, ConditionBrush);
            dc.DrawText(underline, new Point(tx, ty));
        }
    }

    /// <summary>
    /// Draws a forward edge between adjacent ranks: a single vertical line when start and target
    /// centres line up within half a unit, otherwise a vertical, horizontal, vertical elbow.
    /// </summary>
    private void DrawEdge(DrawingContext dc, ControlFlowGraphDto g, ControlFlowEdgeDto e, int ix, BlockVisual src, BlockVisual dst, Typeface tf)
    {
        var brush = EdgeBrush(e);
        var pen = new Pen(brush, 1.4);

        var start = EdgeStart(g, e, ix, src);
        var entry = new Point(dst.Bounds.Center.X, dst.Bounds.Top);

        if (Math.Abs(start.X - entry.X) < 0.5)
        {
            dc.DrawLine(pen, start, entry);
        }
        else
        {
            // The horizontal leg sits half the gap above the target, clamped to 10..23; example:
            // start.Y 100 and entry.Y 146 give ySeg 123. A gap under 10 would put it above the
            // start, so it is moved 6 below the start.
            double ySeg = entry.Y - Math.Min(23, Math.Max(10, (entry.Y - start.Y) / 2));
            if (ySeg < start.Y)
                ySeg = start.Y + 6;

            dc.DrawLine(pen, start, new Point(start.X, ySeg));
            dc.DrawLine(pen, new Point(start.X, ySeg), new Point(entry.X, ySeg));
            dc.DrawLine(pen, new Point(entry.X, ySeg), entry);
        }

        DrawArrowHead(dc, brush, entry, 0, 1);
        DrawEdgeLabel(dc, e, start, brush, tf);
    }

    /// <summary>
    /// Routes a forward edge that skips ranks through its own lane in the strip left of bandLeft,
    /// turning 16.1 units below the source and 16.1 above the target.
    /// </summary>
    private void DrawLongEdge(DrawingContext dc, ControlFlowGraphDto g, ControlFlowEdgeDto e, int ix, BlockVisual src, BlockVisual dst, int col, Typeface tf)
    {
        var brush = EdgeBrush(e);
        var pen = new Pen(brush, 1.4);

        // Column col sits at 26 + col * 13, so lanes 0, 1, 2 are at x 26, 39 and 52.
        double xBus = downLaneX + col * LaneWidth;
        var start = EdgeStart(g, e, ix, src);
        double yOut = src.Bounds.Bottom + 16.1;
        double yEnt = dst.Bounds.Top - 16.1;
        var entry = new Point(dst.Bounds.Center.X, dst.Bounds.Top);

        dc.DrawLine(pen, start, new Point(start.X, yOut));
        dc.DrawLine(pen, new Point(start.X, yOut), new Point(xBus, yOut));

        dc.DrawLine(pen, new Point(xBus, yOut), new Point(xBus, yEnt));

        dc.DrawLine(pen, new Point(xBus, yEnt), new Point(entry.X, yEnt));
        dc.DrawLine(pen, new Point(entry.X, yEnt), entry);

        DrawArrowHead(dc, brush, entry, 0, 1);
        DrawEdgeLabel(dc, e, start, brush, tf);
    }

    /// <summary>
    /// Back edges are dashed, start at the source's bottom centre instead of a spread point, and
    /// climb through lanes right of the rightmost block; the re-entry y never goes below 2.
    /// </summary>
    private void DrawBackEdge(DrawingContext dc, BlockVisual from, BlockVisual ent, int col)
    {
        var pen = new Pen(BackEdgeBrush, 1.5, new DashStyle([5, 3], 0));
        double xBus = backLaneX + col * LaneWidth;
        double yOut = from.Bounds.Bottom + 16.1;
        double yRe  = Math.Max(2, ent.Bounds.Top - 16.1);
        var start = new Point(from.Bounds.Center.X, from.Bounds.Bottom);
        var entry = new Point(ent.Bounds.Center.X, ent.Bounds.Top);

        dc.DrawLine(pen, start, new Point(start.X, yOut));
        dc.DrawLine(pen, new Point(start.X, yOut), new Point(xBus, yOut));
        dc.DrawLine(pen, new Point(xBus, yOut), new Point(xBus, yRe));
        dc.DrawLine(pen, new Point(xBus, yRe), new Point(entry.X, yRe));
        dc.DrawLine(pen, new Point(entry.X, yRe), entry);

        DrawArrowHead(dc, BackEdgeBrush, entry, 0, 1);
    }

    /// <summary>
    /// Only the kinds "true" and "false" get their own colours; any other kind uses the neutral
    /// brush.
    /// </summary>
    private static IBrush EdgeBrush(ControlFlowEdgeDto e) => e.Kind switch
    {
        "true"  => TrueEdgeBrush,
        "false" => FalseEdgeBrush,
        _       => OtherEdgeBrush,
    };

    /// <summary>
    /// Counts the edges sharing this edge's source and its position among them in array order, then
    /// spreads starts around the bottom centre. Example: three edges on a 150-wide block step by
    /// min(28, 50) = 28, giving -28, 0 and +28; a lone edge starts at the centre.
    /// </summary>
    private Point EdgeStart(ControlFlowGraphDto g, ControlFlowEdgeDto e, int ix, BlockVisual src)
    {
        int outgoingBefore = 0;
        int col            = 0;
        for (int i = 0; i < g.Edges.Length; i++)
        {
            if (g.Edges[i].From != e.From)
                continue;
            if (i == ix)
                col = outgoingBefore;
            outgoingBefore++;
        }

        double offset = outgoingBefore <= 1
            ? 0
            : (col - (outgoingBefore - 1) / 2.0) * Math.Min(28, src.Bounds.Width / 3);

        return new Point(src.Bounds.Center.X + offset, src.Bounds.Bottom);
    }

    /// <summary>
    /// Unconditional edges are unlabelled; "true" gets V and every other kind F, placed beside the
    /// start point.
    /// </summary>
    private void DrawEdgeLabel(DrawingContext dc, ControlFlowEdgeDto e, Point anchor, IBrush brush, Typeface tf)
    {
        if (e.Kind == "unconditional")
            return;

        string txt = e.Kind == "true" ? "V" : "F";
        var ft = new FormattedText(txt, global::System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(tf.FontFamily, weight: FontWeight.SemiBold), 11, brush);
        dc.DrawText(ft, new Point(anchor.X + 3, anchor.Y + 1));
    }

    /// <summary>
    /// Fills a triangle with its tip at pt, 7 units back along direction (ax, ay) and 4 to each
    /// side; every caller passes (0, 1), giving base corners at (x-4, y-7) and (x+4, y-7).
    /// </summary>
    private static void DrawArrowHead(DrawingContext dc, IBrush brush, Point pt, double ax, double ay)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            ctx.BeginFigure(pt, true);
            ctx.LineTo(new Point(pt.X - ax * 7 - ay * 4, pt.Y - ay * 7 - ax * 4));
            ctx.LineTo(new Point(pt.X - ax * 7 + ay * 4, pt.Y - ay * 7 + ax * 4));
            ctx.EndFigure(true);
        }
        dc.DrawGeometry(brush, null, geom);
    }
}
}
