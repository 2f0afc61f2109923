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
        options?.Invoke(window);
        window.Show();
        await TestApp.Until(() => window.NodeTree.ItemsSource is IEnumerable<TreeNode> roots && roots.First().Children.Count > 0, "the tree");
        return window;
    }

    [AvaloniaFact]
    public async Task OpensTheSampleShowsItsTreeAndRendersViews()
    {
        string sample = TestApp.Sample();
        var window = await OpenAsync(sample, w => { w.InitialNodeId = "o|Form1"; w.InitialView = "disassembly"; });
        await TestApp.Until(() => window.CodeEditor.Text.Contains("00400"), "the disassembly");
        var root = ((IEnumerable<TreeNode>)window.NodeTree.ItemsSource!).Single();
        Assert.Equal("Form1.frm", root.Name);
        Assert.Contains(root.Children, folder => folder.Children.Any(o => o.Id == "o|Form1"));

        // The View menu (the LanguageMenu field) holds one item per view.
        TestApp.Click(window.LanguageMenu.Items.OfType<MenuItem>().Single(i => (string?)i.Header == "Source"));
        await TestApp.Until(() => window.CodeEditor.Text.Contains("Option Explicit"), "the source preview");
        // Without a licence the source is a preview: its last line says the rest is reserved.
        Assert.Contains("réservées à la licence", window.CodeEditor.Text.Split('\n').Last());
        window.Close();
    }
}
