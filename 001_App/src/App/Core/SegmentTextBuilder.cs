/*
 * Fills a TextBlock with inline Runs that show one line of code coloured by segments. ForLine
 * keeps only the segments for the requested line that fit within the code. It sorts them by start
 * and drops any that overlap. FillTextBlock then walks these in order and adds a coloured Run for
 * each segment. Uncovered text before, between and after the segments goes into plain Runs, so the
 * runs together reproduce the code exactly.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core
{
    public static class SegmentTextBuilder
    {
        public static void FillTextBlock(
            TextBlock host,
            string code,
            IReadOnlyList<CodeSegmentDto> segments,
            ColorPalette theme,
            int displayLine = 0)
        {
            // Clears earlier content so that reusing the same TextBlock replaces its text instead
            // of appending to it.
            host.Inlines?.Clear();
            host.Text = null;

            if (code == null)
            {
                code = "";
            }

            Avalonia.Controls.Documents.InlineCollection inlines = host.Inlines ?? new Avalonia.Controls.Documents.InlineCollection();
            if (host.Inlines == null)
            {
                host.Inlines = inlines;
            }
            int pos = 0;
            // pos marks the end of the text already emitted. For "int x = 1;" with segments (0,3)
            // and (8,1), the runs are "int", " x = ", "1" and ";".
            foreach (CodeSegmentDto c in ForLine(segments, displayLine, code.Length))
            {
                if (c.Start > pos)
                {
                    inlines.Add(PlainRun(code.Substring(pos, c.Start - pos)));
                }
                Avalonia.Media.IBrush? brush = theme.GetBrush(c.Role);
                Run run = new Run(code.Substring(c.Start, c.Length));
                // Without a brush the run keeps the TextBlock's inherited foreground.
                if (brush != null)
                {
                    run.Foreground = brush;
                }
                inlines.Add(run);
                pos = c.Start + c.Length;
            }
            if (pos < code.Length)
            {
                inlines.Add(PlainRun(code.Substring(pos)));
            }
            // Any non-empty code yields at least one run, so this only runs for empty code and
            // adds one empty Run.
            if (inlines.Count == 0)
            {
                inlines.Add(PlainRun(code));
            }
        }

        private static Run PlainRun(string text)
        {
            return new Run(text);
        }

        /// <summary>
        /// Keep only well-formed segments that belong to <paramref name="line"/>
        /// and lie within <c>[0, okChars]</c>, ordered by start and with
        /// overlaps dropped.
        /// </summary>
        private static List<CodeSegmentDto> ForLine(
            IReadOnlyList<CodeSegmentDto> segments, int line, int okChars)
        {
            List<CodeSegmentDto> ordered = new List<CodeSegmentDto>();
            if (segments == null)
            {
                return ordered;
            }
            foreach (CodeSegmentDto c in segments)
            {
                // okChars is the code length, so every kept segment can be cut from the code by
                // Substring without going out of range.
                if (c == null
                    || c.Line != line
                    || c.Length <= 0
                    || c.Start < 0
                    || c.Start + c.Length > okChars)
                {
                    continue;
                }
                ordered.Add(c);
            }
            // List.Sort is not stable, so segments with equal starts may end up in either order.
            ordered.Sort(delegate(CodeSegmentDto a, CodeSegmentDto b)
            {
                return a.Start.CompareTo(b.Start);
            });

            List<CodeSegmentDto> result = new List<CodeSegmentDto>(ordered.Count);
            int covered = 0;
            // Kept segments are chosen greedily in start order, and any segment starting before
            // the covered end is dropped whole, not trimmed. For example, (0,5), (3,4) and (5,2)
            // keep (0,5) and (5,2).
            foreach (CodeSegmentDto c in ordered)
            {
                if (c.Start < covered)
                {
                    continue;
                }
                result.Add(c);
                covered = c.Start + c.Length;
            }
            return result;
        }
    }
}
