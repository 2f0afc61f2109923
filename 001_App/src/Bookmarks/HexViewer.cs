/*
 * Shows a window of bytes as a hex dump with an offset column, sixteen hex cells per row and an
 * ASCII column. Each data setter (window offset, bytes, regions, selection, pending edits) calls
 * RebuildRows. RebuildRows lays pending edits over the original bytes and tags each cell with the
 * format region and field that cover it. Render paints the rows built there. Arrange raises
 * VisibleRowsChanged when the number of rows that fit changes. OffsetAt inverts the layout so a
 * click becomes an absolute offset, which sets the selection and raises OffsetClicked.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dto = JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks;

/// <summary>
/// One display row. It holds the cells plus hex and ASCII strings built in advance, so Render draws
/// each column as a single text run.
/// </summary>
public sealed class HexRow
{
    /// <summary>
    /// Absolute offset of the row's first byte (windowOffset plus the row start), not an index into
    /// Bytes.
    /// </summary>
    public long Offset;
    public string OffsetText = "";
    public HexByte[] Cells = Array.Empty<HexByte>();
    public string HexText = "";
    public string AsciiText = "";
}

/// <summary>
/// One byte cell of a row: the value shown (pending edit or original), the original value, and the
/// format-map region and field that cover it (-1 when none).
/// </summary>
public sealed class HexByte
{
    public long Offset;
    public string HexText = "";
    public string OriginalHexText = "";
    public bool IsPending;
    public char AsciiChar;
    public int RegionIndex = -1;
    public int FieldIndex = -1;
}

public sealed class HexViewControl : Control
{
    public const int BytesPerRow = 16;
    private const double LeftMargin = 10, TopMargin = 6, FontSize = 13;
    private static readonly IBrush OffsetBrush = ParseBrush("#5A6B7A"), HexBrush = ParseBrush("#D4D4D4"), AsciiBrush = ParseBrush("#9CDCFE"), SeparatorBrush = ParseBrush("#3F3F46"), SelectionBrush = ParseBrush("#007ACC"), FieldBrush = ParseBrush("#264F78"), PendingBrush = ParseBrush("#8B4A00");
    /// <summary>
    /// Maps a region Kind to its background brush, matched case-sensitively. Null or unknown kinds
    /// get DefaultKindBrush, so BrushForKind never actually returns null.
    /// </summary>
    private static readonly Dictionary<string, IBrush> KindBrushes = new(StringComparer.Ordinal)
    {
        ["pe"] = ParseBrush("#2A2A32"), ["project"] = ParseBrush("#1E3A2E"), ["reference"] = ParseBrush("#3A2E1E"),
        ["object"] = ParseBrush("#1E2E3A"), ["form"] = ParseBrush("#33203A"), ["control"] = ParseBrush("#3A2033")
    };
    private static readonly IBrush DefaultKindBrush = ParseBrush("#3A3A3A");
    /// <summary>
    /// Shared empty map, so pendingBytes is never null; the PendingBytes setter replaces null with
    /// it.
    /// </summary>
    private static readonly IReadOnlyDictionary<long, byte> EmptyPending = new Dictionary<long, byte>();
    private byte[] bytes = Array.Empty<byte>();
    private Dto.FormatRegionDto[] regions = Array.Empty<Dto.FormatRegionDto>();
    /// <summary>
    /// windowOffset is the absolute offset of bytes[0]. selectedOffset is absolute too, and -1
    /// means nothing is selected.
    /// </summary>
    private long windowOffset, selectedOffset = -1;
    private bool metricsMeasured;
    /// <summary>
    /// Fallback metrics, used until UpdateMetrics measures a glyph; Math.Ceiling(18.2) gives a row
    /// height of 19.
    /// </summary>
    private double charWidth = 7.8, rowHeight = Math.Ceiling(18.2), hexColumnX, asciiColumnX;
    private IReadOnlyDictionary<long, byte> pendingBytes = EmptyPending;
    private readonly List<HexRow> rows = new();
    /// <summary>
    /// VisibleRows is never -1, so the first arrange always raises VisibleRowsChanged.
    /// </summary>
    private int lastVisibleRows = -1;
    public event EventHandler<long>? OffsetClicked;
    public event EventHandler? VisibleRowsChanged;

    public static IBrush? BrushForKind(string? kind) => kind is not null && KindBrushes.TryGetValue(kind, out var brush) ? brush : DefaultKindBrush;

    public HexViewControl()
    {
        Focusable = true;
        ClipToBounds = true;
    }
    /// <summary>
    /// Each setter rebuilds the whole row list and requests a repaint; SelectedOffset skips the
    /// rebuild when the value is unchanged.
    /// </summary>
    public long WindowOffset
    {
        get => windowOffset;
        set { windowOffset = value; RebuildRows(); }
    }

    public byte[] Bytes
    {
        get => bytes;
        set { bytes = value ?? Array.Empty<byte>(); RebuildRows(); }
    }

    public Dto.FormatRegionDto[] Regions
    {
        get => regions;
        set { regions = value ?? Array.Empty<Dto.FormatRegionDto>(); RebuildRows(); }
    }

    public long SelectedOffset
    {
        get => selectedOffset;
        set { if (selectedOffset == value) return; selectedOffset = value; RebuildRows(); }
    }

    public IReadOnlyDictionary<long, byte> PendingBytes
    {
        get => pendingBytes;
        set { pendingBytes = value ?? EmptyPending; RebuildRows(); }
    }

    public IReadOnlyList<HexRow> Rows => rows;

    /// <summary>
    /// The result is at least 1 row. For example, a height of 200 with row height 19 gives
    /// floor((200 - 6) / 19) = 10.
    /// </summary>
    public int VisibleRows => rowHeight <= 0 ? 0 : Math.Max(1, (int)Math.Floor((Bounds.Height - TopMargin) / rowHeight));

    public int PaintedRows { get; private set; }

    /// <summary>
    /// Increases on every Render; PaintFailures counts text draws that threw.
    /// </summary>
    public int PaintCount { get; private set; }

    public int PaintFailures { get; private set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        UpdateMetrics();
        // The width is the ASCII column start plus 17 character widths plus the margin. With
        // charWidth 7.8: hexColumnX 80.2, asciiColumnX 462.4, width 605. An unbounded height asks
        // for four rows.
        var width = asciiColumnX + 17 * charWidth + LeftMargin;
        return new(double.IsInfinity(availableSize.Width) ? width : Math.Max(width, availableSize.Width), double.IsInfinity(availableSize.Height) ? rowHeight * 4 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var arranged = base.ArrangeOverride(finalSize);
        // After the rebuild, the fitted row count is compared with the last reported value, so
        // listeners are told only when it changes.
        RebuildRows();
        var visible = VisibleRows;
        if (visible != lastVisibleRows)
        {
            lastVisibleRows = visible;
            VisibleRowsChanged?.Invoke(this, EventArgs.Empty);
        }
        return arranged;
    }

    private void UpdateMetrics()
    {
        // Measures a "0" glyph only once. On an exception or a zero size, metricsMeasured stays
        // false, so the fallback metrics stay in use and the next call retries.
        if (!metricsMeasured)
            try
            {
                var sample = new FormattedText("0", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Cascadia Mono,Consolas,DejaVu Sans Mono,monospace")), FontSize, HexBrush);
                if (sample.Width > 0 && sample.Height > 0)
                {
                    charWidth = sample.Width;
                    // Adds two pixels of padding and rounds up to a whole pixel.
                    rowHeight = Math.Ceiling(sample.Height + 2);
                    metricsMeasured = true;
                }
            }
            catch { }
        // The hex column starts after the 8-digit offset and a space (9 characters). The ASCII
        // column starts after 16 cells at 3 characters each, plus one (49).
        hexColumnX = LeftMargin + 9 * charWidth;
        asciiColumnX = hexColumnX + 49 * charWidth;
    }

    private void RebuildRows()
    {
        UpdateMetrics();
        rows.Clear();
        if (bytes.Length == 0) { InvalidateVisual(); return; }
        // Splits bytes into 16-byte rows; the last row may be shorter. For example, 40 bytes give
        // rows of 16, 16 and 8 at windowOffset + 0, +16 and +32.
        for (var start = 0; start < bytes.Length; start += BytesPerRow)
        {
            var count = Math.Min(BytesPerRow, bytes.Length - start);
            var row = new HexRow
            {
                Offset = windowOffset + start,
                OffsetText = (windowOffset + start).ToString("X8", System.Globalization.CultureInfo.InvariantCulture),
                Cells = new HexByte[count]
            };
            var hex = new System.Text.StringBuilder(count * 3);
            var ascii = new System.Text.StringBuilder(count);
            for (var i = 0; i < count; i++)
            {
                var original = bytes[start + i];
                var offset = windowOffset + start + i;
                // Pending edits are keyed by absolute offset. A pending value replaces the shown
                // hex and ASCII, while OriginalHexText keeps the original byte.
                var isPending = pendingBytes.TryGetValue(offset, out var pendingValue);
                var value = isPending ? pendingValue : original;
                var cell = new HexByte
                {
                    Offset = offset,
                    HexText = value.ToString("X2", System.Globalization.CultureInfo.InvariantCulture),
                    OriginalHexText = original.ToString("X2", System.Globalization.CultureInfo.InvariantCulture),
                    IsPending = isPending,
                    AsciiChar = (char)(value >= 32 && value < 127 ? value : (byte)'.')
                };
                AssignRegion(offset, cell);
                row.Cells[i] = cell;
                // A single separating space makes each cell take 3 characters, the pitch that
                // Render and OffsetAt use to place and hit-test cells.
                if (i > 0)
                    hex.Append(' ');
                hex.Append(cell.HexText);
                ascii.Append(cell.AsciiChar);
            }
            row.HexText = hex.ToString();
            row.AsciiText = ascii.ToString();
            rows.Add(row);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// The first region in array order whose range [Offset, Offset + Length) holds the offset wins,
    /// then the first field inside it. If no field matches, FieldIndex stays -1 and later regions
    /// are not checked.
    /// </summary>
    private void AssignRegion(long offset, HexByte cell)
    {
        for (var regionIndex = 0; regionIndex < regions.Length; regionIndex++)
        {
            var region = regions[regionIndex];
            if (offset < region.Offset || offset >= region.Offset + region.Length)
                continue;
            cell.RegionIndex = regionIndex;
            for (var fieldIndex = 0; fieldIndex < region.Fields.Length; fieldIndex++)
            {
                var field = region.Fields[fieldIndex];
                if (offset >= field.Offset && offset < field.Offset + field.Length)
                {
                    cell.FieldIndex = fieldIndex;
                    return;
                }
            }
            return;
        }
    }

    /// <summary>
    /// Paints in this order: column separators, cell backgrounds, the selection outline, then text
    /// on top.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        PaintCount++;
        PaintedRows = 0;
        if (rows.Count == 0)
            return;
        var typeface = new Typeface(new FontFamily("Cascadia Mono,Consolas,DejaVu Sans Mono,monospace"));
        var separatorPen = new Pen(SeparatorBrush, 1);
        var selectionPen = new Pen(SelectionBrush, 1.5);
        context.DrawLine(separatorPen, new(hexColumnX - charWidth / 2, 0), new(hexColumnX - charWidth / 2, Bounds.Height));
        context.DrawLine(separatorPen, new(asciiColumnX - charWidth / 2, 0), new(asciiColumnX - charWidth / 2, Bounds.Height));
        var y = TopMargin;
        foreach (var row in rows)
        {
            // Stops at the first row that starts below the bottom edge; a row that is partly
            // visible is still drawn.
            if (y > Bounds.Height)
                return;
            for (var i = 0; i < row.Cells.Length; i++)
            {
                var cell = row.Cells[i];
                if (cell.RegionIndex < 0 && !cell.IsPending)
                    continue;
                // The region's kind brush applies first. The field brush overrides it when the
                // cell shares a field with the selection, and a pending edit overrides both. Cells
                // with no region and no edit get no background.
                var brush = cell.RegionIndex < 0 ? PendingBrush : BrushForKind(regions[cell.RegionIndex].Kind)!;
                if (selectedOffset >= 0 && IsInSameField(cell, selectedOffset))
                    brush = FieldBrush;
                if (cell.IsPending)
                    brush = PendingBrush;
                var x = hexColumnX + i * 3 * charWidth;
                // The hex background is 2.5 characters wide and starts a quarter character left of
                // the digits; the ASCII background is one character wide.
                context.FillRectangle(brush, new Rect(x - charWidth * 0.25, y, charWidth * 2.5, rowHeight));
                context.FillRectangle(brush, new Rect(asciiColumnX + i * charWidth, y, charWidth, rowHeight));
            }
            // The outline is drawn only in the row that contains selectedOffset, around both its
            // hex cell and its ASCII cell.
            if (selectedOffset >= row.Offset && selectedOffset < row.Offset + row.Cells.Length)
            {
                var column = (int)(selectedOffset - row.Offset);
                context.DrawRectangle(null, selectionPen, new Rect(hexColumnX + column * 3 * charWidth - charWidth * 0.25, y, charWidth * 2.5, rowHeight));
                context.DrawRectangle(null, selectionPen, new Rect(asciiColumnX + column * charWidth, y, charWidth, rowHeight));
            }
            DrawTextAt(context, row.OffsetText, LeftMargin, y, typeface, OffsetBrush);
            DrawTextAt(context, row.HexText, hexColumnX, y, typeface, HexBrush);
            DrawTextAt(context, row.AsciiText, asciiColumnX, y, typeface, AsciiBrush);
            PaintedRows++;
            y += rowHeight;
        }
    }

    /// <summary>
    /// True when the offset lies inside the field this cell belongs to, so every byte of the
    /// selected field is highlighted. Cells without a field never match.
    /// </summary>
    private bool IsInSameField(HexByte cell, long offset)
    {
        if (cell.RegionIndex < 0 || cell.FieldIndex < 0)
            return false;
        var field = regions[cell.RegionIndex].Fields[cell.FieldIndex];
        return offset >= field.Offset && offset < field.Offset + field.Length;
    }

    /// <summary>
    /// Formatting or drawing exceptions are counted in PaintFailures instead of thrown, so one bad
    /// string does not stop the rest of the paint.
    /// </summary>
    private void DrawTextAt(DrawingContext context, string text, double x, double y, Typeface typeface, IBrush brush)
    {
        if (string.IsNullOrEmpty(text))
            return;
        try
        {
            var formatted = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, FontSize, brush);
            context.DrawText(formatted, new(x, y));
        }
        catch
        {
            PaintFailures++;
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var position = e.GetPosition(this);
        var offset = OffsetAt(position);
        // A click outside any cell leaves the selection unchanged and the event unhandled.
        if (offset < 0)
            return;
        SelectedOffset = offset;
        Focus();
        OffsetClicked?.Invoke(this, offset);
        e.Handled = true;
    }

    /// <summary>
    /// Rows are counted from TopMargin in the rows list. For example, with charWidth 7.8 and row
    /// height 19, point (120, 30) is row floor(24/19) = 1 and hex cell floor(39.8/23.4) = 1, which
    /// gives offset windowOffset + 17. The offset column and the half character before the ASCII
    /// column return -1.
    /// </summary>
    public long OffsetAt(Point point)
    {
        var rowIndex = (int)Math.Floor((point.Y - TopMargin) / rowHeight);
        if (rowIndex < 0 || rowIndex >= rows.Count)
            return -1;
        var row = rows[rowIndex];
        if (point.X >= hexColumnX && point.X < asciiColumnX - charWidth / 2)
        {
            var hexColumn = (int)Math.Floor((point.X - hexColumnX) / (3 * charWidth));
            return hexColumn < 0 || hexColumn >= row.Cells.Length ? -1 : row.Cells[hexColumn].Offset;
        }
        if (point.X >= asciiColumnX)
        {
            var asciiColumn = (int)Math.Floor((point.X - asciiColumnX) / charWidth);
            return asciiColumn < 0 || asciiColumn >= row.Cells.Length ? -1 : row.Cells[asciiColumn].Offset;
        }
        return -1;
    }

    /// <summary>
    /// Searches the rows in order; returns null for an offset outside the current window.
    /// </summary>
    public HexByte? CellAt(long offset)
    {
        foreach (var row in rows)
        {
            if (offset >= row.Offset && offset < row.Offset + row.Cells.Length)
                return row.Cells[offset - row.Offset];
        }
        return null;
    }

    /// <summary>
    /// The brushes are made immutable so the static instances can be shared by every control.
    /// </summary>
    private static IBrush ParseBrush(string color) => new SolidColorBrush(Color.Parse(color)).ToImmutable();
}
