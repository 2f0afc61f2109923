/*
 * Draws a classic beveled window look in Avalonia for designer previews and models selectable
 * views grouped by family for data binding. ClassicChrome maps color, font and look descriptors to
 * brushes and typefaces, then uses them to draw edges, frames, title bars and labels. System
 * colors in descriptors are indexes into a fixed 25-entry palette, and any index outside it falls
 * back to the face entry. DrawTitleBar places caption buttons from right to left, with each
 * DrawCaptionButton call returning the next right edge, and the caption text gets the space that
 * remains. ViewItem and ViewFamilyGroup raise PropertyChanged only when a value really changes.
 * GroupByFamily puts families known to ViewFamilies.All first and then all others in first-seen
 * order; callers must call UpdateAnyAvailable after changing IsAvailable on items, because groups
 * do not subscribe to their items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;
namespace App.Icons
{
    internal static class ClassicChrome
    {
        /// <summary>
        /// Indexed by the constants declared below; several index names map to the same RGB value.
        /// </summary>
        private static readonly Color[] palette =
        {
            Color.FromRgb(200, 200, 200),
            Color.FromRgb(58, 110, 165),
            Color.FromRgb(0, 0, 128),
            Color.FromRgb(128, 128, 128),
            Color.FromRgb(212, 208, 200),
            Color.FromRgb(255, 255, 255),
            Color.FromRgb(0, 0, 0),
            Color.FromRgb(0, 0, 0),
            Color.FromRgb(0, 0, 0),
            Color.FromRgb(255, 255, 255),
            Color.FromRgb(212, 208, 200),
            Color.FromRgb(212, 208, 200),
            Color.FromRgb(128, 128, 128),
            Color.FromRgb(0, 0, 128),
            Color.FromRgb(255, 255, 255),
            Color.FromRgb(212, 208, 200),
            Color.FromRgb(128, 128, 128),
            Color.FromRgb(128, 128, 128),
            Color.FromRgb(0, 0, 0),
            Color.FromRgb(212, 208, 200),
            Color.FromRgb(255, 255, 255),
            Color.FromRgb(64, 64, 64),
            Color.FromRgb(223, 223, 223),
            Color.FromRgb(0, 0, 0),
            Color.FromRgb(255, 255, 225),
        };
        /// <summary>
        /// Static field initializers run in textual order, so the palette above is filled before
        /// these calls read it; moving these fields above the palette would make GetPaletteColor
        /// read a null array. Each brush is built once and made immutable so every draw call can
        /// share it.
        /// </summary>
        private static readonly IBrush highlightBrush = new SolidColorBrush(GetPaletteColor(HighlightIndex)).ToImmutable();
        private static readonly IBrush shadowLightBrush = new SolidColorBrush(GetPaletteColor(ShadowLightIndex)).ToImmutable();
        private static readonly IBrush shadowBrush = new SolidColorBrush(GetPaletteColor(ShadowGrayIndex)).ToImmutable();
        private static readonly IBrush darkShadowBrush = new SolidColorBrush(GetPaletteColor(DarkShadowIndex)).ToImmutable();
        private static readonly IBrush faceBrush = new SolidColorBrush(GetPaletteColor(DefaultFaceIndex)).ToImmutable();
        private static readonly IBrush windowFrameBrush = new SolidColorBrush(GetPaletteColor(WindowFrameIndex)).ToImmutable();
        private static readonly IBrush captionBrush = new SolidColorBrush(GetPaletteColor(NavyIndex)).ToImmutable();
        private static readonly IBrush captionTextBrush = new SolidColorBrush(GetPaletteColor(TextWhiteIndex)).ToImmutable();
        private static readonly IBrush disabledBrush = new SolidColorBrush(GetPaletteColor(DisabledGrayIndex)).ToImmutable();
        public const int LightGrayIndex = 0;
        public const int CaptionBlueIndex = 1;
        public const int NavyIndex = 2;
        public const int MidGrayIndex = 3;
        public const int FaceColorIndex = 4;
        public const int WhiteIndex = 5;
        public const int WindowFrameIndex = 6;
        public const int ShadowBlackIndex = 7;
        public const int TextBlackIndex = 8;
        public const int TextWhiteIndex = 9;
        public const int FaceLightIndex = 10;
        public const int FaceAltIndex = 11;
        public const int GrayDarkIndex = 12;
        public const int NavyAltIndex = 13;
        public const int WhiteAltIndex = 14;
        public const int DefaultFaceIndex = 15;
        public const int ShadowGrayIndex = 16;
        public const int DisabledGrayIndex = 17;
        public const int TextColorIndex = 18;
        public const int FaceLightAltIndex = 19;
        public const int HighlightIndex = 20;
        public const int DarkShadowIndex = 21;
        public const int ShadowLightIndex = 22;
        public const int BlackAltIndex = 23;
        public const int YellowTipIndex = 24;

        /// <summary>
        /// An index out of range, such as -1 or 25, returns the DefaultFaceIndex entry (212, 208,
        /// 200) instead of throwing.
        /// </summary>
        public static Color GetPaletteColor(int index)
        {
            if (index < 0 || index >= palette.Length)
                return palette[DefaultFaceIndex];

            return palette[index];
        }

        /// <summary>
        /// A null descriptor yields null so the caller keeps its own default. A system color is
        /// resolved through the palette, with the same out-of-range fallback as GetPaletteColor.
        /// </summary>
        public static Color? ToColor(DesignerColorDto color)
        {
            if (color is null)
                return null;

            return color.IsSystemColor ? GetPaletteColor(color.SystemIndex)
                : Color.FromRgb((byte)color.Red, (byte)color.Green, (byte)color.Blue);
        }

        /// <summary>
        /// Builds a new immutable brush on each call; a null color passes through as null.
        /// </summary>
        public static IBrush? ToBrush(DesignerColorDto color)
        {
            Color? resolved = ToColor(color);
            return resolved is null
                ? null
                : new SolidColorBrush(resolved.Value).ToImmutable();
        }

        /// <summary>
        /// Converts at 96 pixels per inch: one point is 1/72 inch, so the factor is 96/72 = 4/3,
        /// and 9 points become 12 pixels.
        /// </summary>
        public static double PointsToPixels(decimal points)
        {
            return (double)points * 4d / 3d;
        }

        /// <summary>
        /// A null font returns the default Typeface, whose family is null; DrawLabel checks for
        /// that. Otherwise the name gets a fallback chain, so "Arial" becomes "Arial,Segoe
        /// UI,sans-serif".
        /// </summary>
        public static Typeface ToTypeface(DesignerFontDto font)
        {
            if (font is null)
                return default;

            return new Typeface(
                new FontFamily(font.Name + ",Segoe UI,sans-serif"),
                font.Italic ? FontStyle.Italic : FontStyle.Normal,
                font.Bold ? FontWeight.Bold : FontWeight.Normal,
                FontStretch.Normal);
        }

        /// <summary>
        /// Draws two nested one-pixel bevels, the second one pixel inside the first. When raised,
        /// the light brushes go top-left and the dark ones bottom-right; when sunken, the placement
        /// is swapped.
        /// </summary>
        public static void DrawEdge(DrawingContext context, Rect bounds, bool raised)
        {
            IBrush outerTopLeft = raised ? highlightBrush : shadowBrush;
            IBrush innerTopLeft = raised ? shadowLightBrush : darkShadowBrush;
            IBrush outerBottomRight = raised ? darkShadowBrush : highlightBrush;
            IBrush innerBottomRight = raised ? shadowBrush : shadowLightBrush;
            DrawBevel(context, bounds, outerTopLeft, outerBottomRight);
            DrawBevel(context, Deflate(bounds, 1), innerTopLeft, innerBottomRight);
        }

        /// <summary>
        /// The outer ring puts shadow top-left and highlight bottom-right, and the inner ring
        /// reverses them, giving a double line of alternating shades.
        /// </summary>
        public static void DrawRaisedEdge(DrawingContext context, Rect bounds)
        {
            DrawBevel(context, bounds, shadowBrush, highlightBrush);
            DrawBevel(context, Deflate(bounds, 1), highlightBrush, shadowBrush);
        }

        /// <summary>
        /// Top and left strips stop one pixel short, and the bottom and right strips are drawn
        /// after them at full length, so the bottom-right brush owns both far corners. For a 10x5
        /// rectangle at the origin, the top strip covers x 0 to 8 and the bottom strip covers y 4
        /// over all 10 pixels. Bounds under 2 pixels draw nothing.
        /// </summary>
        private static void DrawBevel(DrawingContext context, Rect bounds, IBrush topLeft, IBrush bottomRight)
        {
            if (bounds.Width < 2 || bounds.Height < 2)
                return;

            context.FillRectangle(topLeft, new Rect(bounds.X, bounds.Y, bounds.Width - 1, 1));
            context.FillRectangle(topLeft, new Rect(bounds.X, bounds.Y, 1, bounds.Height - 1));
            context.FillRectangle(bottomRight, new Rect(bounds.X, bounds.Bottom - 1, bounds.Width, 1));
            context.FillRectangle(bottomRight, new Rect(bounds.Right - 1, bounds.Y, 1, bounds.Height));
        }

        /// <summary>
        /// Width and height are clamped at zero; a 1-pixel rectangle deflated by 1 becomes empty,
        /// and DrawBevel then skips it.
        /// </summary>
        private static Rect Deflate(Rect bounds, double amount)
        {
            return new Rect(
                bounds.X + amount,
                bounds.Y + amount,
                Math.Max(0, bounds.Width - 2 * amount),
                Math.Max(0, bounds.Height - 2 * amount));
        }

        /// <summary>
        /// Draws a one-pixel outline in a single brush; corner pixels are painted twice with no
        /// visible effect. Bounds under one pixel draw nothing.
        /// </summary>
        public static void DrawFrame(DrawingContext context, Rect bounds, IBrush brush)
        {
            if (bounds.Width < 1 || bounds.Height < 1)
                return;

            context.FillRectangle(brush, new Rect(bounds.X, bounds.Y, bounds.Width, 1), 0f);
            context.FillRectangle(brush, new Rect(bounds.X, bounds.Bottom - 1, bounds.Width, 1), 0f);
            context.FillRectangle(brush, new Rect(bounds.X, bounds.Y, 1, bounds.Height), 0f);
            context.FillRectangle(brush, new Rect(bounds.Right - 1, bounds.Y, 1, bounds.Height), 0f);
        }

        /// <summary>
        /// A null look or a null BorderStyle defaults to 2 and counts as bordered; only an explicit
        /// 0 means no border.
        /// </summary>
        public static bool HasBorder(DesignerLookDto look)
        {
            int? borderStyle = look?.BorderStyle;
            return borderStyle.GetValueOrDefault(2) != 0;
        }

        /// <summary>
        /// With a border, a caption bar is shown unless ControlBox is explicitly false and the
        /// caption is empty. Here a null ControlBox counts as present, whereas DrawTitleBar draws
        /// buttons only when ControlBox is true.
        /// </summary>
        public static bool HasCaptionBar(DesignerLookDto look)
        {
            if (!HasBorder(look))
                return false;

            return (look?.ControlBox != false) || (GetCaption(look).Length != 0);
        }

        /// <summary>
        /// Never returns null, so callers can test Length directly.
        /// </summary>
        public static string GetCaption(DesignerLookDto look)
        {
            return look?.Caption ?? "";
        }

        /// <summary>
        /// Text starts 4 px in. An icon is drawn only if the bar is at least 16 px tall; it is
        /// centered vertically, and the text then starts 4 px past the icon.
        /// </summary>
        public static void DrawTitleBar(DrawingContext ctx, Rect bounds, DesignerLookDto look, IImage? icon = null)
        {
            ctx.FillRectangle(captionBrush, bounds, 0f);
            double textLeft = bounds.X + 4;
            if (icon is not null && bounds.Height >= 16)
            {
                var iconRect = new Rect(textLeft, bounds.Y + (bounds.Height - 16) / 2, 16, 16);
                ctx.DrawImage(icon, new Rect(icon.Size), iconRect);
                textLeft = iconRect.Right + 4;
            }

            // Buttons are laid out close, then maximize, then minimize, leftward from 3 px inside
            // the right edge. With Right = 300: close spans 281 to 297, maximize 263 to 279 and
            // minimize 245 to 261, leaving buttonRight = 243.
            double buttonRight = bounds.Right - 3;
            if (look != null && look.ControlBox.GetValueOrDefault())
            {
                buttonRight = DrawCaptionButton(ctx, bounds, buttonRight, "✕");
                if (look.MaxButton.GetValueOrDefault())
                    buttonRight = DrawCaptionButton(ctx, bounds, buttonRight, "□");
                if (look.MinButton.GetValueOrDefault())
                    buttonRight = DrawCaptionButton(ctx, bounds, buttonRight, "─");
            }

            var caption = GetCaption(look);
            if (caption.Length == 0)
                return;
            var text = new FormattedText(
                    caption, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI,sans-serif"), FontStyle.Normal,
                    FontWeight.Bold, FontStretch.Normal),
                    11, captionTextBrush)
            {
                // The width is the gap between the text start and the leftmost button, minus 4 px.
                // It is floored at 4 so a crowded bar still gets a positive width, and any
                // overflow is trimmed with an ellipsis.
                MaxTextWidth = Math.Max(4, buttonRight - textLeft - 4),
                MaxTextHeight = 20,
                Trimming = TextTrimming.CharacterEllipsis
            };
            // Uses the measured text height to center the text vertically in the bar.
            ctx.DrawText(text, new Point(textLeft, bounds.Y + (bounds.Height - text.Height) / 2));
        }

        /// <summary>
        /// The button is inset 3 px at the top and bottom, so a 20 px bar gives a 14 px tall, 16 px
        /// wide button. The glyph is centered in the button, and the return value leaves a 2 px gap
        /// before the next button.
        /// </summary>
        private static double DrawCaptionButton(DrawingContext context, Rect bounds, double right, string glyph)
        {
            var button = new Rect(right - 16, bounds.Y + 3, 16, bounds.Height - 6);
            context.FillRectangle(faceBrush, button, 0f);
            DrawEdge(context, button, true);
            var text = new FormattedText(
                glyph,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(
                    new FontFamily("Segoe UI Symbol,Segoe UI,sans-serif"),
                    FontStyle.Normal,
                    FontWeight.Normal,
                    FontStretch.Normal),
                8,
                new SolidColorBrush(GetPaletteColor(TextColorIndex)).ToImmutable());

            context.DrawText(text, new Point(button.X + (button.Width - text.Width) / 2, button.Y + (button.Height - text.Height) / 2));
            return button.X - 2;
        }

        public static void DrawLabel(DrawingContext context, Rect bounds, string text, DesignerLookDto look, IBrush brush, TextAlignment alignment, bool centerVertically, bool wordWrap = false, bool ellipsis = false)
        {
            // Skips empty text, a null brush, and bounds smaller than 4 px in either direction.
            if (string.IsNullOrEmpty(text) || brush is null || bounds.Width < 4 || bounds.Height < 4)
                return;
            Typeface typeface = ToTypeface(look?.Font);
            // A null font gives the default typeface, whose family is null; the label then uses
            // the fallback families of ToTypeface.
            if (typeface.FontFamily == null!)
                typeface = new Typeface(new FontFamily("Segoe UI,sans-serif"));

            // With no font the size is 11 px; otherwise the point size is converted, so 8.25
            // points become 11 px.
            double size = look?.Font is null ? 11 : PointsToPixels(look.Font.SizePoints);

            var formatted = new FormattedText(
                    text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, size, brush)
            {
                MaxTextWidth = ellipsis ? Math.Max(4, bounds.Width - 4) : double.PositiveInfinity,
                TextAlignment = alignment,
                Trimming = ellipsis ? TextTrimming.CharacterEllipsis : TextTrimming.None
            };
            if (alignment != TextAlignment.Left)
                formatted.MaxTextWidth = Math.Max(4, bounds.Width - 4);
            if (wordWrap)
                formatted.MaxTextWidth = Math.Max(4, bounds.Width - 4);
            // Without word wrap, the maximum height is fixed to the height measured under the
            // width set above, plus 0.5 px.
            if (!wordWrap)
                formatted.MaxTextHeight = formatted.Height + 0.5;
            if (look?.Font?.Underline == true) formatted.SetTextDecorations(TextDecorations.Underline);
            if (look?.Font?.Strikethrough == true) formatted.SetTextDecorations(TextDecorations.Strikethrough);
            // Centering is clamped at zero, so text taller than the bounds starts at the top
            // instead of above it. Uncentered text starts 1 px down.
            double top = centerVertically
                ? bounds.Y + Math.Max(0, (bounds.Height - formatted.Height) / 2)
                : bounds.Y + 1;
            // Clipped to the bounds so long or tall text cannot paint over neighbouring controls.
            using (context.PushClip(bounds))
                context.DrawText(formatted, new Point(bounds.X + 2, top));
        }

        /// <summary>
        /// A null look returns null so the caller chooses a default. A disabled state takes
        /// precedence over ForeColor, and a null ForeColor also yields null.
        /// </summary>
        public static IBrush? GetForeBrush(DesignerLookDto look)
        {
            if (look == null)
                return null;
            if (look.Enabled == false)
                return disabledBrush;
            return ToBrush(look.ForeColor);
        }

        /// <summary>
        /// Never returns null: it returns the disabled gray, or otherwise a new text-color brush on
        /// each call.
        /// </summary>
        public static IBrush GetTextBrush(DesignerLookDto look)
        {
            if (look != null && look.Enabled == false)
                return disabledBrush;
            return new SolidColorBrush(GetPaletteColor(TextColorIndex)).ToImmutable();
        }

        public static IBrush WindowFrameBrush => windowFrameBrush;

        public static IBrush FaceBrush => faceBrush;

        public static IBrush ShadowBrush => shadowBrush;

        public static IBrush HighlightBrush => highlightBrush;

        public static IBrush DkShadowBrush => darkShadowBrush;

        public const double PixelScaleNumerator = 4d;
        public const double CaptionHeight = 20d;
        public const double GlyphSize = 16d;
    }

    /// <summary>
    /// Either constructor fixes id, label key and family for the item's lifetime. The id-only form
    /// derives the key as "view." plus the id, takes the family from ViewIds and marks the item as
    /// a contract view; the three-argument form takes both values as given and clears that flag.
    /// </summary>
    public sealed class ViewItem : INotifyPropertyChanged
    {
        private bool isAvailable;
        private bool isSelected;

        private readonly string id;
        private readonly string labelKey;
        private readonly string family;
        private readonly bool isContractView = true;

        public ViewItem(string id)
        {
            this.id = id;
            this.labelKey = ToLabelKey(id);
            this.family = ViewIds.FamilyOf(id);
        }

        public ViewItem(string id, string labelKey, string family)
        {
            this.id = id;
            this.labelKey = labelKey;
            this.family = family;
            isContractView = false;
        }

        public bool IsContractView => isContractView;

        public string Id => id;
        /// <summary>
        /// An empty key shows the raw id. The key is translated on every read, so
        /// NotifyLabelChanged lets bindings fetch the current translation.
        /// </summary>
        public string Label => labelKey.Length == 0 ? Id : Localizer.Translate(labelKey);
        public void NotifyLabelChanged() => OnPropertyChanged(nameof(Label));
        public string Family => family;

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes, so repeated assignments do
        /// not trigger rebinding.
        /// </summary>
        public bool IsAvailable
        {
            get => isAvailable;
            set
            {
                if (isAvailable == value)
                    return;

                isAvailable = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A null or empty id gives an empty key, which makes Label fall back to Id.
        /// </summary>
        private static string ToLabelKey(string viewId) => viewId is { Length: > 0 } ? "view." + viewId : "";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null!) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Holds one family's items in the order GroupByFamily received them. Label and Explanation are
    /// computed from the family name on each read.
    /// </summary>
    public sealed class ViewFamilyGroup : INotifyPropertyChanged
    {
        private bool anyAvailable;
        private readonly string family;
        private bool isFirst;

        private readonly IReadOnlyList<ViewItem> views;

        public ViewFamilyGroup(string family, IReadOnlyList<ViewItem> views)
        {
            this.family = family;
            this.views = views;
        }

        public string Family => family;
        public string Label => GetFamilyLabel(Family);

        /// <summary>
        /// Set only by GroupByFamily and raises no change notification, so it has to be set before
        /// any binding reads it.
        /// </summary>
        public bool IsFirst
        {
            get => isFirst;
            private set => isFirst = value;
        }

        public string Explanation => GetFamilyExplanation(Family);

        /// <summary>
        /// Label and Explanation are computed on each read, so raising these events, together with
        /// each item's label event, makes bindings pick up new translations.
        /// </summary>
        public void RefreshAll()
        {
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(Explanation));
            foreach (var view in Views)
                view.NotifyLabelChanged();
        }

        public IReadOnlyList<ViewItem> Views => views;

        public bool AnyAvailable
        {
            get => anyAvailable;
            private set
            {
                if (anyAvailable == value)
                    return;

                anyAvailable = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stops at the first available item; an empty group yields false.
        /// </summary>
        public void UpdateAnyAvailable()
        {
            var available = false;
            foreach (var view in Views)
            {
                if (!view.IsAvailable)
                    continue;

                available = true;
                break;
            }

            AnyAvailable = available;
        }

        /// <summary>
        /// For items whose families are "x", "code" and "x", the families known to ViewFamilies.All
        /// are added in that list's order, so "code" comes first and "x" follows with both of its
        /// items. Empty input returns an empty list and marks no group as first. Family keys are
        /// compared ordinally, so they are case-sensitive.
        /// </summary>
        public static List<ViewFamilyGroup> GroupByFamily(IEnumerable<ViewItem> items)
        {
            var order = new List<string>();
            var byFamily = new Dictionary<string, List<ViewItem>>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                if (!byFamily.TryGetValue(item.Family, out var members))
                {
                    members = new List<ViewItem>();
                    byFamily[item.Family] = members;
                    order.Add(item.Family);
                }

                members.Add(item);
            }

            var groups = new List<ViewFamilyGroup>(order.Count);
            foreach (var knownFamily in ViewFamilies.All)
            {
                if (byFamily.TryGetValue(knownFamily, out var knownMembers))
                    groups.Add(new ViewFamilyGroup(knownFamily, knownMembers));
            }

            foreach (var otherFamily in order)
            {
                if (!ViewFamilies.All.Contains(otherFamily))
                    groups.Add(new ViewFamilyGroup(otherFamily, byFamily[otherFamily]));
            }

            // Only the first group is marked; the flag is never cleared on other groups.
            if (groups.Count > 0)
                groups[0].IsFirst = true;

            return groups;
        }

        /// <summary>
        /// An empty family name gets the unclassified label; any other unknown family shows its raw
        /// name.
        /// </summary>
        private static string GetFamilyLabel(string familyName)
        {
            return familyName switch
            {
                "code" => Localizer.Translate("view.group.code"),
                "format" => Localizer.Translate("view.group.format"),
                "client:shape" => Localizer.GraphGroupLabel,
                "client:bytes" => Localizer.Translate("hex.group"),
                "client:surface" => Localizer.Translate("designer.group"),
                "client:resource" => Localizer.Translate("resource.group"),
                "" => Localizer.Translate("view.group.unclassified"),
                _ => familyName,
            };
        }

        /// <summary>
        /// Both empty and unknown family names get the generic unknown explanation.
        /// </summary>
        private static string GetFamilyExplanation(string familyName)
        {
            return familyName switch
            {
                "client:shape" => Localizer.GraphGroupExplanation,
                "client:bytes" => Localizer.Translate("hex.group.explain"),
                "client:surface" => Localizer.Translate("designer.group.explain"),
                "client:resource" => Localizer.Translate("resource.group.explain"),
                "code" => Localizer.Translate("view.group.code.explain"),
                "format" => Localizer.Translate("view.group.format.explain"),
                _ => Localizer.Translate("view.group.unknown.explain"),
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null!) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
