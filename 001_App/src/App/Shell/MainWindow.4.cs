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
        /// Turns a display name into a file name ending in ".png": every character other than a
        /// letter, digit, '.', '-' or '_' becomes '_', then leading and trailing underscores are
        /// trimmed. For example "Form 1/Main" gives "Form_1_Main.png"; null, empty or all-symbol
        /// input falls back to "formulaire.png".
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
        /// Paths are compared after full resolution and ignoring case. An empty or null second path
        /// is never equal, and if either path cannot be resolved the raw strings are compared
        /// instead.
        /// </summary>
        private static bool IsSamePath(string first, string second)
        {
            if (string.IsNullOrEmpty(second))
            {
                return false;
            }
            try
            {
                return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A set handler replaces the modal dialog, so confirmation can be answered without a
        /// window.
        /// </summary>
        private Task<bool> ShowConfirmAsync(string title, string message)
        {
            if (ConfirmHandler == null)
            {
                return ConfirmDialog.ShowAsync(this, title, message);
            }
            return ConfirmHandler(title, message);
        }

        private Task ShowNoticeAsync(string title, string message)
        {
            if (NoticeHandler == null)
            {
                return NoticeDialog.ShowNotice(this, title, message);
            }
            // The handler is synchronous, so the notice counts as done as soon as it returns.
            NoticeHandler(title, message);
            return Task.CompletedTask;
        }

        private void ClearDocument()
        {
            // Cancel any running work before the path is dropped, so nothing still in progress
            // reports against a document that is no longer current.
            cancellationSource?.Cancel();
            string documentId = currentFilePath;
            currentFilePath = null;
            // On the local engine the whole service is disposed instead of closing one document;
            // the early return skips the close request, which would otherwise go to a disposed
            // service.
            if (isInitializing)
            {
                IDisposable disposable = decompilerService as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                    return;
                }
            }
            else if (documentId != null)
            {
                // The close request is fire-and-forget: the returned task is not awaited, so a
                // failure in closing never reaches this method, and nothing is sent when no
                // document was open.
                decompilerService.CloseDocumentAsync(new CloseDocumentRequest { DocumentId = documentId }, default(CancellationToken));
            }
        }

        internal IDecompilerService ServiceForTests { get { return decompilerService; } }
        internal EngineSettings EngineChoiceForTests { get { return engine; } }
        internal bool EngineIsLocalForTests { get { return isInitializing; } }
        internal Task LoadSourceAsync(string path) { return OpenFileAsync(path); }
        internal string DocumentIdForTests { get { return currentFilePath; } }

        private void UpdateTitle()
        {
            string tier;
            try
            {
                // The pro tier needs both a non-empty licence id and no refusal from the engine;
                // any exception while reading the licence falls back to the free tier.
                tier = Licence.LicenceId.Length > 0 && !gestureHistory.RefuseParLeMoteur ? Localizer.Translate("title.tier.pro") : Localizer.Translate("title.tier.free");
            }
            catch
            {
                tier = Localizer.Translate("title.tier.free");
            }
            Title = Localizer.Translate("title.product", new object[] { tier });
        }

        private static bool IsLicenceBlockReason(string reason)
        {
            // Only these two reason codes count as a licence block; any other reason is not.
            return reason == "licence_required" || reason == "licence_on_other_device";
        }

        private void ApplyLicenceState(bool refused, bool retryable, string reason)
        {
            bool hasLicence;
            try
            {
                hasLicence = Licence.LicenceId.Length > 0;
            }
            catch
            {
                // If the licence cannot be read, the state is left unchanged rather than being
                // guessed.
                return;
            }
            // Banner and title are refreshed only when the refusal state reports a change.
            if (!gestureHistory.UpdateState(hasLicence, refused, retryable, reason))
            {
                return;
            }
            UpdateLicenceBanner();
            UpdateTitle();
        }

        internal RefusalState ObservationPourTests { get { return gestureHistory; } }

        internal void RefreshLicenceView()
        {
            UpdateLicenceBanner();
            UpdateTitle();
        }

        private void UpdateLicenceBanner()
        {
            // The banner may not exist yet when this runs before the named controls are bound.
            if (ContentBorder == null)
            {
                return;
            }
            ContentBorder.IsVisible = gestureHistory.RefuseParLeMoteur;
            if (!gestureHistory.RefuseParLeMoteur)
            {
                return;
            }
            string engineText = engine.IsRemote ? engine.Url + "   (" + Localizer.Translate("licence.engine.remote") + ")" : Localizer.Translate("licence.engine.local");
            // The reason text is appended only when it is not empty, to avoid a trailing
            // separator.
            CodeTextBlock.Text = Localizer.Translate("banner.licence.engine", new object[] { engineText }) + (gestureHistory.Motif.Length != 0 ? "   —   " + gestureHistory.Motif : "");
        }

        private void OnExitClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AppendOutput(string message)
        {
            // Each output entry gets a local HH:mm:ss stamp and ends with a newline, so entries
            // accumulate line by line.
            SearchBox.Text += $"[{DateTime.Now:HH:mm:ss}] {message}\n";
        }

        private void ShowDiagnostics(DiagnosticDto[] diagnostics)
        {
            // Null and empty diagnostics both clear the panel instead of leaving earlier results
            // on screen.
            if (diagnostics == null || diagnostics.Length == 0)
            {
                FilterBox.Text = "";
                return;
            }
            StringBuilder builder = new StringBuilder();
            foreach (DiagnosticDto diagnostic in diagnostics)
            {
                builder.Append('[').Append(diagnostic.Severity).Append("] ").Append(diagnostic.Code).Append(" — ").Append(diagnostic.Message).Append('\n');
            }
            FilterBox.Text = builder.ToString();
        }

        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
            INameScope scope = this.FindNameScope();
            FileMenu = scope?.Find<MenuItem>("RecentMenu");
            OpenFileMenuItem = scope?.Find<MenuItem>("ExportMenu");
            SaveMenuItem = scope?.Find<MenuItem>("PatchMenu");
            SaveAsMenuItem = scope?.Find<MenuItem>("FormImageMenu");
            ExitMenuItem = scope?.Find<MenuItem>("RenameMenu");
            EditMenu = scope?.Find<MenuItem>("AnalyzeMenu");
            CopyMenuItem = scope?.Find<MenuItem>("SearchMenu");
            SelectAllMenuItem = scope?.Find<MenuItem>("OptionsMenu");
            FindMenuItem = scope?.Find<MenuItem>("ObjectBrowserMenu");
            ViewMenu = scope?.Find<MenuItem>("ApiBrowserMenu");
            ZoomInMenuItem = scope?.Find<MenuItem>("LibraryFinderMenu");
            ZoomOutMenuItem = scope?.Find<MenuItem>("ProgramFinderMenu");
            ResetZoomMenuItem = scope?.Find<MenuItem>("SymbolListMenu");
            ToolsMenu = scope?.Find<MenuItem>("GotoAddressMenu");
            OptionsMenuItem = scope?.Find<MenuItem>("ShowBytesMenu");
            HelpMenu = scope?.Find<MenuItem>("ControlFlowMenu");
            AboutMenuItem = scope?.Find<MenuItem>("CallGraphMenu");
            LicenseMenuItem = scope?.Find<MenuItem>("ToggleBookmarkMenu");
            ApiBrowserMenuItem = scope?.Find<MenuItem>("NextBookmarkMenu");
            ObjectBrowserMenuItem = scope?.Find<MenuItem>("PreviousBookmarkMenu");
            SymbolListMenuItem = scope?.Find<MenuItem>("BookmarkListMenu");
            ControlFlowMenuItem = scope?.Find<MenuItem>("BackMenu");
            CallGraphMenuItem = scope?.Find<MenuItem>("ForwardMenu");
            LanguageMenu = scope?.Find<MenuItem>("ViewMenu");
            EnglishMenuItem = scope?.Find<MenuItem>("LanguageMenu");
            ContentBorder = scope?.Find<Border>("LicenceBanner");
            CodeTextBlock = scope?.Find<SelectableTextBlock>("LicenceBannerEngine");
            StatusText2 = scope?.Find<TextBlock>("Status");
            NodeTree = scope?.Find<TreeView>("Tree");
            TitleText = scope?.Find<TextBlock>("NoViewsNotice");
            ItemsHost = scope?.Find<ItemsControl>("ViewSelector");
            CodeEditor = scope?.Find<TextEditor>("Editor");
            CopyAddressMenuItem = scope?.Find<MenuItem>("RenameContextItem");
            GotoMenuItem = scope?.Find<MenuItem>("AnalyzeContextItem");
            LeftSidebar = scope?.Find<GraphView>("Graph");
            SymbolListPanel = scope?.Find<CallsView>("Calls");
            SearchPanel = scope?.Find<HexEditor>("Hex");
            ObjectBrowserPanel = scope?.Find<DesignerView>("Designer");
            ApiBrowserPanel = scope?.Find<ResourceView>("Resources");
            SearchBorder = scope?.Find<Border>("ViewBusy");
            SearchHeader = scope?.Find<TextBlock>("ViewBusyText");
            ObjectBrowserHeader = scope?.Find<TextBlock>("ViewBusyHint");
            MainTabs = scope?.Find<TabControl>("ToolTabs");
            SearchBox = scope?.Find<TextBox>("Output");
            FilterBox = scope?.Find<TextBox>("Diagnostics");
            CodeTab = scope?.Find<TabItem>("AnalyzerTab");
            CodeHeader = scope?.Find<TextBlock>("AnalyzerTitle");
            ListHeader = scope?.Find<TextBlock>("AnalyzerNote");
            SymbolListBox = scope?.Find<ListBox>("AnalyzerList");
        }

        private void OnFormLoaded(object sender, EventArgs e)
        {
            UpdateFindButtonEnabled();
        }

        private void OnFormClosing(object sender, EventArgs e)
        {
            UpdateFindButtonEnabled();
        }

        private void RaiseOpenClick()
        {
            OnOpenClicked(this, new RoutedEventArgs());
        }

        private void RaiseSaveClick()
        {
            OnCaretPositionRequested(this, new RoutedEventArgs());
        }

        private void RaiseExportClick()
        {
            OnRefreshClicked(this, new RoutedEventArgs());
        }

        private void RaisePatchClick()
        {
            OnSessionChanged(this, new RoutedEventArgs());
        }

        private void RaiseRenameClick()
        {
            OnCaretPositionRequested(this, new RoutedEventArgs());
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
            RefreshApiBrowserAsync(this, new RoutedEventArgs());
        }

        private void RaiseLibraryFinderClick()
        {
            OnLibraryFinderClicked(this, new RoutedEventArgs());
        }

        private void RaiseProgramFinderClick()
        {
            OnVbFindClicked(this, new RoutedEventArgs());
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
            ShowControlGraphAsync(this, new RoutedEventArgs());
        }

        private void RaiseCallGraphClick()
        {
            OnCallGraphClickedAsync(this, new RoutedEventArgs());
        }

        private void RaiseToggleBookmarkClick()
        {
            OnBookmarksClicked(this, new RoutedEventArgs());
        }

        private void RaiseNextBookmarkClick()
        {
            OnBackClicked(this, new RoutedEventArgs());
        }

        private void RaisePreviousBookmarkClick()
        {
            OnForwardClicked(this, new RoutedEventArgs());
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only unmodified keys are forwarded, so shortcuts with Ctrl, Alt or Shift reach the
            // window. The first visible view that accepts the key consumes it and stops further
            // forwarding.
            if (e.KeyModifiers != KeyModifiers.None)
            {
                return;
            }
            if (LeftSidebar.IsVisible && LeftSidebar.HandleKey(e.Key))
            {
                e.Handled = true;
                return;
            }
            if (SymbolListPanel.IsVisible && SymbolListPanel.HandleKey(e.Key))
            {
                e.Handled = true;
                return;
            }
            if (ObjectBrowserPanel.IsVisible && ObjectBrowserPanel.HandleKey(e.Key))
            {
                e.Handled = true;
            }
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // Unsubscribe from language changes before clearing, so a closed window no longer
            // receives them.
            Language2.Unsubscribe(new Action<Language2>(OnLanguageChanged));
            ClearDocument();
        }

        private void RaiseHelpClick()
        {
            OnHelpClickedAsync(this, new RoutedEventArgs());
        }

        private void OpenViewMenu()
        {
            LanguageMenu.Open();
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
            // Setting the timer to null after stopping lets the next start create a new one.
            refreshTimer?.Stop();
            refreshTimer = null;
        }

        private string GetLicenceTokenValue()
        {
            return Licence.CurrentToken;
        }

        private void ApplyViewState(EditorOptions options)
        {
            ApplyOptionsAsync(options);
        }

        private void OnPurgeRecentClicked(object sender, RoutedEventArgs e)
        {
            // The count is taken before the change is saved, so the log can report how many
            // entries were purged.
            int purged = recentStore2.Purge();
            recentStore2.Save();
            RebuildRecentMenu();
            AppendOutput(Localizer.Translate("log.recent.purged", new object[] { purged }));
        }

        private void OnClearRecentClicked(object sender, RoutedEventArgs e)
        {
            // The recent menu is rebuilt after saving so that it shows the stored list.
            recentStore2.Clear();
            recentStore2.Save();
            RebuildRecentMenu();
            AppendOutput(Localizer.Translate("log.recent.cleared"));
        }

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

        private void ClearPendingView(object sender, EventArgs e)
        {
            autoSaveService = null;
        }

        private void ClearPendingSelection(object sender, EventArgs e)
        {
            logWriter = null;
        }

        private sealed class AddressResolverScope : IDisposable
        {
            private readonly MainWindow owner;
            private bool disposed;

            /// <summary>
            /// Each scope bumps the pending count on creation; scopes may nest, and only the
            /// outermost one to finish hides the busy indicator.
            /// </summary>
            public AddressResolverScope(MainWindow owner)
            {
                this.owner = owner;
                this.owner.pendingCount++;
                this.owner.selectedIndex++;
            }

            public void Dispose()
            {
                // Dispose can run more than once; the flag makes sure the pending count is
                // decremented only once per scope, so it cannot go below the number of live
                // scopes.
                if (disposed)
                {
                    return;
                }
                disposed = true;
                owner.pendingCount--;
                // While any other scope is still pending the busy display stays up and the
                // completed-gesture counter is not advanced.
                if (owner.pendingCount != 0)
                {
                    return;
                }
                owner.HideBusy();
                owner.CompletedGestures++;
            }
        }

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
