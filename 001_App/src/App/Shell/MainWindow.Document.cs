/*
 * Opens a file in the analysis service and drives what the window shows for it: the open
 * response's capability list turns menus and panels on or off, the root tree node is built locally
 * and its children loaded, and an optional start view and start node are applied once.
 * RefreshViewAsync cancels any render still running and passes the selected node and view to
 * ExecuteAnalysisAsync. Client views load into their own panels; other views come back from the
 * service as lines and segments for the editor. Renaming needs the complete segment table from the
 * last render, goes through a symbol lookup and a dialog, and then reloads the tree, the view and
 * any open symbol list. The methods share currentDocumentId, currentCode, selectedNode and
 * cancellationSource.
 */
using Avalonia.Controls;
using App.Core;
using App.Icons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Shell;

public partial class MainWindow
{
    // ------------------------------------------------------------------
    //  Document opening / shutdown
    // ------------------------------------------------------------------
    private async Task OpenFileAsync(string path)
    {
        // Any previous document is closed before the new one is requested, so the capability flags
        // and panels below are never left over from the last file.
        await CloseDocumentAsync();
        ClearStatusTrace();
        StatusText = Localizer.Translate("status.analysing", System.IO.Path.GetFileName(path));
        AppendOutput(Localizer.Translate("log.open", path));
        var response = await decompilerService.OpenDocumentAsync(new() { Path = path });
        ShowDiagnostics(response.Diagnostics);
        // A non-empty Error means the open was refused. The tree is emptied and the views are made
        // unavailable, and currentDocumentId is not set on this path.
        if (response.Error != "")
        {
            Tree.ItemsSource   = null;
            StatusText             = Localizer.Translate("status.open.failed", response.Error);
            ShowWelcome("' " + response.Message + "\n");
            UpdateViewAvailability(null);
            AppendOutput(Localizer.Translate("log.open.refused", response.Error, response.Message));
            return;
        }
        currentDocumentId = response.DocumentId;
        // GetFullPath can throw on a malformed path; in that case the path is kept exactly as it
        // was given, and the bookmark window is keyed by it.
        try   { documentPath = System.IO.Path.GetFullPath(path); }
        catch { documentPath = path; }
        bookmarkWindow?.SetDocument(documentPath, System.IO.Path.GetFileName(documentPath));
        AddRecent(path);
        // Each feature is turned on only when its capability string appears in the open response.
        // The flags are read later by the menus and the rename and reference commands.
        canExportProject                    = response.Capabilities.Contains("vbp-export");
        ExportMenu.IsEnabled  = canExportProject;
        canRename                = response.Capabilities.Contains("rename");
        UpdateSegmentControlsEnabled();
        canFindReferences                  = response.Capabilities.Contains("xrefs");
        UpdateAnalyzeEnabled();
        canListSymbols                 = response.Capabilities.Contains("symbol-list");
        canSearch                   = response.Capabilities.Contains("search");
        symbolKinds                  = response.SymbolKinds ?? Array.Empty<string>();
        canResolveAddress                     = response.Capabilities.Contains("address-lookup");
        canBrowseObjects                   = response.Capabilities.Contains("object-browser");
        canShowControlFlow                = response.Capabilities.Contains("control-flow");
        canShowCallGraph                 = response.Capabilities.Contains("call-graph");
        canShowHex                 = response.Capabilities.Contains("hex");
        canShowDesignerLayout             = response.Capabilities.Contains("designer-layout");
        canShowResources                 = response.Capabilities.Contains("resources");
        ResourcesPanel.Reset();
        canFindLibraries                 = response.Capabilities.Contains("library-finder");
        LibraryFinderMenu.IsEnabled    = canFindLibraries;
        canPatchBinary           = response.Capabilities.Contains("binary-patch");
        Designer.SetEnabled(canPatchBinary);
        Designer.Reset();
        UpdatePatchMenuEnabled();
        // The hex panel receives the address-lookup and patch flags, so it only offers what the
        // open document supports.
        if (canShowHex)
            await Hex.LoadDocumentAsync(response.DocumentId, response.DisplayName, canResolveAddress, canPatchBinary);
        else
            Hex.ResetDocument();
        SymbolListMenu.IsEnabled = canListSymbols;
        SearchMenu.IsEnabled      = canSearch;
        GotoAddressMenu.IsEnabled         = canResolveAddress;
        ObjectBrowserMenu.IsEnabled      = canBrowseObjects;
        UpdateMenuEnabled();
        // Navigation history and the analyzer results belong to the previous document, so both are
        // cleared once the new one is ready.
        ClearNavigationHistory();
        ResetAnalyzerView();

        var root = new TreeNodeDto
        {
            Id          = response.RootNodeId,
            Kind        = "project",
            Name        = response.DisplayName,
            NameOrigin  = "binary",
            HasChildren = true,
            Views       = response.RootViews
        };
        // The root is built locally from the open response; its children are fetched through
        // GetChildrenAsync, and the list is awaited before expanding so the child count logged
        // below is already filled.
        var rootVm = new TreeNode(root, GetChildrenAsync);
        rootNode = rootVm;
        Tree.ItemsSource = new List<TreeNode> { rootVm };
        // The children are awaited before the node is expanded. This way Children.Count, which is
        // logged below, already holds the real number of top-level entries.
        await rootVm.LoadChildrenAsync();
        rootVm.IsExpanded = true;
        StatusText = Localizer.Translate("status.opened", response.DisplayName, response.CodeKind);
        AppendOutput(Localizer.Translate("log.opened", response.CodeKind, rootVm.Children.Count));
        ShowWelcome(Localizer.Translate("open.pick.method", response.DisplayName));

        // The requested start view is used once and then set to null, so opening another file
        // later does not apply it again.
        if (!string.IsNullOrEmpty(InitialView))
        {
            selectedView = requestedView = InitialView;
            SyncViewChecks();
            AppendOutput(Localizer.Translate("log.view.initial", selectedView));
            InitialView = null;
        }
        if (!string.IsNullOrEmpty(InitialNodeId))
        {
            // When the start node is the root, it is selected directly; any other id is searched
            // for from the root. Either way the log records whether it was reached.
            bool reached = InitialNodeId == response.RootNodeId
                ? SelectTreeNode(rootVm)
                : await ResolveNodeAsync(rootVm, InitialNodeId);
            AppendOutput(Localizer.Translate(reached ? "log.node.reached" : "log.node.missing", InitialNodeId));
            InitialNodeId = null;
        }
    }

