// Stand-in for the decompiler engine: the real engine is not part of this code.
// Renders the views of a VB6 source file: source, ir, disassembly, pcode, designer, project.
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Stubs.Engine;

internal sealed class Listing
{
    public readonly List<string> Lines = new();
    public readonly List<CodeSegmentDto> Segments = new();

    public void Mark(int start, int length, string role, ulong address, VbSymbol? symbol = null) => Segments.Add(new CodeSegmentDto
    {
        Line = Lines.Count - 1, Start = start, Length = length, Role = role, Address = address,
        SymbolId = symbol?.Id ?? "", TargetNodeId = symbol?.TargetNodeId ?? "",
    });
}

internal static class Render
{
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Begin", "End", "BeginProperty", "EndProperty", "Sub", "Function", "Property", "Get", "Let", "Set", "Dim", "Private", "Public",
        "Friend", "Global", "Static", "Const", "Declare", "Lib", "Alias", "As", "ByVal", "ByRef", "Optional", "ParamArray", "If", "Then",
        "Else", "ElseIf", "For", "To", "Step", "Next", "Each", "In", "Do", "Loop", "While", "Wend", "Until", "Select", "Case", "With",
        "Call", "Exit", "GoTo", "GoSub", "Return", "On", "Error", "Resume", "New", "Nothing", "True", "False", "And", "Or", "Not", "Xor",
        "Mod", "Is", "Like", "Me", "Option", "Explicit", "Event", "RaiseEvent", "WithEvents", "Implements", "Attribute", "Type", "Enum",
        "ReDim", "Preserve", "Erase", "Open", "Close", "Print", "Input", "Output", "Append", "Binary", "Unload", "Load", "TypeOf", "AddressOf",
    };

    private static readonly HashSet<string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        "Integer", "Long", "Single", "Double", "Currency", "String", "Boolean", "Byte", "Date", "Object", "Variant", "Any",
    };

    public static CodeDto View(VbDocument doc, VbNode node, string view, bool preview)
    {
        var listing = new Listing();
        int first = node.FirstLine, last = node.LastLine;
        switch (view)
        {
            case ViewIds.Source:
                for (int k = first; k <= last; k++) Line(listing, doc, k, doc.Lines[k].Text, 0);
                break;
            case ViewIds.Ir:
                foreach (var st in doc.Statements.Where(s => s.First >= first && s.Last <= last))
                {
                    string statement = VbDocument.Collapse(st.Clean), label = "L" + doc.AddressOf(st.First).ToString("X8") + ": ";
                    if (statement.Length == 0) continue;
                    listing.Lines.Add(label + statement);
                    listing.Mark(0, label.Length - 2, SegmentRoles.Address, doc.AddressOf(st.First));
                    Tokens(listing, doc, st.First, statement, label.Length, false);
                }
                break;
            case ViewIds.Disassembly:
            case ViewIds.Pcode:
                for (int k = first; k <= last; k++)
                {
                    var line = doc.Lines[k];
                    int count = line.Next - line.Start;
                    string head = view == ViewIds.Disassembly
                        ? doc.AddressOf(k).ToString("X8") + "  " + (string.Join(" ", doc.Bytes.Skip(line.Start).Take(Math.Min(count, 8)).Select(b => b.ToString("X2"))) + (count > 8 ? " …" : "")).PadRight(26) + " "
                        : "+" + (line.Start - doc.Lines[first].Start).ToString("X4") + "  " + count.ToString().PadLeft(5) + "  ";
                    Line(listing, doc, k, head + line.Text, head.Length);
                    listing.Mark(0, view == ViewIds.Disassembly ? 8 : 5, SegmentRoles.Address, doc.AddressOf(k));
                }
                break;
            case ViewIds.Designer:
                for (int k = doc.Form!.BeginLine; k <= doc.Form.EndLine; k++)
                {
                    listing.Lines.Add(doc.Lines[k].Text);
                    Tokens(listing, doc, k, doc.Lines[k].Text, 0, true);
                }
                break;
            default:
                Project(listing, doc);
                break;
        }
        bool cut = preview && view is ViewIds.Source or ViewIds.Ir && (listing.Lines.Count + 2) / 3 < listing.Lines.Count;
        if (cut)
        {
            int keep = (listing.Lines.Count + 2) / 3, hidden = listing.Lines.Count - keep;
            listing.Lines.RemoveRange(keep, hidden);
            listing.Segments.RemoveAll(s => s.Line >= keep);
            listing.Lines.Add("' … aperçu : les " + hidden + " ligne(s) suivante(s) sont réservées à la licence.");
            listing.Mark(0, listing.Lines[^1].Length, SegmentRoles.Paywall, 0);
        }
        return new CodeDto { Lines = listing.Lines.ToArray(), Segments = listing.Segments.ToArray(), SegmentsComplete = !cut };
    }

    private static void Line(Listing listing, VbDocument doc, int k, string text, int column)
    {
        listing.Lines.Add(text);
        Tokens(listing, doc, k, text[column..], column, false);
    }

    /// <summary>A listing of the module's name, kind, files and references.</summary>
    private static void Project(Listing listing, VbDocument doc)
    {
        listing.Lines.Add("' Projet lu par le moteur de substitution, depuis la source VB6");
        listing.Mark(0, listing.Lines[^1].Length, SegmentRoles.Comment, 0);
        listing.Lines.Add("Module     : " + doc.Name);
        listing.Lines.Add("Nature     : " + doc.Kind + (doc.Form != null ? " (" + doc.Form.ClassName + ")" : ""));
        listing.Lines.Add("Fichier    : " + doc.FileName + " (" + doc.Bytes.Length + " octets, " + doc.Lines.Count + " lignes)");
        listing.Lines.Add("Procédures : " + doc.Procedures.Count);
        foreach (var lib in doc.Libraries)
            listing.Lines.Add((lib.Citation == LibraryCitations.Import ? "Declare    : " : "Référence  : ") + lib.FileName + " — " + lib.Description
                + " — " + (lib.Found.Length > 0 ? lib.Found : "absent de ce poste"));
        foreach (string name in doc.Resources.Select(r => r.Key))
            listing.Lines.Add("Ressource  : " + name);
    }

    /// <summary>Lexical segments: keywords, types, strings, numbers, comments, properties, and the names the module declares.</summary>
    public static void Tokens(Listing listing, VbDocument doc, int sourceLine, string text, int column, bool designer)
    {
        var proc = doc.ProcedureAt(sourceLine);
        // Only a name that leads somewhere carries an address: the address of the node it names.
        const ulong address = 0;
        char previous = ' ';
        bool first = true;
        for (int i = 0; i < text.Length;)
        {
            char c = text[i];
            int j = i + 1;
            if (c == '\'')
            {
                listing.Mark(column + i, text.Length - i, SegmentRoles.Comment, address);
                return;
            }
            if (c == '"')
            {
                while (j < text.Length && !(text[j] == '"' && (j + 1 >= text.Length || text[j + 1] != '"'))) j += text[j] == '"' ? 2 : 1;
                j = Math.Min(j + 1, text.Length);
                listing.Mark(column + i, j - i, SegmentRoles.String, address);
            }
            else if (char.IsDigit(c) || c == '&' && j < text.Length && char.ToUpperInvariant(text[j]) is 'H' or 'O')
            {
                while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '.' || text[j] == '&')) j++;
                listing.Mark(column + i, j - i, SegmentRoles.Number, address);
            }
            else if (char.IsLetter(c))
            {
                while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
                string word = text[i..j];
                if (first && word.Equals("Rem", StringComparison.OrdinalIgnoreCase)) { listing.Mark(column + i, text.Length - i, SegmentRoles.Comment, address); return; }
                VbSymbol? symbol = null;
                string role = Keywords.Contains(word) ? SegmentRoles.Keyword : Types.Contains(word) ? SegmentRoles.Type
                    : previous == '.' || designer && first ? SegmentRoles.Property
                    : (symbol = proc?.Scope?.GetValueOrDefault(word) ?? doc.Scope.GetValueOrDefault(word)) != null ? SegmentRoles.Symbol : "";
                ulong target = symbol != null && doc.Nodes.TryGetValue(symbol.TargetNodeId, out var node) ? node.Dto.Address ?? 0 : 0;
                if (role.Length > 0) listing.Mark(column + i, j - i, role, target, symbol);
                first = false;
            }
            else if (!char.IsWhiteSpace(c)) { previous = c; first = false; i = j; continue; }
            else { i = j; continue; }
            previous = 'a';
            i = j;
        }
    }
}
