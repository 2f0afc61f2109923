namespace Bookmarks;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using JallaNex.Decompiler.Service.Contract.Dto;
using App.Icons;

// Turns the browsable library/class/member model into a row the browser paints. A row built
// from a class alone is that class; a row built with a member is that member. Flags the
// decompilation could not give are never guessed.
public sealed class BrowserItem {
    readonly BrowsableLibraryDto library;
    readonly BrowsableClassDto classDto;
    readonly BrowsableMemberDto member;

    public BrowserItem(BrowsableLibraryDto library, BrowsableClassDto cls) {
        this.library = library;
        this.classDto = cls;
        member = null;

        this.name = cls.Name;
        this.kind = cls.Kind;
        this.nodeId = cls.NodeId;
        this.hasCode = cls.HasCode;
        this.icon = ClassIcon(cls.Kind);

        this.detail = cls.Declaration;
        this.detailSegments = cls.DeclarationSegments;
    }

    public BrowserItem(BrowsableLibraryDto library, BrowsableClassDto cls, BrowsableMemberDto member) {
        this.library = library;
        this.classDto = cls;
        this.member = member;

        this.name = member.Name;
        this.kind = member.Kind;
        this.nodeId = member.NodeId;
        this.hasCode = member.HasCode;
        this.icon = MemberIcon(member.Kind);

        this.detail = member.Declaration;
        this.detailSegments = member.DeclarationSegments;
    }

    public BrowsableLibraryDto Library {
        get { return library; }
    }

    public BrowsableClassDto Class {
        get { return classDto; }
    }

    public BrowsableMemberDto Member {
        get { return member; }
    }

    readonly string name;
    public string Name {
        get { return this.name; }
    }

    readonly string kind;

    // The row's kind, from which both the kind label and the icon are derived.
    public string Kind {
        get { return this.kind; }
    }

    readonly string nodeId;
    public string NodeId {
        get { return this.nodeId; }
    }

    readonly bool hasCode;
    public bool HasCode {
        get { return this.hasCode; }
    }

    readonly IImage icon;
    public IImage Icon {
        get { return this.icon; }
    }

    // The row's declaration text.
    readonly string detail;
    public string Detail {
        get { return this.detail; }
    }

    /// <summary>
    /// This initializer always runs before the constructor body, which then replaces it with the
    /// DTO's segments; if the DTO gives null, DetailSegments is null.
    /// </summary>
    readonly CodeSegmentDto[] detailSegments = Array.Empty<CodeSegmentDto>();

    // The declaration's code segments, used to colour the detail line.
    public CodeSegmentDto[] DetailSegments {
        get { return detailSegments; }
    }

    public FontWeight Weight {
        // A bold row marks an item that has code behind it; the weight is worked out again on each
        // read from the stored flag.
        get { return this.hasCode ? FontWeight.SemiBold : FontWeight.Normal; }
    }

    public string KindText {
        get { return KindLabel(Kind); }
    }

    // What the browser's filter reads: the name and the declaration text.
    public string Haystack {
        // The single space keeps the name and declaration from running together, so a filter
        // cannot match across the join. A null Detail joins as an empty string.
        get { return Name + " " + Detail; }
    }

    static readonly IBrush ownSlotBrush = new SolidColorBrush(Color.FromRgb(156, 220, 254));

    static readonly IBrush inheritedSlotBrush = new SolidColorBrush(Color.FromRgb(106, 115, 125));

    // The vtable slot: the byte offset in uppercase hex, worded and coloured by whether the slot
    // is inherited or the type's own.
    public string VTableText {
        get {
            // A negative VTableOffset means the member has no slot, so the row shows no slot text
            // at all rather than a made-up offset.
            if (Member is null || Member.VTableOffset < 0) {
                return "";
            }

            // The offset is formatted as uppercase hex with no prefix or padding, so an offset of
            // 28 reads as "1C".
            return Localizer.Translate(VTableInherited ? "browser.vtable.inherited" : "browser.vtable.own", Member.VTableOffset.ToString("X"));
        }
    }

    public bool VTableInherited {
        get {
            // Only the exact string "inherited" counts; any other owner value, including null or a
            // different casing, is treated as the type's own slot.
            return Member is not null && Member.VTableOffset >= 0 && Member.VTableOwner == "inherited";
        }
    }

    public IBrush VTableBrush {
        get {
            // A member without a slot also takes the own-slot brush, but it paints an empty
            // string, so the colour is never seen.
            if (!VTableInherited) {
                return ownSlotBrush;
            }

            return inheritedSlotBrush;
        }
    }

