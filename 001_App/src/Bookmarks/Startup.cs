using App.Core;
using Avalonia;
using App.Icons;

namespace Bookmarks;

/// <summary>
/// The program's start: a tool word as first argument runs that command-line tool with the whole
/// argument list; anything else starts the window.
/// </summary>
internal static class Startup
{
    [STAThread]
    public static int Main(string[] args)
    {
        string word = args.Length > 0 ? args[0] : "";
        switch (word)
        {
            case "cfg": return ReportRunner.RunAsync(args).GetAwaiter().GetResult();
            case "probe": return App.Core.Program.RunAsync(args).GetAwaiter().GetResult();
            case "xref": return XrefReport.RunAsync(args).GetAwaiter().GetResult();
            case "rename": return RenameWorkflow.RunAsync(args).GetAwaiter().GetResult();
            case "notices": return NoticeAudit.Run(args);
        }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<ReFormerApp>().UsePlatformDetect().WithInterFont().LogToTrace();
}
