namespace Dallavel.Transcription;

/// <summary>The processor's physical cores, which is how many threads decoding uses.</summary>
public static class CpuTopology
{
    static readonly Lazy<int> Cores = new(Count);

    public static int PhysicalCores => Cores.Value;

    static int Count()
    {
        // Linux lists one (physical id, core id) pair per hardware thread; SMT siblings share it.
        try
        {
            if (OperatingSystem.IsLinux())
            {
                var cores = new HashSet<(string, string)>();
                string physical = "0";
                foreach (var line in File.ReadLines("/proc/cpuinfo"))
                {
                    var parts = line.Split(':', 2);
                    if (parts.Length < 2) continue;
                    var key = parts[0].Trim();
                    if (key == "physical id") physical = parts[1].Trim();
                    else if (key == "core id") cores.Add((physical, parts[1].Trim()));
                }
                if (cores.Count > 0) return Math.Min(cores.Count, Environment.ProcessorCount);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return Environment.ProcessorCount;
    }
}
