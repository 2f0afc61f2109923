// Stand-in for the decompiler engine: the real engine is not part of this code.
// Turns a control of the designer block into the designer layout DTO (twips, look, pictures from the .frx).
using System.Globalization;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Stubs.Engine;

internal static class Designer
{
    private static readonly HashSet<string> NonVisual = new(StringComparer.OrdinalIgnoreCase)
    {
        "VB.Timer", "MSComDlg.CommonDialog", "MSWinsockLib.Winsock", "MSCommLib.MSComm", "InetCtlsObjects.Inet", "MSComctlLib.ImageList",
    };

    // VB6 class defaults of the values the designer canvas reads, for a control whose own lines leave them out
    // (system colours: &H80000012 button text, &H80000008 window text).
    private static readonly Dictionary<string, (string? ForeColor, int? BorderStyle)> ClassDefaults = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VB.Label"] = ("&H80000012&", 0), ["VB.Frame"] = ("&H80000012&", 1), ["VB.CheckBox"] = ("&H80000012&", null), ["VB.OptionButton"] = ("&H80000012&", null),
        ["VB.TextBox"] = ("&H80000008&", 1), ["VB.ComboBox"] = ("&H80000008&", null), ["VB.ListBox"] = ("&H80000008&", null),
        ["VB.DriveListBox"] = ("&H80000008&", null), ["VB.DirListBox"] = ("&H80000008&", null), ["VB.FileListBox"] = ("&H80000008&", null),
        ["VB.PictureBox"] = (null, 1), ["VB.Image"] = (null, 0),
    };

    public static DesignerControlDto Control(VbDocument doc, VbControl c)
    {
        int? Int(string name) => int.TryParse(c.Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
        var dto = new DesignerControlDto
        {
            Id = c.Id, ParentId = c.Parent?.Id ?? -1, Depth = c.Depth, Name = c.Name, HasIndex = c.Index >= 0, Index = Math.Max(0, c.Index), ClassName = c.ClassName,
            Nature = c.ClassName == "VB.Menu" ? DesignerControlNatures.Menu : c.ClassName == "VB.Line" ? DesignerControlNatures.Line
                : NonVisual.Contains(c.ClassName) ? DesignerControlNatures.NonVisual : DesignerControlNatures.Visual,
            Look = Look(doc, c),
        };
        if (dto.Nature == DesignerControlNatures.Line && Int("X1") is { } x1 && Int("Y1") is { } y1 && Int("X2") is { } x2 && Int("Y2") is { } y2)
            dto.Segment = new DesignerLineDto { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
        else if (dto.Nature == DesignerControlNatures.NonVisual && Int("Left") is { } left && Int("Top") is { } top)
            dto.Anchor = new DesignerPointDto { Left = left, Top = top };
        else if (c.Parent == null && Int("ClientWidth") is { } clientWidth && Int("ClientHeight") is { } clientHeight)
            dto.Bounds = new DesignerRectDto { Left = 0, Top = 0, Width = clientWidth, Height = clientHeight };
        else if (dto.Nature == DesignerControlNatures.Visual && Int("Left") is { } l && Int("Top") is { } t && Int("Width") is { } w && Int("Height") is { } h)
            dto.Bounds = new DesignerRectDto { Left = l, Top = t, Width = w, Height = h };
        dto.GeometryRead = dto.Segment != null || dto.Anchor != null || dto.Bounds != null;
        if (!dto.GeometryRead)
            dto.GeometryNote = dto.Nature == DesignerControlNatures.Menu ? "Menu : pas de géométrie." : "Position ou taille absente du bloc du designer (ligne " + (c.BeginLine + 1) + ").";
        return dto;
    }

    private static DesignerLookDto Look(VbDocument doc, VbControl c)
    {
        string key = c.Name + (c.Index >= 0 ? "(" + c.Index + ")" : "") + ".";
        string? Text(string name) => c.Get(name) is not { } value ? null
            : doc.Resources.FirstOrDefault(r => r.Key == key + name) is { } blob ? string.Join("\r\n", blob.TextLines) : VbDocument.Unquote(value);
        int? Int(string name) => int.TryParse(c.Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
        bool? Bool(string name) => c.Get(name) switch { "-1" or "True" => true, "0" or "False" => false, _ => null };
        ClassDefaults.TryGetValue(c.ClassName, out var defaults);
        DesignerColorDto? Color(string name, string? classDefault = null)
        {
            string? value = c.Get(name) ?? classDefault;
            if (value == null || !uint.TryParse(value.StartsWith("&H", StringComparison.OrdinalIgnoreCase) ? value[2..].TrimEnd('&') : value,
                    value.StartsWith("&H", StringComparison.OrdinalIgnoreCase) ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out uint v)) return null;
            return (v & 0x80000000) != 0 ? new DesignerColorDto { IsSystemColor = true, SystemIndex = (int)(v & 0xFF) }
                : new DesignerColorDto { Red = (int)(v & 0xFF), Green = (int)(v >> 8 & 0xFF), Blue = (int)(v >> 16 & 0xFF) };
        }
        // A control without its own Font block shows its container's, up to the form, else the VB6 default.
        var owner = c;
        while (owner.Parent != null && !owner.Groups.ContainsKey("Font")) owner = owner.Parent;
        var font = new DesignerFontDto { Name = "MS Sans Serif", SizePoints = 8.25m };
        if (owner.Groups.TryGetValue("Font", out var group))
        {
            string Get(string name) => group.LastOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
            font = new DesignerFontDto
            {
                Name = VbDocument.Unquote(Get("Name")), SizePoints = decimal.TryParse(Get("Size"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal size) ? size : 0,
                Bold = int.TryParse(Get("Weight"), out int weight) && weight >= 700, Italic = Get("Italic") is "-1" or "True",
                Underline = Get("Underline") is "-1" or "True", Strikethrough = Get("Strikethrough") is "-1" or "True",
            };
        }
        var images = doc.Resources.Where(r => r.Key.StartsWith(key, StringComparison.Ordinal) && r.RenderKind == ResourceRenderKinds.Image).Select(r => new DesignerImageDto
        {
            PropertyName = r.Key[key.Length..], Decoded = r.Image != null, Width = r.Image?.Width ?? 0, Height = r.Image?.Height ?? 0, Bgra = r.Image?.Bgra,
        }).ToArray();
        return new DesignerLookDto
        {
            Caption = Text("Caption"), Text = Text("Text"), Font = font, BackColor = Color("BackColor"), ForeColor = Color("ForeColor", defaults.ForeColor), BorderColor = Color("BorderColor"),
            BorderStyle = Int("BorderStyle") ?? defaults.BorderStyle, BorderWidth = Int("BorderWidth"), BackStyle = Int("BackStyle"), Appearance = Int("Appearance"), Alignment = Int("Alignment"), Value = Int("Value"),
            Enabled = Bool("Enabled"), Visible = Bool("Visible"), ControlBox = Bool("ControlBox"), MinButton = Bool("MinButton"), MaxButton = Bool("MaxButton"),
            MultiLine = Bool("MultiLine"), AutoSize = Bool("AutoSize"), Stretch = Bool("Stretch"), Images = images.Length > 0 ? images : null,
        };
    }
}
