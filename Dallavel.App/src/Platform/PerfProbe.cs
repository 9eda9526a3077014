using System.Diagnostics;
using Avalonia.Threading;
using Dallavel.App.ViewModels;
using Dallavel.App.Windows;

namespace Dallavel.App.Platform;

/// <summary>
/// Developer tool: drives the library from a script, one "verb argument" step a line (blank lines
/// and lines starting with # are skipped; "wait N" pauses N milliseconds), times each step and
/// writes "verb argument => result (ms)" lines to the script's path plus ".out", then quits.
/// </summary>
static class PerfProbe
{
    /// <summary>Set by Main from the command line; null for a normal start.</summary>
    public static string? ScriptPath { get; set; }

    public static async Task RunAsync(HistoryViewModel vm, string scriptPath, Action quit, HistoryWindow? window)
    {
        var output = new List<string>();
        try
        {
            foreach (var raw in await File.ReadAllLinesAsync(scriptPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                int space = line.IndexOf(' ');
                string verb = space < 0 ? line : line[..space];
                string argument = space < 0 ? "" : line[(space + 1)..].Trim();
                var watch = Stopwatch.StartNew();
                string? result;
                if (verb == "wait")
                {
                    await Task.Delay(int.Parse(argument));
                    result = null;
                }
                else
                {
                    result = vm.ProbeStep(verb, argument);
                    // Lets the window lay out what the step changed before the time is taken.
                    await Dispatcher.UIThread.InvokeAsync(() => window?.UpdateLayout(), DispatcherPriority.Background);
                }
                output.Add($"{line} => {result ?? "-"} ({watch.ElapsedMilliseconds} ms)");
            }
        }
        catch (Exception ex)
        {
            output.Add("failed: " + ex.Message);
        }
        File.WriteAllLines(scriptPath + ".out", output);
        foreach (var line in output) Console.WriteLine(line);
        quit();
    }
}
