/*
 * Drives each tool window through the main window on a fresh copy of the sample, either by setting
 * a start-up option before the window is shown or by clicking its menu. OpenAsync waits until the
 * tree's first root has children, and OwnedAsync then waits for the tool window among the main
 * window's owned windows. Several tests act in the tool window and check that the main window
 * follows, by selected tree node, editor selection, status text or opened document. Each test
 * closes its main window at the end.
 */
using App.Core;
using App.Shell;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Bookmarks;

namespace Tests;

/// <summary>The tool windows, opened by their start-up option or menu on the sample, as the program opens them.</summary>
public class ToolWindowTests
{
    private static async Task<MainWindow> OpenAsync(string sample, Action<MainWindow>? options = null)
    {
        var window = new MainWindow { InitialPath = sample };
        // The options callback runs before Show, so start-up flags such as ShowSearchOnStart are
        // already set when the window opens.
        options?.Invoke(window);
        window.Show();
        // Waiting for the first root's children, not just the root, means the document is open and
        // its first level is listed before any test looks at it.
        await TestApp.Until(() => window.Tree.ItemsSource is IEnumerable<TreeNode> roots && roots.First().Children.Count > 0, "the tree");
        return window;
    }

    private static async Task<T> OwnedAsync<T>(Window window) where T : Window
    {
        await TestApp.Until(() => window.OwnedWindows.OfType<T>().Any(), typeof(T).Name);
        // Single fails the test if more than one owned window of the type is open.
        return window.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>
    /// Single: the tree must hold exactly one root, the opened document.
    /// </summary>
    private static TreeNode Root(MainWindow window) => ((IEnumerable<TreeNode>)window.Tree.ItemsSource!).Single();

    [AvaloniaFact]
    public async Task SearchListsTheHitsAndTheMainWindowGoesToTheOneActivated()
    {
        // --find --find-text mCount --find-in "code;bogus": the unknown area is only logged.
        var window = await OpenAsync(TestApp.Sample(), w => { w.ShowSearchOnStart = true; w.SearchQuery = "mCount"; w.SearchAreasOption = "code;bogus"; });
        var search = await OwnedAsync<SearchWindow>(window);
        await TestApp.Until(() => search.List.ItemCount > 0, "the hits");
        // The unknown area from "code;bogus" is logged to the output pane, and the search still
        // runs on code alone.
        Assert.Contains("Unknown search area: bogus", window.Output.Text);
        Assert.False(search.InDesigner.IsChecked);
        var hits = search.List.Items.Cast<SearchHit>().ToList();
        Assert.Equal(6, hits.Count);
        Assert.All(hits, hit => Assert.Equal("code", hit.Area));
        Assert.StartsWith("6 hit(s)", search.Coverage.Text);
        // The first hit is selected, shown 1-based, and Go hands it to the main window.
        Assert.Equal("Form1  ·  code  ·  7", search.Selected.Text);
        // Go hands the selected hit to the main window, which selects its node and then the
        // matched text in the editor.
        TestApp.Click(search.GoButton);
        await TestApp.Until(() => window.Editor.SelectedText == "mCount", "the hit selected in the code");
        Assert.Equal("o|Form1", ((TreeNode)window.Tree.SelectedItem!).Id);
        Assert.Equal("Private mCount As Long", window.Editor.Document.GetText(window.Editor.Document.GetLineByOffset(window.Editor.CaretOffset)));
        // A hit in the root document, which is not among its own children, is reached as well.
        await ((ISearchable)window).HandleRequest(new SearchHit(new JallaNex.Decompiler.Service.Contract.Dto.SearchHitDto { NodeId = Root(window).Id }));
        // The root is matched by id even though it is not among its own children.
        Assert.Same(Root(window), window.Tree.SelectedItem);

        // Without an area the run button is off and the window asks for one.
        search.InCode.IsChecked = false;
        // Designer was already unticked, so unticking code leaves no area and turns the run button
        // off.
        Assert.False(search.RunButton.IsEnabled);
        Assert.Equal("Tick designer, code or both.", search.Coverage.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SymbolListShowsTheLicenceRefusal()
    {
        // --symbol-list --scope Form1
        var window = await OpenAsync(TestApp.Sample(), w => { w.ShowSymbolListOnStart = true; w.SymbolListScope = "Form1"; });
        var symbols = await OwnedAsync<SymbolListWindow>(window);
        // The refusal arrives in the coverage text, so the list stays empty and Go stays off with
        // nothing to select.
        await TestApp.Until(() => symbols.Coverage.Text?.StartsWith("Symbols not read: licence_required") == true, "the refusal");
        Assert.Equal("o|Form1", ((SymbolListItem)symbols.ScopePicker.SelectedItem!).NodeId);
        Assert.Equal(0, symbols.List.ItemCount);
        Assert.False(symbols.GoButton.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task GoToAddressResolvesAProcedureAndTheMainWindowGoesThere()
    {
        var window = await OpenAsync(TestApp.Sample());
        var forms = Root(window).Children.First();
        await forms.LoadChildrenAsync();
        var form1 = forms.Children.Single(o => o.Id == "o|Form1");
        await form1.LoadChildrenAsync();
        var formLoad = form1.Children.Single(node => node.Name == "Form_Load");
        // X8 gives the eight-digit upper-case hex that the dialog's title repeats after 0x; the
        // offset is +0 because the address is the procedure's own start.
        string address = formLoad.Address!.Value.ToString("X8");

        TestApp.Click(window.GotoAddressMenu);  // Edit ▸ Go to address
        var dialog = await OwnedAsync<SearchDialog>(window);
        var resolved = await dialog.ResolveAsync(address);
        Assert.Equal(formLoad.Id, resolved.NodeId);
        Assert.Equal("0x" + address + ": Form1.Form_Load +0", dialog.ResultTitle.Text);
        TestApp.Click(dialog.GoButton);
        await TestApp.Until(() => window.Tree.SelectedItem is TreeNode { Name: "Form_Load" }, "Form_Load selected");
        await TestApp.Until(() => window.Status.Text == "0x" + address + " in Form_Load, line 1", "the status");
        // Go closes the dialog, so it is no longer among the owned windows.
        Assert.DoesNotContain(dialog, window.OwnedWindows);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ApiBrowserShowsTheDeclaresOfTheSampleAndFiltersThem()
    {
        var window = await OpenAsync(TestApp.Sample(), w => w.ShowApiBrowserOnStart = true);
        var api = await OwnedAsync<ApiBrowserWindow>(window);
        await TestApp.Until(() => api.Shown.Count > 0, "the Declare catalog");
        Assert.Equal("Declare", api.Catalogs.Single().Name);
        Assert.Equal(new[] { "GetTickCount", "MessageBox" }, api.Shown.Select(entry => entry.Name));
        Assert.Contains("GetTickCount Lib \"kernel32\"", api.RenderedDeclaration);

        // The search box narrows the entries, and so does a chosen group.
        api.Search.Text = "user32";
        // The text filter is applied through UI jobs, hence the wait, while the group choice below
        // is checked right after it is set.
        await TestApp.Until(() => api.Shown.Count == 1, "the filter");
        Assert.Equal("MessageBox", api.Shown.Single().Name);
        Assert.Equal(5, api.Arguments.Children.Count);  // the "4 arguments" line and one line each
        api.Search.Text = "";
        await TestApp.Until(() => api.Shown.Count == 2, "the whole catalog");
        api.Groups.SelectedItem = "kernel32";
        Assert.Equal("GetTickCount", api.Shown.Single().Name);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LibraryFinderListsTheLibrariesMissingOrBesideTheProgram()
    {
        string sample = TestApp.Sample();
        // A one-byte file with the library's name is enough for the finder to report it beside the
        // program.
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(sample)!, "user32.dll"), new byte[1]);
        var window = await OpenAsync(sample);
        TestApp.Click(window.LibraryFinderMenu);  // Tools ▸ Library finder
        var finder = await OwnedAsync<LibraryFinderWindow>(window);
        await TestApp.Until(() => finder.Rows.Count > 0, "the libraries");
        Assert.Equal(new[] { "MSCOMCTL.OCX  ·  missing", "kernel32.dll  ·  missing", "user32.dll  ·  beside the program" }, finder.Rows.Select(row => row.Note));
        // Of the three libraries the sample cites, one has the file placed beside it and the other
        // two are missing.
        Assert.Equal("3 libraries: 1 present, 2 missing, 0 not looked for.", finder.Coverage.Text);
        // A missing library has only the line that cites it; a found one has its path first.
        Assert.Equal("Object=/Reference=, ligne 2", finder.Rows[0].Detail);
        finder.List.SelectedIndex = 2;
        // A found library's selected text carries its full path before the line that cites it.
        Assert.Equal("user32.dll  ·  beside the program   —   " + Path.Combine(Path.GetDirectoryName(sample)!, "user32.dll") + "  ·  Declare, ligne 84", finder.Selected.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ProgramFinderListsTheSampleFolderAndTheMainWindowOpensTheChosenProgram()
    {
        string sample = TestApp.Sample();
        var window = await OpenAsync(sample);
        TestApp.Click(window.ProgramFinderMenu);  // Tools ▸ Program finder
        var finder = await OwnedAsync<LogWriter>(window);
        finder.Folder.Text = Path.GetDirectoryName(sample);
        // The search is awaited directly rather than polled, so the list is complete when the
        // asserts run.
        await finder.FindProgramsAsync();
        var programs = finder.List.Items.Cast<JallaNex.Decompiler.Service.Contract.Dto.FoundProgramDto>().ToList();
        Assert.Equal(new[] { "Form1.frm", "Module1.bas" }, programs.Select(program => program.Name));
        Assert.Equal("2 program(s) found.", finder.Coverage.Text);

        // Index 1 is Module1.bas, and Open makes the main window replace its root with that
        // document.
        finder.List.SelectedIndex = 1;
        TestApp.Click(finder.OpenButton);
        await TestApp.Until(() => Root(window).Name == "Module1.bas", "Module1.bas opened");
        window.Close();
    }

    [AvaloniaFact]
    public async Task ObjectBrowserShowsAnUnavailableLibraryAsSuchAndTheProjectWithItsForm()
    {
        // --object-browser --lib MSCOMCTL
        var window = await OpenAsync(TestApp.Sample(), w => { w.ShowObjectBrowserOnStart = true; w.ObjectBrowserLibrary = "MSCOMCTL"; });
        var browser = await OwnedAsync<LanguageStore>(window);
        // The library option selects MSCOMCTL, which is listed as unavailable with no classes.
        await TestApp.Until(() => browser.Summary.Text?.EndsWith("contents not loaded") == true, "the library");
        Assert.Equal("MSCOMCTL (unavailable)", browser.Libraries.SelectedItem!.ToString());
        Assert.Equal(0, browser.ClassList.ItemCount);

        // The project library lists the form, and the form its members.
        browser.Libraries.SelectedItem = browser.Libraries.Items.Cast<LibraryItem>().Single(library => library.Dto.Kind == "project");
        await TestApp.Until(() => browser.ClassList.ItemCount > 0, "the classes");
        var form = browser.ClassList.Items.Cast<BrowserItem>().Single();
        Assert.Equal("Form1", form.Name);
        browser.ClassList.SelectedItem = form;
        Assert.Contains(browser.MemberList.Items.Cast<BrowserItem>(), member => member.Name == "Form_Load");
        window.Close();
    }
}
