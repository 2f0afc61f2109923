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
    private string? currentFilePath;
    private CancellationTokenSource? cancellationSource;
    private TreeNode? workspace;
    private bool isLoaded;
    private bool isRefreshing;
    private bool isExpanded;
    private bool isSearching;
    private bool isSyncing;
    private bool isDirty;
    private bool isClosing;
    private bool isNavigating;
    private bool isAnalyzing;
    private bool isExporting;
    private bool isFiltering;
    private bool isSelecting;
    private bool isUpdatingTree;
    private bool isShowingDialog;
    private bool isWaitingForInput;
    private Func<string, Task<string?>>? saveTargetChooser;
    private Func<Task<string?>>? saveFolderChooser;
    private Func<string, string, Task<bool>>? confirmHandler;
    private Action<string, string>? noticeHandler;
    private BookmarkMargin? engineInfo;
    private BookmarkWindow? optionStore;
    private bool isEngineOverridden;
    private SymbolListWindow? recentStore;
    private SearchWindow? bookmarkStore;
    private LanguageStore? languageStore;
    private ApiBrowserWindow? settingsStore;
    private bool isStartupComplete;
    private CodeDto? currentCode;
    private TreeNode? currentDocument;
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
    private bool isReady;
    private IReadOnlyList<string>? availableViews;
    private DispatcherTimer? refreshTimer;
    private LayoutState? layoutState;
    private int pendingCount;
    private int selectedIndex;
    private int historyPosition;
    private int retryCount;
    private LibraryFinderWindow? autoSaveService;
    private LogWriter? logWriter;
    internal const string ProductKey = "jallanex";

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem FileMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem OpenFileMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem SaveMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem SaveAsMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ExitMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem EditMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem CopyMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem SelectAllMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem FindMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ViewMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ZoomInMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ZoomOutMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ResetZoomMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ToolsMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem OptionsMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem HelpMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem AboutMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem LicenseMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ApiBrowserMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ObjectBrowserMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem SymbolListMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem ControlFlowMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem CallGraphMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem LanguageMenu;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem EnglishMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.Border ContentBorder;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.SelectableTextBlock CodeTextBlock;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock StatusText2;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TreeView NodeTree;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock TitleText;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.ItemsControl ItemsHost;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal AvaloniaEdit.TextEditor CodeEditor;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem CopyAddressMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.MenuItem GotoMenuItem;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal GraphView LeftSidebar;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal CallsView SymbolListPanel;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal HexEditor SearchPanel;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal DesignerView ObjectBrowserPanel;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal ResourceView ApiBrowserPanel;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.Border SearchBorder;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock SearchHeader;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock ObjectBrowserHeader;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TabControl MainTabs;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBox SearchBox;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBox FilterBox;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TabItem CodeTab;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock CodeHeader;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.TextBlock ListHeader;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal Avalonia.Controls.ListBox SymbolListBox;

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
        get => busyCount;
        set => busyCount = value;
    }

    Task ILicenceAware.SendText(string text) => SelectNodeAsync(text);

    Task IDocumentHost.Notify(string message) => FindSymbolReferencesAsync(message);

    Task IStatusReporter.HandleId(ulong id) => ResolveAddressAsync(id);

    Task ISearchable.HandleRequest(SearchHit request) => HandleRequestAsync(request);

    Task IFolderHost.HandleText(string text) => LookupAsync(text);

    Task IAddressNavigator.SubmitAsync(Bookmark bookmark) => ToggleBookmarkAsync(bookmark);

    void IAddressNavigator.Reset() => SaveAndRefreshBookmarks();
}
