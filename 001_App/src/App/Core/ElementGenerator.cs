/*
 * Underlines the text ranges of code segments that carry a nonzero address. SetSegments groups
 * those segments by their 0-based line. While a visual line is built, AvaloniaEdit asks
 * GetFirstInterestedOffset where the next segment starts and then asks ConstructElement for it.
 * Both calls go through Next, so they find the same segment. Each segment found becomes an
 * AddressText, which draws its run underlined.
 */
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using AvaloniaEdit.Rendering;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core
{
    /// <summary>
    /// AvaloniaEdit element generator that underlines the segments carrying an address, the
    /// places a double click navigates to.
    /// </summary>
    public sealed class ElementGenerator : VisualLineElementGenerator
    {
        /// <summary>
        /// Segments keyed by 0-based document line; SetSegments replaces the whole map rather than
        /// editing it in place.
        /// </summary>
        private Dictionary<int, List<CodeSegmentDto>> _byLine = new Dictionary<int, List<CodeSegmentDto>>();

        /// <summary>Null clears the links; segments without an address are skipped.</summary>
        public void SetSegments(CodeSegmentDto[]? segments)
        {
            // Built separately and assigned at the end, so the previous map stays in use until the
            // new one is complete.
            Dictionary<int, List<CodeSegmentDto>> byLine = new Dictionary<int, List<CodeSegmentDto>>();
            foreach (CodeSegmentDto s in segments ?? Array.Empty<CodeSegmentDto>())
            {
                if (s == null || s.Length <= 0 || s.Address == 0)
                {
                    continue;
                }
                if (!byLine.TryGetValue(s.Line, out List<CodeSegmentDto>? list))
                {
                    byLine[s.Line] = list = new List<CodeSegmentDto>();
                }
                list.Add(s);
            }
            _byLine = byLine;
        }

        private CodeSegmentDto? Next(int startOffset)
        {
            var line = CurrentContext.VisualLine.FirstDocumentLine;
            // AvaloniaEdit line numbers start at 1, while segment lines start at 0.
            if (!_byLine.TryGetValue(line.LineNumber - 1, out List<CodeSegmentDto>? spans))
            {
                return null;
            }
            int column = startOffset - line.Offset;
            // Picks the nearest segment that starts at or after the column and ends within the
            // line. For example, line offset 100 and startOffset 105 give column 5; of starts 3, 8
            // and 12, the one at 8 wins, so GetFirstInterestedOffset returns 108.
            return spans.Where(s => s.Start >= column && s.Start + s.Length <= line.Length).OrderBy(s => s.Start).FirstOrDefault();
        }

        public override int GetFirstInterestedOffset(int startOffset)
        {
            CodeSegmentDto? next = Next(startOffset);
            // -1 tells AvaloniaEdit that this generator has no further element on the line.
            return next == null ? -1 : CurrentContext.VisualLine.FirstDocumentLine.Offset + next.Start;
        }

        public override VisualLineElement ConstructElement(int offset)
        {
            CodeSegmentDto? segment = Next(offset);
            return segment == null ? null! : new AddressText(CurrentContext.VisualLine, segment.Length);
        }

        private sealed class AddressText(VisualLine parentVisualLine, int length) : VisualLineText(parentVisualLine, length)
        {
            public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
            {
                TextRunProperties.SetTextDecorations(TextDecorations.Underline);
                return base.CreateTextRun(startVisualColumn, context);
            }

            /// <summary>
            /// Keeps the underline on the pieces when AvaloniaEdit splits the element.
            /// </summary>
            protected override VisualLineText CreateInstance(int length) => new AddressText(ParentVisualLine, length);
        }
    }
}
