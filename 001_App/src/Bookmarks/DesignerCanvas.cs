using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

using App.Icons;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks;

/// <summary>
/// The "Layout view": a spatial reconstruction of a decompiled form's design surface. Every
/// visual control is placed from its recovered twip bounds inside its parent's client area and
/// drawn in classic Windows chrome (see <see cref="ClassicChrome"/>). Controls that cannot be
/// placed are listed in a band below the surface, each with the reason next to it.
///
/// Everything is laid out in diagram units (twips divided by <see cref="TwipsPerPixel"/>) and then
/// scaled by <see cref="Zoom"/>.
/// </summary>
public sealed class DesignerCanvas : Control
{
    /// <summary>One diagram unit, in twips.</summary>
    public const double TwipsPerPixel = 15.0;

    private const double Gutter = 24.0;
    private const double BandRowPitch = 40.0;
    private const double LabelPadding = 12.0;
    private const double SwatchRadius = 6.0;

    private JallaNex.Decompiler.Service.Contract.Dto.DesignerLayoutDto? layout;

    /// <summary>Draws each shape's name over it.</summary>
    public bool ShowNames { get => showNames; set { if (showNames == value) { return; } showNames = value; InvalidateVisual(); } }

    private sealed class PlacedItem
    {
        public JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto Control = null!;
        public Rect Bounds;
        public Point LineStart;
        public Point LineEnd;
        public bool IsLine;
        public bool IsSurface;
        public Rect Clip;

        public Rect Visible => Bounds.Intersect(Clip);
    }

    private sealed class BandItem
    {
        public JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto Control = null!;
        /// <summary>The band row; drawing and the hit test both read it.</summary>
        public Rect Row;
        public IBrush MarkerBrush = null!;
        public string Note = "";
    }

    private bool showNames;
    private double zoom = 1.0;
    private int selectedId = -1;
    private Size extent;
    private Rect surfaceClient;
    private Rect surfaceOuter;
    private bool surfaceRead;
    private double bandTop = -1.0;
    private PlacedItem? surfaceItem;
    private readonly List<PlacedItem> placed = new();
    private readonly List<BandItem> bandRows = new();
    private readonly Dictionary<int, PlacedItem> placedById = new();
    private readonly Dictionary<int, BandItem> bandById = new();
    private readonly Dictionary<JallaNex.Decompiler.Service.Contract.Dto.DesignerImageDto, Bitmap?> bitmapCache = new();

    private static readonly IBrush SurfaceBrush = Br("#2A2A2E");
    private static readonly IBrush DimBrush = Br("#8A8A96");
    private static readonly IBrush ShapeFillBrush = Br("#33333A");
    private static readonly IBrush ShapeOutlineBrush = Br("#6F6F7B");
    private static readonly IBrush TextBrush = Br("#D4D4D4");
    private static readonly IBrush LineBrush = Br("#DCDCAA");
    private static readonly IBrush BandBrush = Br("#D7BA7D");
    private static readonly IBrush NonVisualBrush = Br("#4EC9B0");
    private static readonly IBrush MenuBrush = Br("#C586C0");
    private static readonly IBrush WarningBrush = Br("#D7BA7D");
    private static readonly IBrush SelectionBrush = Br("#007ACC");
    private static readonly IBrush NoteBrush = Br("#9A9A9A");
    private static readonly IBrush NameBrush = Br("#9CDCFE");
    private static readonly IBrush NameBackdropBrush = new SolidColorBrush(Color.Parse("#CC1E1E1E")).ToImmutable();

    private static double RowH => 20.4;

    public DesignerCanvas()
    {
        ClipToBounds = false;
        Focusable = true;
    }

    /// <summary>The decoded descriptions to draw. <see langword="null"/> draws nothing.</summary>
    public JallaNex.Decompiler.Service.Contract.Dto.DesignerLayoutDto? Layout
    {
        get => layout;
        set
        {
            layout = value;
            // The old selection id may not exist in the new layout.
            selectedId = -1;
            Rebuild();
        }
    }

