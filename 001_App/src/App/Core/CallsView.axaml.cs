using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>
/// Call graph read with GetCallGraphAsync and drawn by CallGraphView. For a procedure (its node in
/// the answer is a method or an event), NodeExpander walks its callers and callees (one call-graph
/// lookup per node) up to <see cref="Depth"/> levels in <see cref="Direction"/>; for anything else,
/// CallGraphLayout levels the whole map the service gives.
/// Double-clicking a node selects it in the host's tree.
/// </summary>
public partial class CallsView : UserControl
{
    private IDecompilerService? _svc;
    private ILicenceAware? _host;
    private int _loadGen;

    public CallsView()
    {
        InitializeComponent();
        Canvas.NodeActivated += OnNodeActivated;
    }

    public void AttachServices(IDecompilerService svc, ILicenceAware host)
    {
        _svc = svc;
        _host = host;
    }

    /// <summary>Callers, callees or both (--calls-dir).</summary>
    public CallDirection Direction { get; set; } = CallDirection.Both;

    /// <summary>Levels walked from a procedure (--calls-depth).</summary>
    public int Depth { get; set; } = 2;

    public async Task<GetCallGraphResponse?> LoadAsync(string documentId, string nodeId, string title)
    {
        var svc = _svc;
        if (svc == null) return null;
        // Only the latest load may fill the view.
        int gen = ++_loadGen;
        Title.Text = title;
        var response = await svc.GetCallGraphAsync(new GetCallGraphRequest { DocumentId = documentId, NodeId = nodeId });
        if (gen != _loadGen) return response;
        if (response.Error != "")
        {
            Canvas.Graph = null;
            // Same texts as the hex view's licence refusals.
            Note.Text = HexEditor.RefusalNote(response.Error, response.Message, "calls.licence");
            return response;
        }

        CallGraph graph;
        int depth;
        CallDirection direction;
        var root = response.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (root != null && NodeKinds.IsProcedure(root.Kind))
        {
            var fetched = new Dictionary<string, GetCallGraphResponse>(StringComparer.Ordinal) { [nodeId] = response };
            async Task<GetCallGraphResponse> Lookup(string id, CancellationToken ct)
            {
                if (!fetched.TryGetValue(id, out var found))
                    fetched[id] = found = await svc.GetCallGraphAsync(new GetCallGraphRequest { DocumentId = documentId, NodeId = id }, ct);
                return found;
            }
            var expander = new NodeExpander(
                async (id, ct) => Neighbours(await Lookup(id, ct), id, callers: true),
                async (id, ct) => Neighbours(await Lookup(id, ct), id, callers: false));
            depth = Depth;
            direction = Direction;
            graph = await expander.ExpandAsync(nodeId, root.Label, root.ObjectName, depth, direction);
            if (gen != _loadGen) return response;
        }
        else
        {
            graph = CallGraphLayout.BuildLayout(response, true, out _);
            depth = graph.Nodes.Count == 0 ? 0 : graph.Nodes.Max(n => n.Depth);
            direction = CallDirection.Callees;
        }
        Canvas.Graph = graph;
        Note.Text = CallGraphNotes.BuildNote(graph, depth, direction, 0);
        return response;
    }

    // The nodes at the other end of the edges into (callers) or out of (callees) a node.
    private static IReadOnlyList<NodeLabel> Neighbours(GetCallGraphResponse response, string id, bool callers)
    {
        var list = new List<NodeLabel>();
        if (response.Error != "") return list;
        foreach (var edge in response.Edges)
        {
            if ((callers ? edge.To : edge.From) != id) continue;
            string other = callers ? edge.From : edge.To;
            var node = response.Nodes.FirstOrDefault(n => n.Id == other);
            list.Add(new NodeLabel(other, node?.Label ?? other, node?.ObjectName ?? ""));
        }
        return list;
    }

    public void Reset()
    {
        _loadGen++;
        Canvas.Graph = null;
        Title.Text = "";
        Note.Text = "";
    }

    /// <summary>Plus and minus zoom the graph, 0 restores its size.</summary>
    public bool HandleKey(Key key)
    {
        double? zoom = ZoomKeys.Apply(key, Canvas.Zoom);
        if (zoom != null)
            Canvas.Zoom = zoom.Value;
        return zoom != null;
    }

    private async void OnNodeActivated(object? sender, CallGraphNode node)
    {
        if (_host == null) return;
        await _host.SendText(node.NodeId);
    }
}