    private async Task OpenRecentAsync(string path)
    {
        // A recent entry whose file no longer exists is removed from the store and the menu,
        // saved, and reported to the user, and nothing is opened.
        if (!RecentStore.Exists(path))  // مُحذوف/مُحرَّك: بلّغ واستبعد من القائمة
        {
            recentStore.Remove(path);
            recentStore.Save();
            RebuildRecentMenu();
            AppendOutput(Localizer.Translate("log.recent.gone", path));
            await NoticeDialog.ShowNotice(this, Localizer.RecentMissingTitle, Localizer.RecentMissingBody + "\n\n" + path);
            return;
        }
        await OpenFileAsync(path);
    }

    // ------------------------------------------------------------------
    //  Rename / duplicate
    // ------------------------------------------------------------------
    private async Task RenameSelectedAsync(int offset, int length)
    {
        if (currentDocumentId == null || selectedNode == null) return;
        if (!canRename)
        {
            await NoticeDialog.ShowNotice(this,
                Localizer.Translate("notice.rename.unavailable.title"),
                Localizer.Translate("notice.rename.unavailable.body"));
            return;
        }
        // A rename needs the segment table of the current render. A failed render clears
        // currentCode, and an incomplete table also stops the rename here.
        if (currentCode == null || !currentCode.SegmentsComplete)
        {
            await NoticeDialog.ShowNotice(this,
                Localizer.Translate("notice.rename.noentity.title"),
                Localizer.Translate("notice.rename.noentity.body"));
            return;
        }
        // When no segment matches, the lookup is tried again with a length one shorter. For
        // example, offset 40 with length 6 is retried as offset 40 with length 5.
        var seg = FindSegmentAt(offset, length)
                  ?? FindSegmentAt(offset, length - 1);
        if (seg == null || seg.SymbolId.Length == 0)
        {
            // The word for the refusal message is cut from the text only when a segment was found
            // and its line is inside Lines. Otherwise null is passed to RefusalMessages.
            string word = seg != null && seg.Line < currentCode.Lines.Length
                ? currentCode.Lines[seg.Line].Substring(seg.Start, seg.Length) : null;
            await NoticeDialog.ShowNotice(this,
                RefusalMessages.GetTitle(word, null),
                RefusalMessages.GetBody(word, null));
            AppendOutput(RefusalMessages.GetLog(word, null));
            return;
        }
        await PromptConfirmationAsync(seg.SymbolId, this);
    }

