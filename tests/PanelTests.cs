using System.Text;
using App.Core;
using App.Shell;
using Avalonia;
using Avalonia.Headless.XUnit;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Tests;

/// <summary>The panels sharing the code pane (hex, designer, resources, graphs), driven through the main window.</summary>
public class PanelTests
{
    private static async Task<MainWindow> OpenAsync(string path, string nodeId, string? view = null)
    {
        var window = new MainWindow { InitialPath = path, InitialNodeId = nodeId, InitialView = view, NoticeHandler = (_, _) => { } };
        window.Show();
        await TestApp.Until(() => window.Tree.SelectedItem is TreeNode node && node.Id == nodeId, "the start node");
        return window;
    }

    private static async Task<TreeNode> ChildAsync(TreeNode parent, string name)
    {
        await parent.LoadChildrenAsync();
        return parent.Children.Single(child => child.Name == name);
    }

    [AvaloniaFact]
    public async Task HexPanelShowsTheNodesBytesAndSavesAPatchedCopy()
    {
        string sample = TestApp.Sample();
        byte[] original = File.ReadAllBytes(sample);
        long formAt = Encoding.Latin1.GetString(original).IndexOf("Begin VB.Form", StringComparison.Ordinal);
        var window = await OpenAsync(sample, "o|Form1");
        var hex = window.Hex;

        // Show bytes: the hex panel comes up on the form's first byte; the file map is refused.
        TestApp.Click(window.ShowBytesMenu);
        await TestApp.Until(() => hex.IsVisible && hex.SelectedOffset == formAt, "the form's bytes");
        Assert.Equal("42", hex.Canvas.CellAt(formAt)!.HexText);
        Assert.Equal("The file map needs a licence.", hex.Note.Text);

        // An edit staged in the panel enables the patch menu, which writes a patched copy.
        string target = Path.Combine(Path.GetDirectoryName(sample)!, "patched.frm");
        window.SaveTargetChooser = _ => Task.FromResult<string?>(target);
        hex.EditBox.Text = "62";
        TestApp.Click(hex.ApplyButton);
        await TestApp.Until(() => window.PatchMenu.IsEnabled, "the patch menu");
        TestApp.Click(window.PatchMenu);
        await TestApp.Until(() => File.Exists(target) && hex.PendingCount == 0, "the patched copy");
        byte[] patched = File.ReadAllBytes(target);
        Assert.Equal((byte)'b', patched[formAt]);
        patched[formAt] = (byte)'B';
        Assert.Equal(original, patched);
        Assert.Equal(original, File.ReadAllBytes(sample));
        Assert.False(window.PatchMenu.IsEnabled);
        Assert.DoesNotContain("→", hex.Selection.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task DesignerLaysTheFormOutAndExportsItsImage()
    {
        string sample = TestApp.Sample();
        var window = await OpenAsync(sample, "o|Form1", "client:designer-surface");
        var canvas = window.Designer.Canvas;
        await TestApp.Until(() => window.Designer.IsVisible && canvas.PlacedCount > 0, "the form");
        // Surface, frame, button, text box, list box and line are drawn; the timer and the two menus go to the band.
        Assert.Equal(6, canvas.PlacedCount);
        Assert.True(canvas.HasBand(1) && canvas.HasBand(7) && canvas.HasBand(8));
        // The button sits at its twips (120, 360) inside the frame: 15 twips a unit.
        Rect frame = canvas.GetControlBounds(2)!.Value, button = canvas.GetControlBounds(3)!.Value;
        Assert.Equal(new Vector(8, 24), button.TopLeft - frame.TopLeft);
        // Controls without their own Font or ForeColor get the form's font (here the VB6 default) and their class's fore colour.
        var looks = canvas.Layout!.Controls.ToDictionary(control => control.Name, control => control.Look!);
        Assert.Equal(("MS Sans Serif", 8.25m, false), (looks["fraOptions"].Font!.Name, looks["fraOptions"].Font!.SizePoints, looks["fraOptions"].Font!.Bold));
        Assert.Equal((true, 18), (looks["fraOptions"].ForeColor!.IsSystemColor, looks["fraOptions"].ForeColor!.SystemIndex));
        Assert.Equal((8, 255), (looks["lstColors"].ForeColor!.SystemIndex, looks["txtNotes"].ForeColor!.Red));
        Assert.True(looks["cmdGo"].Font!.Bold);
        // A look without a font is still captioned, in the fallback families at 11 pixels.
        using (var label = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(60, 20)))
        {
            using (var context = label.CreateDrawingContext())
                App.Icons.ClassicChrome.DrawLabel(context, new Rect(0, 0, 60, 20), "Label1", new DesignerLookDto(), Avalonia.Media.Brushes.Black, Avalonia.Media.TextAlignment.Left, true);
            var pixels = new byte[60 * 20 * 4];
            var buffer = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
            label.CopyPixels(new PixelRect(0, 0, 60, 20), buffer.AddrOfPinnedObject(), pixels.Length, 60 * 4);
            buffer.Free();
            Assert.Contains(pixels, value => value != 0);
        }

        string target = Path.Combine(Path.GetDirectoryName(sample)!, "form.png");
        window.SaveTargetChooser = _ => Task.FromResult<string?>(target);
        TestApp.Click(window.FormImageMenu);
        await TestApp.Until(() => File.Exists(target) && new FileInfo(target).Length > 8, "the form image");
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, File.ReadAllBytes(target)[..8]);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ResourcesAreListedShownAndSaved()
    {
        string sample = TestApp.Sample();
        string folder = Path.Combine(Path.GetDirectoryName(sample)!, "out");
        var window = await OpenAsync(sample, "R", "client:resources");
        var panel = window.ResourcesPanel;
        await TestApp.Until(() => panel.IsVisible && panel.Rows.Count == 3, "the resource list");
        Assert.Equal(new[] { "Form1.Picture", "txtNotes.Text", "lstColors.List" }, panel.Rows.Select(row => row.Label));

        window.SaveFolderChooser = () => Task.FromResult<string?>(folder);
        TestApp.Click(panel.SaveAllButton);
        await TestApp.Until(() => Directory.Exists(folder) && Directory.GetFiles(folder).Length == 3, "the saved resources");

        // One resource selected in the tree: shown in the panel, saved where the chooser says.
        string target = Path.Combine(folder, "notes.txt");
        window.SaveTargetChooser = _ => Task.FromResult<string?>(target);
        window.Tree.SelectedItem = await ChildAsync((TreeNode)window.Tree.SelectedItem!, "txtNotes.Text");
        await TestApp.Until(() => panel.BodyText.Contains("Ligne deux") && panel.SaveButton.IsVisible, "the resource");
        TestApp.Click(panel.SaveButton);
        await TestApp.Until(() => File.Exists(target), "the saved resource");
        Assert.Equal("Ligne un\r\nLigne deux", File.ReadAllText(target, Encoding.Latin1));
        window.Close();
    }

    [AvaloniaFact]
    public async Task GraphsShowTheLicenceRefusal()
    {
        var window = await OpenAsync(TestApp.Sample(), "o|Form1");
        var form = (TreeNode)window.Tree.SelectedItem!;
        window.Tree.SelectedItem = await ChildAsync(form, "Form_Load");
        await TestApp.Until(() => window.ControlFlowMenu.IsEnabled, "the control-flow menu");
        Assert.False(window.LicenceBanner.IsVisible);

        TestApp.Click(window.ControlFlowMenu);
        await TestApp.Until(() => window.Graph.IsVisible && window.Graph.Note.Text is { Length: > 0 }, "the control-flow panel");
        Assert.Equal("The control-flow graph needs a licence.", window.Graph.Note.Text);
        Assert.Equal(0, window.Graph.Canvas.PlacedBlocks);
        Assert.True(window.LicenceBanner.IsVisible);

        TestApp.Click(window.CallGraphMenu);
        await TestApp.Until(() => window.Calls.IsVisible && window.Calls.Note.Text is { Length: > 0 }, "the call-graph panel");
        Assert.Equal("The call graph needs a licence.", window.Calls.Note.Text);
        Assert.False(window.Graph.IsVisible);
        Assert.True(window.LicenceBanner.IsVisible);
        window.Close();
    }

    private static ControlFlowBlockDto Block(int id, bool reachable = true) => new() { Id = id, Label = "B" + id, Reachable = reachable };

    private static ControlFlowEdgeDto Edge(int from, int to, bool back = false) => new() { From = from, To = to, BackEdge = back };

    [AvaloniaFact]
    public void ControlFlowCanvasPlacesBlocksInBandsByLongestForwardPath()
    {
        // 0 -> 1 -> 2 and 0 -> 2 (spans two bands: a down lane), 2 -> 0 back; 5 -> 6 -> 1 dead code.
        var canvas = new ControlFlowCanvas
        {
            Graph = new ControlFlowGraphDto
            {
                Blocks = new[] { Block(0), Block(1), Block(2), Block(5, false), Block(6, false) },
                Edges = new[] { Edge(0, 1), Edge(1, 2), Edge(0, 2), Edge(2, 0, back: true), Edge(5, 6), Edge(6, 1) },
            },
        };
        Rect Bounds(int id) => canvas.SelectBlock(id)!.Value;
        Assert.Equal(5, canvas.PlacedBlocks);
        // Each band one block below the other: the back edge and the dead code push nothing down.
        double step = Bounds(1).Y - Bounds(0).Y;
        Assert.Equal(26, Bounds(0).Y, 6);
        Assert.Equal(Bounds(0).Height + 46, step, 6);
        Assert.Equal(Bounds(1).Y + step, Bounds(2).Y, 6);
        // The dead blocks come after the reachable ones, in bands of their own.
        Assert.Equal(Bounds(2).Y + step, Bounds(5).Y, 6);
        Assert.Equal(Bounds(5).Y + step, Bounds(6).Y, 6);
        // One down lane moves the blocks right (26 + 13 + 16); one back lane widens the extent.
        Assert.Equal(55, Bounds(0).X, 6);
        Assert.Equal(Bounds(0).Right + 18 + 13 + 26, canvas.Extent.Width, 6);
        Assert.Null(canvas.SelectBlock(9));
    }

    private static CallGraphNodeDto Node(string id) => new() { Id = id, Label = id, Kind = "method" };

    private static CallGraphEdgeDto Call(string from, string to) => new() { From = from, To = to };

    [AvaloniaFact]
    public void CallGraphLayoutLevelsByLongestPathAndHidesLoneNodes()
    {
        var response = new GetCallGraphResponse
        {
            Nodes = new[] { Node("c"), Node("b"), Node("a"), Node("lone"), Node("x"), Node("y") },
            // a -> b -> c and a -> c; b calls itself; x <-> y is a cycle with no way in; the edge to "gone" names no node.
            Edges = new[] { Call("a", "b"), Call("b", "c"), Call("a", "c"), Call("b", "b"), Call("x", "y"), Call("y", "x"), Call("c", "gone") },
        };
        var graph = CallGraphLayout.BuildLayout(response, true, out int hidden);
        Assert.Equal(1, hidden);
        Assert.Equal(new[] { "a:0", "x:0", "y:0", "b:1", "c:2" }, graph.Nodes.Select(n => n.NodeId + ":" + n.Depth));
        Assert.Equal(6, graph.Edges.Count);
        Assert.False(graph.Truncated);

        // Nothing connected: every node is kept rather than an empty view.
        var lone = CallGraphLayout.BuildLayout(new GetCallGraphResponse { Nodes = new[] { Node("lone") } }, true, out hidden);
        Assert.Equal(0, hidden);
        Assert.Single(lone.Nodes);
    }

    [AvaloniaFact]
    public async Task NodeExpanderWalksBothWaysUpToTheDepthAndTheNodeLimit()
    {
        // A chain r0 <- r1 <- r2 ... each node called by the next and calling the previous one.
        Task<IReadOnlyList<NodeLabel>> Next(string id, int step) =>
            Task.FromResult<IReadOnlyList<NodeLabel>>(new[] { new NodeLabel("r" + (int.Parse(id[1..]) + step), "r" + (int.Parse(id[1..]) + step)) });
        var expander = new NodeExpander((id, _) => Next(id, 1), (id, _) => Next(id, -1));

        var both = await expander.ExpandAsync("r0", "r0", "", 2, CallDirection.Both);
        Assert.Equal(new[] { "r2:-2", "r1:-1", "r0:0", "r-1:1", "r-2:2" }, both.Nodes.Select(n => n.NodeId + ":" + n.Depth));
        // Edges point from caller to callee in both directions.
        Assert.Contains(both.Edges, e => e.From == "r1" && e.To == "r0");
        Assert.Contains(both.Edges, e => e.From == "r0" && e.To == "r-1");
        Assert.Equal(4, both.Lookups);
        Assert.False(both.Truncated);

        var capped = await expander.ExpandAsync("r0", "r0", "", 10, CallDirection.Callers, maxNodes: 3);
        Assert.True(capped.Truncated);
        Assert.Equal(3, capped.Nodes.Count);
    }
}
