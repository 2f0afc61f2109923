using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bookmarks;

/// <summary>
/// Builds the call graph reachable from a root node. Two fetchers supply edges:
/// <c>parentsAsync</c> (the nodes pointing at a node) and <c>childrenAsync</c>
/// (the nodes a node points at). Each direction is walked breadth-first from
/// the root, one node at a time, so the resulting node set and edge list are
/// deterministic for a given fetch. Nodes are keyed by their id. The walk is
/// bounded by depth and by a global node budget.
/// </summary>
public sealed class NodeExpander
{
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<NodeLabel>>> parentsAsync;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<NodeLabel>>> childrenAsync;

    public const int DefaultNodeLimit = 120;

    public NodeExpander(
        Func<string, CancellationToken, Task<IReadOnlyList<NodeLabel>>> parentsAsync,
        Func<string, CancellationToken, Task<IReadOnlyList<NodeLabel>>> childrenAsync)
    {
        this.parentsAsync = parentsAsync;
        this.childrenAsync = childrenAsync;
    }

    /// <summary>
    /// Build the graph rooted at the node keyed by <paramref name="rootId"/>.
    /// <paramref name="label"/> / <paramref name="objectName"/> seed the root's
    /// display. Parents are walked first (negative depths), then children
    /// (positive depths), each up to <paramref name="maxDepth"/> levels out.
    /// </summary>
    public async Task<CallGraph> ExpandAsync(
        string rootId, string? label, string? objectName, int maxDepth,
        CallDirection mode, int maxNodes = DefaultNodeLimit,
        CancellationToken ct = default)
    {
        var nodes = new Dictionary<string, CallGraphNode>(StringComparer.Ordinal);
        var edges = new List<CallGraphEdge>();
        var edgeSet = new HashSet<string>(StringComparer.Ordinal);
        bool truncated = false;
        int budget = 0;
        // The root is seeded before any walk, so neither direction re-adds it and it keeps depth 0
        // even in Both mode.
        nodes[rootId] = new CallGraphNode(rootId, label, objectName, 0, "", false, false, null);

        async Task Expand(int level)
        {
            var frontier = new List<string> { rootId };
            // Each direction keeps its own visited set, so in Both mode a node already reached as
            // a caller is still walked for its callees.
            var walked = new HashSet<string>(StringComparer.Ordinal) { rootId };
            for (int depth = 1; depth <= maxDepth && frontier.Count > 0; depth++)
            {
                var next = new List<string>();
                foreach (var d in frontier)
                {
                    ct.ThrowIfCancellationRequested();
                    // Once the node limit is hit the walk stops here, which in Both mode also
                    // skips the whole outgoing pass.
                    if (truncated) return;
                    // Counts fetches made, not nodes added; a node reached in both directions is
                    // fetched once per direction.
                    budget++;

                    var refs = level < 0
                        ? await parentsAsync(d, ct)
                        : await childrenAsync(d, ct);
                    // Marks the node as fetched; only nodes already in the map are marked.
                    if (nodes.TryGetValue(d, out var crumb)) crumb.Expanded = true;
                    foreach (var r in refs)
                    {
                        if (string.IsNullOrEmpty(r.NodeId)) continue;
                        // Edges always point caller to callee: for parents the fetched node is the
                        // target.
                        var from = level < 0 ? r.NodeId : d;
                        var to = level < 0 ? d : r.NodeId;
                        // The null separator keeps pairs like "ab"+"c" and "a"+"bc" distinct, so a
                        // repeated edge is stored once.
                        var key = from + "\0" + to;
                        if (edgeSet.Add(key)) edges.Add(new CallGraphEdge(from, to, 0));
                        if (!nodes.ContainsKey(r.NodeId))
                        {
                            // An edge to a new node is kept even when that node is then refused by
                            // the limit.
                            if (nodes.Count >= maxNodes)
                            {
                                truncated = true;
                                return;
                            }
                            // Depth is signed: with level -1 at depth 2 a caller gets -2, so
                            // sorting puts callers before the root and callees after.
                            nodes[r.NodeId] = new CallGraphNode(r.NodeId, r.Label, r.ObjectName, level * depth, "", false, false, null);
                        }
                        if (walked.Add(r.NodeId)) next.Add(r.NodeId);
                    }
                }
                frontier = next;
            }
        }

        if (mode == CallDirection.Incoming || mode == CallDirection.Both)
            await Expand(-1);

        if (mode == CallDirection.Outgoing || mode == CallDirection.Both)
            await Expand(1);

        return new CallGraph(
            nodes.Values.OrderBy(n => n.Depth).ThenBy(n => n.Display, StringComparer.Ordinal).ToList(),
            edges, truncated, budget);
    }
}
