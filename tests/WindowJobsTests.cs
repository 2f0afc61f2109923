/*
 * Drives the main window headlessly against a sample program, checking rename, reference and
 * export refusals, bookmarks, back and forward history, start-up analysis, options, language
 * switching and the About box. Each test opens a window through OpenAsync, clicks menus with
 * TestApp.Click and then polls with TestApp.Until until the expected change shows. FindAsync walks
 * the tree and loads children as it goes, so SelectAsync can reach nodes that are not yet
 * expanded. Bookmarks, options and language are saved to settings.txt beside the sample, and
 * Settings reads that file back to check what was stored. The options test runs a local HTTP
 * server process through StandInServer so the window can switch to a remote engine.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using App.Core;
using App.Shell;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Bookmarks;
using JallaNex.Decompiler.Service.Remote;

namespace Tests;

// Rename, references, export, bookmarks, history, options, language and About, through the window on the sample.
public class WindowJobsTests
{
    /// <summary>
    /// Node ids of three Form1 procedures in the sample tree. Selecting FormLoad shows Form_Load,
    /// GoClick shows cmdGo_Click and Bump shows Function Bump, and At compares the selected node's
    /// Id against them.
    /// </summary>
    private const string FormLoad = "m|Form1|400AFE", GoClick = "m|Form1|400B7B", Bump = "m|Form1|400D57";

    /// <summary>
    /// The callback runs before Show, so start-up properties such as InitialNodeId or InitialView
    /// take effect when the window opens. The wait ends once the root has at least one child, which
    /// does not mean the initial node's view is ready, so callers still wait for editor text
    /// themselves.
    /// </summary>
    private static async Task<MainWindow> OpenAsync(string path, Action<MainWindow>? options = null)
    {
        var window = new MainWindow { InitialPath = path };
        options?.Invoke(window);
        window.Show();
        await TestApp.Until(() => Root(window)?.Children.Count > 0, "the tree");
        return window;
    }

    /// <summary>
    /// Single throws if the tree has more than one root. The result is null while ItemsSource is
    /// not a TreeNode sequence, and under ?. that null makes a wait condition false.
    /// </summary>
    private static TreeNode? Root(MainWindow window) => (window.Tree.ItemsSource as IEnumerable<TreeNode>)?.Single();

    /// <summary>
    /// Gives an empty string when nothing is selected, and the Module1.Bump case checks exactly
    /// that.
    /// </summary>
    private static string At(MainWindow window) => (window.Tree.SelectedItem as TreeNode)?.Id ?? "";

    /// <summary>Selects a node in the tree as a click does, and waits for its view.</summary>
    private static async Task SelectAsync(MainWindow window, string id, string text)
    {
        // Sets the selection directly rather than through a pointer event. If the id is absent,
        // FindAsync returns null and the selection is cleared.
        window.Tree.SelectedItem = await FindAsync(Root(window)!, id);
        await TestApp.Until(() => window.Editor.Text.Contains(text), text);
    }

    /// <summary>
    /// Does a pre-order, depth-first search. It loads each visited node's children before
    /// descending, so an id that is deep or absent can make it expand the whole tree. The loop
    /// iterates over a copied list, so changes to Children during the awaited calls do not break
    /// the enumeration.
    /// </summary>
    private static async Task<TreeNode?> FindAsync(TreeNode node, string id)
    {
        if (node.Id == id)
            return node;
        await node.LoadChildrenAsync();
        foreach (TreeNode child in node.Children.ToList())
            if (await FindAsync(child, id) is { } found)
                return found;
        return null;
    }

    /// <summary>
    /// Reads settings.txt from the sample's own directory and throws if that file does not exist
    /// yet.
    /// </summary>
    private static string Settings(string sample) => File.ReadAllText(Path.Combine(Path.GetDirectoryName(sample)!, "settings.txt"));

    [AvaloniaFact]
    public async Task RenameReferencesAndExportAreRefusedWithoutALicence()
    {
        var window = await OpenAsync(TestApp.Sample(), w => { w.InitialNodeId = GoClick; w.InitialView = "disassembly"; });
        await TestApp.Until(() => window.Editor.Text.Contains("mCount"), "the disassembly");
        // Puts the caret inside the identifier, so rename and analyze act on that symbol. For
        // example, if mCount starts at offset 100, the caret lands at 102, just after "mC".
        window.Editor.CaretOffset = window.Editor.Text.IndexOf("mCount") + 2;

        // Rename (F2): the engine refuses the symbol's details; the notice gives its reason.
        Assert.True(window.RenameMenu.IsEnabled);
        TestApp.Click(window.RenameMenu);
        await TestApp.Until(() => window.OwnedWindows.OfType<NoticeDialog>().Any(), "the rename notice");
        var notice = window.OwnedWindows.OfType<NoticeDialog>().Single();
        Assert.Equal("Symbol not found", notice.Head.Text);
        Assert.Contains("licence", notice.Body.Text);
        notice.Close();

        // Cross-references (Ctrl+G): the analyzer tab says refused and the licence banner goes up.
        TestApp.Click(window.AnalyzeMenu);
        await TestApp.Until(() => window.AnalyzerTitle.Text == "References refused", "the refused analysis");
        Assert.Same(window.AnalyzerTab, window.ToolTabs.SelectedItem);
        Assert.True(window.LicenceBanner.IsVisible);
        Assert.Empty(window.AnalyzerList.Items);

        // Export: a notice and an output line.
        var notices = new List<string>();
        // Records each notice title in the list instead of relying on a dialog. Later tests count
        // the entries to tell one refusal from the next.
        window.NoticeHandler = (title, _) => notices.Add(title);
        TestApp.Click(window.ExportMenu);
        await TestApp.Until(() => notices.Count == 1, "the export notice");
        Assert.Equal("Export refused", notices[0]);
        Assert.Contains("Export refused: licence_required", window.Output.Text);

        // A view served without a licence says nothing about the licence: the banner stays.
        TestApp.Click(window.ViewMenu.Items.OfType<MenuItem>().Single(i => (string?)i.Header == "Source"));
        await TestApp.Until(() => window.Editor.Text.Contains("Private Sub cmdGo_Click"), "the source");
        Assert.True(window.LicenceBanner.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task BookmarksAreToggledListedSteppedThroughAndKept()
    {
        string sample = TestApp.Sample();
        var window = await OpenAsync(sample, w => { w.InitialNodeId = FormLoad; w.InitialView = "source"; });
        await TestApp.Until(() => window.Editor.Text.Contains("Form_Load"), "Form_Load");
        // Asks for the next bookmark before any are set, which only reports "No bookmarks." in the
        // status bar.
        TestApp.Click(window.NextBookmarkMenu);
        await TestApp.Until(() => window.StatusTrace.LastOrDefault() == "No bookmarks.", "no bookmarks");

        TestApp.Click(window.ToggleBookmarkMenu);
        await TestApp.Until(() => window.StatusTrace.Last().StartsWith("Bookmark set: Form1.Form_Load"), "the first bookmark");
        await SelectAsync(window, Bump, "Function Bump");
        TestApp.Click(window.ToggleBookmarkMenu);
        await TestApp.Until(() => window.StatusTrace.Last().StartsWith("Bookmark set: Form1.Bump"), "the second bookmark");

        TestApp.Click(window.BookmarkListMenu);
        await TestApp.Until(() => window.OwnedWindows.OfType<BookmarkWindow>().Any(), "the bookmark list");
        var list = window.OwnedWindows.OfType<BookmarkWindow>().Single();
        // The list shows Bump first, although Form_Load was bookmarked first.
        Assert.Equal(new[] { "Form1.Bump", "Form1.Form_Load" }, list.Rows.Select(r => r.Label));

        // Next from the last one wraps to the first, and previous from the first to the last.
        TestApp.Click(window.NextBookmarkMenu);
        await TestApp.Until(() => At(window) == FormLoad, "the next bookmark");
        TestApp.Click(window.NextBookmarkMenu);
        await TestApp.Until(() => At(window) == Bump, "the wrap to the first");
        Assert.Matches(@"^Form1\.Bump \(.*\), 1 of 2$", window.StatusTrace.Last());
        TestApp.Click(window.PreviousBookmarkMenu);
        await TestApp.Until(() => At(window) == FormLoad, "the wrap back to the last");
        window.Close();

        // A new window reads them back from the settings store.
        Assert.Contains("[bookmarks]", Settings(sample));
        var second = await OpenAsync(sample);
        TestApp.Click(second.NextBookmarkMenu);
        await TestApp.Until(() => At(second) == Bump, "the stored bookmark");
        second.Close();
    }

    [AvaloniaFact]
    public async Task BackAndForwardReturnToTheVisitedNodes()
    {
        var window = await OpenAsync(TestApp.Sample(), w => { w.InitialNodeId = FormLoad; w.InitialView = "source"; });
        await TestApp.Until(() => window.Editor.Text.Contains("Form_Load"), "Form_Load");
        await SelectAsync(window, Bump, "Function Bump");
        // One selection after the first node leaves one step to go back. Forward stays disabled
        // because nothing has been stepped back yet.
        Assert.True(window.BackMenu.IsEnabled);
        Assert.False(window.ForwardMenu.IsEnabled);

        TestApp.Click(window.BackMenu);
        await TestApp.Until(() => At(window) == FormLoad && window.Editor.Text.Contains("Form_Load"), "back");
        Assert.True(window.ForwardMenu.IsEnabled);
        TestApp.Click(window.ForwardMenu);
        await TestApp.Until(() => At(window) == Bump && window.Editor.Text.Contains("Function Bump"), "forward");
        window.Close();
    }

    [AvaloniaFact]
    public async Task HistoryDropsTheForwardStepsAndOverwritesTheSamePlace()
    {
        var window = await OpenAsync(TestApp.Sample(), w => { w.InitialNodeId = FormLoad; w.InitialView = "source"; });
        await TestApp.Until(() => window.Editor.Text.Contains("Form_Load"), "Form_Load");
        await SelectAsync(window, Bump, "Function Bump");
        TestApp.Click(window.BackMenu);
        await TestApp.Until(() => At(window) == FormLoad, "back");

        // A new place after a step back drops Bump from the history.
        await SelectAsync(window, GoClick, "cmdGo_Click");
        Assert.False(window.ForwardMenu.IsEnabled);
        // Coming to the same place again (a bookmark on it) takes no new step.
        TestApp.Click(window.ToggleBookmarkMenu);
        await TestApp.Until(() => window.StatusTrace.Last().StartsWith("Bookmark set"), "the bookmark");
        TestApp.Click(window.NextBookmarkMenu);
        await TestApp.Until(() => window.StatusTrace.Last().EndsWith("1 of 1"), "the step to it");
        // The bookmark stepped to GoClick, which was already the current place, so one Back
        // reaches FormLoad. Back is then disabled because FormLoad is the first entry.
        TestApp.Click(window.BackMenu);
        await TestApp.Until(() => At(window) == FormLoad && window.Editor.Text.Contains("Form_Load"), "back to the first place");
        Assert.False(window.BackMenu.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnalyzeFindsTheProcedureInItsObjectAndPlacesTheCaret()
    {
        string sample = TestApp.Sample();
        // Obj.Proc: the procedure is selected and its callers asked for.
        var byName = await OpenAsync(sample, w => w.InitialAnalyze = "Form1.cmdGo_Click");
        await TestApp.Until(() => byName.AnalyzerTitle.Text == "References refused", "the analysis");
        Assert.Equal(GoClick, At(byName));
        byName.Close();

        // Obj.Proc:line:col puts the caret there first (0-based).
        var atCaret = await OpenAsync(sample, w => w.InitialAnalyze = "Form1.Bump:1:4");
        await TestApp.Until(() => atCaret.AnalyzerTitle.Text == "References refused", "the analysis at the caret");
        Assert.Equal((2, 5), (atCaret.Editor.TextArea.Caret.Line, atCaret.Editor.TextArea.Caret.Column));
        atCaret.Close();

        // The object must match: Bump is not in Module1's scope of Form1.frm.
        var elsewhere = await OpenAsync(sample, w => w.InitialAnalyze = "Module1.Bump");
        await TestApp.Until(() => elsewhere.Output.Text.Contains("Not found: Module1.Bump"), "the log line");
        Assert.Equal("No references listed", elsewhere.AnalyzerTitle.Text);
        // Nothing is selected, so At returns an empty string.
        Assert.Equal("", At(elsewhere));
        elsewhere.Close();
    }

    [AvaloniaFact]
    public async Task OptionsAreStoredAndSwitchTheWindowToTheRemoteEngine()
    {
        // The using disposes the server at the end of the test, which kills the process tree.
        using var server = new StandInServer();
        string sample = TestApp.Sample();
        // These values fill the options window that ShowOptionsOnStart opens.
        var window = await OpenAsync(sample, w => { w.ShowOptionsOnStart = true; w.OptionsIndent = 2; w.OptionsWith = true; w.OptionsColor = "keyword=#FF0000"; });
        await TestApp.Until(() => window.OptionsWindowForTests != null, "the options window");
        var options = window.OptionsWindowForTests;
        var notices = new List<string>();
        window.NoticeHandler = (title, _) => notices.Add(title);
        // The local engine refuses the export first, raising the banner, so the later check can
        // show that the switch clears it.
        TestApp.Click(window.ExportMenu);
        await TestApp.Until(() => window.LicenceBanner.IsVisible, "the licence banner");

        // A remote engine needs an http(s) address: nothing is applied.
        options.RemoteEngine.IsChecked = true;
        // An ftp address fails the http(s) check. The message shows, and no indent line is
        // written, because nothing was saved.
        options.EngineUrl.Text = "ftp://127.0.0.1/";
        options.Apply();
        Assert.True(options.Message.IsVisible);
        Assert.DoesNotContain("indent", Settings(sample));

        // The switch opens the program again, over HTTP.
        var before = Root(window);
        options.EngineUrl.Text = server.Url;
        options.Apply();
        await TestApp.Until(() => window.ServiceForTests is HttpDecompilerService && Root(window) != before && Root(window)?.Children.Count > 0, "the tree over HTTP");
        string settings = Settings(sample);
        foreach (string line in new[] { "indent=2", "with=1", "engine=" + server.Url, "keyword=#FF0000" })
            Assert.Contains(line, settings);
        Assert.Equal(2, window.RenderPreferencesForTests.IndentSize);
        // The switch forgets the local engine's refusal.
        Assert.False(window.LicenceBanner.IsVisible);

        TestApp.Click(window.ExportMenu);
        // The second notice comes from the remote engine, and the banner names the engine by its
        // URL.
        await TestApp.Until(() => notices.Count == 2 && window.LicenceBanner.IsVisible, "the remote refusal");
        Assert.Contains(server.Url, window.LicenceBannerEngine.Text);
        window.Close();

        // A settings file that could not be read is not overwritten by the next save.
        string kept = Settings(sample);
        var store = new SettingsStore(Path.Combine(Path.GetDirectoryName(sample)!, "settings.txt"));
        // FileShare.None blocks any other access to the file while SetValue runs. Save runs after
        // the handle is released, yet it still returns the IOException text and leaves the file as
        // it was.
        using (new FileStream(store.StorePath, FileMode.Open, FileAccess.Read, FileShare.None))
            store.SetValue(SettingsStore.GeneralSection, "indent", "8");
        Assert.StartsWith("IOException — ", store.Save());
        Assert.Equal(kept, Settings(sample));
    }

    [AvaloniaFact]
    public async Task TheLanguageIsSwitchedFromTheMenuAndStoredAndGivenAtStart()
    {
        // TrySetCurrent changes process-wide state, so the finally block restores English even
        // when an assertion fails.
        try
        {
            string sample = TestApp.Sample();
            var window = await OpenAsync(sample);
            TestApp.Click(window.LanguageMenu.Items.OfType<MenuItem>().Single(i => (string?)i.Header == "Français"));
            await TestApp.Until(() => (string?)window.ViewMenu.Header == "_Affichage", "the French menus");
            // The pattern requires language=fr inside the [general] section, before the next
            // section header.
            Assert.Matches(@"\[general\][^\[]*language=fr", Settings(sample));
            window.Close();

            // --lang fr, with no stored language.
            LanguageCatalog.TrySetCurrent("en");
            var french = await OpenAsync(TestApp.Sample(), w => w.InitialLanguage = "fr");
            // The leading underscore marks the access key in an Avalonia menu header.
            Assert.Equal("_Affichage", french.ViewMenu.Header);
            Assert.StartsWith("Décompilateur", french.Title);
            Assert.Contains("Ouverture", french.Output.Text);
            french.Close();
        }
        finally
        {
            LanguageCatalog.TrySetCurrent("en");
        }
    }

    [AvaloniaFact]
    public async Task AboutListsTheEngineAndTheShippedComponents()
    {
        var window = await OpenAsync(TestApp.Sample(), w => { w.ShowAboutOnStart = true; w.ShowLicenseTextsOnStart = true; });
        await TestApp.Until(() => window.OwnedWindows.OfType<AboutWindow>().Any(), "the About window");
        var about = window.OwnedWindows.OfType<AboutWindow>().Single();
        Assert.StartsWith("Engine ", about.Engine.Text);
        Assert.True(about.Licences.IsVisible);
        // A component listed as unmatched in the base directory must be absent from the text.
        // Every other component must appear as its name, an em dash and its licence.
        string[] absent = ThirdPartyNotices.GetUnmatchedComponentNames(AppContext.BaseDirectory);
        foreach (var component in ThirdPartyNotices.Components)
            Assert.Equal(!absent.Contains(component.Name), about.Licences.Text!.Contains(component.Name + " — " + component.Licence));
        about.Close();
        window.Close();
    }

    /// <summary>The stand-in server (stubs/Server) as a child process on a free loopback port.</summary>
    private sealed class StandInServer : IDisposable
    {
        private readonly Process process;

        public StandInServer()
        {
            // Port 0 lets the operating system choose a free loopback port. The listener is
            // stopped so the server process can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            // Standard output is redirected so the constructor can read the server's ready line.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "StubServer.dll"), "--port", port.ToString() })
                start.ArgumentList.Add(arg);
            process = Process.Start(start)!;
            // It prints one line once it listens.
            process.StandardOutput.ReadLine();
        }

        public string Url { get; }

        public void Dispose()
        {
            // Kill(true) also ends child processes, and WaitForExit holds the test until the
            // process has gone.
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
