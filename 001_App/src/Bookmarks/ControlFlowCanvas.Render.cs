/*
 * Paints the graph and turns pointer presses into selection. Layout stays unzoomed: measuring and
 * painting scale by zoom, and hit testing divides pointer positions by it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks
{
public sealed partial class ControlFlowCanvas {
    protected override Size MeasureOverride(Size availableSize)
    {
        return new Size(extent.Width * zoom, extent.Height * zoom);
    }

    /// <summary>
    /// The separator is drawn first and edges before blocks, so block fills cover edge ends.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        var g = graph;
        if (g == null)
            return;

        using (context.PushTransform(Matrix.CreateScale(zoom, zoom)))
        {
            var typeface = CreateTypeface();
            if (unreachableSeparatorY > 0)
                DrawUnreachableSeparator(context, typeface);

            for (int i = 0; i < g.Edges.Length; i++)
            {
                var e = g.Edges[i];
                if (!blocksById.TryGetValue(e.From, out var src) || !blocksById.TryGetValue(e.To, out var dst))
                    continue;
                // A back edge with no lane uses lane 0; a forward edge with a lane takes the long
                // route, the rest go direct.
                if (e.BackEdge)
                    DrawBackEdge(context, src, dst, edgeLanes.TryGetValue(i, out var col) ? col : 0);
                else if (edgeLanes.TryGetValue(i, out int downCol))
                    DrawLongEdge(context, g, e, i, src, dst, downCol, typeface);
                else
                    DrawEdge(context, g, e, i, src, dst, typeface);
            }

            foreach (var node in blocks)
                DrawBlock(context, node, typeface);
        }
    }

    /// <summary>
    /// A press on empty space clears the selection and raises BlockClicked with null; a double
    /// press on a block also raises BlockDoubleClicked.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        var hit = HitTest(new Point(p.X / zoom, p.Y / zoom));
        selectedBlockId = hit?.Block.Id ?? -1;
        InvalidateVisual();
        Focus();
        BlockClicked?.Invoke(this, hit?.Block);
        if (hit != null && e.ClickCount >= 2)
            BlockDoubleClicked?.Invoke(this, hit.Block);
    }

    /// <summary>
    /// Returns the first block in list order whose bounds contain the unzoomed point.
    /// </summary>
    private BlockVisual? HitTest(Point p)
    {
        foreach (var node in blocks)
            if (node.Bounds.Contains(p))
                return node;
        return null;
    }
}
}
