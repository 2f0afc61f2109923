using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using App.Core;
using App.Icons;
using Bookmarks;
using Sessions;
using Prompts;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Shell;

public partial class MainWindow : Window, IDocumentHost, ILicenceAware, IStatusReporter, IAddressNavigator, ISearchable, IFolderHost
{
    /// <summary>
    ///     Brings the code view to a search hit: selects the hit's node, switches to its view,
    ///     reloads the document and selects the matched text when the line is still current.
    /// </summary>
    private async Task HandleRequestAsync(SearchHit hit)
    {
        using (CreateTraceScope())
        {
            if (currentDocumentId == null || rootNode == null || hit == null)
            {
                return;
            }

            Activate();
            // When the hit's node is already open in selectedNode, the tree search is skipped;
            // otherwise the tree is expanded until the node is found.
            var notFound = selectedNode?.Id != hit.NodeId;
            if (notFound)
            {
                notFound = !await ResolveNodeAsync(rootNode, hit.NodeId);
            }

            if (notFound)
            {
                AppendOutput(Localizer.Translate("log.node.notintree", hit.NodeId));
                StatusText = Localizer.Translate("status.node.notfound");
                return;
            }

            // The view is checked before reloading so that the document still reloads for the node
            // even when the hit's view no longer exists for it.
            var hasView = selectedNode != null && selectedNode.Views.Contains(hit.ViewId);
            if (hasView && selectedView != hit.ViewId)
            {
                selectedView = requestedView = hit.ViewId;
                SyncViewChecks();
            }

            await RefreshViewAsync();
            if (!hasView)
            {
                StatusText = Localizer.Translate("status.search.noview", hit.ViewId, selectedNode?.Name ?? "");
                return;
            }

            // The hit line is zero-based while the editor's lines are one-based, so valid values
            // run from 0 to LineCount - 1; a line outside that range means the document changed
            // since the search.
            if (hit.Line < 0 || hit.Line >= Editor.Document.LineCount)
            {
                StatusText = Localizer.Translate("status.search.stale", hit.NodeName);
                return;
            }

            var line = Editor.Document.GetLineByNumber(hit.Line + 1);
            // The line text is trimmed and compared ordinally with the hit text; any difference
            // means the hit is stale, and the selection is skipped rather than landing on the
            // wrong code.
            if (!string.Equals(Editor.Document.GetText(line.Offset, line.Length).Trim(), hit.Text, StringComparison.Ordinal))
            {
                StatusText = Localizer.Translate("status.search.stale", hit.NodeName);
                return;
            }

            // The column and length are clamped to the line, so a hit that overruns the line
            // selects only up to its end; for example, column 10 with length 8 on a 14-character
            // line selects 4 characters.
            var start = line.Offset + Math.Min(hit.Column, line.Length);
            var length = Math.Min(hit.Length, line.EndOffset - start);
            Editor.CaretOffset = start;
            if (length > 0)
            {
                Editor.Select(start, length);
            }

            Editor.ScrollToLine(hit.Line + 1);
            Editor.Focus();
            StatusText = Localizer.Translate("status.search.reached", hit.NodeName, hit.LineText);
        }
    }

    /// <summary>
    ///     Resolves the node's address to a file offset and moves the byte view there.
    /// </summary>
    private async Task RunNodeAsync(TreeNode node, CancellationTokenSource cancellation)
    {
        if (!canResolveAddress || currentDocumentId == null || !node.Address.HasValue)
        {
            return;
        }

        var address = node.Address.Value;
        var response = await decompilerService.ResolveAddressAsync(new ResolveAddressRequest
        {
            DocumentId = currentDocumentId,
            Address = address
        }, CancellationToken.None);
        // A newer navigation replaced the token source while the engine call ran; dropping this
        // stale response keeps it from moving the byte view.
        if (cancellationSource != cancellation)
        {
            return;
        }

        // A non-empty error, or a success with no file offset, means the address has no place in
        // the file's bytes.
        if (response.Error != "" || !response.FileOffset.HasValue)
        {
            AppendOutput(Localizer.Translate("log.bytes.nooffset", address.ToString("X8"), response.Message));
            return;
        }

        await Hex.SelectOffsetAsync(response.FileOffset.Value);
    }

