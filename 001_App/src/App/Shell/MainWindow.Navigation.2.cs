using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using App.Core;
using App.Icons;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Shell
{
    public partial class MainWindow : Window, c.IDocumentHost, ILicenceAware, b.IStatusReporter, IAddressNavigator, ISearchable, IFolderHost
    {
        /// <summary>Follows a reference: switch to the source view if this node carries one, scroll the line into view and put the caret on the referenced place. Without a source view only the place goes to the status line.</summary>
        private async Task SelectItemAsync(FileEntry r)
        {
            // The whole navigation runs inside one trace scope, so the early returns below still
            // close it.
            using (CreateTraceScope())
            {
                if (currentFilePath is null || currentDocument is null) return;
                // A lookup only happens when the reference points at a node other than the one
                // already loaded; if it can't be found, the document is left as it is.
                if (workspace?.Id != r.NodeId && !(await ResolveNodeAsync(currentDocument, r.NodeId)))
                {
                    AppendOutput(Localizer.T("log.node.notintree", r.NodeId));
                    return;
                }
                // Only a node that offers a "source" view can take a caret position; otherwise the
                // reference is reported as a place in the status line.
                var machine = workspace?.Views?.Contains("source") == true;
                if (machine && selectedView != "source") { selectedView = requestedView = "source"; SyncViewChecks(); }
                // Reloads after the view switch, so the editor text matches the view the
                // reference's line and column refer to.
                await ReloadDocumentAsync();
                // A negative line marks a reference with no place in the source text.
                if (r.Line < 0 || !machine)
                {
                    StatusText = Localizer.T("status.reference.machine", r.Where, r.Position.Length > 0 ? " — " + r.Position : "");
                    return;
                }
                // Reference lines count from zero and editor lines from one. A line at or past the
                // count means the text has changed since the reference was found.
                var lines = CodeEditor.Document.LineCount;
                if (r.Line >= lines) { StatusText = Localizer.T("status.reference.stale", r.Where); return; }
                var line = CodeEditor.Document.GetLineByNumber(r.Line + 1);
                // The column and length are clamped to the line. For a 10-character line, column
                // 12 puts the caret at the end, and column 8 with length 5 selects only 2
                // characters.
                var start = line.Offset + Math.Min(r.Column, line.Length);
                var length = Math.Min(r.Length, line.EndOffset - start);
                CodeEditor.CaretOffset = start;
                // An empty or clamped-away span leaves just the caret, with no selection.
                if (length > 0) CodeEditor.Select(start, length);
                CodeEditor.ScrollToLine(r.Line + 1);
                CodeEditor.Focus();
                StatusText = r.Where + " — " + r.Position;
            }
        }

        private async void OnHelpClickedAsync(object? sender, RoutedEventArgs e)
        {
            // A failed info request still opens the About window, with the reason passed in place
            // of the details.
            ServiceInfo? info = null;
            string? why = null;
            try { info = await decompilerService.GetInfoAsync(); }
            catch (Exception ex) { why = ex.GetType().Name + " — " + ex.Message; AppendOutput(Localizer.T("log.about.noanswer", why)); }
            // A failure to show the dialog goes to both the log and the status line. Trim removes
            // surrounding whitespace that the localized text may carry.
            try { await new AboutWindow(info, why, ShowLicenseTextsOnStart).ShowDialog(this); }
            catch (Exception ex) { AppendOutput(Localizer.T("log.about.failed", ex.GetType().Name, ex.Message)); StatusText = Localizer.T("log.about.failed", ex.GetType().Name, ex.Message).Trim(); }
        }

        /// <summary>
        /// These handlers are async void, so an exception not caught here would escape to the UI
        /// dispatcher. Each one turns it into a log line and a notice.
        /// </summary>
        private async void RefreshApiBrowserAsync()
        {
            try { await PersistValueAsync(null, null); }
            catch (Exception ex)
            {
                AppendOutput(Localizer.T("log.apibrowser.failed", ex.GetType().Name, ex.Message));
                await NoticeDialog.ShowNotice(this, Localizer.T("notice.apibrowser.failed"), ex.ToString());
            }
        }

        private async void BookmarkCurrentLineAsync()
        {
            try { await ShowBookmarkWindow(); }
            catch (Exception ex)
            {
                AppendOutput(Localizer.T("log.bookmark.failed", ex.GetType().Name, ex.Message));
                await NoticeDialog.ShowNotice(this, Localizer.T("notice.bookmark.failed"), ex.ToString());
            }
        }

        private async void OnLineSelected(object? sender, int line)
        {
            try
            {
                // Line is 1-based here. Values outside the document leave the caret where it is,
                // but edits are still committed.
                if (line >= 1 && line <= CodeEditor.Document.LineCount) CodeEditor.CaretOffset = CodeEditor.Document.GetLineByNumber(line).Offset;
                await CommitEditsAsync();
            }
            catch (Exception ex) { AppendOutput(Localizer.T("log.bookmark.failed", ex.GetType().Name, ex.Message)); }
        }

        private async void ShowCallGraphAsync()
        {
            try { await LoadTreeAsync(); }
            catch (Exception ex)
            {
                AppendOutput(Localizer.T("log.callgraph.failed", ex.GetType().Name, ex.Message));
                await NoticeDialog.ShowNotice(this, Localizer.T("notice.callgraph.failed"), ex.ToString());
            }
        }

        /// <summary>
        /// The reset is awaited first, and only then are the tree, document and flags cleared and
        /// the menus disabled, so nothing it does runs against the old state.
        /// </summary>
        private async void OnMenuActionAsync(object? sender, RoutedEventArgs e)
        {
            await InitializeAsync2();
            NodeTree.ItemsSource = null;
            workspace = null;
            currentDocument = null;
            _app = null;
            isLoaded = false;
            isRefreshing = false;
            isExpanded = false;
            isSearching = false;
            isSyncing = false;
            emptyPaths = Array.Empty<string>();
            isDirty = false;
            isClosing = false;
            isNavigating = false;
            isAnalyzing = false;
            isExporting = false;
            isShowingDialog = false;
            SaveAsMenuItem.IsEnabled = false;
            isFiltering = false;
            isSelecting = false;
            ZoomInMenuItem.IsEnabled = false;
            isWaitingForInput = false;
            ObjectBrowserPanel.SetEnabled(false);
            UpdateFindButtonEnabled();
            OpenFileMenuItem.IsEnabled = false;
            ResetZoomMenuItem.IsEnabled = false;
            CopyMenuItem.IsEnabled = false;
            ToolsMenu.IsEnabled = false;
            FindMenuItem.IsEnabled = false;
            UpdateMenuEnabled();
            ClearNavigationHistory();
            UpdateSegmentControlsEnabled();
            UpdateToolbarEnabled();
            ResetAnalyzerView();
            UpdateViewAvailability(null);
            StatusText = Localizer.T("status.ready");
            ResetDocumentView();
        }

        private async void ShowControlGraphAsync()
        {
            try { await ReloadSelectionAsync(); }
            catch (Exception ex)
            {
                AppendOutput(Localizer.T("log.controlflow.failed", ex.GetType().Name, ex.Message));
                await NoticeDialog.ShowNotice(this, Localizer.T("notice.controlflow.failed"), ex.ToString());
            }
        }
    }
}
