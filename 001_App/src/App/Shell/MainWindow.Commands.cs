/*
 * Serves as the window's command layer: it turns menu and key input into calls on the window's
 * handlers, shows licence state in the title and banner, writes timestamped output and
 * diagnostics, and closes the open document through the service field. InitializeComponent must
 * run first, because most members here read the controls it looks up by name. Licence changes flow
 * through ApplyLicenceState into refusalState, and only then into the banner and title.
 * AddressResolverScope counts overlapping busy operations on the window, so the busy overlay is
 * hidden only when the last one ends.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using App.Core;
using App.Icons;
using Bookmarks;
using Sessions;
using Prompts;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Shell
{
    public partial class MainWindow : Window, IDocumentHost, ILicenceAware, IStatusReporter, IAddressNavigator, ISearchable, IFolderHost
    {
        /// <summary>
        /// Builds an image file name by turning every character other than a letter, digit, '.',
        /// '-' or '_' into '_' and trimming '_' from both ends. For example, "My Form" gives
        /// "My_Form.png", while null, "" or "??" all give "formulaire.png".
        /// </summary>
        private static string ToFileName(string name)
        {
            string text = name ?? "";
            StringBuilder builder = new StringBuilder(text.Length + 4);
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                builder.Append(character == '.' || character == '-' || character == '_' || char.IsLetterOrDigit(character) ? character : '_');
            }
            string result = builder.ToString().Trim('_');
            return (result.Length == 0 ? "formulaire" : result) + ".png";
        }

        /// <summary>
        /// Compares full paths without regard to case; an empty second path is never a match.
        /// </summary>
        private static bool IsSamePath(string first, string second)
        {
            if (string.IsNullOrEmpty(second))
            {
                return false;
            }
            try
            {
                // If either path cannot be resolved, GetFullPath throws and the raw strings are
                // compared instead.
                return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A non-null ConfirmHandler is used in place of the modal dialog.
        /// </summary>
        private Task<bool> ShowConfirmAsync(string title, string message)
        {
            if (ConfirmHandler == null)
            {
                return ConfirmDialog.ShowAsync(this, title, message);
            }
            return ConfirmHandler(title, message);
        }

        /// <summary>
        /// NoticeHandler runs synchronously, so the caller gets an already completed task.
        /// </summary>
        private Task ShowNoticeAsync(string title, string message)
        {
            if (NoticeHandler == null)
            {
                return NoticeDialog.ShowNotice(this, title, message);
            }
            NoticeHandler(title, message);
            return Task.CompletedTask;
        }

        private void ClearDocument()
        {
            // Cancels in-flight work before dropping the id, so that running operations stop
            // rather than finish against a closed document.
            cancellationSource?.Cancel();
            string documentId = currentDocumentId;
            currentDocumentId = null;
            if (isLocalEngine)
            {
                // With the local engine the service itself is disposed and no close request is
                // sent; if that service is not IDisposable, nothing more happens.
                IDisposable disposable = decompilerService as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                    return;
                }
            }
            else if (documentId != null)
            {
                // The close request is started but not awaited, so its outcome is not observed
                // here.
                decompilerService.CloseDocumentAsync(new CloseDocumentRequest { DocumentId = documentId }, default(CancellationToken));
            }
        }

        /// <summary>
        /// Internal accessors that let tests read the engine, the service and the document state.
        /// </summary>
        internal IDecompilerService ServiceForTests { get { return decompilerService; } }
        internal EngineSettings EngineChoiceForTests { get { return engine; } }
        internal bool EngineIsLocalForTests { get { return isLocalEngine; } }
        internal Task LoadSourceAsync(string path) { return OpenFileAsync(path); }
        internal string DocumentIdForTests { get { return currentDocumentId; } }

        private void UpdateTitle()
        {
            string tier;
            try
            {
                // Shows the pro tier only while a licence id is present and the engine has not
                // refused it; any exception while reading the licence falls back to the free tier.
                tier = Licence.LicenceId.Length > 0 && !refusalState.RefuseParLeMoteur ? Localizer.Translate("title.tier.pro") : Localizer.Translate("title.tier.free");
            }
            catch
            {
                tier = Localizer.Translate("title.tier.free");
            }
            Title = Localizer.Translate("title.product", new object[] { tier });
        }

        private static bool IsLicenceBlockReason(string reason)
        {
            // Only these two reason strings count as a licence block.
            return reason == "licence_required" || reason == "licence_on_other_device";
        }

        private void ApplyLicenceState(bool refused, bool retryable, string reason)
        {
            bool hasLicence;
            try
            {
                // If the licence cannot be read, the method leaves all state and UI unchanged.
                hasLicence = Licence.LicenceId.Length > 0;
            }
            catch
            {
                return;
            }
            // When UpdateState reports false, the banner and title are not redrawn.
            if (!refusalState.UpdateState(hasLicence, refused, retryable, reason))
            {
                return;
            }
            UpdateLicenceBanner();
            UpdateTitle();
        }

        internal RefusalState ObservationPourTests { get { return refusalState; } }

        /// <summary>
        /// Redraws both views unconditionally, without consulting UpdateState.
        /// </summary>
        internal void RefreshLicenceView()
        {
            UpdateLicenceBanner();
            UpdateTitle();
        }

        private void UpdateLicenceBanner()
        {
            // The banner may be null if InitializeComponent did not find it in the XAML.
            if (LicenceBanner == null)
            {
                return;
            }
            LicenceBanner.IsVisible = refusalState.RefuseParLeMoteur;
            if (!refusalState.RefuseParLeMoteur)
            {
                return;
            }
            // A remote engine shows its URL followed by a translated "remote" label; a local
            // engine shows only a label. The motif is appended after a dash only when it is
            // non-empty.
            string engineText = engine.IsRemote ? engine.Url + "   (" + Localizer.Translate("licence.engine.remote") + ")" : Localizer.Translate("licence.engine.local");
            LicenceBannerEngine.Text = Localizer.Translate("banner.licence.engine", new object[] { engineText }) + (refusalState.Motif.Length != 0 ? "   —   " + refusalState.Motif : "");
        }

        private void OnExitClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AppendOutput(string message)
        {
            // Each entry is prefixed with the local time in 24-hour form and ends with a newline.
            Output.Text += $"[{DateTime.Now:HH:mm:ss}] {message}\n";
        }

        private void ShowDiagnostics(DiagnosticDto[] diagnostics)
        {
            // Null or empty input clears the panel instead of leaving old diagnostics in place.
            if (diagnostics == null || diagnostics.Length == 0)
            {
                Diagnostics.Text = "";
                return;
            }
            StringBuilder builder = new StringBuilder();
            foreach (DiagnosticDto diagnostic in diagnostics)
            {
                // Writes one line per diagnostic in the form "[Severity] Code — Message".
                builder.Append('[').Append(diagnostic.Severity).Append("] ").Append(diagnostic.Code).Append(" — ").Append(diagnostic.Message).Append('\n');
            }
            Diagnostics.Text = builder.ToString();
        }

        /// <summary>
        /// Passing false skips the XAML load and only binds fields to controls that are already
        /// present. Any name that is not found, or a missing name scope, leaves its field null.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
            INameScope scope = this.FindNameScope();
            RecentMenu = scope?.Find<MenuItem>("RecentMenu");
            ExportMenu = scope?.Find<MenuItem>("ExportMenu");
            PatchMenu = scope?.Find<MenuItem>("PatchMenu");
            FormImageMenu = scope?.Find<MenuItem>("FormImageMenu");
            RenameMenu = scope?.Find<MenuItem>("RenameMenu");
            AnalyzeMenu = scope?.Find<MenuItem>("AnalyzeMenu");
            SearchMenu = scope?.Find<MenuItem>("SearchMenu");
            OptionsMenu = scope?.Find<MenuItem>("OptionsMenu");
            ObjectBrowserMenu = scope?.Find<MenuItem>("ObjectBrowserMenu");
            ApiBrowserMenu = scope?.Find<MenuItem>("ApiBrowserMenu");
            LibraryFinderMenu = scope?.Find<MenuItem>("LibraryFinderMenu");
            ProgramFinderMenu = scope?.Find<MenuItem>("ProgramFinderMenu");
            SymbolListMenu = scope?.Find<MenuItem>("SymbolListMenu");
            GotoAddressMenu = scope?.Find<MenuItem>("GotoAddressMenu");
            ShowBytesMenu = scope?.Find<MenuItem>("ShowBytesMenu");
            ControlFlowMenu = scope?.Find<MenuItem>("ControlFlowMenu");
            CallGraphMenu = scope?.Find<MenuItem>("CallGraphMenu");
            ToggleBookmarkMenu = scope?.Find<MenuItem>("ToggleBookmarkMenu");
            NextBookmarkMenu = scope?.Find<MenuItem>("NextBookmarkMenu");
            PreviousBookmarkMenu = scope?.Find<MenuItem>("PreviousBookmarkMenu");
            BookmarkListMenu = scope?.Find<MenuItem>("BookmarkListMenu");
            BackMenu = scope?.Find<MenuItem>("BackMenu");
            ForwardMenu = scope?.Find<MenuItem>("ForwardMenu");
            ViewMenu = scope?.Find<MenuItem>("ViewMenu");
            LanguageMenu = scope?.Find<MenuItem>("LanguageMenu");
            LicenceBanner = scope?.Find<Border>("LicenceBanner");
            LicenceBannerEngine = scope?.Find<SelectableTextBlock>("LicenceBannerEngine");
            Status = scope?.Find<TextBlock>("Status");
            Tree = scope?.Find<TreeView>("Tree");
            NoViewsNotice = scope?.Find<TextBlock>("NoViewsNotice");
            ViewSelector = scope?.Find<ItemsControl>("ViewSelector");
            Editor = scope?.Find<TextEditor>("Editor");
            RenameContextItem = scope?.Find<MenuItem>("RenameContextItem");
            AnalyzeContextItem = scope?.Find<MenuItem>("AnalyzeContextItem");
            Graph = scope?.Find<GraphView>("Graph");
            Calls = scope?.Find<CallsView>("Calls");
            Hex = scope?.Find<HexEditor>("Hex");
            Designer = scope?.Find<DesignerView>("Designer");
            ResourcesPanel = scope?.Find<ResourceView>("Resources");
            ViewBusy = scope?.Find<Border>("ViewBusy");
            ViewBusyText = scope?.Find<TextBlock>("ViewBusyText");
            ViewBusyHint = scope?.Find<TextBlock>("ViewBusyHint");
            ToolTabs = scope?.Find<TabControl>("ToolTabs");
            Output = scope?.Find<TextBox>("Output");
            Diagnostics = scope?.Find<TextBox>("Diagnostics");
            AnalyzerTab = scope?.Find<TabItem>("AnalyzerTab");
            AnalyzerTitle = scope?.Find<TextBlock>("AnalyzerTitle");
            AnalyzerNote = scope?.Find<TextBlock>("AnalyzerNote");
            AnalyzerList = scope?.Find<ListBox>("AnalyzerList");
        }

        /// <summary>
        /// Pending edits in either the designer or the hex view change whether the patch menu is
        /// enabled.
        /// </summary>
        private void OnDesignerPendingChanged(object sender, EventArgs e)
        {
            UpdatePatchMenuEnabled();
        }

        private void OnHexPendingChanged(object sender, EventArgs e)
        {
            UpdatePatchMenuEnabled();
        }

        /// <summary>
        /// The Raise methods call their click handlers directly, with this window as the sender and
        /// a fresh RoutedEventArgs.
        /// </summary>
        private void RaiseOpenClick()
        {
            OnOpenClicked(this, new RoutedEventArgs());
        }

        private void RaiseRenameClick()
        {
            OnRenameClicked(this, new RoutedEventArgs());
        }

        private void RaiseRefreshClick()
        {
            OnRefreshClicked(this, new RoutedEventArgs());
        }

        private void RaisePatchClick()
        {
            OnPatchRequested(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Does exactly what RaiseRenameClick does.
        /// </summary>
        private void RaiseSecondRenameClick()
        {
            OnRenameClicked(this, new RoutedEventArgs());
        }

        private void RaiseAnalyzeClick()
        {
            OnAnalyzeClicked(this, new RoutedEventArgs());
        }

        private void RaiseSearchClick()
        {
            OnSearchClicked(this, new RoutedEventArgs());
        }

        private void RaiseOptionsClick()
        {
            OnOptionsClicked(this, new RoutedEventArgs());
        }

        private void RaiseObjectBrowserClick()
        {
            OnObjectBrowserClicked(this, new RoutedEventArgs());
        }

        private void RaiseApiBrowserClick()
        {
            OnApiBrowserClicked(this, new RoutedEventArgs());
        }

        private void RaiseLibraryFinderClick()
        {
            OnLibraryFinderClicked(this, new RoutedEventArgs());
        }

        private void RaiseProgramFinderClick()
        {
            OnProgramFinderClicked(this, new RoutedEventArgs());
        }

        private void RaiseSymbolListClick()
        {
            OnSymbolsClicked(this, new RoutedEventArgs());
        }

        private void RaiseGotoAddressClick()
        {
            OnGotoAddressClicked(this, new RoutedEventArgs());
        }

        private void RaiseShowBytesClick()
        {
            OnBytesClicked(this, new RoutedEventArgs());
        }

        private void RaiseControlFlowClick()
        {
            OnControlFlowClicked(this, new RoutedEventArgs());
        }

        private void RaiseCallGraphClick()
        {
            // The task returned by the async handler is discarded.
            OnCallGraphClickedAsync(this, new RoutedEventArgs());
        }

        private void RaiseToggleBookmarkClick()
        {
            OnToggleBookmarkClicked(this, new RoutedEventArgs());
        }

        private void RaiseBackClick()
        {
            OnBackClicked(this, new RoutedEventArgs());
        }

        private void RaiseForwardClick()
        {
            OnForwardClicked(this, new RoutedEventArgs());
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only unmodified keys are offered to the views.
            if (e.KeyModifiers != KeyModifiers.None)
            {
                return;
            }
            // Views are tried in the order graph, calls, designer, and the first visible view that
            // accepts the key consumes it.
            if (Graph.IsVisible && Graph.HandleKey(e.Key))
            {
                e.Handled = true;
                return;
            }
            if (Calls.IsVisible && Calls.HandleKey(e.Key))
            {
                e.Handled = true;
                return;
            }
            if (Designer.IsVisible && Designer.HandleKey(e.Key))
            {
                e.Handled = true;
            }
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // Detaches from language changes before the document is released.
            LanguageCatalog.Unsubscribe(new Action<LanguageCatalog>(OnLanguageChanged));
            ClearDocument();
        }

        private void RaiseHelpClick()
        {
            OnAboutClicked(this, new RoutedEventArgs());
        }

        private void OpenViewMenu()
        {
            ViewMenu.Open();
        }

        private string GetLicenceToken()
        {
            return Licence.CurrentToken;
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            CheckLicence();
        }

        private void OnRefreshTimerStopped(object sender, EventArgs e)
        {
            // Stops the timer and drops the reference, so a later stop does nothing.
            refreshTimer?.Stop();
            refreshTimer = null;
        }

        /// <summary>
        /// Returns the same value as GetLicenceToken.
        /// </summary>
        private string GetLicenceTokenValue()
        {
            return Licence.CurrentToken;
        }

        private void OnOptionsApplied(EditorOptions options)
        {
            // The returned task is not awaited.
            ApplyOptionsAsync(options);
        }

        private void OnPurgeRecentClicked(object sender, RoutedEventArgs e)
        {
            // The purge count goes to the log, and the store is saved before the menu is rebuilt
            // from it.
            int purged = recentStore.Purge();
            recentStore.Save();
            RebuildRecentMenu();
            AppendOutput(Localizer.Translate("log.recent.purged", new object[] { purged }));
        }

        private void OnClearRecentClicked(object sender, RoutedEventArgs e)
        {
            recentStore.Clear();
            recentStore.Save();
            RebuildRecentMenu();
            AppendOutput(Localizer.Translate("log.recent.cleared"));
        }

        /// <summary>
        /// Matches against requestedView; the other three predicates all match selectedView and
        /// give the same result.
        /// </summary>
        private bool IsPendingBookmark(ViewItem item)
        {
            return item.Id == requestedView;
        }

        private bool IsActiveBookmark(ViewItem item)
        {
            return item.Id == selectedView;
        }

        private bool IsNextBookmark(ViewItem item)
        {
            return item.Id == selectedView;
        }

        private bool IsPreviousBookmark(ViewItem item)
        {
            return item.Id == selectedView;
        }

        private void OnLibraryFinderClosed(object sender, EventArgs e)
        {
            // Drops the reference to the closed window.
            libraryFinderWindow = null;
        }

        private void OnProgramFinderClosed(object sender, EventArgs e)
        {
            programFinder = null;
        }

        /// <summary>
        /// Each instance raises pendingCount and selectedIndex when created. Dispose lowers only
        /// pendingCount, so with nested scopes the busy overlay is hidden and CompletedGestures
        /// counted only when the outermost one is disposed.
        /// </summary>
        private sealed class AddressResolverScope : IDisposable
        {
            private readonly MainWindow owner;
            private bool disposed;

            public AddressResolverScope(MainWindow owner)
            {
                this.owner = owner;
                this.owner.pendingCount++;
                this.owner.selectedIndex++;
            }

            public void Dispose()
            {
                // A second Dispose does nothing, so the counter cannot be decremented twice by the
                // same scope.
                if (disposed)
                {
                    return;
                }
                disposed = true;
                owner.pendingCount--;
                if (owner.pendingCount != 0)
                {
                    return;
                }
                owner.HideBusy();
                owner.CompletedGestures++;
            }
        }

        /// <summary>
        /// Immutable record of a node id together with its view and line.
        /// </summary>
        private sealed class NodeLocation
        {
            private readonly string nodeId;
            private readonly string view;
            private readonly int line;

            public NodeLocation(string nodeId, string view, int line)
            {
                this.nodeId = nodeId;
                this.view = view;
                this.line = line;
            }

            public string NodeId { get { return nodeId; } }
            public string View { get { return view; } }
            public int Line { get { return line; } }
        }
    }
}