    /// <summary>
    ///     Expands the tree below <paramref name="parent"/> until the node with
    ///     <paramref name="nodeId"/> is found and selected.
    /// </summary>
    private async Task<bool> ResolveNodeAsync(TreeNode parent, string nodeId)
    {
        // The root document is not among its own children, so it is matched here; below it each
        // child is matched before it is descended into.
        if (parent.Id == nodeId)
        {
            Tree.SelectedItem = parent;
            return true;
        }

        await parent.LoadChildrenAsync();
        // The children are copied first because the recursive loads below can change child
        // collections while this loop runs.
        foreach (var child in parent.Children.ToList())
        {
            if (child.Id == nodeId)
            {
                // Only the ancestors are expanded; the matching node is selected but left
                // collapsed.
                parent.IsExpanded = true;
                Tree.SelectedItem = child;
                return true;
            }

            // Leaf nodes are skipped so that no engine call is made for nodes without children.
            if (!child.HasChildren)
            {
                continue;
            }

            if (await ResolveNodeAsync(child, nodeId))
            {
                parent.IsExpanded = true;
                child.IsExpanded = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     Selects the node with the given id in the tree and brings the window to the front.
    /// </summary>
    private async Task SelectNodeAsync(string nodeId)
    {
        if (currentDocumentId == null || rootNode == null || string.IsNullOrEmpty(nodeId))
        {
            return;
        }

        // The root document is not among its own children, so it is matched directly here before
        // the tree search.
        if (nodeId == rootNode.Id)
        {
            Tree.SelectedItem = rootNode;
            Activate();
            return;
        }

        if (!await ResolveNodeAsync(rootNode, nodeId))
        {
            AppendOutput(Localizer.Translate("log.node.notintree", nodeId));
            StatusText = Localizer.Translate("status.node.notfound");
            return;
        }

        Activate();
    }

    /// <summary>
    ///     Moves the byte view to the first region of the node's format map.
    /// </summary>
    private async Task StartNodeAsync(TreeNode node, CancellationTokenSource cancellation)
    {
        if (decompilerService == null || currentDocumentId == null)
        {
            return;
        }

        var response = await decompilerService.GetFormatMapAsync(new GetFormatMapRequest
        {
            DocumentId = currentDocumentId,
            NodeId = node.Id
        }, CancellationToken.None);
        // The engine call is not cancellable here, so this check decides whether the result still
        // belongs to the latest request; if the token source was replaced, the result is
        // discarded.
        if (cancellationSource != cancellation)
        {
            return;
        }

        if (response.Error != "" || response.Regions.Length == 0)
        {
            AppendOutput(Localizer.Translate("log.structure.norange", node.Name, response.Error, response.Message));
            return;
        }

        await Hex.SelectOffsetAsync(response.Regions[0].Offset);
    }

    /// <summary>
    ///     Resolves an address to its node and navigates there; returns whether it succeeded.
    /// </summary>
    private async Task<bool> TryNavigateToAddressAsync(ulong address)
    {
        using (CreateTraceScope())
        {
            if (currentDocumentId == null || !canResolveAddress)
            {
                return false;
            }

            var response = await decompilerService.ResolveAddressAsync(new ResolveAddressRequest
            {
                DocumentId = currentDocumentId,
                Address = address
            }, CancellationToken.None);
            if (response.Error != "")
            {
                AppendOutput(Localizer.Translate("log.address.refused", address.ToString("X8"), response.Error, response.Message));
                StatusText = response.Message;
                return false;
            }

            // An empty node id means the engine accepted the address but no tree node contains it.
            if (response.NodeId.Length == 0)
            {
                AppendOutput(Localizer.Translate("log.address.nonode", address.ToString("X8"), response.Message));
                StatusText = Localizer.Translate("status.address.nonode", address.ToString("X8"));
                return false;
            }

            await ApplyResolvedAddressAsync(response);
            return true;
        }
    }

    /// <summary>
    ///     Fetches the children of a node from the engine; an empty list on failure.
    /// </summary>
    private async Task<TreeNodeDto[]> GetChildrenAsync(string nodeId)
    {
        if (currentDocumentId == null)
        {
            return Array.Empty<TreeNodeDto>();
        }

        var response = await decompilerService.GetChildrenAsync(new GetChildrenRequest
        {
            DocumentId = currentDocumentId,
            NodeId = nodeId
        }, CancellationToken.None);
        // Failures return an empty list rather than throwing, so a tree expansion shows no
        // children; the error code is also passed on to update the licence state.
        if (response.Error != "")
        {
            AppendOutput(Localizer.Translate("log.children.failed", nodeId, response.Error, response.Message));
            ApplyLicenceState(IsLicenceBlockReason(response.Error), false, response.Message);
            return Array.Empty<TreeNodeDto>();
        }

        return response.Nodes;
    }

    /// <summary>
    ///     Reads the engine's version and capabilities and enables the matching menu items.
    /// </summary>
    private async Task HandshakeAsync()
    {
        try
        {
            var info = await decompilerService.GetInfoAsync(CancellationToken.None);
            engineDescription = info.EngineVersion ?? "";
            canBrowseApi = info.Capabilities.Contains("api-browser");
            canFindPrograms = info.Capabilities.Contains("program-finder");
        }
        catch (Exception ex)
        {
            // Both flags are cleared on failure so the menu items below are disabled when the
            // engine's capabilities are unknown.
            canBrowseApi = false;
            canFindPrograms = false;
            AppendOutput(Localizer.Translate("log.handshake.failed", ex.GetType().Name, ex.Message));
        }

        // The menu items are updated after the try block so they always reflect the last handshake
        // result, success or failure.
        ApiBrowserMenu.IsEnabled = canBrowseApi;
        ProgramFinderMenu.IsEnabled = canFindPrograms;
    }
}
