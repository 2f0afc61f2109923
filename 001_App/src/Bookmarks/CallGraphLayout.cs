/*
 * Turns a call-graph response into a layered layout. Nodes can be filtered to those touching an
 * edge, and each node gets a depth by longest path from the entry nodes, a localized badge and an
 * expanded state. Edges are kept only between surviving nodes. BuildLayout drives the flow: it
 * calls ComputeDepths once on the visible nodes and GetBadge per node, then returns the nodes
 * sorted by depth and then by display text.
 */
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks;

public static class CallGraphLayout
{
    public static CallGraph BuildLayout(GetCallGraphResponse response, bool hideUnconnected, out int hiddenCount)
    {
        // hiddenCount counts nodes dropped because no edge touches them; it stays 0 when
        // hideUnconnected is false.
        hiddenCount = 0;
        HashSet<string> connected = new(System.StringComparer.Ordinal);
        foreach (CallGraphEdgeDto edge in response.Edges)
        {
            connected.Add(edge.From);
            connected.Add(edge.To);
        }

        List<CallGraphNodeDto> visible = [];
        foreach (CallGraphNodeDto node in response.Nodes)
        {
            if (hideUnconnected && !connected.Contains(node.Id))
            {
                hiddenCount++;
            }
            else
            {
                visible.Add(node);
            }
        }

        // If filtering would hide every node, all nodes are shown and the hidden count is reset,
        // so a response holding only edgeless nodes never yields an empty graph.
        if (visible.Count == 0 && response.Nodes.Length != 0)
        {
            visible.AddRange(response.Nodes);
            hiddenCount = 0;
        }

        Dictionary<string, int> depths = ComputeDepths(visible, response.Edges);
        List<CallGraphNode> nodes = new(visible.Count);
        foreach (CallGraphNodeDto dto in visible)
        {
            // Depth falls back to 0 for an id ComputeDepths has no entry for; the badge and the
            // flag passed for any kind other than "method" both come from the node kind.
            CallGraphNode node = new(
                dto.Id,
                dto.Label,
                dto.ObjectName,
                depths.TryGetValue(dto.Id, out int depth) ? depth : 0,
                GetBadge(dto),
                dto.External,
                dto.Kind != "method",
                false);
            node.Expanded = true;
            nodes.Add(node);
        }

        HashSet<string> nodeIds = new(nodes.Select(static n => n.NodeId), System.StringComparer.Ordinal);
        // Edges are rebuilt from the full response but kept only when both ends survived
        // filtering; duplicate edges are kept as they come.
        List<CallGraphEdge> edges = [.. from CallGraphEdgeDto edge in response.Edges
                       where nodeIds.Contains(edge.From) && nodeIds.Contains(edge.To)
                       select new CallGraphEdge(edge.From, edge.To, edge.Calls)];
        // Ordering by depth and then by ordinal display text puts all depth 0 nodes first, with
        // ties broken by character codes rather than culture rules.
        return new CallGraph([.. nodes.OrderBy(static n => n.Depth).ThenBy(static n => n.Display, System.StringComparer.Ordinal)], edges, false, 0);
    }

    /// <summary>
    /// Method nodes get a plain badge and external nodes show their procedure count. Other nodes
    /// show the procedure count, plus the internal call count only when it is positive.
    /// </summary>
    private static string GetBadge(CallGraphNodeDto node)
    {
        return node.Kind == "method"
            ? Localizer.Translate("calls.badge.procedure")
            : node.External
                ? Localizer.Translate("calls.badge.neighbour", FormatCount(node.Procedures))
                : node.InternalCalls <= 0
                    ? Localizer.Translate("calls.badge.object", FormatCount(node.Procedures))
                    : Localizer.Translate("calls.badge.object.internal", FormatCount(node.Procedures), FormatCount(node.InternalCalls));
    }

    private static string FormatCount(int value)
    {
        return value.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Assigns each node its longest-path layer using Kahn's topological order: a node's depth is
    /// one more than its deepest predecessor. Example: edges A→B, B→C and A→C give A 0, B 1 and C
    /// 2, not C 1.
    /// </summary>
    private static Dictionary<string, int> ComputeDepths(List<CallGraphNodeDto> nodes, CallGraphEdgeDto[] edges)
    {
        Dictionary<string, int> depths = new(System.StringComparer.Ordinal);
        Dictionary<string, int> inDegree = new(System.StringComparer.Ordinal);
        Dictionary<string, List<string>> successors = new(System.StringComparer.Ordinal);
        foreach (CallGraphNodeDto node in nodes)
        {
            depths[node.Id] = 0;
            inDegree[node.Id] = 0;
        }
        foreach (CallGraphEdgeDto edge in edges)
        {
            // Edges with an endpoint outside the visible set are ignored. Self-calls are skipped
            // because a self-loop would keep the node's in-degree above zero forever and keep it
            // out of the ordering.
            if (!depths.ContainsKey(edge.From) || !depths.ContainsKey(edge.To) || string.Equals(edge.From, edge.To, System.StringComparison.Ordinal))
            {
                continue;
            }

            if (!successors.TryGetValue(edge.From, out List<string>? targets))
            {
                successors[edge.From] = targets = [];
            }

            targets.Add(edge.To);
            // A duplicate edge raises in-degree once per copy and is also listed once per copy in
            // successors, so the decrements below balance.
            inDegree[edge.To]++;
        }

        Queue<string> queue = new();
        foreach (CallGraphNodeDto node in nodes)
        {
            if (inDegree[node.Id] == 0)
            {
                queue.Enqueue(node.Id);
            }
        }

        HashSet<string> ordered = new(System.StringComparer.Ordinal);
        while (queue.Count > 0)
        {
            string current = queue.Dequeue();
            ordered.Add(current);
            if (!successors.TryGetValue(current, out List<string>? next))
            {
                continue;
            }

            foreach (string target in next)
            {
                if (depths[target] < depths[current] + 1)
                {
                    depths[target] = depths[current] + 1;
                }

                // A target is queued only after all its predecessors are processed, so its depth
                // is final by the time it is dequeued.
                if (--inDegree[target] == 0)
                {
                    queue.Enqueue(target);
                }
            }
        }

        // Nodes left out of the ordering sit on or behind a cycle, and each gets one more than its
        // deepest ordered caller, or 0. Example: A→B, B→C and C→B give B depth 1 from A, while C,
        // whose only caller B is unordered, gets 0.
        foreach (CallGraphNodeDto node in nodes)
        {
            if (ordered.Contains(node.Id))
            {
                continue;
            }

            int depth = 0;
            foreach (CallGraphEdgeDto edge in edges)
            {
                if (string.Equals(edge.To, node.Id, System.StringComparison.Ordinal) && ordered.Contains(edge.From) && depths.TryGetValue(edge.From, out int fromDepth))
                {
                    depth = System.Math.Max(depth, fromDepth + 1);
                }
            }

            depths[node.Id] = depth;
        }

        return depths;
    }
}
