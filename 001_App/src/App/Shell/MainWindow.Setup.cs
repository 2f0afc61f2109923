/*
 * Wires the main window to an engine service and runs its start-up sequence. The constructor
 * attaches that service to the graph, call, hex, designer and resources panels, builds the view
 * menu, registers keyboard shortcuts and subscribes to window and language events. When the window
 * opens, OnActivatedAsync reloads settings and may swap in a new service, loads language and
 * recent files, awaits the handshake, then applies the start-up options in a fixed order. View
 * availability is recomputed from the selected tree node and capability flags, and ShowSurface
 * keeps one content panel visible at a time. Status text goes through AppendStatus, which keeps a
 * trace of at most 200 messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;
using App.Core;
using App.Icons;
using Bookmarks;
using static Bookmarks.PathHelpers;
using Sessions;
using Prompts;

namespace App.Shell;

public partial class MainWindow : Window, IDocumentHost, ILicenceAware, IStatusReporter, IAddressNavigator, ISearchable, IFolderHost
{
    private bool isLocalEngine = true;
    private readonly SegmentColorizer segmentColorizer = new SegmentColorizer();
    private readonly ElementGenerator segmentGenerator = new ElementGenerator();
    /// <summary>
    /// Holds the views from ViewIds.All first, then the four client-side views that BuildViewMenu
    /// appends; UpdateViewAvailability and SyncViewChecks walk this list.
    /// </summary>
    private readonly List<ViewItem> contractViews = new List<ViewItem>();
    private readonly List<ViewFamilyGroup> viewGroups = new List<ViewFamilyGroup>();
    /// <summary>
    /// Maps a view id to its radio menu item. If two views share an id, the later item replaces the
    /// earlier one here, but both stay in the menu.
    /// </summary>
    private readonly Dictionary<string, MenuItem> viewMenuItems = new Dictionary<string, MenuItem>();
    private string selectedView = "source";
    private string requestedView = "source";
    private string lastHeadingKey = "";
    private string lastHeadingValue = "";
    private string[] symbolKinds = Array.Empty<string>();
    private readonly List<NodeLocation> openedDocuments = new List<NodeLocation>();
    /// <summary>
    /// These stores start on their default paths. ConfigureEngine, LoadLanguage and LoadRecent
    /// replace them once the window opens, using an override path when one is given.
    /// </summary>
    private BookmarkManager bookmarkManager = new BookmarkManager(BookmarkManager.DefaultStorePath);
    private int lastSelectedIndex = -1;
    private string documentPath = "";
    private int pendingIndex = -1;
    private List<FileEntry> analyzerEntries = new List<FileEntry>();
    private RecentStore recentStore = new RecentStore(RecentStore.DefaultStorePath);
    private LanguageFile languageFile = new LanguageFile(LanguageFile.DefaultStorePath);
    private SettingsStore settingsStore = new SettingsStore(SettingsStore.DefaultStorePath);
    private RenderOptions renderPreferences = new RenderOptions();
    private int optionsIndent = -1;
    private int controlFlowBlock = -1;
    /// <summary>
    /// This is only a placeholder until ConfigureEngine assigns EngineOverride or the engine read
    /// from the settings store.
    /// </summary>
    private EngineSettings engine = new EngineSettings(false, "https://engine.service.example");
    private string engineDescription = "";
    /// <summary>
    /// Trace of every status message shown, oldest first, capped by AppendStatus.
    /// </summary>
    private readonly List<string> statusLog = new List<string>();
    private readonly RefusalState refusalState = new RefusalState();

    public MainWindow()
    {
        // The service has to exist before the panels are attached below. ConfigureEngine may later
        // replace it and rebind the panels through BindViewSources.
        InitializeComponent(true);
        decompilerService = new EngineSettings(true, "https://engine.service.example").CreateService(null, null);
        Title = Localizer.Translate("title.product", new object[] { Localizer.Translate("title.tier.free") });
        isLocalEngine = false;
        Editor.TextArea.TextView.LineTransformers.Add(segmentColorizer);
        Editor.TextArea.TextView.ElementGenerators.Add(segmentGenerator);
        Graph.AttachServices(decompilerService, this);
        Calls.AttachServices(decompilerService, this);
        Hex.AttachServices(decompilerService, this);
        Designer.AttachServices(decompilerService);
        ResourcesPanel.SetDecompiler(decompilerService);
        ResourcesPanel.SaveRequested += OnResourceSaveRequested;
        ResourcesPanel.SaveAllRequested += OnResourceSaveAllRequested;
        Designer.AddCommittedHandler(OnPatchRequested);
        Designer.AddPendingChangedHandler(OnDesignerPendingChanged);
        Hex.AddCommittedHandler(OnPatchRequested);
        Hex.AddPendingChangedHandler(OnHexPendingChanged);
        PatchMenu.Click += OnPatchRequested;
        // BuildViewMenu must run before UpdateViewAvailability, because the latter iterates
        // contractViews and viewMenuItems, which stay empty until the menu is built.
        BuildViewMenu();
        UpdateViewAvailability(null);
        // Tunnel routing lets this handler see a pointer press before handlers on the editor's
        // inner elements do.
        Editor.AddHandler(InputElement.PointerPressedEvent, OnEditorPointerPressed, RoutingStrategies.Tunnel, false);
        bookmarkMargin = new BookmarkMargin();
        bookmarkMargin.LineClicked += OnLineSelected;
        // Inserting at index 0 places the bookmark margin to the left of any margins the editor
        // already has.
        Editor.TextArea.LeftMargins.Insert(0, bookmarkMargin);
        // Every binding below uses a distinct key and modifier pair. F2 and G, for example, differ
        // only by their modifiers.
        BindKey(Key.O, KeyModifiers.Control, RaiseOpenClick);
        BindKey(Key.F2, KeyModifiers.None, RaiseRenameClick);
        BindKey(Key.F12, KeyModifiers.Shift, RaiseRefreshClick);
        BindKey(Key.S, KeyModifiers.Control | KeyModifiers.Shift, RaisePatchClick);
        BindKey(Key.F, KeyModifiers.Control | KeyModifiers.Shift, RaiseSecondRenameClick);
        BindKey(Key.G, KeyModifiers.Control, RaiseAnalyzeClick);
        BindKey(Key.B, KeyModifiers.Control | KeyModifiers.Shift, RaiseSearchClick);
        BindKey(Key.P, KeyModifiers.Control | KeyModifiers.Shift, RaiseOptionsClick);
        BindKey(Key.G, KeyModifiers.Control | KeyModifiers.Shift, RaiseObjectBrowserClick);
        BindKey(Key.H, KeyModifiers.Control | KeyModifiers.Shift, RaiseApiBrowserClick);
        BindKey(Key.I, KeyModifiers.Control, RaiseLibraryFinderClick);
        BindKey(Key.K, KeyModifiers.Control, RaiseProgramFinderClick);
        BindKey(Key.L, KeyModifiers.Control, RaiseSymbolListClick);
        BindKey(Key.F2, KeyModifiers.Control, RaiseGotoAddressClick);
        BindKey(Key.F8, KeyModifiers.None, RaiseShowBytesClick);
        BindKey(Key.F8, KeyModifiers.Shift, RaiseControlFlowClick);
        BindKey(Key.F2, KeyModifiers.Control | KeyModifiers.Shift, RaiseCallGraphClick);
        BindKey(Key.A, KeyModifiers.Control | KeyModifiers.Shift, RaiseToggleBookmarkClick);
        // Alt+Left goes back in the history and Alt+Right forward (RaiseBackClick raises Back).
        BindKey(Key.Left, KeyModifiers.Alt, RaiseBackClick);
        BindKey(Key.Right, KeyModifiers.Alt, RaiseForwardClick);
        // The reset calls come last so the welcome text and analyzer are shown in the current
        // language. The subscription keeps them translated after later language switches.
        KeyDown += OnPreviewKeyDown;
        ResetDocumentView();
        ResetAnalyzerView();
        LanguageCatalog.Subscribe(OnLanguageChanged);
        Closed += OnWindowClosed;
        // Start-up work is deferred to Opened so it runs once the window is shown, not while it is
        // being constructed.
        Opened += OnActivatedAsync;
    }

    /// <summary>
    /// The window's start: engine, language, recent files, bookmarks, licence, the engine's
    /// handshake, then the file and the start-up options given on the command line.
    /// </summary>
    private async void OnActivatedAsync(object? sender, EventArgs e)
    {
        // The order matters: ConfigureEngine loads settings and possibly a new service before
        // anything uses them, and the handshake is awaited before any file is opened or any view
        // is requested.
        ConfigureEngine();
        LoadLanguage();
        LoadRecent();
        OpenBookmarkStore();
        CheckLicence();
        await HandshakeAsync();
        if (!string.IsNullOrEmpty(InitialPath))
            await OpenFileAsync(InitialPath);
        if (ShowViewMenuOnStart)
            OpenViewMenu();
        if (!string.IsNullOrEmpty(PickView))
            SelectView(PickView);
        if (!string.IsNullOrEmpty(InitialAnalyze))
            await NavigateToSymbolAsync(InitialAnalyze);
        // InitialOpenRef is 1-based. With 3 entries, a value of 1 selects analyzerEntries[0] and 3
        // selects analyzerEntries[2], while 0 or 4 is ignored.
        if (InitialOpenRef >= 1 && InitialOpenRef <= analyzerEntries.Count)
            await SelectItemAsync(analyzerEntries[InitialOpenRef - 1]);
        if (ShowSymbolListOnStart)
            await OpenSymbolListAsync(SymbolListScope, SymbolListFilter);
        if (!string.IsNullOrEmpty(InitialGotoAddress))
            await GotoAddressAsync(InitialGotoAddress);
        if (ShowSearchOnStart)
            await OpenSearchAsync(SearchQuery, SearchAreasOption);
        if (ShowObjectBrowserOnStart)
            await OpenObjectBrowserAsync(ObjectBrowserLibrary, ObjectBrowserSearch);
        if (ShowApiBrowserOnStart)
            await OpenApiBrowserAsync(ApiBrowserCatalog, ApiBrowserSearch);
        if (ShowControlFlowOnStart)
        {
            // ControlFlowShapeOnly takes precedence. Otherwise ControlFlowRender is parsed, and a
            // null or unrecognised value leaves Graph.BlockMode unchanged.
            Graph.BlockMode = ControlFlowShapeOnly ? ViewKind.Shape : ParseViewKind(ControlFlowRender ?? "") ?? Graph.BlockMode;
            await ShowControlFlowAsync();
            if (ControlFlowBlock >= 0)
                Graph.SelectBlock(ControlFlowBlock);
        }
        if (ShowCallGraphOnStart)
        {
            // An unrecognised direction falls back to Both. The depth is only applied when
            // positive, so 0 keeps the panel's current depth.
            Calls.Direction = ParseCallDirection(CallGraphDirection) ?? CallDirection.Both;
            if (CallGraphDepth > 0)
                Calls.Depth = CallGraphDepth;
            await ShowCallGraphAsync();
        }
        if (ShowOptionsOnStart)
            await OpenOptionsAsync(OptionsIndent, OptionsWith, OptionsColor, ApplyOptionsOnStart);
        if (ShowAboutOnStart)
            OnAboutClicked(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, so "VB6" and "vb" both give
    /// VisualBasic, and unknown text gives null. The text must not be null; the caller passes
    /// ControlFlowRender ?? "".
    /// </summary>
    private static ViewKind? ParseViewKind(string text)
    {
        switch (text.ToLowerInvariant())
        {
            case "shape":
                return ViewKind.Shape;
            case "ir":
                return ViewKind.Ir;
            case "vb":
            case "vb6":
                return ViewKind.VisualBasic;
            case "asm":
            case "disassembly":
                return ViewKind.Disassembly;
            default:
                return null;
        }
    }

    /// <summary>
    /// Unlike ParseViewKind, this tolerates null by treating it as "". It accepts English words and
    /// alternative spellings, including the accented and unaccented forms of "appelés". Anything
    /// else gives null.
    /// </summary>
    private static CallDirection? ParseCallDirection(string text)
    {
        switch ((text ?? "").ToLowerInvariant())
        {
            case "callers":
            case "appelants":
                return CallDirection.Callers;
            case "callees":
            case "appeles":
            case "appelés":
                return CallDirection.Callees;
            case "both":
            case "deux":
                return CallDirection.Both;
            default:
                return null;
        }
    }

    /// <summary>
    /// Each gesture is wrapped in a RelayCommand built with the action and a null second argument,
    /// then added to the window's KeyBindings.
    /// </summary>
    private void BindKey(Key key, KeyModifiers modifiers, Action action)
    {
        KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(key, modifiers),
            Command = new RelayCommand(action, null)
        });
    }

    private void BuildViewMenu()
    {
        // Contract views are added before the client views, and GroupByFamily then splits the
        // combined list into menu groups.
        foreach (string viewId in ViewIds.All)
        {
            contractViews.Add(new ViewItem(viewId));
        }
        contractViews.Add(new ViewItem("client:designer-surface", "designer.tab", "client:surface"));
        contractViews.Add(new ViewItem("client:graph", "cfg.tab", "client:shape"));
        contractViews.Add(new ViewItem("client:hex", "hex.tab", "client:bytes"));
        contractViews.Add(new ViewItem("client:resources", "resource.tab", "client:resource"));
        viewGroups.AddRange(ViewFamilyGroup.GroupByFamily(contractViews));
        foreach (ViewFamilyGroup group in viewGroups)
        {
            // A separator goes before every group except the first, so groups are divided without
            // a leading separator.
            if (!group.IsFirst)
            {
                ViewMenu.Items.Add(new Separator());
            }
            foreach (ViewItem view in group.Views)
            {
                // Copying the id into a loop-local variable gives each click handler its own view
                // id.
                string viewId = view.Id;
                MenuItem item = new MenuItem
                {
                    Header = view.Label,
                    ToggleType = MenuItemToggleType.Radio,
                    GroupName = "view",
                    IsChecked = viewId == selectedView
                };
                item.Click += (_, _) => SelectView(viewId);
                viewMenuItems[viewId] = item;
                ViewMenu.Items.Add(item);
            }
        }
        // The selector and the menu share viewGroups and the same ViewItem objects, so
        // availability and selection changes show up in both.
        ViewSelector.ItemsSource = viewGroups;
        SyncViewChecks();
    }

    private void SyncViewChecks()
    {
        // Selection state is kept in two places, the ViewItem flags and the menu radio checks, and
        // both are set from selectedView.
        foreach (ViewItem view in contractViews)
        {
            view.IsSelected = view.Id == selectedView;
        }
        foreach (KeyValuePair<string, MenuItem> entry in viewMenuItems)
        {
            entry.Value.IsChecked = entry.Key == selectedView;
        }
    }

    private void UpdateViewAvailability(TreeNode node)
    {
        // With no node, the array is empty, so every contract view becomes unavailable. Client
        // views are judged by IsViewAvailable instead.
        string[] views = node?.Views ?? Array.Empty<string>();
        foreach (ViewItem view in contractViews)
        {
            view.IsAvailable = view.IsContractView ? views.Contains(view.Id) : IsViewAvailable(view.Id, node);
        }
        // Group availability is only refreshed after every view's flag is updated, because
        // UpdateAnyAvailable reads those flags.
        foreach (ViewFamilyGroup group in viewGroups)
        {
            group.UpdateAnyAvailable();
        }
        foreach (ViewItem view in contractViews)
        {
            if (viewMenuItems.TryGetValue(view.Id, out MenuItem item))
            {
                // An unavailable item keeps its label with three spaces and the translated
                // "view.notserved" note appended, and is dimmed to 0.6 opacity. Re-running this
                // after a language change re-translates the note.
                item.Header = view.IsAvailable ? view.Label : view.Label + "   " + Localizer.Translate("view.notserved");
                item.Opacity = view.IsAvailable ? 1d : 0.6;
            }
        }
        bool anyAvailable = contractViews.Any(view => view.IsAvailable);
        NoViewsNotice.IsVisible = !anyAvailable;
        // The notice text is set even when the notice is hidden, so it is already correct the next
        // time no view is available.
        NoViewsNotice.Text = node == null
            ? Localizer.Translate("view.none.nonode")
            : Localizer.Translate("view.none.node", new object[] { node.Name });
    }

    private bool IsViewAvailable(string viewId, TreeNode node)
    {
        // With no open document, every client view is unavailable, whatever the node is.
        if (currentDocumentId == null)
        {
            return false;
        }
        if (viewId == "client:graph")
        {
            // A procedure node with control flow enabled makes the graph available directly. Any
            // other node falls back to IsTreeNodeEnabled, so, for example, a project node counts
            // when the call graph can be shown.
            if (canShowControlFlow && NodeKinds.IsProcedure(node?.Kind ?? ""))
            {
                return true;
            }
            return IsTreeNodeEnabled(node);
        }
        if (viewId == "client:hex")
        {
            // The hex view also needs loaded bytes: a TotalSize of 0 keeps it unavailable even
            // when canShowHex is set.
            return canShowHex && Hex.TotalSize > 0L;
        }
        if (viewId == "client:resources")
        {
            return canShowResources && (node?.Kind == "resources" || node?.Kind == "resource");
        }
        if (viewId == "client:designer-surface")
        {
            return canShowDesignerLayout && node != null && node.Views.Contains("designer");
        }
        // Any id not handled above, including contract view ids, returns false here.
        return false;
    }

    private bool IsTreeNodeEnabled(TreeNode node)
    {
        // A null node is treated as kind "", which matches no case and returns false.
        string kind = node?.Kind ?? "";
        if (NodeKinds.IsProcedure(kind))
        {
            return canFindReferences;
        }
        if (kind == "project")
        {
            return canShowCallGraph;
        }
        if (kind == "form" || kind == "class" || kind == "module" || kind == "usercontrol")
        {
            // Forms, classes, modules and user controls only count when they have children. A
            // class with no members, for example, returns false even when canShowCallGraph is set.
            return canShowCallGraph && (node?.HasChildren ?? false);
        }
        return false;
    }

    private bool CanRunOnNode(TreeNode node)
    {
        if (!NodeKinds.IsProcedure(node?.Kind ?? ""))
        {
            return false;
        }
        if (!canShowControlFlow)
        {
            return false;
        }
        // The node must be a procedure and control flow must be enabled. It is then refused only
        // when the call graph is showing and the node is also enabled by IsTreeNodeEnabled.
        return !showsCallGraph || !IsTreeNodeEnabled(node);
    }

    private void ShowControlFlow(bool show)
    {
        // Passing "" matches no surface, which makes ShowSurface fall through to the editor.
        ShowSurface(show ? "client:control-flow" : "");
    }

    private void ShowSurface(string surface)
    {
        // The five surface flags are mutually exclusive and the editor flag is their negation, so
        // exactly one of the six panels ends up visible.
        bool controlFlow = surface == "client:control-flow";
        bool callGraph = surface == "client:call-graph";
        bool hex = surface == "client:hex";
        bool designer = surface == "client:designer-surface";
        bool resources = surface == "client:resources";
        bool editor = !controlFlow && !callGraph && !hex && !designer && !resources;
        // Every panel that is not chosen is hidden before the chosen one is shown, so two panels
        // are never visible at the same time during the switch.
        if (!controlFlow)
        {
            Graph.IsVisible = false;
        }
        if (!callGraph)
        {
            Calls.IsVisible = false;
        }
        if (!hex)
        {
            Hex.IsVisible = false;
        }
        if (!designer)
        {
            Designer.IsVisible = false;
        }
        if (!resources)
        {
            ResourcesPanel.IsVisible = false;
        }
        if (!editor)
        {
            Editor.IsVisible = false;
        }
        if (controlFlow)
        {
            Graph.IsVisible = true;
        }
        if (callGraph)
        {
            Calls.IsVisible = true;
        }
        if (hex)
        {
            Hex.IsVisible = true;
        }
        if (designer)
        {
            Designer.IsVisible = true;
        }
        if (resources)
        {
            ResourcesPanel.IsVisible = true;
        }
        if (editor)
        {
            Editor.IsVisible = true;
        }
    }

    private void ResetDocumentView()
    {
        // Clearing the remembered heading makes the next ScrollToHeading call scroll again, even
        // if its key and value match the last ones used.
        lastHeadingKey = "";
        lastHeadingValue = "";
        ShowWelcome(Localizer.Translate("welcome.body"));
        Editor.ScrollToHome();
    }

    private void ShowWelcome(string text)
    {
        ShowControlFlow(false);
        // Both segment sources are cleared before the text changes, so no highlighting from a
        // previous document applies to the welcome text.
        segmentColorizer.SetSegments(null);
        segmentGenerator.SetSegments(null);
        Editor.Text = text;
    }

    private void ScrollToHeading(string key, string value)
    {
        // A repeated call is a no-op: after ("type", "Form1"), a second ("type", "Form1") does not
        // scroll, but ("type", "Form2") scrolls to the top again.
        if (lastHeadingKey == key && lastHeadingValue == value)
        {
            return;
        }
        lastHeadingKey = key;
        lastHeadingValue = value;
        Editor.ScrollToHome();
    }

    private bool SelectTreeNode(TreeNode node)
    {
        // The result is true whatever node is passed, null included.
        Tree.SelectedItem = node;
        return true;
    }

    private void ConfigureEngine()
    {
        // An empty SettingsStorePath means the default store path. Colours, render options and the
        // engine are all read from this freshly loaded store.
        settingsStore = new SettingsStore(string.IsNullOrEmpty(SettingsStorePath) ? SettingsStore.DefaultStorePath : SettingsStorePath);
        settingsStore.Load();
        renderPreferences = RenderOptions.FromIni(settingsStore);
        global::Bookmarks.ColorPalette.Apply(ColorSettings.GetColorScheme(settingsStore));
        engine = EngineOverride ?? EngineSettings.FromSettings(settingsStore);
        if (!string.IsNullOrEmpty(EngineOverrideRefusal))
        {
            // A refusal message takes precedence, so the override's remote or local description is
            // only logged when there is no refusal.
            AppendOutput(Localizer.Translate(EngineOverrideRefusal, new object[] { EngineOverrideDetail ?? "" }));
        }
        else if (EngineOverride != null)
        {
            AppendOutput(EngineOverride.IsRemote
                ? Localizer.Translate("log.engine.arg.remote", new object[] { EngineOverride.Url })
                : Localizer.Translate("log.engine.arg.local"));
        }
        // The service follows the chosen engine; a local service is only created when licence keys
        // are present.
        if (engine.IsRemote || EngineSettings.HasPublicKeys(ClesDeLicence))
        {
            // The old service is kept until the panels have been rebound to the new one and is
            // disposed only afterwards. If neither branch condition holds, the service created in
            // the constructor stays in use.
            IDecompilerService previousService = decompilerService;
            decompilerService = engine.CreateService(GetLicenceToken, ClesDeLicence);
            // The flag is true for a local service, so MoteurCourant reports false for its first
            // item once a local service is in use.
            isLocalEngine = !engine.IsRemote;
            BindViewSources();
            (previousService as IDisposable)?.Dispose();
        }
    }

    private void CheckLicence()
    {
        // Without public keys, the licence view is not refreshed; only the unrestricted message is
        // logged.
        if (!EngineSettings.HasPublicKeys(ClesDeLicence))
        {
            AppendOutput(Localizer.Translate("log.licence.unrestricted"));
            return;
        }
        AppendOutput(Localizer.Translate(Licence.StatusKey(Licence.Status)));
        RefreshLicenceView();
    }

    /// <summary>
    /// This repeats the constructor's attachment calls, so a panel that gets a service there must
    /// also be attached here, or it keeps the previous, disposed service.
    /// </summary>
    private void BindViewSources()
    {
        Graph.AttachServices(decompilerService, this);
        Calls.AttachServices(decompilerService, this);
        Hex.AttachServices(decompilerService, this);
        Designer.AttachServices(decompilerService);
        ResourcesPanel.SetDecompiler(decompilerService);
    }

    internal (bool, string, string) MoteurCourant => (!isLocalEngine, engine.Url, engineDescription);

    /// <summary>
    /// A non-empty injected path redirects the store to that file. Otherwise the named section of
    /// the settings store is used, "general" for the language and "recent" for recent files.
    /// </summary>
    private DocumentSource OpenSource(string injectedPath, string section)
    {
        if (!string.IsNullOrEmpty(injectedPath))
        {
            return new FileLineStore(injectedPath);
        }
        return settingsStore.GetSectionStore(section);
    }

    internal LayoutState OptionsWindowForTests => optionsWindow;

    internal RenderOptions RenderPreferencesForTests => renderPreferences;

    private void LoadLanguage()
    {
        languageFile = new LanguageFile(OpenSource(LanguageStorePath, "general"));
        // InitialLanguage takes precedence over the stored language. An empty result leaves the
        // current language as it is.
        string language = !string.IsNullOrEmpty(InitialLanguage) ? InitialLanguage : languageFile.ReadLanguage();
        if (language.Length != 0)
        {
            LanguageCatalog.TrySetCurrent(language);
        }
        BuildLanguageMenu();
    }

    private void BuildLanguageMenu()
    {
        // The menu is cleared first because OnLanguageChanged rebuilds it to re-translate the
        // display names and the closing note.
        LanguageMenu.Items.Clear();
        foreach (LanguageCatalog available in LanguageCatalog.Available)
        {
            string language = available.Language;
            MenuItem item = new MenuItem
            {
                Header = available.DisplayName,
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "language",
                IsChecked = language == LanguageCatalog.Current.Language
            };
            item.Click += (_, _) => ApplyLanguage(language);
            LanguageMenu.Items.Add(item);
        }
        LanguageMenu.Items.Add(new Separator());
        LanguageMenu.Items.Add(new MenuItem
        {
            Header = Localizer.Translate("language.note"),
            IsEnabled = false,
            MaxWidth = 420d
        });
    }

    private void ApplyLanguage(string language)
    {
        // An unknown language changes nothing and logs nothing, and it is not written to the
        // store.
        if (!LanguageCatalog.TrySetCurrent(language))
        {
            return;
        }
        // WriteLanguage returns an empty string on success. A save failure is logged, but the
        // switch still counts, so the confirmation line is logged as well.
        string error = languageFile.WriteLanguage(language);
        if (error.Length != 0)
        {
            AppendOutput(Localizer.Translate("log.language.savefailed", new object[] { error }));
        }
        AppendOutput(Localizer.Translate("log.language", new object[] { LanguageCatalog.Current.DisplayName }));
    }

    private void OnLanguageChanged(LanguageCatalog language)
    {
        // Language changes can arrive off the UI thread. The handler then posts itself to the
        // dispatcher and returns, so the menu rebuild and view updates run only on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnLanguageChanged(language), default(DispatcherPriority));
            return;
        }
        BuildLanguageMenu();
        RebuildRecentMenu();
        foreach (ViewFamilyGroup group in viewGroups)
        {
            group.RefreshAll();
        }
        Hex.RefreshView();
        Designer.RefreshView();
        // Availability is recomputed for the current node so the translated "not served" note
        // replaces the old wording.
        UpdateViewAvailability(selectedNode);
        SyncViewChecks();
        // The welcome text is only refreshed when no file and no node are open, so a language
        // switch never wipes a loaded document.
        if (currentDocumentId == null && selectedNode == null)
        {
            ResetDocumentView();
            StatusText = Localizer.Translate("status.ready");
        }
        // The analyzer is only reset while it holds no entries, so existing results are kept.
        if (analyzerEntries.Count == 0)
        {
            ResetAnalyzerView();
        }
    }

    private void LoadRecent()
    {
        recentStore = new RecentStore(OpenSource(RecentStorePath, "recent"));
        recentStore.Load();
        RebuildRecentMenu();
    }

    private void AddRecent(string path)
    {
        // Save returns an empty string on success. The menu is rebuilt even when saving fails, so
        // it always matches the in-memory list.
        recentStore.Add(path);
        string error = recentStore.Save();
        if (error.Length != 0)
        {
            AppendOutput(Localizer.Translate("log.recent.savefailed", new object[] { error }));
        }
        RebuildRecentMenu();
    }

    private void RebuildRecentMenu()
    {
        IReadOnlyList<RecentItem> recentItems = recentStore.GetItems();
        RecentMenu.Items.Clear();
        // With no items, the menu is hidden and left empty, without the purge and clear entries.
        RecentMenu.IsVisible = recentItems.Count > 0;
        RecentMenu.Header = Localizer.RecentMenuHeader;
        if (recentItems.Count == 0)
        {
            return;
        }
        int number = 1;
        int missing = 0;
        foreach (RecentItem recent in recentItems)
        {
            // Entries whose file no longer exists are counted and dimmed. The purge entry is only
            // enabled when at least one is missing.
            if (!recent.Exists)
            {
                missing++;
            }
            // The path is copied per item so each click reopens its own entry.
            string path = recent.Path;
            MenuItem item = new MenuItem
            {
                Header = recent.GetHeader(number++),
                Opacity = recent.Exists ? 1d : 0.6
            };
            item.Click += async (_, _) => await OpenRecentAsync(path);
            RecentMenu.Items.Add(item);
        }
        RecentMenu.Items.Add(new Separator());
        MenuItem purgeItem = new MenuItem
        {
            Header = Localizer.RecentPurge,
            IsEnabled = missing > 0
        };
        purgeItem.Click += OnPurgeRecentClicked;
        RecentMenu.Items.Add(purgeItem);
        MenuItem clearItem = new MenuItem
        {
            Header = Localizer.RecentClear
        };
        clearItem.Click += OnClearRecentClicked;
        RecentMenu.Items.Add(clearItem);
    }

    private void OnViewMenuClicked(object sender, RoutedEventArgs e)
    {
        // A click only counts if the sender is a Control whose Tag is a string view id; any other
        // sender is ignored.
        if (sender is Control control && control.Tag is string viewId)
        {
            SelectView(viewId);
        }
    }

    private void SelectView(string viewId)
    {
        // Both the selected and the requested view take the new id. The refresh is started without
        // being awaited, so this method returns before the view is rendered.
        selectedView = requestedView = viewId;
        SyncViewChecks();
        RefreshViewAsync();
    }

    private void ShowBusy(string view, string node)
    {
        // The view name and the node name fill the translated "busy.view" text, in that order.
        ViewBusyText.Text = Localizer.Translate("busy.view", new object[] { view, node });
        ViewBusyHint.Text = Localizer.Translate("busy.hint");
        ViewBusy.IsVisible = true;
    }

    private void HideBusy()
    {
        ViewBusy.IsVisible = false;
    }

    public bool IsViewBusy => ViewBusy.IsVisible;

    public IReadOnlyList<string> StatusTrace => statusLog;

    public void ClearStatusTrace()
    {
        statusLog.Clear();
    }

    public void SetStatus(string text)
    {
        StatusText = text;
    }

    public int CompletedGestures
    {
        get => retryCount;
        private set => retryCount = value;
    }

    private string StatusText
    {
        // Each assignment both shows the message and advances selectedIndex, which
        // RenderStatusText compares against historyPosition.
        set
        {
            AppendStatus(value);
            selectedIndex++;
        }
    }

    private string RenderStatusText
    {
        set
        {
            // A rendering message is dropped unless nothing is pending and historyPosition equals
            // selectedIndex, so it is only shown when both conditions hold.
            if (pendingCount == 0 && historyPosition == selectedIndex)
            {
                AppendStatus(value);
            }
        }
    }

    private void AppendStatus(string text)
    {
        Status.Text = text;
        // Null is stored in the trace as "", although the status bar itself receives the value
        // unchanged.
        statusLog.Add(text ?? "");
        // Once the 201st message arrives, the oldest one is removed, so the trace never holds more
        // than 200 entries.
        if (statusLog.Count > 200)
        {
            statusLog.RemoveAt(0);
        }
    }

    /// <summary>
    /// Returns a new AddressResolverScope bound to this window.
    /// </summary>
    private AddressResolverScope CreateTraceScope()
    {
        return new AddressResolverScope(this);
    }
}
