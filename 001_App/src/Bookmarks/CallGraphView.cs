/*
 * Lays out and paints a call graph as a custom Avalonia control. Setting Graph rebuilds the
 * layout: each node gets a box sized from its measured title and subtitle, and boxes are stacked
 * in rows by ascending depth, each row centered on the widest one. The resulting unscaled extent
 * feeds measuring. Render scales everything by zoom and finds edge endpoints through the id
 * lookup. Pointer presses and SelectNode share the picked id, which outlines one box and raises
 * the selection events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Icons;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Bookmarks;

/// <summary>
/// Kreslí <see cref="CallGraph"/>: uzly jako obdélníčky (název + doplňující
/// řádek) ve vrstvách podle hloubky volání, každá vrstva vycentrovaná
/// na šířku nejširší vrstvy; hrany jako svislé lomené čáry s šipkou,
/// váhy jako popisek hran.
/// </summary>
public sealed class CallGraphView : Control
{
    // Název je jedním řádkem (nezalamuje se).
    private const double PaddingX = 8, ColGap = 26, RowGap = 52, OuterPad = 24,
        TitleSize = 12;

    /// <summary>
    /// Brushes are immutable and static, so every instance shares them.
    /// </summary>
    private static readonly IBrush Paper = BRUSH("#252526"), Ink = BRUSH("#D4D4D4"),
        Title = BRUSH("#9CDCFE"), Badge = BRUSH("#5A6B7A"), BadgeText = BRUSH("#9A9A9A"),
        Edge = BRUSH("#7A7A7A"),
        Box = BRUSH("#3F3F46"), Focused = BRUSH("#4EC9B0"),
        Ext = BRUSH("#D7BA7D"), Picked = BRUSH("#007ACC");

    /// <summary>
    /// One text line is 17.4 units, so every box is 2 * 17.4 + 16 = 50.8 units tall.
    /// </summary>
    private static double LineH => 11.6 * 1.5;

    /// <summary>
    /// Boxes are kept in graph node order, which also sets paint order and hit-test priority.
    /// </summary>
    private readonly List<PlacedNode> placed = [];
    /// <summary>
    /// If two nodes share an id, the later box wins here, so edges attach to it, while both boxes
    /// stay in the placed list.
    /// </summary>
    private readonly Dictionary<string, PlacedNode> byId = new(StringComparer.Ordinal);
    private double zoom = 1;
    /// <summary>
    /// An empty string means no box is picked.
    /// </summary>
    private string picked = "";
    /// <summary>
    /// Layout size in unscaled units; zoom is applied only when measuring and rendering.
    /// </summary>
    private Size extent;

    public CallGraphView()
    {
        // Needed so the Focus call on pointer press can take keyboard focus.
        Focusable = true;
        ClipToBounds = false;
    }

    public CallGraph? Graph
    {
        get;
        set
        {
            field = value;
            // The old pick is cleared because its id may not exist in the new graph.
            picked = "";
            Relayout();
        }
    }

    public double Zoom
    {
        get => zoom;
        set
        {
            // Clamps to the range 0.3 to 3.0, so 5 becomes 3. Changes under 0.001 are ignored to
            // avoid needless re-measuring.
            var clamped = Math.Max(0.3, Math.Min(3.0, value));
            if (Math.Abs(clamped - zoom) < 0.001) return;
            zoom = clamped;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    public event EventHandler<CallGraphNode?>? NodeSelected;
    public event EventHandler<CallGraphNode>? NodeActivated;

    public int PlacedNodes => placed.Count;

    public Size Extent => extent;

    private void Relayout()
    {
        placed.Clear();
        byId.Clear();
        // The extent is reset first, so a null or empty graph measures as zero size.
        extent = default;
        if (Graph is not { } graph || graph.Nodes.Count == 0)
        {
            InvalidateMeasure();
            InvalidateVisual();
            return;
        }

        var font = Mono();
        foreach (var node in graph.Nodes)
        {
            var box = new PlacedNode { Node = node, Title = node.Display };
            // The badge wins if it is non-empty, then the focus label. Otherwise the caller or
            // callee label gets the absolute depth, so depth -2 passes "2". Only that last branch
            // appends the edge suffix, and only when the node is not expanded.
            box.Subtitle = node.Badge.Length > 0 ? node.Badge
                : node.IsFocus ? Localizer.Translate("calls.badge.focus")
                : Localizer.Translate(node.Depth < 0 ? "calls.badge.caller"
                    : "calls.badge.callee", Math.Abs(node.Depth).ToString(CultureInfo.InvariantCulture))
                    + (node.Expanded ? "" : Localizer.Translate("calls.badge.edge"));
            // The title is measured in semibold and the subtitle in regular weight. The box is at
            // least 140 wide, so a 100-unit text gives 140 and a 200-unit text gives 216.
            var width = Math.Max(WidthOf(box.Title, font, true),
                WidthOf(box.Subtitle, font, false));
            box.Bounds = new Rect(0, 0, Math.Max(140, width + 2 * PaddingX),
                2 * LineH + 2 * PaddingX);
            placed.Add(box);
            byId[node.NodeId] = box;
        }

        // Vrstvy podle hloubky; každá je vycentrovaná na šířku nejširší.
        var y = OuterPad;
        var widest = 0d;
        // Negative depths (callers) come first and end up above the focus row. GroupBy keeps node
        // order within each row.
        var groups = placed.GroupBy(box => box.Node.Depth).OrderBy(group => group.Key).ToList();
        var widths = new Dictionary<int, double>();
        foreach (var group in groups)
        {
            // Row width is the sum of the box widths plus the gaps between them. For boxes of 140,
            // 140 and 200, that is 480 + 2 * 26 = 532.
            var width = group.Sum(box => box.Bounds.Width) + ColGap * (group.Count() - 1);
            widths[group.Key] = width;
            widest = Math.Max(widest, width);
        }
        foreach (var group in groups)
        {
            // Centers the row. With a widest row of 532, a single 140 box starts at 24 + (532 -
            // 140) / 2 = 220.
            var x = OuterPad + (widest - widths[group.Key]) / 2;
            var rowHeight = 0d;
            foreach (var box in group)
            {
                box.Bounds = new Rect(x, y, box.Bounds.Width, box.Bounds.Height);
                x += box.Bounds.Width + ColGap;
                rowHeight = Math.Max(rowHeight, box.Bounds.Height);
            }
            y += rowHeight + RowGap;
        }
        // The trailing RowGap is taken back out. One row gives a height of 24 + 50.8 + 52 - 52 +
        // 24 = 98.8.
        extent = new Size(2 * OuterPad + widest, y - RowGap + OuterPad);
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// The available size is ignored, and the control always asks for its full scaled layout.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(extent.Width * zoom, extent.Height * zoom);

    public override void Render(DrawingContext drawingContext)
    {
        if (Graph is not { } graph) return;

        using (drawingContext.PushTransform(Matrix.CreateScale(zoom, zoom)))
        {
            var font = Mono();
            var pen = new Pen(Edge, 1.3);
            foreach (var edge in graph.Edges)
            {
                // Edges whose endpoint id has no box are skipped silently.
                if (!byId.TryGetValue(edge.From, out var from)
                    || !byId.TryGetValue(edge.To, out var to))
                    continue;
                DrawEdge(drawingContext, pen, from, to);
                if (edge.Weight > 0) EdgeWeight(drawingContext, font, from, to,
                    edge.Weight);
            }
            // Boxes are painted after edges, so their filled background covers any line passing
            // behind them.
            foreach (var box in placed) DrawNode(drawingContext, box, font);
        }
    }

    private static void DrawEdge(DrawingContext ctx, Pen pen, PlacedNode from, PlacedNode to)
    {
        // If the target row lies below the source, the line runs from the source's bottom to the
        // target's top. Otherwise it runs from the source's top up to the target's bottom.
        var topDownDistance = to.Bounds.Y >= from.Bounds.Bottom;
        var start = new Point(from.Bounds.Center.X, topDownDistance ? from.Bounds.Bottom : from.Bounds.Top);
        var end = new Point(to.Bounds.Center.X, topDownDistance ? to.Bounds.Top : to.Bounds.Bottom);
        var midY = (start.Y + end.Y) / 2;

        // Centers within half a unit get a straight line. Otherwise the line is an elbow with
        // three segments that turns at the vertical midpoint.
        if (Math.Abs(start.X - end.X) < 0.5)
            ctx.DrawLine(pen, start, end);
        else
        {
            ctx.DrawLine(pen, start, new Point(start.X, midY));
            ctx.DrawLine(pen, new Point(start.X, midY), new Point(end.X, midY));
            ctx.DrawLine(pen, new Point(end.X, midY), end);
        }
        // A direction of 1 points the arrow down and -1 points it up.
        Arrowhead(ctx, Edge, end, topDownDistance ? 1 : -1);
    }

    private static void EdgeWeight(DrawingContext ctx, Typeface font, PlacedNode from, PlacedNode to,
        int count)
    {
        // Uses the same endpoint choice as DrawEdge, so the label sits centered between the box
        // centers, just above the edge's midpoint.
        var fromBottom = to.Bounds.Y >= from.Bounds.Bottom;
        var fromY = fromBottom ? from.Bounds.Bottom : from.Bounds.Top;
        var toY = fromBottom ? to.Bounds.Top : to.Bounds.Bottom;
        var text = new FormattedText("× " + count, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, font, 10, BadgeText);
        var x = (from.Bounds.Center.X + to.Bounds.Center.X) / 2 - text.Width / 2;
        ctx.DrawText(text, new Point(x, (fromY + toY) / 2 - text.Height - 1));
    }

    private void DrawNode(DrawingContext ctx, PlacedNode box, Typeface mono)
    {
        var node = box.Node;
        // Focus takes color precedence over collapsed. A picked box gets a thick pen regardless,
        // and only collapsed non-focus boxes are dashed.
        var collapsed = !node.Expanded || node.IsExternal;
        var frame = node.IsFocus ? Focused : collapsed ? Ext : Box;
        var pen = node.NodeId == picked ? new Pen(Picked, 2.5)
            : collapsed && !node.IsFocus
                ? new Pen(frame, 1.4, new DashStyle([4, 3], 0))
                : new Pen(frame, 1.4);

        ctx.DrawRectangle(Paper, pen, box.Bounds, 3, 3);
        var x = box.Bounds.X + PaddingX;
        // The title starts two units above the padding line, and the subtitle follows one LineH
        // lower.
        var y = box.Bounds.Y + PaddingX - 2;
        ctx.DrawText(new FormattedText(box.Title, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface(mono.FontFamily, weight: node.IsFocus
                ? FontWeight.Bold : FontWeight.SemiBold), TitleSize, node.IsFocus ? Title : Ink), new Point(x, y));
        y += LineH;
        ctx.DrawText(new FormattedText(box.Subtitle, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, mono, 11, Badge), new Point(x, y));
    }

    private static void Arrowhead(DrawingContext ctx, IBrush brush, Point tip, double direction)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(tip, true);
            // The triangle's base sits 7 units behind the tip and is 8 units wide.
            g.LineTo(new Point(tip.X - 4, tip.Y - direction * 7));
            g.LineTo(new Point(tip.X + 4, tip.Y - direction * 7));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(brush, null, geometry);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var position = e.GetPosition(this);
        // The position is divided by zoom to map back into layout units, matching the scale
        // transform used by Render.
        var hit = HitTest(new Point(position.X / zoom, position.Y / zoom));
        // A click on empty space clears the pick and raises NodeSelected with null.
        picked = hit?.Node.NodeId ?? "";
        InvalidateVisual();
        Focus();
        NodeSelected?.Invoke(this, hit?.Node);
        // A double click raises both NodeSelected and NodeActivated.
        if (hit != null && e.ClickCount >= 2) NodeActivated?.Invoke(this, hit.Node);
    }

    /// <summary>
    /// Zvýrazní zadaný uzel; vrací jeho pozici v pixelech
    /// obrazce (škálovaných o <see cref="Zoom"/>), nebo <c>null</c>, když
    /// uzel v grafu není.
    /// </summary>
    public Rect? SelectNode(string nodeId)
    {
        // A null id is looked up as an empty string. The returned rectangle is scaled into control
        // coordinates.
        if (!byId.TryGetValue(nodeId ?? "", out var box)) return null;
        picked = box.Node.NodeId;
        InvalidateVisual();
        NodeSelected?.Invoke(this, box.Node);
        return new Rect(box.Bounds.X * zoom, box.Bounds.Y * zoom,
            box.Bounds.Width * zoom, box.Bounds.Height * zoom);
    }

    private PlacedNode? HitTest(Point point)
    {
        // Returns the first box in placed order that contains the point.
        foreach (var box in placed)
            if (box.Bounds.Contains(point)) return box;
        return null;
    }

    private static Typeface Mono() =>
        new(new FontFamily("Cascadia Mono,Consolas,monospace"));

    /// <summary>
    /// A null text measures as empty. The invariant culture is used here, while drawing uses the
    /// current culture.
    /// </summary>
    private static double WidthOf(string text, Typeface font, bool bold) =>
        new FormattedText(text ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            bold ? new Typeface(font.FontFamily, weight: FontWeight.SemiBold) : font,
            TitleSize, Ink).Width;

    private static IBrush BRUSH(string hex) => new SolidColorBrush(Color.Parse(hex)).ToImmutable();

    /// <summary>
    /// A mutable per-layout record holding a node's box position and its display texts.
    /// </summary>
    private sealed class PlacedNode
    {
        public CallGraphNode Node = null!;
        public Rect Bounds;
        public string Title = "";
        public string Subtitle = "";
    }
}