    /// <summary>يطلب تفاصيل الرمز لتبني النافذة قائمة خياراته، ثم يستدعي الخادوم بما اختاره المستخدم.</summary>
    private async Task<bool> PromptConfirmationAsync(string symbolId, Avalonia.Controls.Window owner)
    {
        if (currentDocumentId == null || string.IsNullOrEmpty(symbolId)) return false;
        var info = await decompilerService.GetSymbolAsync(new SymbolInfoRequest
        {
            DocumentId = currentDocumentId,
            SymbolId   = symbolId
        });
        if (info.Error != "")
        {
            await NoticeDialog.ShowNotice(owner, Localizer.Translate("notice.symbol.notfound"), info.Message);
            AppendOutput(Localizer.Translate("log.symbol.notfound", info.Error, info.Message));
            return false;
        }
        AppendOutput(Localizer.Translate("log.rename.info", info.Kind, info.Name, info.DefaultName, info.Suggestions.Length));
        // The document id is captured in a local, so the rename callback targets the document that
        // was open when the dialog appeared, even if currentDocumentId changes later.
        var documentId = currentDocumentId;
        var win = new RenameDialog(info,
            info.OwnerName.Length > 0 ? info.OwnerName : selectedNode?.Name ?? "",   // فارغ من الخادوم ⟹ العقدة المحدَّدة
            newName => decompilerService.RenameSymbolAsync(new RenameSymbolRequest { DocumentId = documentId, SymbolId = symbolId, NewName = newName }));
        var done = await win.ShowDialog<bool>(owner);
        if (!done) return false;
        AppendOutput(Localizer.Translate("log.rename.done", info.Kind, info.Name, win.Result));
        // After a rename the tree is reloaded, the view is rendered again and any open symbol list
        // is refreshed, so the new name appears everywhere.
        if (rootNode != null) await rootNode.ReloadAsync();
        await RefreshViewAsync();
        if (symbolListWindow != null) await symbolListWindow.LoadSymbolsAsync();
        return true;
    }

    private async Task RefreshViewAsync()
    {
        if (currentDocumentId == null || selectedNode == null) return;
        var node = selectedNode;
        var view = selectedView;
        // Cancelling the previous token and storing a new source marks this render as the current
        // one. Older renders compare against cancellationSource and give way.
        cancellationSource?.Cancel();
        var cts = new CancellationTokenSource();
        cancellationSource = cts;
        historyPosition = selectedIndex;
        var label = contractViews.FirstOrDefault(v => v.Id == view)?.Label ?? view;
        RenderStatusText = node.Name + " — " + label + "…";
        ShowBusy(node.Name, label);
        try
        {
            await ExecuteAnalysisAsync(node, view, label, cts);
        }
        finally
        {
            // The busy indicator is hidden only when nothing else is pending and no newer render
            // has replaced this one. This stops an older render from hiding the indicator of a
            // newer one.
            if (pendingCount == 0 && cancellationSource == cts)
                HideBusy();
        }
    }

