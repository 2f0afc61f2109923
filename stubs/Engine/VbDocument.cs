// Stand-in for the decompiler engine: the real engine is not part of this code.
// Reads one VB6 source file as VB6 saves it (.frm with its designer block and .frx, .bas, .cls).
using System.Text;
using System.Text.RegularExpressions;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Stubs.Engine;

internal sealed record SourceLine(int Start, int Length, int Next, string Text);

internal sealed record Statement(int First, int Last, int Start, string Clean);

internal sealed record VbProperty(string Name, string Value, int Line);

internal sealed class VbControl
{
    public string ClassName = "", Name = "";
    public int Index = -1, BeginLine, EndLine, Depth, Id, NameOffset;
    public VbControl? Parent;
    public readonly List<VbProperty> Properties = new();
    public readonly Dictionary<string, List<VbProperty>> Groups = new(StringComparer.OrdinalIgnoreCase);

    public string? Get(string name) => Properties.LastOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
}

internal sealed class VbSymbol
{
    public string Name = "", Kind = "", Id = "", TargetNodeId = "", Declaration = "", MemberKind = "";
}

internal sealed class VbNode
{
    public TreeNodeDto Dto = new();
    public string ParentId = "";
    public int FirstLine = -1, LastLine = -1;
    public Dictionary<string, VbSymbol>? Scope;
    public string Keyword = "";
}

internal sealed class FrxBlob
{
    public string Key = "", TypeName = "", RenderKind = ResourceRenderKinds.Bytes, Note = "", Extension = ".bin";
    public int Offset;
    public bool Readable;
    public byte[] Data = Array.Empty<byte>();
    public string[] TextLines = Array.Empty<string>();
    public (int Width, int Height, byte[] Bgra)? Image;
}

internal sealed class VbLibrary
{
    public string Id = "", FileName = "", Description = "", Found = "", Presence = LibraryPresences.Missing, Citation = "";
    public int Line;
}

internal sealed class VbDocument
{
    public const ulong ImageBase = 0x00400000;
    public static readonly Encoding Ansi = GetAnsi();

    public string Path = "", FileName = "", Kind = "", Folder = "", Name = "", ObjectNodeId = "";
    public byte[] Bytes = Array.Empty<byte>();
    public string Text = "";
    public readonly List<SourceLine> Lines = new();
    public readonly List<Statement> Statements = new();
    public readonly List<VbControl> Controls = new();
    public readonly List<VbLibrary> Libraries = new();
    public readonly List<VbNode> Procedures = new();
    public readonly List<FrxBlob> Resources = new();
    public readonly List<(string Name, string Lib, string Alias, string Statement, string[] Params, string ReturnType, int Line)> Declares = new();
    public readonly Dictionary<string, VbSymbol> Scope = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, VbNode> Nodes = new(StringComparer.Ordinal);
    public readonly List<string> Missing = new();
    public int CodeStart;

    public VbControl? Form => Controls.Count > 0 ? Controls[0] : null;
    public string Directory => System.IO.Path.GetDirectoryName(Path) ?? "";
    public ulong AddressOf(int line) => ImageBase + (ulong)Lines[line].Start;