    /// <summary>Scales the whole diagram; 1.0 reproduces the recovered twip positions 1:1.</summary>
    public double Zoom
    {
        get => zoom;
        set
        {
            // Zoom is held in 0.15..4.0; changes below 0.001 are ignored to avoid needless
            // relayout.
            double clamped = Math.Max(0.15, Math.Min(4.0, value));
            if (Math.Abs(clamped - zoom) < 0.001) { return; }
            zoom = clamped;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>Shapes that received a computed rectangle.</summary>
    public int PlacedCount => placed.Count;

    /// <summary>Controls listed in the band.</summary>
    public int BandCount => bandRows.Count;

    /// <summary>Whether the surface frame was derived from the recovered bounds data.</summary>
    public bool SurfaceRead => surfaceRead;

    /// <summary>The diagram size in diagram units (before <see cref="Zoom"/>).</summary>
    public Size Extent => extent;

    /// <summary>The surface's outer frame in diagram units, or <see langword="null"/> when no surface was read.</summary>
    public Rect? SurfaceOuter => surfaceRead ? surfaceOuter : null;

    public event EventHandler<JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto?>? ControlSelected;

    /// <summary>The diagram-unit rectangle of a shape. <see langword="null"/> when unplaced.</summary>
    public Rect? GetControlBounds(int id) => placedById.TryGetValue(id, out PlacedItem? item) ? item.Bounds : null;

    /// <summary>
    /// Where a control was actually drawn: the placed rectangle clipped to its parent's
    /// client region. <see langword="null"/> when unplaced.
    /// </summary>
    public Rect? GetVisibleBounds(int id) => placedById.TryGetValue(id, out PlacedItem? item) ? item.Visible : null;

    public IReadOnlyList<int> PaintOrder
    {
        get
        {
            int[] ids = new int[placed.Count];
            for (int i = 0; i < placed.Count; i++) { ids[i] = placed[i].Control.Id; }
            return ids;
        }
    }

    /// <summary>Whether a control is listed in the band.</summary>
    public bool HasBand(int id) => bandById.ContainsKey(id);

    /// <summary>
    /// Selects a control by id, as a click on its shape or band row does, and returns its
    /// on-screen rectangle for the caller to scroll into view.
    /// </summary>
    public Rect? SelectControl(int id)
    {
        Rect rect;
        JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto control;
        if (placedById.TryGetValue(id, out PlacedItem? item))
        {
            rect = item.Bounds;
            control = item.Control;
        }
        else if (bandById.TryGetValue(id, out BandItem? row))
        {
            rect = row.Row;
            control = row.Control;
        }
        else
        {
            return null;
        }

        selectedId = id;
        InvalidateVisual();
        ControlSelected?.Invoke(this, control);
        // The returned rectangle is in on-screen pixels (diagram units times zoom), unlike
        // GetControlBounds.
        return new Rect(rect.X * zoom, rect.Y * zoom, rect.Width * zoom, rect.Height * zoom);
    }

    /// <summary>
    /// Places every visual control from the recovered twip bounds: the first control is the
    /// surface, and a visual control's top-left is its own Left/Top plus its parent's client
    /// origin. Each shape is clipped to its parent's client area. Non-visual controls, menu
    /// items, controls whose geometry was not read and controls whose parent is not on the
    /// surface go to the band instead, each with its reason.
    /// </summary>
    private void Rebuild()
    {
        placed.Clear();
        bandRows.Clear();
        placedById.Clear();
        bandById.Clear();
        // Bitmaps are cached per image object, so the cache is emptied with the layout that owns
        // those images; their pixel buffers are released with it.
        foreach (Bitmap? cachedBitmap in bitmapCache.Values)
            cachedBitmap?.Dispose();
        bitmapCache.Clear();
        extent = default;
        surfaceClient = default;
        surfaceOuter = default;
        surfaceRead = false;
        surfaceItem = null;
        // A negative band top tells Render there is no band to draw.
        bandTop = -1.0;
        JallaNex.Decompiler.Service.Contract.Dto.DesignerLayoutDto? dto = layout;
        if (dto is null || dto.Controls.Length == 0)
        {
            InvalidateMeasure();
            InvalidateVisual();
            return;
        }

        Dictionary<int, JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto> byId = new(dto.Controls.Length);
        foreach (JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto control in dto.Controls)
        {
            // With duplicate ids the later control wins here, and the id dictionaries below keep
            // only one item per id.
            byId[control.Id] = control;
        }

        Dictionary<int, Point> origin = new();
        Dictionary<int, Rect> band = new();
        List<PlacedItem> visual = new();
        // Only the first control may be the surface; if it is not visual or has no bounds, every
        // other visual control has no origin and goes to the band.
        JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto root = dto.Controls[0];
        if (root.Nature == "visual" && root.Bounds is not null)
        {
            bool shadowed = ClassicChrome.HasBorder(root.Look);
            bool captioned = ClassicChrome.HasCaptionBar(root.Look);
            // A bordered surface reserves 4 units on each side of the client area, plus 20 units
            // above it for the title bar when it has one; e.g. 4 + 20 = 24 units from the outer
            // top to the client top.
            double pad = shadowed ? 4.0 : 0.0;
            double top = pad + (captioned ? 20.0 : 0.0);
            surfaceRead = true;
            surfaceClient = new Rect(Gutter + pad, Gutter + top, ToDiagram(root.Bounds.Width), ToDiagram(root.Bounds.Height));
            surfaceOuter = new Rect(Gutter, Gutter, surfaceClient.Width + 2 * pad, surfaceClient.Height + top + pad);
            // The surface's clip is its outer frame; it is drawn unclipped by DrawSurface, and
            // HitTest skips it among the shapes.
            surfaceItem = new PlacedItem { Control = root, Bounds = surfaceClient, IsSurface = true, Clip = surfaceOuter };
            visual.Add(surfaceItem);
            placedById[root.Id] = surfaceItem;
            origin[root.Id] = surfaceClient.TopLeft;
            // Top-level children clip to the surface client area, not to the title bar or frame.
            band[root.Id] = surfaceClient;
        }
        else
        {
            AddBandRow(root, Localizer.Translate("designer.band.surface"), WarningBrush);
        }

        for (int i = 1; i < dto.Controls.Length; i++)
        {
            JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto next = dto.Controls[i];
            if (next.Nature == "non-visual")
            {
                string anchored = next.Anchor is not null
                    ? Localizer.Translate("designer.band.anchor", next.Anchor.Left, next.Anchor.Top)
                    : next.GeometryNote;
                AddBandRow(next, anchored, NonVisualBrush);
                continue;
            }

            if (next.Nature == "menu")
            {
                AddBandRow(next, next.GeometryNote, MenuBrush);
                continue;
            }

            if (!next.GeometryRead)
            {
                AddBandRow(next, next.GeometryNote, WarningBrush);
                continue;
            }

            // Only parents that were placed with bounds record an origin, so a child whose
            // container went to the band, or is a line, lands in the band too.
            if (!origin.TryGetValue(next.ParentId, out Point parentAt))
            {
                AddBandRow(next, Localizer.Translate("designer.band.nocontainer"), WarningBrush);
                continue;
            }

            // A child's clip is its parent's inset client rectangle, already intersected with the
            // grandparent's, so nesting never lets a shape escape any ancestor; a parent with no
            // recorded band falls back to the surface client area.
            Rect parentBand = band.TryGetValue(next.ParentId, out Rect clip) ? clip : surfaceClient;
            if (next.Nature == "line" && next.Segment is not null)
            {
                Point p1 = new(parentAt.X + ToDiagram(next.Segment.X1), parentAt.Y + ToDiagram(next.Segment.Y1));
                Point p2 = new(parentAt.X + ToDiagram(next.Segment.X2), parentAt.Y + ToDiagram(next.Segment.Y2));
                PlacedItem line = new PlacedItem
                {
                    Control = next,
                    IsLine = true,
                    LineStart = p1,
                    LineEnd = p2,
                    Clip = parentBand,
                    Bounds = new Rect(
                        Math.Min(p1.X, p2.X) - 3,
                        Math.Min(p1.Y, p2.Y) - 3,
                        Math.Abs(p2.X - p1.X) + 6,
                        Math.Abs(p2.Y - p1.Y) + 6),
                };
                visual.Add(line);
                placedById[next.Id] = line;
            }
            else if (next.Bounds is null)
            {
                AddBandRow(next, next.GeometryNote, WarningBrush);
            }
            else
            {
                Rect rect = new(
                    parentAt.X + ToDiagram(next.Bounds.Left),
                    parentAt.Y + ToDiagram(next.Bounds.Top),
                    ToDiagram(next.Bounds.Width),
                    ToDiagram(next.Bounds.Height));
                PlacedItem one = new PlacedItem { Control = next, Bounds = rect, Clip = parentBand };
                visual.Add(one);
                placedById[next.Id] = one;
                // The client inset moves the origin children measure from; with an inset of 30
                // twips a child's Left of 0 sits 2 diagram units inside this control's edge.
                double inset = ToDiagram(next.Look?.ClientInsetTwips ?? 0);
                origin[next.Id] = new Point(rect.X + inset, rect.Y + inset);
                band[next.Id] = new Rect(
                    rect.X + inset,
                    rect.Y + inset,
                    Math.Max(0, rect.Width - 2 * inset),
                    Math.Max(0, rect.Height - 2 * inset)).Intersect(parentBand);
            }
        }

        OrderPaint(visual);
        MeasureExtent();
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Draw order: each container is drawn before its children, so the children paint above
    /// it; top-level controls are taken from the last to the first.
    /// </summary>
    private void OrderPaint(List<PlacedItem> items)
    {
        Dictionary<int, List<PlacedItem>> childrenByParent = new();
        // A control whose parent was never placed (or has no parent) paints as a top-level item.
        List<PlacedItem> roots = new List<PlacedItem>();
        foreach (PlacedItem item in items)
        {
            if (item.Control.ParentId >= 0 && placedById.ContainsKey(item.Control.ParentId))
            {
                if (!childrenByParent.TryGetValue(item.Control.ParentId, out List<PlacedItem>? children))
                {
                    children = new List<PlacedItem>();
                    childrenByParent[item.Control.ParentId] = children;
                }

                children.Add(item);
            }
            else
            {
                roots.Add(item);
            }
        }

        HashSet<int> visited = new HashSet<int>();
        // Reverse order: the last top-level control in the list paints first, so earlier controls
        // end up above later ones, matching the hit test which walks the paint order back to
        // front.
        for (int i = roots.Count - 1; i >= 0; i--)
        {
            Visit(roots[i]);
        }

        // Unreachable except through a cyclic container graph (malformed input).
        foreach (PlacedItem item in items)
        {
            if (visited.Add(item.Control.Id))
            {
                placed.Insert(0, item);
            }
        }

        void Visit(PlacedItem item)
        {
            if (!visited.Add(item.Control.Id))
            {
                return;
            }

            placed.Add(item);
            if (!childrenByParent.TryGetValue(item.Control.Id, out List<PlacedItem>? children))
            {
                return;
            }

            // Children are also visited last to first, so the first child in the list paints last
            // and sits on top.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                Visit(children[i]);
            }
        }
    }

    /// <summary>
    /// One row of the band: a control that is not drawn on the surface, with the reason
    /// printed next to it.
    /// </summary>
    private void AddBandRow(JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto control, string note, IBrush marker)
    {
        BandItem row = new BandItem { Control = control };
        row.Note = note ?? "";
        row.MarkerBrush = marker;
        bandRows.Add(row);
        bandById[control.Id] = row;
    }

    /// <summary>Diagram extent — the surface plus the band, so nothing spills.</summary>
    private void MeasureExtent()
    {
        double bottom = surfaceRead ? surfaceOuter.Bottom : Gutter;
        foreach (PlacedItem item in placed)
        {
            // Visible bounds are used so shapes clipped away by their parent do not grow the
            // extent.
            bottom = Math.Max(bottom, item.Visible.Bottom);
        }

        double right = surfaceRead ? surfaceOuter.Right : Gutter;
        foreach (PlacedItem item in placed)
        {
            right = Math.Max(right, item.Visible.Right);
        }

        if (bandRows.Count == 0)
        {
            extent = new Size(right + Gutter, bottom + Gutter);
            return;
        }

        // The band starts 20 units below the lowest visible shape; the first row is one row plus 6
        // units lower, leaving room for the title.
        bandTop = bottom + 20.0;
        double y = bandTop + RowH + 6.0;
        Typeface mono = MonoTypeface();
        foreach (BandItem row in bandRows)
        {
            // Each depth level past the first indents the row by 16 units; depth 3 starts at 24 +
            // 32 = 56.
            double x = Gutter + (Math.Max(0, row.Control.Depth - 1) * 16);
            // 26 units cover the marker and the gaps around the text; drawing uses several fonts,
            // so this width is an approximation for the hit test.
            double width = MeasureText(BandRowText(row), mono, false) + 26;
            row.Row = new Rect(x, y, width, RowH);
            right = Math.Max(right, x + width);
            y += RowH;
        }

        extent = new Size(right + Gutter, y + Gutter);
    }

    private static string BandRowText(BandItem row)
    {
        return DisplayName(row.Control) + "   " + row.Control.ClassName + (row.Note.Length == 0 ? "" : "   " + row.Note);
    }

    /// <summary>A control's name with its array index: <c>Name(index)</c>.</summary>
    private static string DisplayName(JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto control)
    {
        return control.HasIndex
            ? control.Name + "(" + control.Index.ToString(CultureInfo.InvariantCulture) + ")"
            : control.Name;
    }

    /// <summary>A twip coordinate, scaled into the diagram's drawing units.</summary>
    private static double ToDiagram(int twips) => twips / TwipsPerPixel;

    private static Typeface MonoTypeface() => new(new FontFamily("Cascadia Mono,Consolas,monospace"));

    private static double MeasureText(string text, Typeface typeface, bool bold)
    {
        FormattedText formatted = new(
            text ?? "",
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            bold ? new Typeface(typeface.FontFamily, FontStyle.Normal, FontWeight.SemiBold) : typeface,
            12,
            TextBrush);
        return formatted.Width;
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size availableSize) =>
        new(extent.Width * zoom, extent.Height * zoom);

    /// <inheritdoc />
    public override void Render(DrawingContext context)
    {
        if (layout is null)
        {
            return;
        }

        // Everything below draws in diagram units; the transform applies the zoom once.
        using (context.PushTransform(Matrix.CreateScale(zoom, zoom)))
        {
            Typeface mono = MonoTypeface();
            foreach (PlacedItem item in placed)
            {
                if (item.IsSurface)
                {
                    DrawSurface(context, item);
                }
                else
                {
                    // every shape stays inside its parent's client area
                    using (context.PushClip(item.Clip))
                    {
                        if (item.IsLine)
                        {
                            DrawLine(context, item);
                            continue;
                        }

                        DrawShape(context, item, mono);
                    }
                }
            }

            // Band top is only set positive by MeasureExtent when there are band rows.
            if (bandTop > 0)
            {
                DrawBand(context, mono);
            }
        }
    }

    /// <summary>
    /// The form's own surface: when it has a border, the outer frame with its raised edge and
    /// title bar; then the client area in its back colour and its picture.
    /// </summary>
    private void DrawSurface(DrawingContext context, PlacedItem item)
    {
        JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto? look = item.Control.Look;
        bool framed = ClassicChrome.HasBorder(look);
        // A surface without a readable back colour falls back to the dark canvas surface brush.
        IBrush body = ClassicChrome.ToBrush(look?.BackColor) ?? SurfaceBrush;
        if (framed)
        {
            context.FillRectangle(ClassicChrome.FaceBrush, surfaceOuter);
            ClassicChrome.DrawEdge(context, surfaceOuter, true);

            if (ClassicChrome.HasCaptionBar(look))
            {
                DesignerImageDto? icon = FindImage(look, "Icon");
                ClassicChrome.DrawTitleBar(context, new Rect(surfaceOuter.X + 2, surfaceOuter.Y + 2, surfaceOuter.Width - 4, 20), look, icon is null ? null : GetBitmap(icon));
            }
        }

        context.FillRectangle(body, surfaceClient);
        if (!framed)
        {
            ClassicChrome.DrawFrame(context, surfaceClient, ClassicChrome.WindowFrameBrush);
        }

        DrawPicture(context, surfaceClient, item.Control);
        if (item.Control.Id == selectedId)
        {
            context.DrawRectangle(null, new Pen(SelectionBrush, 2.5), surfaceOuter);
        }
    }

    /// <summary>One shape in its own palette, drawn inside its parent's client clip.</summary>
    private void DrawShape(DrawingContext context, PlacedItem item, Typeface mono)
    {
        JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto control = item.Control;
        JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto? look = control.Look;
        Rect rc = item.Bounds;
        if (look is null)
        {
            DrawGenericShape(context, item, mono);
        }
        else switch (control.ClassName)
        {
            case "VB.CommandButton":
                DrawCommandButton(context, rc, look);
                break;
            case "VB.TextBox":
                DrawField(context, rc, look, look.Text, TextAlignment.Left);
                break;
            case "VB.ComboBox":
                DrawComboBox(context, rc, look);
                break;
            case "VB.ListBox":
            case "VB.DriveListBox":
            case "VB.DirListBox":
            case "VB.FileListBox":
                DrawField(context, rc, look, null, TextAlignment.Left);
                break;
            case "VB.Label":
                DrawLabelControl(context, rc, look);
                break;
            case "VB.Frame":
                DrawFrameControl(context, rc, look);
                break;
            case "VB.PictureBox":
                DrawPictureBox(context, rc, look);
                break;
            case "VB.CheckBox":
                DrawCheckOrOption(context, rc, look, true);
                break;
            case "VB.OptionButton":
                DrawCheckOrOption(context, rc, look, false);
                break;
            case "VB.Shape":
                DrawShapeControl(context, rc, look);
                break;
            case "VB.Image":
                DrawImageControl(context, rc, look);
                break;
            case "VB.HScrollBar":
                DrawScrollBar(context, rc, true);
                break;
            case "VB.VScrollBar":
                DrawScrollBar(context, rc, false);
                break;
            default:
                DrawGenericShape(context, item, mono);
                break;
        }

        DrawPicture(context, rc, control);
        // Only an explicit false marks a control hidden; an unknown visibility draws normally.
        if (look is not null && look.Visible == false)
        {
            // invisible at run time: outlined with a dashed warning stroke
            context.DrawRectangle(null, new Pen(WarningBrush, 1, new DashStyle(new double[] { 3, 3 }, 0)), rc);
        }

        if (showNames)
        {
            DrawName(context, item, mono);
        }

        if (control.Id == selectedId)
        {
            context.DrawRectangle(null, new Pen(SelectionBrush, 2.2), rc);
        }
    }

    private static void DrawCommandButton(DrawingContext context, Rect rect, JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look)
    {
        context.FillRectangle(ClassicChrome.ToBrush(look.BackColor) ?? ClassicChrome.FaceBrush, rect);
        if (look.Appearance == 0)
        {
            ClassicChrome.DrawFrame(context, rect, ClassicChrome.DkShadowBrush);
        }
        else
        {
            ClassicChrome.DrawEdge(context, rect, true);
        }

        ClassicChrome.DrawLabel(context, Deflate(rect, 3), look.Caption, look, ClassicChrome.GetTextBrush(look), TextAlignment.Center, true, false, true);
    }

    private static void DrawField(DrawingContext context, Rect rect, JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look, string? text, TextAlignment fallback)
    {
        context.FillRectangle(ClassicChrome.ToBrush(look.BackColor) ?? ClassicChrome.FaceBrush, rect);
        DrawBorder(context, rect, look);
        Rect pad = Deflate(rect, BorderThickness(look) + 1);
        TextAlignment placement = look.Alignment switch
        {
            1 => TextAlignment.Right,
            2 => TextAlignment.Center,
            _ => fallback,
        };
        // Single-line fields draw on one line; multi-line ones wrap.
        ClassicChrome.DrawLabel(context, pad, text, look, ClassicChrome.GetForeBrush(look), placement, look.MultiLine != true, look.MultiLine == true, false);
    }

    private static void DrawComboBox(DrawingContext context, Rect rect, JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look)
    {
        DrawField(context, rect, look, look.Text, TextAlignment.Left);
        // The drop button is at most 16 units wide and is left out when the field is narrower than
        // 10 units.
        double pad = Math.Min(16, rect.Width - 4);
        if (pad < 6)
        {
            return;
        }

        Rect button = new Rect(rect.Right - pad - 2, rect.Y + 2, pad, Math.Max(2, rect.Height - 4));
        context.FillRectangle(ClassicChrome.FaceBrush, button);
        ClassicChrome.DrawEdge(context, button, true);
    }

    private static void DrawLabelControl(DrawingContext context, Rect rect, JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look)
    {
        if (look.BackStyle != 0)
        {
            context.FillRectangle(ClassicChrome.ToBrush(look.BackColor) ?? ClassicChrome.FaceBrush, rect);
        }

        DrawBorder(context, rect, look);
        TextAlignment alignment = look.Alignment switch
        {
            1 => TextAlignment.Right,
            2 => TextAlignment.Center,
            _ => TextAlignment.Left,
        };
        ClassicChrome.DrawLabel(context, Deflate(rect, 1), look.Caption, look, ClassicChrome.GetForeBrush(look), alignment, false, look.AutoSize != true, false);
    }

    /// <summary>
    /// A frame: a raised edge starting below the caption line, the caption drawn over an
    /// opaque gap so the edge does not cross it.
    /// </summary>
    private static void DrawFrameControl(DrawingContext context, Rect rect, JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look)
    {
        context.FillRectangle(ClassicChrome.ToBrush(look.BackColor) ?? ClassicChrome.FaceBrush, rect);
        // The frame edge starts 5 units down, so it runs through the middle of the caption line.
        double top = rect.Y + 5;
        Rect frame = new Rect(rect.X, top, rect.Width, Math.Max(2, rect.Bottom - top));
        if (look.BorderStyle != 0)
        {
            ClassicChrome.DrawRaisedEdge(context, frame);
        }

        if (string.IsNullOrEmpty(look.Caption))
        {
            return;
        }

        Rect run = new Rect(rect.X + 8, rect.Y, Math.Max(4, rect.Width - 12), 14);
        // the gap behind the caption is the frame's own back colour
        context.FillRectangle(ClassicChrome.ToBrush(look.BackColor) ?? ClassicChrome.FaceBrush, new Rect(run.X - 2, top - 1, Math.Min(run.Width, rect.Width - 10), 3));
        ClassicChrome.DrawLabel(context, run, look.Caption, look, ClassicChrome.GetForeBrush(look), TextAlignment.Left, false, false, false);
    }

    /// <summary>A picture box: the backdrop and its border.</summary>
    private static void DrawPictureBox(DrawingContext context, Rect rect, JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look)
    {
        context.FillRectangle(ClassicChrome.ToBrush(look.BackColor) ?? ClassicChrome.FaceBrush, rect);
        DrawBorder(context, rect, look);
    }

    /// <summary>
    /// A check box (square glyph with a tick) or an option button (round glyph with a dot),
    /// followed by its caption.
    /// </summary>
    private static void DrawCheckOrOption(DrawingContext context, Rect rect, JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look, bool isCheckBox)
    {
        context.FillRectangle(ClassicChrome.ToBrush(look.BackColor) ?? ClassicChrome.FaceBrush, rect);
        // The glyph is at most 13 units and is skipped entirely below 6, which also hides the
        // caption.
        double size = Math.Min(13, Math.Min(rect.Width, rect.Height) - 2);
        if (size < 6)
        {
            return;
        }

        Rect glyph = new Rect(rect.X + 1, rect.Y + ((rect.Height - size) / 2), size, size);
        context.FillRectangle(new SolidColorBrush(ClassicChrome.GetPaletteColor(5), 1).ToImmutable(), glyph);
        if (isCheckBox)
        {
            ClassicChrome.DrawEdge(context, glyph, false);
        }
        else
        {
            context.DrawEllipse(new SolidColorBrush(ClassicChrome.GetPaletteColor(5), 1).ToImmutable(), new Pen(ClassicChrome.ShadowBrush, 1), glyph.Center, size / 2, size / 2);
        }

        // Any non-zero value, including a grayed state, draws as checked.
        if (look.Value.GetValueOrDefault() != 0)
        {
            IImmutableBrush tick = new SolidColorBrush(ClassicChrome.GetPaletteColor(18), 1).ToImmutable();
            if (isCheckBox)
            {
                Pen pen = new(tick, 1.6);
                context.DrawLine(pen, new Point(glyph.X + 3, glyph.Center.Y), new Point(glyph.Center.X - .5, glyph.Bottom - 3.5));
                context.DrawLine(pen, new Point(glyph.Center.X - .5, glyph.Bottom - 3.5), new Point(glyph.Right - 3, glyph.Y + 3));
            }
            else
            {
                context.DrawEllipse(tick, null, glyph.Center, size / 5, size / 5);
            }
        }

        Rect label = new Rect(glyph.Right + 3, rect.Y, Math.Max(4, rect.Right - glyph.Right - 4), rect.Height);
        ClassicChrome.DrawLabel(context, label, look.Caption, look, ClassicChrome.GetForeBrush(look), TextAlignment.Left, true, false, true);
    }

    /// <summary>A shape: its back colour when opaque, its border when it has one.</summary>
    private static void DrawShapeControl(DrawingContext context, Rect rect, JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look)
    {
        IBrush? back = look.BackStyle == 0 ? null : ClassicChrome.ToBrush(look.BackColor);
        IBrush? edge = ClassicChrome.ToBrush(look.BorderColor);
        Pen? stroke = edge is not null && look.BorderStyle != 0
            ? new Pen(edge, Math.Max(1, look.BorderWidth ?? 1))
            : null;
        context.DrawRectangle(back, stroke, rect);
    }

    /// <summary>An image control: only its border; the picture itself is drawn afterwards.</summary>
    private static void DrawImageControl(DrawingContext context, Rect rect, JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look)
    {
        DrawBorder(context, rect, look);
    }

    /// <summary>A scroll bar: the track and a raised arrow button at each end.</summary>
    private static void DrawScrollBar(DrawingContext context, Rect rect, bool horizontal)
    {
        context.FillRectangle(new SolidColorBrush(ClassicChrome.GetPaletteColor(0), 1).ToImmutable(), rect);
        // Each arrow button is square on the short side, but never more than half the long side,
        // so the two never overlap.
        double bar = Math.Min(horizontal ? rect.Height : rect.Width, horizontal ? rect.Width / 2 : rect.Height / 2);
        if (bar < 4)
        {
            return;
        }

        Rect minArrow = new Rect(rect.X, rect.Y, horizontal ? bar : rect.Width, horizontal ? rect.Height : bar);
        Rect maxArrow = horizontal ? new Rect(rect.Right - bar, rect.Y, bar, rect.Height) : new Rect(rect.X, rect.Bottom - bar, rect.Width, bar);
        foreach (Rect arrow in new[] { minArrow, maxArrow })
        {
            context.FillRectangle(ClassicChrome.FaceBrush, arrow);
            ClassicChrome.DrawEdge(context, arrow, true);
        }
    }

    /// <summary>A control's border: none, a flat dark frame, or a 3D edge.</summary>
    private static void DrawBorder(DrawingContext context, Rect rect, JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look)
    {
        if (look.BorderStyle == 0)
        {
            return;
        }

        if (look.Appearance == 0)
        {
            ClassicChrome.DrawFrame(context, rect, ClassicChrome.DkShadowBrush);
            return;
        }

        ClassicChrome.DrawEdge(context, rect, false);
    }

    /// <summary>The border's reserved ring thickness (0 none, 1 flat, 2 three-dimensional).</summary>
    private static double BorderThickness(JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto look) =>
        look.BorderStyle == 0 ? 0 : look.Appearance == 0 ? 1 : 2;

    private static Rect Deflate(Rect rect, double by) => new(
        rect.X + by,
        rect.Y + by,
        Math.Max(0, rect.Width - (2 * by)),
        Math.Max(0, rect.Height - (2 * by)));

    /// <summary>A control without a dedicated drawing: a plain box and its name.</summary>
    private void DrawGenericShape(DrawingContext context, PlacedItem item, Typeface mono)
    {
        context.DrawRectangle(ShapeFillBrush, new Pen(ShapeOutlineBrush, 1.2), item.Bounds);
        DrawName(context, item, mono);
    }

    /// <summary>The control name at the shape's top-left, clipped to the shape.</summary>
    private static void DrawName(DrawingContext context, PlacedItem item, Typeface mono)
    {
        FormattedText name = new FormattedText(DisplayName(item.Control), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, mono, 12, TextBrush);
        double lineHeight = name.Height;
        // A shape too short for one line of text gets no name rather than a cut-off one.
        if (lineHeight + 2 > item.Bounds.Height)
        {
            return;
        }

        name.MaxTextWidth = Math.Max(4, item.Bounds.Width - 6);
        name.MaxTextHeight = lineHeight + .5;
        name.Trimming = TextTrimming.CharacterEllipsis;
        using (context.PushClip(item.Bounds))
        {
            // a translucent backdrop keeps the name legible over the shape fill
            context.FillRectangle(NameBackdropBrush, new Rect(item.Bounds.X + 1, item.Bounds.Y + 1, Math.Min(name.Width + 4, item.Bounds.Width - 2), lineHeight + 2));
            context.DrawText(name, new Point(item.Bounds.X + 3, item.Bounds.Y + 2));
        }
    }

    /// <summary>A line control between its two endpoints; thicker and highlighted when selected.</summary>
    private void DrawLine(DrawingContext context, PlacedItem item)
    {
        bool selected = item.Control.Id == selectedId;
        IBrush stroke = ClassicChrome.ToBrush(item.Control.Look?.BorderColor) ?? LineBrush;
        double width = Math.Max(1, item.Control.Look?.BorderWidth ?? 1);
        // Selection widens the line by 1.5 units so it stays visible when the original width is 1.
        context.DrawLine(new Pen(selected ? SelectionBrush : stroke, selected ? width + 1.5 : width), item.LineStart, item.LineEnd);
    }

    /// <summary>The band below the surface: a title and one row per control not drawn on it.</summary>
    private void DrawBand(DrawingContext context, Typeface mono)
    {
        Pen separator = new Pen(BandBrush, 1, new DashStyle(new double[] { 4, 4 }, 0));
        context.DrawLine(separator, new Point(Gutter, bandTop), new Point(extent.Width - Gutter, bandTop));
        context.DrawText(
            new FormattedText(
                Localizer.Translate("designer.band.title", bandRows.Count),
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(mono.FontFamily, FontStyle.Normal, FontWeight.SemiBold),
                12,
                BandBrush),
            new Point(Gutter, bandTop + 5));
        foreach (BandItem row in bandRows)
        {
            if (row.Control.Id == selectedId)
            {
                context.DrawRectangle(null, new Pen(SelectionBrush, 1.6), row.Row, 2, 2);
            }

            context.DrawRectangle(row.MarkerBrush, null, new Rect(row.Row.X + 4, row.Row.Y + (RowH / 2) - 4, 8, 8), 1, 1);
            double text = row.Row.X + 20;
            FormattedText name = new FormattedText(
                DisplayName(row.Control),
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(mono.FontFamily, FontStyle.Normal, FontWeight.SemiBold),
                12,
                NameBrush);
            context.DrawText(name, new Point(text, row.Row.Y + 2));

            text += name.Width + 10;
            FormattedText klass = new FormattedText(
                row.Control.ClassName,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                mono,
                12,
                TextBrush);
            context.DrawText(klass, new Point(text, row.Row.Y + 2));

            text += klass.Width + 10;
            if (row.Note.Length > 0)
            {
                FormattedText metadata = new FormattedText(
                    row.Note,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    mono,
                    11,
                    NoteBrush);
                context.DrawText(metadata, new Point(text, row.Row.Y + 3));
            }
        }
    }

    /// <inheritdoc />
    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Point position = e.GetPosition(this);
        // Pointer positions are divided by zoom to get diagram units.
        JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto? dto = HitTest(new Point(position.X / zoom, position.Y / zoom));
        // A click on empty space clears the selection and raises the event with null.
        selectedId = dto?.Id ?? -1;
        InvalidateVisual();
        Focus();
        ControlSelected?.Invoke(this, dto);
    }

    /// <summary>
    /// Hit test in diagram units: drawn shapes front to back (the surface excluded), then the
    /// band rows, then the surface frame.
    /// </summary>
    private JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto? HitTest(Point point)
    {
        for (int i = placed.Count - 1; i >= 0; i--)
        {
            // Back to front, so the topmost painted shape wins; Visible bounds mean clipped-away
            // parts cannot be hit.
            if (placed[i].Visible.Contains(point) && !placed[i].IsSurface) { return placed[i].Control; }
        }

        foreach (BandItem row in bandRows)
        {
            if (row.Row.Contains(point))
            {
                return row.Control;
            }
        }

        // The surface comes last, so its title bar and frame only catch clicks no shape or band
        // row took.
        if (surfaceItem is not null && surfaceOuter.Contains(point))
        {
            return surfaceItem.Control;
        }

        return null;
    }

    /// <summary>
    /// Where a decoded bitmap lands in a cell: a stretched image control fills the cell; a
    /// command button, check box and option button centre it; anything else is pinned at the
    /// cell's top-left. <see langword="null"/> when there is no decoded bitmap.
    /// </summary>
    internal static Rect? FitImageRect(Rect cell, JallaNex.Decompiler.Service.Contract.Dto.DesignerImageDto? image, string className, bool? stretch)
    {
        if (image is null || !image.Decoded || image.Width <= 0 || image.Height <= 0)
        {
            return null;
        }

        // Stretch only affects image controls; other classes keep the picture at its own size.
        if (stretch == true && string.Equals(className, "VB.Image", StringComparison.Ordinal))
        {
            return cell;
        }

        bool centred = className == "VB.CommandButton" || className == "VB.CheckBox" || className == "VB.OptionButton";
        // A centred picture larger than its cell gets a negative offset and is cut by the cell
        // clip.
        double x = centred ? cell.X + ((cell.Width - image.Width) / 2) : cell.X;
        double y = centred ? cell.Y + ((cell.Height - image.Height) / 2) : cell.Y;
        return new Rect(x, y, image.Width, image.Height);
    }

    /// <summary>
    /// The decoded bitmap a control carries for a property, or <see langword="null"/>
    /// (only decoded images count).
    /// </summary>
    internal static JallaNex.Decompiler.Service.Contract.Dto.DesignerImageDto? FindImage(JallaNex.Decompiler.Service.Contract.Dto.DesignerLookDto? look, string property)
    {
        if (look?.Images is null)
        {
            return null;
        }

        foreach (JallaNex.Decompiler.Service.Contract.Dto.DesignerImageDto image in look.Images)
        {
            // The first decoded image with this property name wins; undecoded entries are skipped.
            if (image.Decoded && string.Equals(image.PropertyName, property, StringComparison.Ordinal))
            {
                return image;
            }
        }

        return null;
    }

    /// <summary>
    /// Where a placed control's decoded bitmap for a property is drawn, in diagram units
    /// (before <see cref="Zoom"/>); the surface uses its client area.
    /// <see langword="null"/> when the control is not placed or has no bitmap.
    /// </summary>
    public Rect? GetPictureBounds(int id, string property = "Picture")
    {
        if (!placedById.TryGetValue(id, out PlacedItem? item))
        {
            return null;
        }

        JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto dto = item.Control;
        Rect bounds = item.IsSurface ? surfaceClient : item.Bounds;
        return FitImageRect(bounds, FindImage(dto.Look, property), dto.ClassName, dto.Look?.Stretch);
    }

    /// <summary>Whether a placed control has a drawable decoded bitmap for a property.</summary>
    public bool HasPicture(int id, string property = "Picture")
    {
        if (!placedById.TryGetValue(id, out PlacedItem? item))
        {
            return false;
        }

        JallaNex.Decompiler.Service.Contract.Dto.DesignerImageDto? image = FindImage(item.Control.Look, property);
        return image is not null && GetBitmap(image) is not null;
    }

    /// <summary>The control's decoded Picture, clipped to its cell.</summary>
    private void DrawPicture(DrawingContext context, Rect cell, JallaNex.Decompiler.Service.Contract.Dto.DesignerControlDto control)
    {
        JallaNex.Decompiler.Service.Contract.Dto.DesignerImageDto? image = FindImage(control.Look, "Picture");
        Rect? drawn = FitImageRect(cell, image, control.ClassName, control.Look?.Stretch);
        if (!drawn.HasValue)
        {
            return;
        }

        // FitImageRect returned a value, so the image is non-null here.
        Bitmap? bitmap = GetBitmap(image!);
        if (bitmap is null)
        {
            return;
        }

        using (context.PushClip(cell))
        {
            context.DrawImage(bitmap, new Rect(0, 0, image!.Width, image.Height), drawn.Value);
        }
    }

    /// <summary>
    /// Copies a decoded image's BGRA pixels into a bitmap, once per image; an image whose
    /// pixel data does not match its size caches <see langword="null"/>.
    /// </summary>
    private Bitmap? GetBitmap(JallaNex.Decompiler.Service.Contract.Dto.DesignerImageDto image)
    {
        if (bitmapCache.TryGetValue(image, out Bitmap? cached))
        {
            return cached;
        }

        Bitmap? result = null;
        // The pixel buffer must be exactly width × height × 4 bytes; e.g. 16 × 16 needs 1024.
        if (image.Decoded && image.Width > 0 && image.Height > 0 && image.Bgra is { Length: { } length } && length == image.Width * image.Height * 4)
        {
            try
            {
                WriteableBitmap bitmap = new WriteableBitmap(new PixelSize(image.Width, image.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
                using (ILockedFramebuffer frame = bitmap.Lock())
                {
                    int rowBytes = image.Width * 4;
                    for (int row = 0; row < image.Height; row++)
                    {
                        // Copied row by row because the framebuffer stride may exceed width × 4.
                        Marshal.Copy(image.Bgra, row * rowBytes, frame.Address + (row * frame.RowBytes), rowBytes);
                    }
                }

                result = bitmap;
            }
            catch (Exception)
            {
                result = null;
            }
        }

        // Null results are cached too, so a bad image is checked once per layout.
        bitmapCache[image] = result;
        return result;
    }

    /// <summary>Parses a palette hue into an immutable brush.</summary>
    private static IBrush Br(string hex) => new SolidColorBrush(Color.Parse(hex), 1).ToImmutable();
}
