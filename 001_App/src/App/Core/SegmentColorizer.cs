/*
 * Colours code in an AvaloniaEdit editor from a list of segments. SetSegments groups the segments
 * by their zero-based line into a map. The editor then calls ColorizeLine for each line it
 * renders, and that method paints the segments stored for that line. SetSegments only replaces the
 * map, so new colours appear the next time the editor colourises a line.
 */
using System.Collections.Generic;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core
{
    /// <summary>
    /// AvaloniaEdit line transformer that colours spans of code
    /// using a <see cref="CodeSegmentDto"/> list.
    /// </summary>
    public sealed class SegmentColorizer : DocumentColorizingTransformer
    {
        private static ColorPalette Theme => ColorPalette.Current;

        /// <summary>
        /// Keyed by zero-based line number.
        /// </summary>
        private Dictionary<int, List<CodeSegmentDto>> _byLine = new Dictionary<int, List<CodeSegmentDto>>();

        public void SetSegments(CodeSegmentDto[] segments)
        {
            // The new map is built completely and then assigned in one step, so ColorizeLine never
            // reads a partly filled map. A null array produces an empty map, which removes all
            // colouring.
            Dictionary<int, List<CodeSegmentDto>> byLine = new Dictionary<int, List<CodeSegmentDto>>();
            if (segments != null)
            {
                foreach (CodeSegmentDto s in segments)
                {
                    // Null segments and segments with zero or negative length would paint nothing,
                    // so they are skipped.
                    if (s == null || s.Length <= 0)
                    {
                        continue;
                    }
                    List<CodeSegmentDto> list;
                    if (!byLine.TryGetValue(s.Line, out list))
                    {
                        byLine[s.Line] = list = new List<CodeSegmentDto>();
                    }
                    list.Add(s);
                }
            }
            _byLine = byLine;
        }

        protected override void ColorizeLine(DocumentLine line)
        {
            List<CodeSegmentDto> spans;
            if (!_byLine.TryGetValue(line.LineNumber - 1, out spans))
            {
                return;
            }
            int lineLength = line.Length;
            foreach (CodeSegmentDto c in spans)
            {
                // A role with no brush in the palette leaves that text in the default colour.
                IBrush? brush = Theme.GetBrush(c.Role);
                if (brush == null)
                {
                    continue;
                }
                // Start and end are clamped to the line. On a 10-character line, Start -2 with
                // Length 5 becomes 0..3, Start 8 with Length 5 becomes 8..10, and Start 12 gives
                // 12..10, which is skipped.
                int s = c.Start;
                int e = c.Start + c.Length;
                if (s < 0) { s = 0; }
                if (e > lineLength) { e = lineLength; }
                if (s >= e)
                {
                    continue;
                }
                // ChangeLinePart takes document offsets, so the line's own offset is added to the
                // column positions.
                ChangeLinePart(line.Offset + s, line.Offset + e,
                    delegate(VisualLineElement el) { el.TextRunProperties.SetForegroundBrush(brush); });
            }
        }
    }
}
