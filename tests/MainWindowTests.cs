/*
 * Headless Avalonia tests drive MainWindow. OpenAsync sets the starting path and options before
 * Show, then waits until the tree's root has children. The tests poll with TestApp.Until, click
 * menu items and read the editor, output, licence banner and title. Recent files live in
 * settings.txt in the sample's folder, so a second window sees what the first one opened.
 */
using App.Core;
using App.Shell;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Tests;

public class MainWindowTests
{
    private static async Task<MainWindow> OpenAsync(string path, Action<MainWindow>? options = null)
    {
        var window = new MainWindow { InitialPath = path };
        // Options run before Show, so the initial node and view apply to the first load.
        options?.Invoke(window);
        window.Show();
        await TestApp.Until(() => window.Tree.ItemsSource is IEnumerable<TreeNode> roots && roots.First().Children.Count > 0, "the tree");
        return window;
    }

    [AvaloniaFact]
    public async Task OpensTheSampleShowsItsTreeAndRendersViews()
    {
        string sample = TestApp.Sample();
        var window = await OpenAsync(sample, w => { w.InitialNodeId = "o|Form1"; w.InitialView = "disassembly"; });
        await TestApp.Until(() => window.Editor.Text.Contains("00400"), "the disassembly");
        // Single requires exactly one root node.
        var root = ((IEnumerable<TreeNode>)window.Tree.ItemsSource!).Single();
        Assert.Equal("Form1.frm", root.Name);
        Assert.Contains(root.Children, folder => folder.Children.Any(o => o.Id == "o|Form1"));

        // The View menu holds one item per view.
        TestApp.Click(window.ViewMenu.Items.OfType<MenuItem>().Single(i => (string?)i.Header == "Source"));
        await TestApp.Until(() => window.Editor.Text.Contains("Option Explicit"), "the source preview");
        // Without a licence the source is a preview: its last line says the rest is reserved.
        Assert.Contains("réservées à la licence", window.Editor.Text.Split('\n').Last());
        window.Close();
    }

    [AvaloniaFact]
    public async Task RecentFilesAreKeptAcrossARestartAndAMissingOneIsDropped()
    {
        string sample = TestApp.Sample();
        string module = Path.Combine(Path.GetDirectoryName(sample)!, "Module1.bas");
        var first = await OpenAsync(sample);
        await first.LoadSourceAsync(module);
        first.Close();

        var second = new MainWindow();
        second.Show();
        await TestApp.Until(() => second.RecentMenu.IsVisible, "the recent menu");
        var entries = second.RecentMenu.Items.OfType<MenuItem>().Take(2).Select(i => (string)i.Header!).ToList();
        // The most recent file comes first, and the leading underscore marks the menu item's
        // access key.
        Assert.Equal(new[] { "_1  " + module, "_2  " + sample }, entries);

        // A recent file that is gone is dropped from the list when chosen, with a notice.
        File.Delete(module);
        // The first entry is the deleted module.
        TestApp.Click(second.RecentMenu.Items.OfType<MenuItem>().First());
        await TestApp.Until(() => second.OwnedWindows.OfType<NoticeDialog>().Any(), "the notice");
        second.OwnedWindows.OfType<NoticeDialog>().Single().Close();
        await TestApp.Until(() => !second.RecentMenu.Items.OfType<MenuItem>().Any(i => ((string)i.Header!).EndsWith(module)), "the list without it");
        // The dropped file is also gone from the saved settings.
        Assert.DoesNotContain(module, File.ReadAllText(Path.Combine(Path.GetDirectoryName(sample)!, "settings.txt")));
        second.Close();
    }

    [AvaloniaFact]
    public async Task ALicensedViewRefusedByTheGateRaisesTheLicenceBanner()
    {
        var window = await OpenAsync(TestApp.Sample(), w => { w.InitialNodeId = "o|Form1"; w.InitialView = "designer"; });
        await TestApp.Until(() => window.Editor.Text.Contains("Begin VB.Form"), "the designer view");
        // The designer view is shown without a licence, and no banner is raised.
        Assert.False(window.LicenceBanner.IsVisible);

        // The structure view is neither anonymous nor a preview view: without a licence it is refused.
        TestApp.Click(window.ViewMenu.Items.OfType<MenuItem>().Single(i => ((string?)i.Header)!.StartsWith("Structure")));
        await TestApp.Until(() => window.LicenceBanner.IsVisible, "the licence banner");
        Assert.Contains("Jeton de licence absent", window.LicenceBannerEngine.Text);
        Assert.Contains("licence", window.Editor.Text);
        // Without a licence the window title ends with "free".
        Assert.EndsWith("free", window.Title);

        // A node that does not offer the selected view switches to the first view it offers.
        var form = (TreeNode)window.Tree.SelectedItem!;
        await form.LoadChildrenAsync();
        window.Tree.SelectedItem = form.Children.Single(child => child.Name == "Form_Load");
        await TestApp.Until(() => window.Output.Text!.Contains("Form_Load: Structure is not served, showing Source."), "the view switch");
        await TestApp.Until(() => window.Editor.Text.Contains("Sub Form_Load"), "the procedure's source");
        window.Close();
    }
}
