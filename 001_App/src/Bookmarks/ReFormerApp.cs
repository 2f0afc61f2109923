/*
 * Starts the Avalonia application by loading XAML and language resources. It also installs a
 * handler that swallows unhandled UI-thread exceptions while counting them. On a classic desktop
 * lifetime, it turns the command-line arguments into start-up settings on a new main window. Each
 * option is found by its first exact match in the argument array, and an option that takes a value
 * reads the next element, so a value-taking option given last falls back to its default. The first
 * argument that doesn't start with "--" and names an existing file becomes the document to open.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using App.Core;
using App.Shell;

namespace Bookmarks;

public partial class ReFormerApp : Avalonia.Application
{
    /// <summary>
    /// Raised with Interlocked in the handler and read with Volatile through FautesDeRendu, so
    /// counts from any thread are not lost.
    /// </summary>
    private static int _uiFaults;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        LanguageResources.Apply(this);
    }

    /// <summary>
    /// Marking each UI-thread exception as handled stops it from ending the app; the fault is only
    /// counted, kept as its type name and message, and echoed to stderr.
    /// </summary>
    private static void InstallRenderGuard()
        => Dispatcher.UIThread.UnhandledException += static (_, e) =>
        {
            e.Handled = true;
            Interlocked.Increment(ref _uiFaults);
            DerniereFauteDeRendu = e.Exception.GetType().Name + " — " + e.Exception.Message;
            // A failure while writing to stderr is dropped, so the handler itself never throws.
            try { Console.Error.WriteLine("UI-UNHANDLED " + DerniereFauteDeRendu); } catch { }
        };

    public static int FautesDeRendu => Volatile.Read(ref _uiFaults);
    public static string DerniereFauteDeRendu { get; private set; } = "";

    public override void OnFrameworkInitializationCompleted()
    {
        InstallRenderGuard();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? System.Array.Empty<string>();
            // Any non-option element naming an existing file qualifies, including one given as
            // another option's value; e.g. "--lib a.dll" with a.dll present makes a.dll the
            // initial path.
            var path = args.FirstOrDefault(a => !a.StartsWith("--") && FileExists(a));
            var gotoIndex = System.Array.IndexOf(args, "--goto");
            // Example: args ["x.bin", "--goto", "N7"] give index 1, so nodeId is "N7"; with
            // "--goto" as the last element, nodeId stays null.
            var nodeId = gotoIndex >= 0 && gotoIndex + 1 < args.Length ? args[gotoIndex + 1] : null;
            var viewIndex = System.Array.IndexOf(args, "--view");
            var view = viewIndex >= 0 && viewIndex + 1 < args.Length ? args[viewIndex + 1] : null;
            var showLicenses = System.Array.IndexOf(args, "--licenses") >= 0;
            // --licenses also turns on the About flag, so either option sets showAbout.
            var showAbout = showLicenses || System.Array.IndexOf(args, "--about") >= 0;
            var analyzeIndex = System.Array.IndexOf(args, "--analyze");
            var analyze = analyzeIndex >= 0 && analyzeIndex + 1 < args.Length ? args[analyzeIndex + 1] : null;
            var openRefIndex = System.Array.IndexOf(args, "--open-ref");
            // Numeric options fall back to 0 when missing or unparsable; int.TryParse here uses
            // the current culture.
            var openRef = openRefIndex >= 0 && openRefIndex + 1 < args.Length
                && int.TryParse(args[openRefIndex + 1], out var orv) ? orv : 0;
            var showViewMenu = System.Array.IndexOf(args, "--view-menu") >= 0;
            var pickIndex = System.Array.IndexOf(args, "--pick-view");
            var pickView = pickIndex >= 0 && pickIndex + 1 < args.Length ? args[pickIndex + 1] : null;
            var showSymbolList = System.Array.IndexOf(args, "--symbol-list") >= 0;
            var scopeIndex = System.Array.IndexOf(args, "--scope");
            var symbolScope = scopeIndex >= 0 && scopeIndex + 1 < args.Length ? args[scopeIndex + 1] : null;
            var filterIndex = System.Array.IndexOf(args, "--filter");
            var symbolFilter = filterIndex >= 0 && filterIndex + 1 < args.Length ? args[filterIndex + 1] : null;
            var selectOrdIndex = System.Array.IndexOf(args, "--select");
            var symbolSelect = selectOrdIndex >= 0 && selectOrdIndex + 1 < args.Length
                && int.TryParse(args[selectOrdIndex + 1], out var sov) ? sov : 0;
            var gotoAddrIndex = System.Array.IndexOf(args, "--goto-address");
            var gotoAddress = gotoAddrIndex >= 0 && gotoAddrIndex + 1 < args.Length ? args[gotoAddrIndex + 1] : null;
            var showObjectBrowser = System.Array.IndexOf(args, "--object-browser") >= 0;
            var libIndex = System.Array.IndexOf(args, "--lib");
            var objectLibrary = libIndex >= 0 && libIndex + 1 < args.Length ? args[libIndex + 1] : null;
            var searchIndex = System.Array.IndexOf(args, "--search");
            var objectSearch = searchIndex >= 0 && searchIndex + 1 < args.Length ? args[searchIndex + 1] : null;
            var showApiBrowser = System.Array.IndexOf(args, "--api-browser") >= 0;
            var catalogIndex = System.Array.IndexOf(args, "--catalog");
            var apiCatalog = catalogIndex >= 0 && catalogIndex + 1 < args.Length ? args[catalogIndex + 1] : null;
            var showControlFlow = System.Array.IndexOf(args, "--control-flow") >= 0;
            var cfgShape = System.Array.IndexOf(args, "--cfg-shape") >= 0;
            var cfgBlockIndex = System.Array.IndexOf(args, "--cfg-block");
            // --cfg-block and --opt-indent default to -1 rather than 0, which keeps an explicit 0
            // apart from the option being absent.
            var cfgBlock = cfgBlockIndex >= 0 && cfgBlockIndex + 1 < args.Length
                && int.TryParse(args[cfgBlockIndex + 1], out var cfbv) ? cfbv : -1;
            var cfgRenderIndex = System.Array.IndexOf(args, "--cfg-render");
            var cfgRender = cfgRenderIndex >= 0 && cfgRenderIndex + 1 < args.Length ? args[cfgRenderIndex + 1] : null;
            var showCallGraph = System.Array.IndexOf(args, "--call-graph") >= 0;
            var cgDirIndex = System.Array.IndexOf(args, "--calls-dir");
            var cgDirection = cgDirIndex >= 0 && cgDirIndex + 1 < args.Length ? args[cgDirIndex + 1] : null;
            var cgDepthIndex = System.Array.IndexOf(args, "--calls-depth");
            var cgDepth = cgDepthIndex >= 0 && cgDepthIndex + 1 < args.Length
                && int.TryParse(args[cgDepthIndex + 1], out var cgdv) ? cgdv : 0;
            var showSearch = System.Array.IndexOf(args, "--find") >= 0;
            var findTextIndex = System.Array.IndexOf(args, "--find-text");
            var findQuery = findTextIndex >= 0 && findTextIndex + 1 < args.Length ? args[findTextIndex + 1] : null;
            var findInIndex = System.Array.IndexOf(args, "--find-in");
            var findFrom = findInIndex >= 0 && findInIndex + 1 < args.Length ? args[findInIndex + 1] : null;
            var recentStoreIndex = System.Array.IndexOf(args, "--recent-store");
            var recentStore = recentStoreIndex >= 0 && recentStoreIndex + 1 < args.Length ? args[recentStoreIndex + 1] : null;
            var langIndex = System.Array.IndexOf(args, "--lang");
            var initialLanguage = langIndex >= 0 && langIndex + 1 < args.Length ? args[langIndex + 1] : null;
            var langStoreIndex = System.Array.IndexOf(args, "--lang-store");
            var langStore = langStoreIndex >= 0 && langStoreIndex + 1 < args.Length ? args[langStoreIndex + 1] : null;
            var settingsStoreIndex = System.Array.IndexOf(args, "--settings-store");
            var settingsStore = settingsStoreIndex >= 0 && settingsStoreIndex + 1 < args.Length ? args[settingsStoreIndex + 1] : null;
            var showOptions = System.Array.IndexOf(args, "--options") >= 0;
            var optIndentIndex = System.Array.IndexOf(args, "--opt-indent");
            var optIndent = optIndentIndex >= 0 && optIndentIndex + 1 < args.Length
                && int.TryParse(args[optIndentIndex + 1], out var oiv) ? oiv : -1;
            var optWithIndex = System.Array.IndexOf(args, "--opt-with");
            // --opt-with takes no value: present gives true, absent gives null, and false can't be
            // given from the command line.
            bool? optWith = optWithIndex >= 0 ? true : null;
            var optColorIndex = System.Array.IndexOf(args, "--opt-color");
            var optColor = optColorIndex >= 0 && optColorIndex + 1 < args.Length ? args[optColorIndex + 1] : null;
            var optApply = System.Array.IndexOf(args, "--opt-apply") >= 0;
            // EngineSettings reads its own options from the same array and reports a refusal and
            // detail through out parameters, which go to the window unchanged.
            var engineOverride = EngineSettings.FromCommandLine(args, out var engineOverrideRefusal, out var engineOverrideDetail);

            // The value of --search is passed as both the object browser and the API browser
            // search text.
            desktop.MainWindow = new MainWindow
            {
                RecentStorePath = recentStore,
                SettingsStorePath = settingsStore,
                LanguageStorePath = langStore,
                InitialLanguage = initialLanguage,
                ShowOptionsOnStart = showOptions,
                OptionsIndent = optIndent,
                OptionsWith = optWith,
                OptionsColor = optColor,
                ApplyOptionsOnStart = optApply,
                InitialPath = path,
                InitialNodeId = nodeId,
                InitialView = view,
                ShowAboutOnStart = showAbout,
                ShowLicenseTextsOnStart = showLicenses,
                InitialAnalyze = analyze,
                InitialOpenRef = openRef,
                ShowViewMenuOnStart = showViewMenu,
                PickView = pickView,
                ShowSymbolListOnStart = showSymbolList,
                SymbolListScope = symbolScope,
                SymbolListFilter = symbolFilter,
                SymbolListSelect = symbolSelect,
                InitialGotoAddress = gotoAddress,
                ShowSearchOnStart = showSearch,
                SearchQuery = findQuery,
                SearchAreasOption = findFrom,
                ShowObjectBrowserOnStart = showObjectBrowser,
                ObjectBrowserLibrary = objectLibrary,
                ObjectBrowserSearch = objectSearch,
                ShowApiBrowserOnStart = showApiBrowser,
                ApiBrowserCatalog = apiCatalog,
                ApiBrowserSearch = objectSearch,
                ShowControlFlowOnStart = showControlFlow,
                ControlFlowShapeOnly = cfgShape,
                ControlFlowBlock = cfgBlock,
                ControlFlowRender = cfgRender,
                ShowCallGraphOnStart = showCallGraph,
                CallGraphDirection = cgDirection,
                CallGraphDepth = cgDepth,
                EngineOverride = engineOverride,
                EngineOverrideRefusal = engineOverrideRefusal,
                EngineOverrideDetail = engineOverrideDetail,
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Any exception from the check counts as no file, so one odd argument can't stop the argument
    /// scan.
    /// </summary>
    private static bool FileExists(string path)
    {
        try { return File.Exists(path); }
        catch { return false; }
    }
}
