/*
 * Handles the main window's menu, panel and tool-window events: each handler checks that a
 * document is open and that the feature is enabled, then calls the service or an async helper and
 * reports the outcome in the status line and the output log. Handlers are async void, so most of
 * them catch exceptions themselves and show a notice instead of letting the exception escape.
 * Service responses count as refused when Error is not the empty string, and then Message is
 * shown. Shared window state links the handlers: currentDocumentId, rootNode and selectedNode, the
 * can* capability flags, and the history list openedDocuments with pendingIndex and
 * isMovingThroughHistory.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using App.Core;
using App.Icons;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Shell
{
    public partial class MainWindow : Window, Prompts.IDocumentHost, ILicenceAware, Sessions.IStatusReporter, IAddressNavigator, ISearchable, IFolderHost
    {
        /// <summary>Follows a reference: switch to the source view if this node carries one, scroll the line into view and put the caret on the referenced place. Without a source view only the place goes to the status line.</summary>
        private async Task SelectItemAsync(FileEntry r)
        {
            using (CreateTraceScope())
            {
                // Nothing can be followed while no document or tree is loaded. A node lookup runs
                // only when the target node is not already selected, and a failed lookup is logged
                // and stops here.
                if (currentDocumentId is null || rootNode is null) return;
                if (selectedNode?.Id != r.NodeId && !(await ResolveNodeAsync(rootNode, r.NodeId)))
                {
                    AppendOutput(Localizer.Translate("log.node.notintree", r.NodeId));
                    return;
                }
                // The source view is switched on only when the node offers it, and both
                // selectedView and requestedView are set so the menu checks and the refresh agree.
                var machine = selectedNode?.Views?.Contains("source") == true;
                if (machine && selectedView != "source") { selectedView = requestedView = "source"; SyncViewChecks(); }
                // The view is refreshed before the editor is read, so the line count and offsets
                // below belong to the new text.
                await RefreshViewAsync();
                // A negative line or a node without a source view cannot be placed in the editor.
                // Where and Position then go only to the status line, with the dash separator left
                // out when Position is empty.
                if (r.Line < 0 || !machine)
                {
                    StatusText = Localizer.Translate("status.reference.machine", r.Where, r.Position.Length > 0 ? " — " + r.Position : "");
                    return;
                }
                var lines = Editor.Document.LineCount;
                // r.Line is zero-based, so a line at or past LineCount points into text that has
                // since changed and is reported as stale.
                if (r.Line >= lines) { StatusText = Localizer.Translate("status.reference.stale", r.Where); return; }
                var line = Editor.Document.GetLineByNumber(r.Line + 1);
                // The column and length are clamped to the line. For example, on a 10-character
                // line with Column 12, start becomes the line's end offset and length becomes 0,
                // so the caret goes to the line end with no selection.
                var start = line.Offset + Math.Min(r.Column, line.Length);
                var length = Math.Min(r.Length, line.EndOffset - start);
                Editor.CaretOffset = start;
                if (length > 0) Editor.Select(start, length);
                Editor.ScrollToLine(r.Line + 1);
                Editor.Focus();
                StatusText = r.Where + " — " + r.Position;
            }
        }

        private async void OnAboutClicked(object? sender, RoutedEventArgs e)
        {
            ServiceInfo? info = null;
            string? why = null;
            // A failed info call does not stop the dialog: info stays null and the error text goes
            // to AboutWindow along with the log entry.
            try { info = await decompilerService.GetInfoAsync(); }
            catch (Exception ex) { why = ex.GetType().Name + " — " + ex.Message; AppendOutput(Localizer.Translate("log.about.noanswer", why)); }
            try { await new AboutWindow(info, why, ShowLicenseTextsOnStart).ShowDialog(this); }
            catch (Exception ex) { AppendOutput(Localizer.Translate("log.about.failed", ex.GetType().Name, ex.Message)); StatusText = Localizer.Translate("log.about.failed", ex.GetType().Name, ex.Message).Trim(); }
        }

        private async void OnApiBrowserClicked(object? sender, RoutedEventArgs e)
        {
            try { await OpenApiBrowserAsync(null, null); }
            catch (Exception ex)
            {
                AppendOutput(Localizer.Translate("log.apibrowser.failed", ex.GetType().Name, ex.Message));
                await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.apibrowser.failed"), ex.ToString());
            }
        }

        private async void OnBookmarkListClicked(object? sender, RoutedEventArgs e)
        {
            try { await ShowBookmarkWindow(); }
            catch (Exception ex)
            {
                AppendOutput(Localizer.Translate("log.bookmark.failed", ex.GetType().Name, ex.Message));
                await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.bookmark.failed"), ex.ToString());
            }
        }

        private async void OnLineSelected(object? sender, int line)
        {
            try
            {
                // The line number here is one-based. An out-of-range line leaves the caret where
                // it was, but SetBookmarkAsync still runs.
                if (line >= 1 && line <= Editor.Document.LineCount) Editor.CaretOffset = Editor.Document.GetLineByNumber(line).Offset;
                await SetBookmarkAsync();
            }
            catch (Exception ex) { AppendOutput(Localizer.Translate("log.bookmark.failed", ex.GetType().Name, ex.Message)); }
        }

        private async void OnCallGraphClickedAsync(object? sender, RoutedEventArgs e)
        {
            try { await ShowCallGraphAsync(); }
            catch (Exception ex)
            {
                AppendOutput(Localizer.Translate("log.callgraph.failed", ex.GetType().Name, ex.Message));
                await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.callgraph.failed"), ex.ToString());
            }
        }

        private async void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            // The document is closed first. Then every capability flag and its menu item is reset,
            // and the Update* helpers run after the flags are cleared, so the window returns to
            // its empty, ready state.
            await CloseDocumentAsync();
            Tree.ItemsSource = null;
            selectedNode = null;
            rootNode = null;
            currentCode = null;
            canExportProject = false;
            canRename = false;
            canFindReferences = false;
            canListSymbols = false;
            canSearch = false;
            symbolKinds = Array.Empty<string>();
            canResolveAddress = false;
            canBrowseObjects = false;
            canShowControlFlow = false;
            canShowCallGraph = false;
            canShowHex = false;
            canShowDesignerLayout = false;
            FormImageMenu.IsEnabled = false;
            canShowResources = false;
            canFindLibraries = false;
            LibraryFinderMenu.IsEnabled = false;
            canPatchBinary = false;
            Designer.SetEnabled(false);
            UpdatePatchMenuEnabled();
            ExportMenu.IsEnabled = false;
            SymbolListMenu.IsEnabled = false;
            SearchMenu.IsEnabled = false;
            GotoAddressMenu.IsEnabled = false;
            ObjectBrowserMenu.IsEnabled = false;
            UpdateMenuEnabled();
            ClearNavigationHistory();
            UpdateSegmentControlsEnabled();
            UpdateAnalyzeEnabled();
            ResetAnalyzerView();
            UpdateViewAvailability(null);
            StatusText = Localizer.Translate("status.ready");
            ResetDocumentView();
        }

        private async void OnControlFlowClicked(object? sender, RoutedEventArgs e)
        {
            try { await ShowControlFlowAsync(); }
            catch (Exception ex)
            {
                AppendOutput(Localizer.Translate("log.controlflow.failed", ex.GetType().Name, ex.Message));
                await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.controlflow.failed"), ex.ToString());
            }
        }

        /// <summary>File ▸ Open: picks a program and opens it.</summary>
        private async void OnOpenClicked(object? sender, RoutedEventArgs e)
        {
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = Localizer.Translate("dlg.open.title"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType(Localizer.Translate("dlg.open.filter.vb6")) { Patterns = new[] { "*.exe", "*.dll", "*.ocx" } },
                    new Avalonia.Platform.Storage.FilePickerFileType(Localizer.Translate("dlg.open.filter.all")) { Patterns = new[] { "*" } },
                }
            });
            // Cancelling the picker returns no files, and nothing is opened.
            string? path = files.Count > 0 ? files[0].Path.LocalPath : null;
            if (path != null)
                await OpenFileAsync(path);
        }

        private async void OnAnalyzeClicked(object? sender, RoutedEventArgs e) => await AnalyzeCaretAsync();

        private async void OnOptionsClicked(object? sender, RoutedEventArgs e) => await OpenOptionsAsync();

        private async void OnObjectBrowserClicked(object? sender, RoutedEventArgs e) => await OpenObjectBrowserAsync();

        private async void OnGotoAddressClicked(object? sender, RoutedEventArgs e) => await GotoAddressAsync("");

        private async void OnNextBookmarkClicked(object? sender, RoutedEventArgs e) => await ApplyBookmarkAsync(1);

        private async void OnPreviousBookmarkClicked(object? sender, RoutedEventArgs e) => await ApplyBookmarkAsync(-1);

        /// <summary>Tools ▸ Library finder: one window a document, listing the libraries the program uses.</summary>
        private void OnLibraryFinderClicked(object? sender, RoutedEventArgs e)
        {
            if (currentDocumentId == null || !canFindLibraries)
                return;
            // Only one library finder window is kept. While the field holds it, a second click
            // brings it to the front instead of opening a new one.
            if (libraryFinderWindow != null)
            {
                libraryFinderWindow.Activate();
                return;
            }
            libraryFinderWindow = new LibraryFinderWindow(decompilerService, currentDocumentId, GetDocumentTitle());
            // OnLibraryFinderClosed is attached before Show, so the window's closing is always
            // seen.
            libraryFinderWindow.Closed += OnLibraryFinderClosed;
            libraryFinderWindow.Show(this);
            AppendOutput(Localizer.Translate("log.libfinder.opened"));
        }
        /// <summary>File ▸ Export VB project: the engine renders the project, the files go to a chosen folder.</summary>
        private async void OnExportProjectClicked(object? sender, RoutedEventArgs e)
        {
            if (currentDocumentId == null || !canExportProject)
                return;
            ExportProjectResponse response = await decompilerService.ExportProjectAsync(new ExportProjectRequest { DocumentId = currentDocumentId });
            // Diagnostics are shown before the error check, so they appear even when the export is
            // refused.
            ShowDiagnostics(response.Diagnostics);
            if (response.Error != "")
            {
                // A refusal also updates the licence state, with IsLicenceBlockReason deciding
                // from the error code whether it counts as a licence block.
                ApplyLicenceState(IsLicenceBlockReason(response.Error), false, response.Message);
                AppendOutput(Localizer.Translate("log.export.refused", response.Error, response.Message));
                await ShowNoticeAsync(Localizer.Translate("export.refused.title"), response.Message);
                return;
            }
            // The folder is asked for only after the service has produced the files. A null folder
            // means the user cancelled.
            string? folder = await ChooseSaveFolderAsync();
            if (folder == null)
                return;
            ReportWritten(ExportFileWriter.WriteExport(response.Files, folder), folder);
        }

        /// <summary>Saves the staged byte edits of the hex panel and the designer as a patched copy.</summary>
        private async void OnPatchRequested(object? sender, EventArgs e)
        {
            if (currentDocumentId == null || !canPatchBinary)
                return;
            RawBytesEditDto[] edits = Hex.GetPendingEdits();
            // With no staged edits there is nothing to write, and no dialog is shown.
            if (edits.Length == 0)
                return;
            // The name of the open document's file is offered as the suggested save name.
            string? path = await ChoosePatchSaveTargetAsync(System.IO.Path.GetFileName(documentPath));
            if (path == null)
                return;
            PatchBinaryResponse response = await decompilerService.PatchBinaryAsync(new PatchBinaryRequest { DocumentId = currentDocumentId, Edits = edits, OutputPath = path });
            ShowDiagnostics(response.Diagnostics);
            // On refusal the edits are not committed, so they stay pending and can be saved again.
            if (response.Error != "")
            {
                AppendOutput(Localizer.Translate("log.patch.refused", response.Error, response.Message));
                await ShowNoticeAsync(Localizer.Translate("patch.refused.title"), response.Message);
                return;
            }
            // The edits are committed only after the service reports success, and the patch menu
            // state is refreshed from the now-empty edit list.
            Hex.CommitPendingEdits();
            UpdatePatchMenuEnabled();
            StatusText = Localizer.Translate("status.patch.saved", response.Path);
            AppendOutput(Localizer.Translate("log.patch.saved", edits.Length, response.Path));
        }

        /// <summary>The resource panel's Save: the engine extracts the selected resource, the file goes where the user says.</summary>
        private async void OnResourceSaveRequested(object? sender, EventArgs e)
        {
            if (currentDocumentId == null)
                return;
            // Extraction happens before the save dialog, so the file name the service proposes can
            // be offered as the default.
            ExtractResourceResponse response = await decompilerService.ExtractResourceAsync(new ExtractResourceRequest { DocumentId = currentDocumentId, ResourceId = ResourcesPanel.SelectedResourceId });
            if (response.Error != "")
            {
                AppendOutput(Localizer.Translate("log.resource.refused", response.Error, response.Message));
                await ShowNoticeAsync(Localizer.Translate("resource.refused.title"), response.Message);
                return;
            }
            string? path = await ChooseResourceSaveTargetAsync(response.FileName);
            if (path == null)
                return;
            try
            {
                // A write failure is shown in a notice and ends the handler before any success
                // message.
                System.IO.File.WriteAllBytes(path, response.Bytes);
            }
            catch (Exception ex)
            {
                await ShowNoticeAsync(Localizer.Translate("resource.refused.title"), Localizer.Translate("patch.failed.body", path, ex.Message));
                return;
            }
            StatusText = Localizer.Translate("status.resource.saved", path);
            AppendOutput(Localizer.Translate("status.resource.saved", path));
        }

        /// <summary>The resource panel's Save all: every resource into a chosen folder.</summary>
        private async void OnResourceSaveAllRequested(object? sender, EventArgs e)
        {
            if (currentDocumentId == null)
                return;
            // Unlike export and patch, this path shows no diagnostics. Only Error and Message are
            // used.
            ExtractAllResourcesResponse response = await decompilerService.ExtractAllResourcesAsync(new ExtractAllResourcesRequest { DocumentId = currentDocumentId });
            if (response.Error != "")
            {
                AppendOutput(Localizer.Translate("log.resource.refused", response.Error, response.Message));
                await ShowNoticeAsync(Localizer.Translate("resource.refused.title"), response.Message);
                return;
            }
            string? folder = await ChooseSaveFolderAsync();
            if (folder != null)
                ReportWritten(ExportFileWriter.WriteExport(response.Files, folder), folder);
        }

        private void ReportWritten(ExportResult result, string folder)
        {
            // The outcome text is chosen in order: written, then blocked, then failed. For
            // example, Written false with Blocked holding "a.frm" and "b.bas" gives the blocked
            // text with "a.frm, b.bas". A null Failure becomes the empty string.
            string text = result.Written ? Localizer.Translate("log.written", result.FileCount, folder)
                : result.Blocked.Count > 0 ? Localizer.Translate("log.written.blocked", string.Join(", ", result.Blocked))
                : Localizer.Translate("log.written.failed", result.Failure ?? "");
            StatusText = text;
            AppendOutput(text);
        }

        /// <summary>Gives the focus back to the tree when a tool window closes.</summary>
        private void FocusTree() => Tree.Focus();

        /// <summary>Back (-1) or forward (+1) in the visited places: node, view and caret line.</summary>
        private async Task MoveHistoryAsync(int step)
        {
            // step is added to pendingIndex. For example, at index 0 a step of -1 gives -1, so the
            // call does nothing, and a target equal to openedDocuments.Count is also out of range.
            int target = pendingIndex + step;
            if (rootNode == null || target < 0 || target >= openedDocuments.Count)
                return;
            NodeLocation location = openedDocuments[target];
            // While moving, the visited places are not recorded again.
            isMovingThroughHistory = true;
            try
            {
                // The index and the history buttons move before the node is resolved, so a place
                // whose node is no longer in the tree still counts as visited.
                pendingIndex = target;
                UpdateHistoryButtons();
                // The stored view is applied before the refresh, so the refresh renders that view.
                selectedView = requestedView = location.View;
                SyncViewChecks();
                if (selectedNode?.Id != location.NodeId && !await ResolveNodeAsync(rootNode, location.NodeId))
                {
                    AppendOutput(Localizer.Translate("log.node.notintree", location.NodeId));
                    return;
                }
                await RefreshViewAsync();
                // Line is zero-based and checked against the refreshed text. A place out of range
                // leaves the caret as the refresh set it.
                if (location.Line >= 0 && location.Line < Editor.Document.LineCount)
                {
                    Editor.CaretOffset = Editor.Document.GetLineByNumber(location.Line + 1).Offset;
                    Editor.ScrollToLine(location.Line + 1);
                }
            }
            finally
            {
                isMovingThroughHistory = false;
            }
        }
    }
}
