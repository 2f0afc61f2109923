using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Bookmarks;
using App.Core;
using Sessions;
using Prompts;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Shell;

/// <summary>
/// The main JallaNex window.
/// It holds the menus, the tree and code panes, and the tool windows it opens.
/// </summary>
public partial class MainWindow : Window,
    IDocumentHost,
    ILicenceAware,
    IStatusReporter,
    IAddressNavigator,
    ISearchable,
    IFolderHost
{
    private IDecompilerService decompilerService;
    private string? currentDocumentId;
    private CancellationTokenSource? cancellationSource;
    private TreeNode? selectedNode;
    private bool canExportProject;
    private bool canRename;
    private bool canFindReferences;
    private bool canListSymbols;
    private bool canSearch;
    private bool canResolveAddress;
    private bool canBrowseObjects;
    private bool canShowControlFlow;
    private bool canShowCallGraph;
    private bool canShowHex;
    private bool canShowResources;
    private bool canFindLibraries;
    private bool canFindPrograms;
    private bool canShowDesignerLayout;
    private bool canPatchBinary;
    private Func<string, Task<string?>>? saveTargetChooser;
    private Func<Task<string?>>? saveFolderChooser;
    private Func<string, string, Task<bool>>? confirmHandler;
    private Action<string, string>? noticeHandler;
    private BookmarkMargin? bookmarkMargin;
    private BookmarkWindow? bookmarkWindow;
    private bool isMovingThroughHistory;
    private SymbolListWindow? symbolListWindow;
    private SearchWindow? searchWindow;
    private LanguageStore? objectBrowser;
    private ApiBrowserWindow? apiBrowserWindow;
    private bool canBrowseApi;
    private CodeDto? currentCode;
    private TreeNode? rootNode;
    private string? recentStorePath;
    private string? bookmarkStorePath;
    private string? languageStorePath;
    private string? settingsStorePath;
    private EngineSettings? engineOverride;
    private string? engineOverrideRefusal;
    private string? engineOverrideDetail;
    private string? initialLanguage;
    private string? initialPath;
    private string? initialNodeId;
    private string? initialView;
    private bool showAboutOnStart;
    private bool showLicenseTextsOnStart;
    private bool showViewMenuOnStart;
    private string? pickView;
    private string? initialAnalyze;
    private int initialOpenRef;
    private bool showSymbolListOnStart;
    private string? symbolListScope;
    private string? symbolListFilter;
    private bool showSearchOnStart;
    private string? searchQuery;
    private string? searchAreasOption;
    private bool showObjectBrowserOnStart;
    private string? objectBrowserLibrary;
    private string? objectBrowserSearch;
    private bool showApiBrowserOnStart;
    private string? apiBrowserCatalog;
    private string? apiBrowserSearch;
    private bool showOptionsOnStart;
    private bool? optionsWith;
    private string? optionsColor;
    private bool applyOptionsOnStart;
    private int symbolListSelect;
    private string? initialGotoAddress;
    private bool showControlFlowOnStart;
    private bool controlFlowShapeOnly;
    private bool showCallGraphOnStart;
    private string? callGraphDirection;
    private int callGraphDepth;
    private string? controlFlowRender;
    private bool showsCallGraph;
    private IReadOnlyList<string>? availableViews;
    private DispatcherTimer? refreshTimer;
    private LayoutState? optionsWindow;
    private int pendingCount;
    private int selectedIndex;
    private int historyPosition;
    private int retryCount;
    private LibraryFinderWindow? libraryFinderWindow;
    private LogWriter? programFinder;
    internal const string ProductKey = "jallanex";

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem RecentMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ExportMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem PatchMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem FormImageMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem RenameMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem AnalyzeMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem SearchMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem OptionsMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ObjectBrowserMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ApiBrowserMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem LibraryFinderMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ProgramFinderMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem SymbolListMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem GotoAddressMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ShowBytesMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ControlFlowMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem CallGraphMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ToggleBookmarkMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem NextBookmarkMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem PreviousBookmarkMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem BookmarkListMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem BackMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ForwardMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ViewMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem LanguageMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.Border LicenceBanner;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.SelectableTextBlock LicenceBannerEngine;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock Status;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TreeView Tree;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock NoViewsNotice;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.ItemsControl ViewSelector;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal AvaloniaEdit.TextEditor Editor;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem RenameContextItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem AnalyzeContextItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal GraphView Graph;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal CallsView Calls;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal HexEditor Hex;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal DesignerView Designer;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal ResourceView ResourcesPanel;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.Border ViewBusy;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock ViewBusyText;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock ViewBusyHint;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TabControl ToolTabs;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBox Output;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBox Diagnostics;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TabItem AnalyzerTab;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock AnalyzerTitle;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock AnalyzerNote;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.ListBox AnalyzerList;

    private static Action<object>? UiDispatch;

    public Func<string, Task<string?>>? SaveTargetChooser
    {
        get => saveTargetChooser;
        set => saveTargetChooser = value;
    }

    public Func<Task<string?>>? SaveFolderChooser
    {
        get => saveFolderChooser;
        set => saveFolderChooser = value;
    }

    public Func<string, string, Task<bool>>? ConfirmHandler
    {
        get => confirmHandler;
        set => confirmHandler = value;
    }

    public Action<string, string>? NoticeHandler
    {
        get => noticeHandler;
        set => noticeHandler = value;
    }

    public string? RecentStorePath
    {
        get => recentStorePath;
        set => recentStorePath = value;
    }

    public string? BookmarkStorePath
    {
        get => bookmarkStorePath;
        set => bookmarkStorePath = value;
    }

    public string? LanguageStorePath
    {
        get => languageStorePath;
        set => languageStorePath = value;
    }

    public string? SettingsStorePath
    {
        get => settingsStorePath;
        set => settingsStorePath = value;
    }

    public EngineSettings? EngineOverride
    {
        get => engineOverride;
        set => engineOverride = value;
    }

    public string? EngineOverrideRefusal
    {
        get => engineOverrideRefusal;
        set => engineOverrideRefusal = value;
    }

    public string? EngineOverrideDetail
    {
        get => engineOverrideDetail;
        set => engineOverrideDetail = value;
    }

    public string? InitialLanguage
    {
        get => initialLanguage;
        set => initialLanguage = value;
    }

    public string? InitialPath
    {
        get => initialPath;
        set => initialPath = value;
    }

    public string? InitialNodeId
    {
        get => initialNodeId;
        set => initialNodeId = value;
    }

    public string? InitialView
    {
        get => initialView;
        set => initialView = value;
    }

    public bool ShowAboutOnStart
    {
        get => showAboutOnStart;
        set => showAboutOnStart = value;
    }

    public bool ShowLicenseTextsOnStart
    {
        get => showLicenseTextsOnStart;
        set => showLicenseTextsOnStart = value;
    }

    public bool ShowViewMenuOnStart
    {
        get => showViewMenuOnStart;
        set => showViewMenuOnStart = value;
    }

    public string? PickView
    {
        get => pickView;
        set => pickView = value;
    }

    public string? InitialAnalyze
    {
        get => initialAnalyze;
        set => initialAnalyze = value;
    }

    public int InitialOpenRef
    {
        get => initialOpenRef;
        set => initialOpenRef = value;
    }

    public bool ShowSymbolListOnStart
    {
        get => showSymbolListOnStart;
        set => showSymbolListOnStart = value;
    }

    public string? SymbolListScope
    {
        get => symbolListScope;
        set => symbolListScope = value;
    }

    public string? SymbolListFilter
    {
        get => symbolListFilter;
        set => symbolListFilter = value;
    }

    public bool ShowSearchOnStart
    {
        get => showSearchOnStart;
        set => showSearchOnStart = value;
    }

    public string? SearchQuery
    {
        get => searchQuery;
        set => searchQuery = value;
    }

    public string? SearchAreasOption
    {
        get => searchAreasOption;
        set => searchAreasOption = value;
    }

    public bool ShowObjectBrowserOnStart
    {
        get => showObjectBrowserOnStart;
        set => showObjectBrowserOnStart = value;
    }

    public string? ObjectBrowserLibrary
    {
        get => objectBrowserLibrary;
        set => objectBrowserLibrary = value;
    }

    public string? ObjectBrowserSearch
    {
        get => objectBrowserSearch;
        set => objectBrowserSearch = value;
    }

    public bool ShowApiBrowserOnStart
    {
        get => showApiBrowserOnStart;
        set => showApiBrowserOnStart = value;
    }

    public string? ApiBrowserCatalog
    {
        get => apiBrowserCatalog;
        set => apiBrowserCatalog = value;
    }

    public string? ApiBrowserSearch
    {
        get => apiBrowserSearch;
        set => apiBrowserSearch = value;
    }

    public bool ShowOptionsOnStart
    {
        get => showOptionsOnStart;
        set => showOptionsOnStart = value;
    }

    public int OptionsIndent
    {
        get => optionsIndent;
        set => optionsIndent = value;
    }

    public bool? OptionsWith
    {
        get => optionsWith;
        set => optionsWith = value;
    }

    public string? OptionsColor
    {
        get => optionsColor;
        set => optionsColor = value;
    }

    public bool ApplyOptionsOnStart
    {
        get => applyOptionsOnStart;
        set => applyOptionsOnStart = value;
    }

    public int SymbolListSelect
    {
        get => symbolListSelect;
        set => symbolListSelect = value;
    }

    public string? InitialGotoAddress
    {
        get => initialGotoAddress;
        set => initialGotoAddress = value;
    }

    public bool ShowControlFlowOnStart
    {
        get => showControlFlowOnStart;
        set => showControlFlowOnStart = value;
    }

    public bool ControlFlowShapeOnly
    {
        get => controlFlowShapeOnly;
        set => controlFlowShapeOnly = value;
    }

    public bool ShowCallGraphOnStart
    {
        get => showCallGraphOnStart;
        set => showCallGraphOnStart = value;
    }

    public string? CallGraphDirection
    {
        get => callGraphDirection;
        set => callGraphDirection = value;
    }

    public int CallGraphDepth
    {
        get => callGraphDepth;
        set => callGraphDepth = value;
    }

    public string? ControlFlowRender
    {
        get => controlFlowRender;
        set => controlFlowRender = value;
    }

    public int ControlFlowBlock
    {
        get => controlFlowBlock;
        set => controlFlowBlock = value;
    }

    Task ILicenceAware.SendText(string text) => SelectNodeAsync(text);

    Task IDocumentHost.Notify(string message) => FindSymbolReferencesAsync(message);

    Task IStatusReporter.HandleId(ulong id) => ResolveAddressAsync(id);

    Task ISearchable.HandleRequest(SearchHit request) => HandleRequestAsync(request);

    Task IFolderHost.HandleText(string text) => LookupAsync(text);

    Task IAddressNavigator.SubmitAsync(Bookmark bookmark) => ToggleBookmarkAsync(bookmark);

    void IAddressNavigator.Reset() => SaveAndRefreshBookmarks();
}
