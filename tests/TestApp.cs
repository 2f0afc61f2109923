using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Bookmarks;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Tests.TestApp))]
// The windows share one UI thread and the tools share the console: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The program's own application, on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<ReFormerApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>A fresh copy of the sample program (Form1.frm, its .frx, Module1.bas) in a folder of its own.</summary>
    public static string Sample(string file = "Form1.frm")
    {
        string folder = Path.Combine(Path.GetTempPath(), "jallanex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string source in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
            File.Copy(source, Path.Combine(folder, Path.GetFileName(source)));
        // Settings, recent files, bookmarks and the machine id stay beside the sample.
        SettingsStore.TestStorePath = Path.Combine(folder, "settings.txt");
        return Path.Combine(folder, file);
    }

    /// <summary>Clicks a menu item or button the way a user does.</summary>
    public static void Click(Avalonia.Interactivity.Interactive item)
        => item.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(item is Avalonia.Controls.MenuItem ? Avalonia.Controls.MenuItem.ClickEvent : Avalonia.Controls.Button.ClickEvent));

    /// <summary>Runs the UI jobs until the condition holds (the engine answers asynchronously).</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        for (int i = 0; i < 1000 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(condition(), "timed out waiting for " + what);
    }
}
