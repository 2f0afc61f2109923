using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;

namespace Bookmarks;

/// <summary>
/// Поле слева от строк редактора с круглыми индикаторами. Зелёный — активная
/// строка, серый — строка из набора <see cref="DisabledLines"/>; у прочих строк
/// индикатора нет. Нажатие на поле поднимает <see cref="LineClicked"/> с номером
/// строки под указателем.
/// </summary>
public sealed class BookmarkMargin : AbstractMargin
{
    /// <summary>Ширина поля.</summary>
    public const double MarginWidth = 14d;

    /// <summary>
    /// Colours are shared static instances, so every margin draws with the same brushes and pens
    /// and none are allocated per render.
    /// </summary>
    private static readonly IBrush ActiveFill = new SolidColorBrush(Color.FromRgb(78, 201, 176));
    private static readonly IBrush EmptyFill = new SolidColorBrush(Color.FromRgb(63, 63, 70));
    private static readonly IPen DiodeStroke = new Pen(new SolidColorBrush(Color.FromRgb(30, 30, 30)), 1);
    private static readonly IBrush BackgroundFill = new SolidColorBrush(Color.FromRgb(37, 37, 38));

    private HashSet<int> activeLines = new();
    private HashSet<int> clickableEmptyLines = new();

    /// <summary>Нажатие на поле. Параметр — <b>номер строки (с 1)</b>.</summary>
    public event EventHandler<int>? LineClicked;

    /// <summary>
    /// Активные строки (зелёные индикаторы).
    /// </summary>
    public IReadOnlyCollection<int> ActiveLines => activeLines;

    /// <summary>
    /// Строки с серыми индикаторами.
    /// </summary>
    public IReadOnlyCollection<int> DisabledLines => clickableEmptyLines;

    /// <summary>
    /// Задаёт активные (<paramref name="activeLines"/>, зелёные) и серые
    /// (<paramref name="disabledLines"/>) строки и перерисовывает поле.
    /// </summary>
    public void SetLines(IEnumerable<int> activeLines, IEnumerable<int> disabledLines)
    {
        // Both sets are copied, so later changes to the caller's collections do not show until the
        // next call; a null argument clears that set.
        this.activeLines = new HashSet<int>(activeLines ?? Array.Empty<int>());
        this.clickableEmptyLines = new HashSet<int>(disabledLines ?? Array.Empty<int>());
        InvalidateVisual();
    }

    /// <summary>
    /// Height 0 lets the editor decide the height, while the width stays fixed at MarginWidth.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new Size(MarginWidth, 0);

    public override void Render(DrawingContext context)
    {
        // The background is filled before the early return, so the strip is painted even while
        // visual lines are invalid.
        context.FillRectangle(BackgroundFill, new Rect(Bounds.Size));

        var tv = TextView;
        if (tv is null || !tv.VisualLinesValid) return;

        foreach (var vl in tv.VisualLines)
        {
            var docLine = vl.FirstDocumentLine;
            if (docLine is null || docLine.IsDeleted) continue;

            int lineNumber = docLine.LineNumber; // 1-based
            bool isActive = activeLines.Contains(lineNumber);
            bool isClickable = clickableEmptyLines.Contains(lineNumber);
            // A line in both sets is drawn green, because the active check wins in the fill choice
            // below.
            if (!isActive && !isClickable) continue; // у строки нет индикатора

            // The visual top is in document coordinates, so the scroll offset is subtracted to get
            // the position inside the margin.
            double lineY = vl.GetTextLineVisualYPosition(vl.TextLines[0], VisualYPosition.LineTop) - tv.VerticalOffset;
            // The diameter is clamped to 4..10. For a 16-pixel line it is min(10, 14) = 10 and the
            // dot is centred at (16 - 10) / 2 = 3 below the line top; a 5-pixel line gives 3,
            // raised to 4.
            double diameter = Math.Min(10, vl.Height - 2);
            if (diameter < 4) diameter = 4;

            var rect = new Rect(2, lineY + (vl.Height - diameter) / 2, diameter, diameter);
            context.DrawEllipse(
                isActive ? ActiveFill : EmptyFill,
                DiodeStroke,
                rect.Center,
                rect.Width / 2,
                rect.Height / 2);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var tv = TextView;
        if (tv is null || !tv.VisualLinesValid) return;

        // The pointer Y is turned back into document coordinates, the reverse of the subtraction
        // in Render, so the lookup finds the line under the pointer.
        double localY = e.GetPosition(this).Y + tv.VerticalOffset;
        var visualLine = tv.GetVisualLineFromVisualTop(localY);
        if (visualLine is null) return;

        var docLine = visualLine.FirstDocumentLine;
        if (docLine is null || docLine.IsDeleted) return;

        // Any line can be clicked, not only lines with a dot. Handled is set only when a real line
        // is hit, so clicks below the last line pass on.
        e.Handled = true;
        LineClicked?.Invoke(this, docLine.LineNumber);
    }
}