    /// <summary>
    /// Renders the node in the view: a contract view through the engine into the editor, a
    /// client view in its panel.
    /// </summary>
    private async Task ExecuteAnalysisAsync(TreeNode node, string view, string label, CancellationTokenSource cancellation)
    {
        // The null-forgiving operator relies on RefreshViewAsync, the caller, having already
        // returned when currentDocumentId was null.
        string documentId = currentDocumentId!;
        switch (view)
        {
            case ClientViewKinds.Graph:
                // One view shows either the control flow of a procedure or the call graph.
                bool controlFlow = CanRunOnNode(node);
                ShowSurface(controlFlow ? ClientViewKinds.ControlFlow : ClientViewKinds.CallGraph);
                string error = controlFlow
                    ? (await Graph.LoadAsync(documentId, node.Id, node.Name))?.Error ?? ""
                    : (await Calls.LoadAsync(documentId, node.Id, node.Name))?.Error ?? "";
                ApplyLicenceState(IsLicenceBlockReason(error), false, "");
                return;
            case ClientViewKinds.Hex:
                ShowSurface(view);
                // A node with an address goes through RunNodeAsync; a node without one goes
                // through StartNodeAsync.
                if (node.Address.HasValue)
                    await RunNodeAsync(node, cancellation);
                else
                    await StartNodeAsync(node, cancellation);
                return;
            case ClientViewKinds.DesignerSurface:
                ShowSurface(view);
                await Designer.LoadAsync(documentId, node.Id, renderPreferences.CodePage);
                return;
            case ClientViewKinds.Resources:
                ShowSurface(view);
                await ResourcesPanel.LoadAsync(documentId, node.Id, node.Name, node.Kind);
                return;
        }
        // The views that return early above leave currentCode unchanged. From here on the result
        // is a service response shown in the editor.
        ShowSurface("");
        var response = await decompilerService.DecompileAsync(new DecompileRequest
        {
            DocumentId = documentId,
            NodeId = node.Id,
            View = view,
            Options = renderPreferences.ToFullDto()
        }, cancellation.Token);
        // A newer render replaced this one while the engine worked: its result is dropped.
        if (cancellationSource != cancellation)
            return;
        ShowDiagnostics(response.Diagnostics);
        // A refusal or an empty Code clears currentCode and updates the segment controls, so a
        // rename against the old text is no longer possible. The message is wrapped at 100
        // characters for the welcome area.
        if (response.Error != "" || response.Code is null)
        {
            currentCode = null;
            UpdateSegmentControlsEnabled();
            ApplyLicenceState(IsLicenceBlockReason(response.Error), false, response.Message);
            ShowWelcome(WrapCommentText(response.Message, 100));
            AppendOutput(Localizer.Translate("log.view.refused", node.Name, label, response.Error, response.Message));
            return;
        }
        var code = response.Code;
        // Fragments, when asked for, carry the text and the segments in one table.
        if (code.Fragments.Length > 0)
        {
            // When fragments are present, Lines and Segments are both rebuilt from them and
            // replace whatever else the response carried.
            code.Lines = CodeFragments.Compose(code.Fragments);
            code.Segments = CodeFragments.ToSegments(code.Fragments);
        }
        currentCode = code;
        ApplyLicenceState(false, false, "");
        // The colorizer and the generator get the same segment table before the editor text is
        // replaced.
        segmentColorizer.SetSegments(code.Segments);
        segmentGenerator.SetSegments(code.Segments);
        Editor.Text = string.Join("\n", code.Lines);
        ScrollToHeading(node.Id, view);
        UpdateSegmentControlsEnabled();
        ApplyBookmarkDecorations();
        RenderStatusText = node.Name + " — " + label;
    }

    /// <summary>Lists the references (or the callers of a procedure) in the analyzer tab.</summary>
    private async Task FindReferencesAsync(GetReferencesRequest request)
    {
        using (CreateTraceScope())
        {
            var response = await decompilerService.GetReferencesAsync(request);
            ShowDiagnostics(response.Diagnostics);
            ResetAnalyzerView();
            ToolTabs.SelectedItem = AnalyzerTab;
            if (response.Error != "")
            {
                ApplyLicenceState(IsLicenceBlockReason(response.Error), false, response.Message);
                AnalyzerTitle.Text = Localizer.Translate("analyzer.refused.title");
                AnalyzerNote.Text = response.Message;
                AppendOutput(Localizer.Translate("log.references.refused", response.Error, response.Message));
                return;
            }
            foreach (var reference in response.References)
            {
                analyzerEntries.Add(new FileEntry
                {
                    NodeId = reference.NodeId,
                    Line = reference.Line,
                    Column = reference.Column,
                    Where = reference.ObjectName.Length > 0 ? reference.ObjectName + "." + reference.NodeName : reference.NodeName,
                    Position = (reference.Line >= 0
                        ? Localizer.Translate("analyzer.position", reference.Line + 1, reference.Column + 1)
                        : "0x" + reference.Address.ToString("X8")) + "  " + reference.Text
                });
            }
            // The list control is given a copy of the entries rather than the collection itself.
            AnalyzerList.ItemsSource = analyzerEntries.ToList();
            // For a symbol request the title shows the kind of symbol from the response. Otherwise
            // it shows the selected node's name, or the request's NodeId when no node is selected.
            string what = request.SymbolId.Length > 0 ? response.Kind : selectedNode?.Name ?? request.NodeId;
            AnalyzerTitle.Text = Localizer.Translate("analyzer.title", what, analyzerEntries.Count, CompletenessLabel(response.Coverage.Complete));
            // The second argument is true when the request has no SymbolId, that is, when it asks
            // about a node rather than a symbol.
            AnalyzerNote.Text = CoverageMessageFormatter.DescribeCoverage(response.Coverage, request.SymbolId.Length == 0);
            AppendOutput(Localizer.Translate("log.references", what, analyzerEntries.Count));
        }
    }
}
