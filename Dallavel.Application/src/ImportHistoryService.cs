/*
 * Stores a short JSON history of recent imports in the profile folder. Start records a job as
 * "running" and returns its id, and Finish rewrites that job as "completed" or "failed". Every
 * write goes through Update, which replaces the job by Id, sorts newest first, keeps 20 entries,
 * and saves through a temp file that is moved over the target. All access uses one reentrant lock.
 */
namespace Dallavel.Application;

public sealed record ImportJob(Guid Id, string FileName, DateTimeOffset StartedAt, string State, string? Error = null);

/// <summary>
/// Keeps a small audit of the most recent imports, with their file name and state.
/// </summary>
public sealed class ImportHistoryService
{
    private readonly string _path;
    private readonly object _gate = new();

    public ImportHistoryService(string profileRoot)
    {
        _path = Path.Combine(profileRoot, "import-history.json");
    }

    public IReadOnlyList<ImportJob> Load()
    {
        lock (_gate)
        {
            // No file yet means an empty history; a JSON null also yields an empty list.
            if (!File.Exists(_path)) return [];
            return System.Text.Json.JsonSerializer.Deserialize<List<ImportJob>>(File.ReadAllText(_path)) ?? [];
        }
    }

    public Guid Start(string fileName)
    {
        var job = new ImportJob(Guid.NewGuid(), fileName, DateTimeOffset.UtcNow, "running");
        Update(job);
        return job.Id;
    }

    public void Finish(Guid id, string? error = null)
    {
        lock (_gate)
        {
            // An unknown id is ignored silently, including a job that has already been trimmed out
            // of the newest 20.
            var current = Load().FirstOrDefault(j => j.Id == id);
            if (current is not null) Update(current with
            {
                State = error is null ? "completed" : "failed",
                Error = error
            });
        }
    }

    private void Update(ImportJob job)
    {
        lock (_gate)
        {
            // For example, with 20 stored jobs and one new start, the oldest entry by StartedAt is
            // dropped.
            var jobs = Load().Where(j => j.Id != job.Id).Append(job)
                .OrderByDescending(j => j.StartedAt)
                .Take(20)
                .ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(jobs));
                // The move replaces the file in one step, and finally removes the temp file if the
                // move did not happen.
                File.Move(temp, _path, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
