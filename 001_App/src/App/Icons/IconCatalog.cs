/*
 * Builds a fixed set of 16x16 vector icons once and hands them out by string key. On first use of
 * the class, the static `Cache` is filled by `Build`. `Build` describes each icon as a list of
 * SVG-style path parts with hex colors, and `Join` turns that list into one layered drawing.
 * `GetIcon` only reads the finished dictionary, so every caller asking for the same key gets the
 * same shared image instance.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;

namespace App.Icons;

/// Colored 16x16 vector icons for tree entries, looked up by key.
public static class IconCatalog
{
    /// Icon keys.
    public static class IconKeys
    {
        /// <summary>
        /// These values only work as lookups because `Build` stores icons under the identical
        /// literal strings "property" and "abi"; renaming one side alone makes `GetIcon` return
        /// null.
        /// </summary>
        public const string PropertyKey = "property";
        public const string AbiKey = "abi";
    }

    private const string ProjectBlue = "#D8DDE4";
    private const string ProjectStroke = "#5C6470";
    private const string Property = "#AFB7C2";
    private const string PropertyLine = "#4E9BE8";
    private const string MethodDark = "#2E6EAE";
    private const string MethodLight = "#7DBBF2";
    private const string ModuleDark = "#6FBF73";
    private const string ModuleMid = "#3E8B4A";
    private const string ModuleLight = "#9BD9A0";
    private const string AbiPurple = "#C08CD8";
    private const string Folder = "#DCB67A";
    private const string FolderTab = "#A8814A";
    private const string Gray = "#98A2AE";
    private const string GraySoft = "#666E7A";
    private const string GrayDark = "#6E7681";

    /// <summary>
    /// Initialized with the type, so a malformed path or color in `Build` throws during static
    /// initialization and breaks every later use of `IconCatalog`, not just the one icon.
    /// </summary>
    private static readonly Dictionary<string, IImage> Cache = Build();

    /// <summary>
    /// Returns null both for a null key and for any key not added in `Build`, so callers must
    /// handle a missing icon.
    /// </summary>
    public static IImage? GetIcon(string? key) => key != null && Cache.TryGetValue(key, out var i) ? i : null;

    private static Dictionary<string, IImage> Build()
    {
        // Ordinal comparison makes lookups case-sensitive: "Folder" or "CLASS" find nothing.
        var m = new Dictionary<string, IImage>(StringComparer.Ordinal);
        // Parts are painted in list order, later ones on top; here three rhombus-shaped faces
        // share the edge from (8, 7.8) to (8, 14.4) to form a shaded cube.
        m["project"] = Join(
            P("M 8 1.6 L 14.6 4.7 L 8 7.8 L 1.4 4.7 Z", MethodLight),
            P("M 1.4 4.7 L 8 7.8 L 8 14.4 L 1.4 11.3 Z", MethodDark),
            P("M 14.6 4.7 L 8 7.8 L 8 14.4 L 14.6 11.3 Z", PropertyLine));
        // The tab shape goes first and is then partly covered by the body rectangle starting at y
        // 6.4, leaving only its top edge visible.
        m["folder"] = Join(
            P("M 1.3 2.9 H 6.3 L 8.0 5.1 H 14.7 V 13.3 H 1.3 Z", FolderTab, "#8A6636", 0.8),
            P("M 1.3 6.4 H 14.7 V 13.3 H 1.3 Z", Folder));
        m["form"] = Join( // low rectangle WITHOUT the file-reference corner notch
            P("M 1.7 2.9 H 14.3 V 13.1 H 1.7 Z", ProjectBlue, ProjectStroke, 0.9),
            P("M 1.7 2.9 H 14.3 V 6.3 H 1.7 Z", PropertyLine),
            P("M 10.4 4.0 h 1.4 v 1.4 h -1.4 Z M 12.4 4.0 h 1.4 v 1.4 h -1.4 Z", "#EAF3FC"),
            P("M 3.4 8.0 h 5.2 v 1.1 h -5.2 Z", Gray),
            P("M 3.4 10.5 h 3.6 v 1.7 h -3.6 Z", Gray));
        // Held in a local and then stored under one key; the instance is not reused elsewhere in
        // `Build`.
        var cls = Join(
            P("M 2.9 1.6 H 9.9 L 13.1 4.8 V 14.4 H 2.9 Z", ProjectBlue, ProjectStroke, 0.9),
            P("M 9.9 1.6 L 13.1 4.8 H 9.9 Z", Property),
            P("M 5.0 7.3 h 6.0 v 3.1 h -6.0 Z", AbiPurple),
            P("M 5.0 11.5 h 3.6 v 1.4 h -3.6 Z", AbiPurple));
        m["class"] = cls;
        m["module"] = Join(
            P("M 2.9 1.6 H 9.9 L 13.1 4.8 V 14.4 H 2.9 Z", ProjectBlue, ProjectStroke, 0.9),
            P("M 9.9 1.6 L 13.1 4.8 H 9.9 Z", Property),
            P("M 5.0 7.3 h 6.0 v 1.3 h -6.0 Z M 5.0 9.5 h 6.0 v 1.3 h -6.0 Z M 5.0 11.7 h 3.6 v 1.3 h -3.6 Z", ModuleMid));
        m["usercontrol"] = Join(
            P("M 4.3 4.3 H 11.7 V 11.7 H 4.3 Z", ProjectBlue, ProjectStroke, 0.9),
            P("M 6.0 7.4 h 4.0 v 1.2 h -4.0 Z", Gray),
            P("M 1.5 1.5 h 2.6 v 2.6 h -2.6 Z M 11.9 1.5 h 2.6 v 2.6 h -2.6 Z M 1.5 11.9 h 2.6 v 2.6 h -2.6 Z M 11.9 11.9 h 2.6 v 2.6 h -2.6 Z", PropertyLine));
        m["method"] = Join(
            P("M 5.0 6.2 L 9.8 4.0 L 14.4 6.2 L 9.8 8.4 Z", ModuleLight),
            P("M 5.0 6.2 L 9.8 8.4 L 9.8 13.0 L 5.0 10.8 Z", ModuleMid),
            P("M 14.4 6.2 L 9.8 8.4 L 9.8 13.0 L 14.4 10.8 Z", ModuleDark),
            P("M 0.8 6.5 h 3.2 v 0.9 h -3.2 Z M 1.9 8.9 h 2.1 v 0.9 h -2.1 Z", ModuleMid));
        m["property"] = Join(
            P("M 2.3 3.9 H 13.7 V 12.1 H 2.3 Z", ProjectBlue, ProjectStroke, 0.9),
            P("M 3.8 5.5 h 3.0 v 3.0 h -3.0 Z", AbiPurple),
            P("M 8.0 5.8 h 4.3 v 1.0 h -4.3 Z M 8.0 7.7 h 4.3 v 1.0 h -4.3 Z", Gray),
            P("M 3.8 9.7 h 8.5 v 1.0 h -8.5 Z", Gray));
        m["control"] = Join(
            P("M 2.6 5.1 H 13.4 V 11.3 H 2.6 Z", "#C9CFD8", GraySoft, 0.9),
            P("M 3.5 6.0 H 12.5 V 7.0 H 3.5 Z", "#E9EDF2"),
            P("M 5.5 8.5 h 5.0 v 1.1 h -5.0 Z", GraySoft),
            P("M 1.0 3.7 h 2.2 v 2.2 h -2.2 Z M 12.8 10.5 h 2.2 v 2.2 h -2.2 Z", PropertyLine));
        // The second part holds two circles in one path, both centered at (9.9, 8): the arcs from
        // x 5.3 to 14.5 give radius 4.6, and those from x 7.2 to 12.6 give radius 2.7.
        m["interface"] = Join(
            P("M 1.0 7.25 h 5.2 v 1.5 h -5.2 Z", Gray),
            P("M 5.3 8 A 4.6 4.6 0 1 1 14.5 8 A 4.6 4.6 0 1 1 5.3 8 Z M 7.2 8 A 2.7 2.7 0 1 1 12.6 8 A 2.7 2.7 0 1 1 7.2 8 Z", AbiPurple));
        // The first path holds eight short bars, two on each side of the center square drawn after
        // it.
        var abi = Join(
            P("M 6.2 2.2 h 1.2 v 2.5 h -1.2 Z M 8.6 2.2 h 1.2 v 2.5 h -1.2 Z M 6.2 11.3 h 1.2 v 2.5 h -1.2 Z M 8.6 11.3 h 1.2 v 2.5 h -1.2 Z M 2.2 6.2 h 2.5 v 1.2 h -2.5 Z M 2.2 8.6 h 2.5 v 1.2 h -2.5 Z M 11.3 6.2 h 2.5 v 1.2 h -2.5 Z M 11.3 8.6 h 2.5 v 1.2 h -2.5 Z", Gray),
            P("M 4.6 4.6 H 11.4 V 11.4 H 4.6 Z", GraySoft, "#3E444D", 0.9),
            P("M 6.6 6.6 H 9.4 V 9.4 H 6.6 Z", "#C9CFD8"));
        m["abi"] = abi;
        m["event"] = Join(P("M 9.6 1.4 L 4.2 8.9 H 7.6 L 6.4 14.6 L 11.8 7.1 H 8.4 Z", Folder));
        m["resources"] = Join(
            P("M 1.8 4.6 H 14.2 V 13.4 H 1.8 Z", Folder, FolderTab, 0.9),
            P("M 1.2 2.6 H 14.8 V 5.4 H 1.2 Z", FolderTab),
            P("M 6.9 6.6 h 2.2 v 2.4 h -2.2 Z", "#5C4526"));
        m["resource"] = Join(
            P("M 8.4 1.6 L 14.4 7.6 L 8.0 14.0 L 2.0 8.0 L 2.0 1.6 Z", Gray),
            P("M 3.2 4.3 A 1.25 1.25 0 1 1 5.7 4.3 A 1.25 1.25 0 1 1 3.2 4.3 Z", "#E9EDF2"));
        m["format"] = Join(
            P("M 1.4 3.0 H 14.6 V 13.0 H 1.4 Z", GraySoft),
            P("M 2.6 4.3 H 6.5 V 7.3 H 2.6 Z", "#E9EDF2"),
            P("M 7.6 4.3 H 13.4 V 7.3 H 7.6 Z", Gray),
            P("M 2.6 8.4 H 9.1 V 11.7 H 2.6 Z", PropertyLine),
            P("M 10.2 8.4 H 13.4 V 11.7 H 10.2 Z", Gray));
        m["structure"] = Join(
            P("M 2.2 2.4 H 13.8 V 13.6 H 2.2 Z", ProjectBlue, ProjectStroke, 0.9),
            P("M 2.2 2.4 H 13.8 V 5.3 H 2.2 Z", GraySoft),
            P("M 4.0 7.0 H 11.9 V 8.2 H 4.0 Z", Gray),
            P("M 4.0 9.9 H 11.9 V 11.1 H 4.0 Z", Gray));
        m["structure-table"] = Join(
            P("M 1.8 2.6 H 8.4 V 13.4 H 1.8 Z", ProjectBlue, ProjectStroke, 0.9),
            P("M 2.9 4.0 H 7.3 V 5.4 H 2.9 Z", GraySoft), P("M 2.9 7.3 H 7.3 V 8.7 H 2.9 Z", Gray), P("M 2.9 10.6 H 7.3 V 12.0 H 2.9 Z", Gray),
            P("M 9.6 7.4 H 13.0 V 8.6 H 9.6 Z", PropertyLine), P("M 12.4 6.2 L 15.0 8.0 L 12.4 9.8 Z", PropertyLine));
        m["structure-field"] = Join(P("M 2.6 6.8 H 5.8 V 9.8 H 2.6 Z", Gray), P("M 7.0 7.7 H 13.4 V 8.9 H 7.0 Z", GrayDark));
        return m;
    }

    /// <summary>
    /// Passes a null stroke and zero thickness, so `Join` gives this part a fill and no pen.
    /// </summary>
    private static IconPart P(string path, string fill) => new(path, fill, null, 0);

    private static IconPart P(string path, string fill, string stroke, double thickness) =>
        new(path, fill, stroke, thickness);

    /// <summary>
    /// Each call builds a new `DrawingGroup`, and the result is stored in `Cache`, so this runs
    /// once per icon.
    /// </summary>
    private static IImage Join(params IconPart[] parts)
    {
        var group = new DrawingGroup();
        // This invisible full-size rectangle makes the drawing's bounds span 0..16 on both axes
        // even when the visible parts are smaller or off-center. Without it, an icon like "event"
        // would be sized to its own shape and would not line up with the others.
        group.Children.Add(new GeometryDrawing {
            Geometry = new RectangleGeometry(new Avalonia.Rect(0, 0, 16, 16)),
            Brush = Brushes.Transparent,
        });
        foreach (var p in parts)
            group.Children.Add(new GeometryDrawing {
                Geometry = StreamGeometry.Parse(p.Path),
                Brush = p.FillHex == null ? null : ToBrush(p.FillHex),
                Pen = p.StrokeHex == null ? null : new Pen(ToBrush(p.StrokeHex), p.Thickness),
            });
        return new DrawingImage { Drawing = group };
    }

    /// <summary>
    /// `Color.Parse` throws on a string it cannot read. `ToImmutable` makes brushes that can be
    /// shared by all cached images.
    /// </summary>
    private static IBrush ToBrush(string hex) => new SolidColorBrush(Color.Parse(hex)).ToImmutable();

    /// <summary>
    /// A plain value holder for one layer; all checking of path and color text happens later in
    /// `Join` and `ToBrush`.
    /// </summary>
    private readonly struct IconPart(string path, string? fillHex, string? strokeHex, double thickness)
    {
        public string Path { get; } = path;
        public string? FillHex { get; } = fillHex;
        public string? StrokeHex { get; } = strokeHex;
        public double Thickness { get; } = thickness;
    }
}
