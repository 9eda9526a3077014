using Avalonia;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Application.Updates;
using Dallavel.Core.Storage;

namespace Dallavel.App;

static class Program
{
    /// <summary>Runs the update helper: the copy of the app that installs a staged release.</summary>
    internal const string ApplyUpdateOption = "--apply-update";

    /// <summary>Starts the library driven by a script of steps (PerfProbe).</summary>
    const string PerfOption = "--perf";

    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == ApplyUpdateOption)
            return UpdateInstaller.RunAsync(args[1]).GetAwaiter().GetResult();

        // Before anything touches the profile.
        App.FolderMoves = DataFolders.MigrateUserFolders();

        int perf = Array.IndexOf(args, PerfOption);
        if (perf >= 0 && perf + 1 < args.Length) PerfProbe.ScriptPath = args[perf + 1];

        // A second launch for the same profile shows the running instance's panel and ends.
        App.SingleInstance = SingleInstanceService.TryAcquire(AppPaths.ProfileRoot);
        if (App.SingleInstance is null) return 0;
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
        }
        finally
        {
            App.SingleInstance.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