    public static string KindLabel(string kind) {
        switch (kind) {
            case "class": return Localizer.Translate("browsable.class");
            case "module": return Localizer.Translate("browsable.module");
            case "form": return Localizer.Translate("browsable.form");
            case "usercontrol": return Localizer.Translate("browsable.usercontrol");
            case "interface": return Localizer.Translate("browsable.interface");
            case "coclass": return Localizer.Translate("browsable.coclass");
            case "enum": return Localizer.Translate("browsable.enum");
            case "usertype": return Localizer.Translate("browsable.usertype");
            case "globals": return Localizer.Translate("browsable.globals");
            case "method": return Localizer.Translate("browsable.method");
            // The three property kinds keep fixed labels instead of going through the Localizer,
            // so they read the same in every language.
            case "property-get": return "Property Get";
            case "property-let": return "Property Let";
            case "property-set": return "Property Set";
            case "event": return Localizer.Translate("browsable.event");
            case "constant": return Localizer.Translate("browsable.constant");
            case "enum-member": return Localizer.Translate("browsable.enummember");
            case "variable": return Localizer.Translate("browsable.variable");
        }

        // An unknown kind falls back to its raw string, so a new kind still shows a label instead
        // of a blank.
        return kind;
    }

    static IImage ClassIcon(string kind) {
        switch (kind) {
            case "form": return IconCatalog.GetIcon("form");
            case "module": return IconCatalog.GetIcon("module");
            case "class": return IconCatalog.GetIcon("class");
            case "usercontrol": return IconCatalog.GetIcon("usercontrol");
        }

        // Class kinds not listed here, such as interface or enum, get no icon; the row must cope
        // with a null Icon.
        return null;
    }

    static IImage MemberIcon(string kind) {
        switch (kind) {
            case "method": return IconCatalog.GetIcon("method");
            case "property-get":
            case "property-let":
            case "property-set":
                return IconCatalog.GetIcon("property");
            case "event": return IconCatalog.GetIcon("event");
        }

        // Constants, variables, enum members and any unknown member kind get a null icon.
        return null;
    }
}

// A library entry of the browser, labelled as unavailable when the library could not be loaded.
public sealed class LibraryItem {
    public LibraryItem(BrowsableLibraryDto dto) {
        this.dto = dto;
        this.available = dto.Available;
    }

    readonly BrowsableLibraryDto dto;
    public BrowsableLibraryDto Dto {
        get { return this.dto; }
    }

    readonly bool available;
    bool Available {
        get { return this.available; }
    }

    public string Label {
        // The unavailable suffix is added straight after the name, with no separator, so any
        // spacing has to be part of the localized text.
        get { return Dto.Name + (Available ? "" : Localizer.Translate("browser.library.unavailable")); }
    }

    /// <summary>
    /// Returns the label so a list control that falls back to ToString shows the same text.
    /// </summary>
    public override string ToString() {
        return Label;
    }
}

// A node of the call graph: its id, its label and the name of the object it belongs to.
public sealed class NodeLabel {
    public NodeLabel(string nodeId, string label, string objectName = "") {
        this.nodeId = nodeId;
        this.label = label;
        this.objectName = objectName;
    }

    readonly string nodeId;
    public string NodeId {
        get { return this.nodeId; }
    }

    readonly string label;
    public string Label {
        get { return this.label; }
    }

    readonly string objectName;
    public string ObjectName {
        get { return this.objectName; }
    }
}

// One row of the rendered call graph: the node, its depth, a badge, whether it is external or an
// object, and whether it is the focus (by default, the row at depth zero).
public sealed class CallGraphNode {
    public CallGraphNode(string nodeId, string label, string objectName, int depth, string badge = "", bool isExternal = false, bool isObject = false, bool? isFocus = null) {
        this.nodeId = nodeId;
        this.label = label;
        this.objectName = objectName;
        this.depth = depth;
        this.badge = badge;
        this.isExternal = isExternal;
        this.isObject = isObject;
        // When isFocus is not given, only the row at depth zero is the focus; passing it
        // explicitly overrides that, for example to mark a second root.
        this.isFocus = isFocus ?? depth == 0;
    }

    readonly string nodeId;
    public string NodeId {
        get { return this.nodeId; }
    }

    readonly string label;
    public string Label {
        get { return this.label; }
    }

    readonly string objectName;
    public string ObjectName {
        get { return this.objectName; }
    }