    private static Encoding GetAnsi()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252);
    }

    private const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly Regex ProcRx = new(@"^\s*(?:(Public|Private|Friend)\s+)?(?:Static\s+)?(Sub|Function|Property\s+Get|Property\s+Let|Property\s+Set)\s+([A-Za-z]\w*)[$%&!#@]?\s*(\((.*)\))?(?:\s+As\s+([\w.]+))?", Ci);
    private static readonly Regex EndProcRx = new(@"^\s*End\s+(Sub|Function|Property)\b", Ci);
    private static readonly Regex DeclareRx = new(@"^\s*(?:(Public|Private)\s+)?Declare\s+(Sub|Function)\s+(\w+)[$%&!#@]?\s+Lib\s+""([^""]*)""(?:\s+Alias\s+""([^""]*)"")?\s*(\((.*)\))?(?:\s+As\s+([\w.]+))?", Ci);
    private static readonly Regex VarRx = new(@"^\s*(?:(Public|Private|Global|Dim|Static|Friend)\s+)?(Const\s+)?(?!(?:Sub|Function|Property|Declare|Enum|Type|Event|Static|Const)\b)(WithEvents\s+)?([A-Za-z].*)$", Ci);
    private static readonly Regex ItemRx = new(@"^\s*(?:Optional\s+)?(?:ByVal\s+|ByRef\s+)?(?:ParamArray\s+)?([A-Za-z]\w*)", Ci);
    private static readonly Regex NamedRx = new(@"^\s*(?:(?:Public|Private|Friend)\s+)?(Event|Enum|Type|Implements)\s+([A-Za-z]\w*)", Ci);
    private static readonly Regex FrxRx = new(@"^\$?""([^""]+)"":([0-9A-Fa-f]+)$");

    /// <summary>Reads the file; null when its kind is not a VB6 source this stand-in opens.</summary>
    public static VbDocument? Load(string path, byte[] bytes, Func<string, byte[]?> sibling)
    {
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        var doc = new VbDocument { Path = path, FileName = System.IO.Path.GetFileName(path), Bytes = bytes, Text = Ansi.GetString(bytes) };
        (doc.Kind, doc.Folder) = ext switch
        {
            ".frm" => (NodeKinds.Form, "Forms"),
            ".bas" => (NodeKinds.Module, "Modules"),
            ".cls" => (NodeKinds.ClassModule, "Classes"),
            _ => ("", ""),
        };
        if (doc.Kind.Length == 0 || bytes.Contains((byte)0)) return null;
        doc.Name = System.IO.Path.GetFileNameWithoutExtension(path);
        doc.SplitLines();
        doc.ReadHeader();
        if (doc.Kind == NodeKinds.Form && doc.Form == null) return null;
        doc.ObjectNodeId = NodeIds.Object(doc.Name);
        doc.ReadResources(sibling);
        doc.ReadCode();
        doc.ProbeLibraries();
        return doc;
    }

    private void SplitLines()
    {
        int start = 0;
        for (int i = 0; i <= Text.Length; i++)
        {
            if (i < Text.Length && Text[i] != '\r' && Text[i] != '\n') continue;
            int next = i < Text.Length ? i + (Text[i] == '\r' && i + 1 < Text.Length && Text[i + 1] == '\n' ? 2 : 1) : i;
            if (i == Text.Length && start == i && Lines.Count > 0) break;
            Lines.Add(new SourceLine(start, i - start, next, Text.Substring(start, i - start)));
            if (i == Text.Length) break;
            start = next;
            i = next - 1;
        }
    }

    /// <summary>VERSION, Object=, Reference=, the designer block, the class BEGIN block and the attributes.</summary>
    private void ReadHeader()
    {
        int i = 0;
        while (i < Lines.Count)
        {
            string t = Lines[i].Text.Trim();
            if (t.StartsWith("VERSION ", StringComparison.OrdinalIgnoreCase)) i++;
            else if (Regex.IsMatch(t, @"^(Object|Reference)\s*=", Ci)) { AddLibrary(t, i); i++; }
            else if (t == "BEGIN") { while (i < Lines.Count && Lines[i].Text.Trim() != "END") i++; i++; }
            else if (t.StartsWith("Begin ", StringComparison.Ordinal) && Kind == NodeKinds.Form && Controls.Count == 0) i = ReadDesigner(i) + 1;
            else if (t.StartsWith("Attribute ", StringComparison.OrdinalIgnoreCase))
            {
                var m = Regex.Match(t, @"^Attribute\s+VB_Name\s*=\s*""([^""]+)""", Ci);
                if (m.Success) Name = m.Groups[1].Value;
                i++;
            }
            else break;
        }
        CodeStart = i;
    }

    private void AddLibrary(string line, int index)
    {
        string value = line[(line.IndexOf('=') + 1)..].Trim();
        var lib = new VbLibrary { Line = index };
        if (line.StartsWith("Object", StringComparison.OrdinalIgnoreCase))
        {
            var parts = value.Split(';');
            lib.Id = Unquote(parts[0].Trim());
            lib.FileName = parts.Length > 1 ? Unquote(parts[1].Trim()) : lib.Id;
            lib.Description = lib.FileName + " " + lib.Id;
            lib.Citation = LibraryCitations.TypeLib;
        }
        else
        {
            var parts = value.Split('#');
            lib.Id = string.Join("#", parts.Take(3));
            lib.FileName = parts.Length > 3 ? parts[3] : "";
            lib.Description = parts.Length > 4 ? parts[4] : lib.Id;
            lib.Citation = LibraryCitations.TypeLib;
        }
        Libraries.Add(lib);
    }

    private int ReadDesigner(int i)
    {
        var stack = new Stack<VbControl>();
        List<VbProperty>? group = null;
        int groupDepth = 0;
        for (; i < Lines.Count; i++)
        {
            string t = Lines[i].Text.Trim();
            if (t.StartsWith("Begin ", StringComparison.Ordinal))
            {
                var parts = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var control = new VbControl
                {
                    ClassName = parts[1], Name = parts.Length > 2 ? parts[2] : "", BeginLine = i, Depth = stack.Count,
                    Id = Controls.Count, Parent = stack.Count > 0 ? stack.Peek() : null,
                };
                control.NameOffset = Lines[i].Start + Lines[i].Text.LastIndexOf(control.Name, StringComparison.Ordinal);
                Controls.Add(control);
                stack.Push(control);
            }
            else if (t == "End" && stack.Count > 0)
            {
                stack.Pop().EndLine = i;
                if (stack.Count == 0) return i;
            }
            else if (t.StartsWith("BeginProperty ", StringComparison.Ordinal))
            {
                if (groupDepth++ == 0 && stack.Count > 0) stack.Peek().Groups[t.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]] = group = new();
            }
            else if (t == "EndProperty") { if (--groupDepth == 0) group = null; }
            else if (t.Contains('=') && stack.Count > 0)
            {
                var property = new VbProperty(t[..t.IndexOf('=')].Trim(), StripComment(t[(t.IndexOf('=') + 1)..]).Trim(), i);
                if (group != null) group.Add(property);
                else stack.Peek().Properties.Add(property);
                if (group == null && property.Name == "Index" && int.TryParse(property.Value, out int index)) stack.Peek().Index = index;
            }
        }
        return Lines.Count - 1;
    }

    /// <summary>Procedures, module declarations, Declare statements and the tree of the object.</summary>
    private void ReadCode()
    {
        for (int i = CodeStart; i < Lines.Count; i++)
        {
            int first = i;
            while (i + 1 < Lines.Count && Continues(Lines[i].Text)) i++;
            int start = Lines[first].Start;
            char[] chars = Text.Substring(start, Lines[i].Start + Lines[i].Length - start).ToCharArray();
            for (int k = first; k < i; k++)
            {
                int end = Lines[k].Start + Lines[k].Length - start;
                chars[Lines[k].Start + Lines[k].Text.TrimEnd().Length - 1 - start] = ' ';
                for (int c = end; c < Lines[k + 1].Start - start; c++) chars[c] = ' ';
            }
            Statements.Add(new Statement(first, i, start, StripComment(new string(chars))));
        }

        var sources = new Dictionary<string, (string Kind, int Offset)>(StringComparer.OrdinalIgnoreCase);
        foreach (var control in Controls.Skip(1))
            if (!sources.ContainsKey(control.Name))
            {
                sources[control.Name] = (NodeKinds.EventSource, control.NameOffset);
                Declare(Scope, control.Name, SymbolKinds.Field, ObjectNodeId, control.NameOffset, null, "", BrowsableMemberKinds.Variable);
            }
        VbNode? proc = null;
        foreach (var st in Statements)
        {
            Match m;
            if (proc == null && (m = ProcRx.Match(st.Clean)).Success)
            {
                proc = new VbNode { FirstLine = st.First, LastLine = Lines.Count - 1, Keyword = Regex.Replace(m.Groups[2].Value, @"\s+", " ") };
                proc.Scope = new(StringComparer.OrdinalIgnoreCase);
                ulong address = AddressOf(st.First);
                proc.Dto = new TreeNodeDto
                {
                    Id = NodeIds.Method(Name, address), Kind = NodeKinds.Method, Name = m.Groups[3].Value, NameOrigin = NameOrigins.Binary,
                    Access = m.Groups[1].Success ? m.Groups[1].Value.ToLowerInvariant() : SymbolAccesses.Public, Address = address,
                    Detail = proc.Keyword, Views = new[] { ViewIds.Source, ViewIds.Ir, ViewIds.Disassembly, ViewIds.Pcode },
                };
                Declare(Scope, m.Groups[3].Value, SymbolKinds.Method, ObjectNodeId, st.Start + m.Groups[3].Index, st, proc.Dto.Id,
                    proc.Keyword switch { "Property Get" => BrowsableMemberKinds.PropertyGet, "Property Let" => BrowsableMemberKinds.PropertyLet, "Property Set" => BrowsableMemberKinds.PropertySet, _ => BrowsableMemberKinds.Method });
                if (m.Groups[5].Success) DeclareList(proc.Scope, m.Groups[5].Value, st.Start + m.Groups[5].Index, SymbolKinds.Param, proc.Dto.Id, st);
                Procedures.Add(proc);
            }
            else if (proc != null && EndProcRx.IsMatch(st.Clean)) { proc.LastLine = st.Last; proc = null; }
            else if ((m = DeclareRx.Match(st.Clean)).Success)
            {
                Declare(Scope, m.Groups[3].Value, SymbolKinds.External, ObjectNodeId, st.Start + m.Groups[3].Index, st, "", BrowsableMemberKinds.Method);
                Declares.Add((m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value, Collapse(st.Clean),
                    m.Groups[7].Success ? SplitItems(m.Groups[7].Value).Select(p => Collapse(p.Text)).Where(p => p.Length > 0).ToArray() : Array.Empty<string>(),
                    m.Groups[2].Value.Equals("Function", StringComparison.OrdinalIgnoreCase) ? (m.Groups[8].Success ? m.Groups[8].Value : "Variant") : "", st.First));
            }
            else if ((m = NamedRx.Match(st.Clean)).Success)
            {
                string word = m.Groups[1].Value.ToLowerInvariant();
                if (word == "implements") sources[m.Groups[2].Value] = (NodeKinds.ImplementedInterface, st.Start + m.Groups[2].Index);
                else Declare(Scope, m.Groups[2].Value, SymbolKinds.Other, ObjectNodeId, st.Start + m.Groups[2].Index, st, "",
                    word == "event" ? BrowsableMemberKinds.Event : "");
            }
            else if ((m = VarRx.Match(st.Clean)).Success && (m.Groups[1].Success || m.Groups[2].Success))
            {
                bool local = proc != null, constant = m.Groups[2].Success, global = m.Groups[1].Value.ToLowerInvariant() is "public" or "global";
                string kind = local ? (m.Groups[1].Value.Equals("Static", StringComparison.OrdinalIgnoreCase) ? SymbolKinds.Static : SymbolKinds.Local)
                    : global ? SymbolKinds.Global : SymbolKinds.Field;
                var declared = DeclareList(local ? proc!.Scope! : Scope, m.Groups[4].Value, st.Start + m.Groups[4].Index, kind,
                    local ? proc!.Dto.Id : ObjectNodeId, st, constant ? BrowsableMemberKinds.Constant : BrowsableMemberKinds.Variable);
                if (!local && m.Groups[3].Success)
                    foreach (var (name, offset) in declared) sources[name] = (NodeKinds.EventSource, offset);
            }
        }
        BuildTree(sources);
    }

    private void BuildTree(Dictionary<string, (string Kind, int Offset)> sources)
    {
        var form = Form;
        var objectNode = new VbNode
        {
            ParentId = NodeIds.Folder(Folder), FirstLine = CodeStart, LastLine = Lines.Count - 1,
            Dto = new TreeNodeDto
            {
                Id = ObjectNodeId, Kind = Kind, Name = Name, NameOrigin = NameOrigins.Binary, HasChildren = Procedures.Count > 0,
                Address = form != null ? AddressOf(form.BeginLine) : AddressOf(Math.Min(CodeStart, Lines.Count - 1)),
                Detail = form?.ClassName ?? FileName,
                Views = form != null ? new[] { ViewIds.Source, ViewIds.Ir, ViewIds.Disassembly, ViewIds.Pcode, ViewIds.Designer, ViewIds.Project }
                    : new[] { ViewIds.Source, ViewIds.Ir, ViewIds.Disassembly, ViewIds.Pcode, ViewIds.Project },
            },
        };
        Add(new VbNode { Dto = new TreeNodeDto { Id = NodeIds.Root, Kind = NodeKinds.Project, Name = FileName, NameOrigin = NameOrigins.Binary, HasChildren = true, Views = new[] { ViewIds.Project } } });
        Add(new VbNode { ParentId = NodeIds.Root, Dto = new TreeNodeDto { Id = NodeIds.Folder(Folder), Kind = NodeKinds.Folder, Name = Folder, HasChildren = true } });
        Add(objectNode);
        string objectEvents = form?.ClassName == "VB.MDIForm" ? "MDIForm" : Kind == NodeKinds.Form ? "Form" : Kind == NodeKinds.ClassModule ? "Class" : "";
        if (Resources.Count > 0) Add(new VbNode { ParentId = NodeIds.Root, Dto = new TreeNodeDto { Id = NodeIds.Resources(), Kind = NodeKinds.ResourceFolder, Name = "Ressources", HasChildren = true } });
        foreach (var blob in Resources)
            Add(new VbNode { ParentId = NodeIds.Resources(), Dto = new TreeNodeDto { Id = NodeIds.Resource(blob.Key), Kind = NodeKinds.Resource, Name = blob.Key, NameOrigin = NameOrigins.Binary, Detail = blob.TypeName } });
        foreach (var proc in Procedures)
        {
            proc.ParentId = ObjectNodeId;
            string name = proc.Dto.Name;
            for (int u = name.LastIndexOf('_'); u > 0; u = name.LastIndexOf('_', u - 1))
            {
                string prefix = name[..u];
                if (prefix.Equals(objectEvents, StringComparison.OrdinalIgnoreCase)) { proc.Dto.Kind = NodeKinds.Event; break; }
                if (!sources.TryGetValue(prefix, out var source)) continue;
                string groupId = source.Kind == NodeKinds.EventSource ? NodeIds.EventSource(Name, (uint)(ImageBase + (ulong)source.Offset))
                    : NodeIds.ImplementedInterface(Name, (uint)(ImageBase + (ulong)source.Offset));
                if (!Nodes.ContainsKey(groupId))
                {
                    Add(new VbNode { ParentId = ObjectNodeId, Dto = new TreeNodeDto { Id = groupId, Kind = source.Kind, Name = prefix, NameOrigin = NameOrigins.Binary, Address = ImageBase + (ulong)source.Offset, HasChildren = true } });
                    if (Scope.TryGetValue(prefix, out var symbol)) symbol.TargetNodeId = groupId;
                }
                proc.ParentId = groupId;
                proc.Dto.Kind = source.Kind == NodeKinds.EventSource ? NodeKinds.Event : NodeKinds.Method;
                proc.Dto.Name = name[(u + 1)..];
                break;
            }
            Add(proc);
        }
    }

    private void Add(VbNode node) => Nodes[node.Dto.Id] = node;

    public IEnumerable<VbNode> ChildrenOf(string id) => Nodes.Values.Where(n => n.ParentId == id && n.Dto.Id != id);

    /// <summary>The procedure holding a source line, or null outside procedures.</summary>
    public VbNode? ProcedureAt(int line) => Procedures.FirstOrDefault(p => line >= p.FirstLine && line <= p.LastLine);

    public int LineAt(long offset)
    {
        int lo = 0, hi = Lines.Count - 1;
        while (lo < hi) { int mid = (lo + hi + 1) / 2; if (Lines[mid].Start <= offset) lo = mid; else hi = mid - 1; }
        return lo;
    }

    private List<(string Name, int Offset)> DeclareList(Dictionary<string, VbSymbol> scope, string list, int offset, string kind, string owner, Statement st, string memberKind = "")
    {
        var declared = new List<(string, int)>();
        foreach (var (text, at) in SplitItems(list))
        {
            var m = ItemRx.Match(text);
            if (!m.Success) continue;
            Declare(scope, m.Groups[1].Value, kind, owner, offset + at + m.Groups[1].Index, st, "", memberKind);
            declared.Add((m.Groups[1].Value, offset + at + m.Groups[1].Index));
        }
        return declared;
    }

    private void Declare(Dictionary<string, VbSymbol> scope, string name, string kind, string owner, int offset, Statement? st, string target, string memberKind)
    {
        if (scope.ContainsKey(name)) return;
        scope[name] = new VbSymbol { Name = name, Kind = kind, Id = SymbolIds.Make(owner, kind, offset), TargetNodeId = target, MemberKind = memberKind,
            Declaration = Collapse(st?.Clean ?? Lines[LineAt(offset)].Text) };
    }

    /// <summary>Comma-separated items outside parentheses and strings, with their start in the text.</summary>
    public static List<(string Text, int At)> SplitItems(string text)
    {
        var items = new List<(string, int)>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i <= text.Length; i++)
        {
            char c = i < text.Length ? text[i] : ',';
            if (c == '"') quoted = !quoted;
            else if (!quoted && c == '(') depth++;
            else if (!quoted && c == ')') depth--;
            else if (!quoted && depth <= 0 && c == ',') { items.Add((text[start..i], start)); start = i + 1; }
        }
        return items;
    }

    private void ReadResources(Func<string, byte[]?> sibling)
    {
        foreach (var control in Controls)
            foreach (var property in control.Properties)
            {
                var m = FrxRx.Match(property.Value);
                if (!m.Success) continue;
                var blob = new FrxBlob { Key = control.Name + (control.Index >= 0 ? "(" + control.Index + ")" : "") + "." + property.Name, Offset = Convert.ToInt32(m.Groups[2].Value, 16) };
                byte[]? frx = sibling(m.Groups[1].Value);
                if (frx == null)
                {
                    if (!Missing.Contains(m.Groups[1].Value)) Missing.Add(m.Groups[1].Value);
                    blob.Note = m.Groups[1].Value + " absent à côté du document.";
                }
                else Frx.Read(blob, frx, property.Name, property.Value.StartsWith('$') || property.Name is "Text" or "Caption" or "ToolTipText" or "Tag", m.Groups[1].Value);
                Resources.Add(blob);
            }
    }

    /// <summary>Where each cited library (Object=, Reference=, Declare ... Lib) lies on this machine.</summary>
    private void ProbeLibraries()
    {
        foreach (var declare in Declares)
        {
            string file = System.IO.Path.HasExtension(declare.Lib) ? declare.Lib : declare.Lib + ".dll";
            if (!Libraries.Any(l => l.FileName.Equals(file, StringComparison.OrdinalIgnoreCase)))
                Libraries.Add(new VbLibrary { Id = file, FileName = file, Description = "Declare " + declare.Name, Line = declare.Line, Citation = LibraryCitations.Import });
        }
        foreach (var lib in Libraries)
        {
            string name = System.IO.Path.GetFileName(lib.FileName.Replace('\\', '/'));
            foreach (var (path, presence) in new[] { (lib.FileName, LibraryPresences.System), (System.IO.Path.Combine(Directory, name), LibraryPresences.BesideDocument) }
                         .Concat(ProbedDirectories().Skip(1).Select(d => (System.IO.Path.Combine(d, name), LibraryPresences.System))))
                if (name.Length > 0 && System.IO.Path.IsPathRooted(path) && File.Exists(path)) { lib.Found = path; lib.Presence = presence; break; }
        }
    }

    public IEnumerable<string> ProbedDirectories()
    {
        yield return Directory;
        if (Environment.SystemDirectory.Length > 0 && System.IO.Directory.Exists(Environment.SystemDirectory)) yield return Environment.SystemDirectory;
    }

    public static bool Continues(string line)
    {
        string t = line.TrimEnd();
        return t == "_" || t.EndsWith(" _", StringComparison.Ordinal) || t.EndsWith("\t_", StringComparison.Ordinal);
    }

    /// <summary>Blanks a comment (outside strings) to the end, keeping every column in place.</summary>
    public static string StripComment(string s)
    {
        bool quoted = false;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '"') quoted = !quoted;
            else if (s[i] == '\'' && !quoted) return s[..i] + new string(' ', s.Length - i);
        }
        return s;
    }

    public static string Collapse(string s) => Regex.Replace(s, @"\s+", " ").Trim();

    public static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1].Replace("\"\"", "\"") : s;
}
