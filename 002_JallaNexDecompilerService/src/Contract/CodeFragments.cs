using System;
using System.Text;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace JallaNex.Decompiler.Service.Contract
{
    public static class CodeFragments
    {
        public static string[] Compose(CodeFragmentDto[][] fragments)
        {
            if (fragments == null)
            {
                return Array.Empty<string>();
            }

            // The output keeps one entry per input row, null or empty rows included, so row
            // indices stay aligned with line numbers.
            string[] lines = new string[fragments.Length];
            // One builder is reused across rows and cleared at the start of each row.
            StringBuilder builder = new StringBuilder();
            for (int line = 0; line < fragments.Length; line++)
            {
                CodeFragmentDto[] fragmentLine = fragments[line];
                if (fragmentLine == null || fragmentLine.Length == 0)
                {
                    lines[line] = "";
                    continue;
                }

                builder.Clear();
                for (int fragment = 0; fragment < fragmentLine.Length; fragment++)
                {
                    // Null fragments and fragments with null text contribute nothing instead of
                    // throwing.
                    builder.Append(fragmentLine[fragment]?.Text ?? "");
                }

                lines[line] = builder.ToString();
            }

            return lines;
        }

        public static string ComposeText(CodeFragmentDto[][] fragments)
        {
            // Rows are joined with a bare newline, so three rows give two separators and an empty
            // input gives an empty string.
            return string.Join("\n", Compose(fragments));
        }

        public static CodeSegmentDto[] ToSegments(CodeFragmentDto[][] fragments)
        {
            if (fragments == null)
            {
                return Array.Empty<CodeSegmentDto>();
            }

            System.Collections.Generic.List<CodeSegmentDto> segments = new System.Collections.Generic.List<CodeSegmentDto>();
            for (int line = 0; line < fragments.Length; line++)
            {
                CodeFragmentDto[] fragmentLine = fragments[line];
                if (fragmentLine == null)
                {
                    continue;
                }

                // The column advances by each fragment's text length, plain or styled, so Start
                // matches the character offset in the composed line; for example, fragments "int "
                // and "x" give the second one Start 4.
                int column = 0;
                for (int fragment = 0; fragment < fragmentLine.Length; fragment++)
                {
                    CodeFragmentDto candidate = fragmentLine[fragment];
                    int length = candidate?.Text?.Length ?? 0;
                    // Empty fragments are skipped entirely: they neither produce a segment nor
                    // move the column.
                    if (length == 0)
                    {
                        continue;
                    }

                    string role = candidate.Role;
                    // Only roles other than null, empty or "plain" become segments, and missing
                    // symbol and target ids are stored as empty strings.
                    if (!string.IsNullOrEmpty(role) && role != "plain")
                    {
                        segments.Add(new CodeSegmentDto
                        {
                            Line = line,
                            Start = column,
                            Length = length,
                            Role = role,
                            SymbolId = candidate.SymbolId ?? "",
                            TargetNodeId = candidate.TargetNodeId ?? "",
                            Address = candidate.Address,
                        });
                    }

                    column += length;
                }
            }

            return segments.ToArray();
        }
    }
}