    readonly string badge;
    public string Badge {
        get { return this.badge; }
    }

    readonly bool isExternal;
    public bool IsExternal {
        get { return this.isExternal; }
    }

    readonly bool isObject;
    public bool IsObject {
        get { return this.isObject; }
    }

    readonly int depth;
    public int Depth {
        get { return this.depth; }
    }

    readonly bool isFocus;
    public bool IsFocus {
        get { return this.isFocus; }
    }

    /// <summary>
    /// This is the only mutable state on the row; the note counts a row as unexpanded from it, so
    /// set it before building the note.
    /// </summary>
    public bool Expanded { get; set; }

    public string Display {
        get {
            // This assumes ObjectName is never null; the NodeLabel default of "" keeps that true
            // for callers who leave it out.
            if (ObjectName.Length > 0) {
                return ObjectName + "." + Label;
            }

            return Label;
        }
    }
}

// One directed, weighted edge between two nodes.
public sealed class CallGraphEdge {
    public CallGraphEdge(string from, string to, int weight = 0) {
        this.from = from;
        this.to = to;
        // A weight of zero is the default when no weight is given; nothing here checks the range.
        this.weight = weight;
    }

    readonly string from;
    public string From {
        get { return this.from; }
    }

    readonly string to;
    public string To {
        get { return this.to; }
    }

    readonly int weight;
    public int Weight {
        get { return this.weight; }
    }
}

// What the call graph shows: its rows, its edges, whether it was truncated, and how many lookups
// it took.
public sealed class CallGraph {
    public CallGraph(IReadOnlyList<CallGraphNode> nodes, IReadOnlyList<CallGraphEdge> edges, bool truncated, int lookups) {
        this.nodes = nodes;
        this.edges = edges;
        this.truncated = truncated;
        this.lookups = lookups;
    }

    readonly IReadOnlyList<CallGraphNode> nodes;
    public IReadOnlyList<CallGraphNode> Nodes {
        get { return this.nodes; }
    }

    readonly IReadOnlyList<CallGraphEdge> edges;
    public IReadOnlyList<CallGraphEdge> Edges {
        get { return this.edges; }
    }

    readonly bool truncated;
    public bool Truncated {
        get { return this.truncated; }
    }

    readonly int lookups;
    public int Lookups {
        get { return this.lookups; }
    }
}

public static class CallGraphNotes {
    // The note beside the call graph: its size and direction, the rows left unexpanded, the
    // truncation, the limits (those for rendered call sites when that is the mode), and the
    // indirect calls.
    public static string BuildNote(CallGraph graph, int depth, CallDirection direction, int indirectCount, string renderMode = "") {
        string directionText;
        switch (direction) {
            case CallDirection.Callers:
                directionText = Localizer.Translate("calls.note.direction.callers");
                break;

            case CallDirection.Callees:
                directionText = Localizer.Translate("calls.note.direction.callees");
                break;

            default:
                directionText = Localizer.Translate("calls.note.direction.both");
                break;
        }

        System.Text.StringBuilder note = new System.Text.StringBuilder();

        // Each part ends with a space so the next localized sentence does not run into it; the
        // last parts get no space, so their strings must carry their own spacing.
        note.Append(Localizer.Translate("calls.note.head", graph.Nodes.Count, graph.Edges.Count, directionText, depth, graph.Lookups)).Append(' ');
        // Focus rows are left out of the count because they are the starting point, not a row the
        // user could expand.
        int unexpanded = graph.Nodes.Count((node) => !node.Expanded && !node.IsFocus);
        if (unexpanded > 0) {
            // Rows left unexpanded are named rather than hidden.
            note.Append(Localizer.Translate("calls.note.unexpanded", unexpanded)).Append(' ');
        }

        if (graph.Truncated) {
            note.Append(Localizer.Translate("calls.note.truncated")).Append(' ');
        }

        // Only the exact mode string "rendered-call-sites" picks the p-code limits text; an empty
        // or any other mode gets the general limits.
        note.Append(Localizer.Translate(renderMode == "rendered-call-sites" ? "calls.note.limits.pcode" : "calls.note.limits"));
        // A zero or negative count adds no indirect-call sentence.
        if (indirectCount > 0) {
            note.Append(Localizer.Translate("calls.note.indirect", indirectCount));
        }

        // This closing sentence is always added, whatever the direction.
        note.Append(Localizer.Translate("calls.note.callees"));
        return note.ToString();
    }
}
