/*
 * Installs a downloaded update from a separate helper process. PrepareHelper copies the app's
 * runtime files into a host folder and writes plan.json beside it. RunAsync, given that plan path,
 * verifies the signed manifest and archive again, extracts them into fresh staging and writes
 * ready.txt. It then waits for the parent to exit and swaps the files in with rollback. Meanwhile
 * WaitForReadyAsync polls the same folder: it succeeds on a matching ready.txt and fails on
 * result.txt or on the helper exiting. The update folder therefore holds plan.json, update.zip,
 * host, staging, backup, ready.txt and result.txt.
 */
using Dallavel.Application.Updates;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace Dallavel.Application.Updates;

public static class UpdateInstaller
{
    /// <summary>
    /// RunAsync passes this key to ValidateManifest, so the helper checks the manifest signature
    /// itself rather than relying on the parent's check.
    /// </summary>
    private const string UpdateSigningPublicKey = "UPDATE_SIGNING_PUBLIC_KEY_BASE64";

    /// <summary>The app's executable: Veldalio.exe on Windows, the apphost Veldalio elsewhere.</summary>
    private static readonly string ExecutableName = OperatingSystem.IsWindows() ? "Veldalio.exe" : "Veldalio";

    /// <summary>
    /// Copies only the target's top-level runtime files (.dll, .deps.json, .runtimeconfig.json and
    /// the executable) into directory/host, overwriting older copies; subfolders are not copied.
    /// The helper therefore runs from files outside the target it replaces. RunAsync accepts the
    /// plan only when directory is a subfolder of the profile's updates folder.
    /// </summary>
    public static string PrepareHelper(UpdatePlan plan, string directory)
    {
        var sourceFull = Path.GetFullPath(plan.TargetDirectory);
        var host = Path.Combine(directory, "host");
        Directory.CreateDirectory(host);
        foreach (var file in Directory.EnumerateFiles(sourceFull))
        {
            var name = Path.GetFileName(file);
            if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase) || name.Equals(ExecutableName, StringComparison.OrdinalIgnoreCase))
                File.Copy(file, Path.Combine(host, name), true);
        }
        File.WriteAllText(Path.Combine(directory, "plan.json"), JsonSerializer.Serialize(plan));
        return Path.Combine(host, ExecutableName);
    }
    public static async Task<int> RunAsync(string planPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(planPath))!;
        // Both stay null until their checks pass, so the catch block attempts a restart only once
        // a validated executable path exists.
        string? target = null;
        string? restart = null;
        try
        {
            // The prefix ends in a separator, so the plan folder must lie strictly inside updates.
            // The updates folder itself, or a sibling such as updates-old, fails the StartsWith
            // test.
            var trusted = DirectoryPrefix(Path.Combine(AppPaths.ProfileRoot, "updates"));
            if (!directory.StartsWith(trusted, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(planPath) != "plan.json") throw new InvalidDataException("Invalid update plan location");
            // A JSON null literal deserializes to null and is rejected as well.
            var plan = JsonSerializer.Deserialize<UpdatePlan>(await File.ReadAllTextAsync(planPath)) ?? throw new InvalidDataException("Invalid update plan");
            target = Path.GetFullPath(plan.TargetDirectory);
            var parentPath = Path.GetFullPath(plan.ParentExecutable);
            // The target must not be a drive root, the parent must be the executable inside it, and
            // the archive must be update.zip beside plan.json.
            if (target == Path.GetPathRoot(target) || !Path.Combine(target, ExecutableName).Equals(parentPath, StringComparison.OrdinalIgnoreCase) || !Path.GetFullPath(plan.ArchivePath).Equals(Path.Combine(directory, "update.zip"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid update target");
            // Re-verifies signed bytes and content; a compromised parent cannot substitute an unsigned executable/archive.
            var release = UpdateService.ValidateManifest(plan.SignedManifest, UpdateSigningPublicKey);
            // The archive on disk is checked for size and SHA-256 against the manifest just
            // verified with the helper's key, not against any value taken from plan.json.
            await UpdateService.VerifyArchiveAsync(plan.ArchivePath, release);
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(parentPath).FileVersion, out var installed) || Version.Parse(release.Version) <= installed)
                throw new InvalidDataException("Update downgrade or repeated install rejected");
            // A GUID-named folder gives every attempt its own staging, which ExtractChecked needs
            // because it refuses non-empty folders.
            var extracted = Path.Combine(directory, "extracted-" + Guid.NewGuid().ToString("N"));
            ExtractChecked(plan.ArchivePath, extracted);
            // The extracted executable is verified before any replacement. Wait for the parent so no file is locked; rollback restores partial copies if file locks remain.
            if (FileVersionInfo.GetVersionInfo(Path.Combine(extracted, ExecutableName)).FileVersion != release.Version) throw new InvalidDataException("Executable version does not match signed manifest");
            // Staged paths are checked for user data before ready.txt is written, so a package
            // that touches settings.json fails here rather than partway through the install.
            foreach (var staged in Directory.EnumerateFiles(extracted, "*", SearchOption.AllDirectories)) AssertInstallRelative(Path.GetRelativePath(extracted, staged));
            // Any failure from here on triggers the restart logic in the catch block.
            restart = parentPath;
            // WaitForReadyAsync polls for this file with this version. The parent then has two
            // minutes to exit; if it does not, the cancellation throws and no file is replaced.
            await File.WriteAllTextAsync(Path.Combine(directory, "ready.txt"), release.Version);
            try
            {
                // GetProcessById throws ArgumentException when no process has this id, and the
                // empty catch treats that as an already exited parent. A process with the id but a
                // different main module is rejected, so a reused id cannot stand in for the
                // parent.
                using var parent = Process.GetProcessById(plan.ParentProcessId);
                if (!string.Equals(parent.MainModule?.FileName, parentPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update parent process does not match target");
                using var exitTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                await parent.WaitForExitAsync(exitTimeout.Token);
            }
            catch (ArgumentException) { }
            // Backups go to directory/backup, outside the target, which InstallWithRollback
            // requires.
            InstallWithRollback(extracted, target, Path.Combine(directory, "backup"));
            await File.WriteAllTextAsync(Path.Combine(directory, "result.txt"), "installed");
            // The new executable starts with the target as its working directory, and the helper
            // returns without waiting for it.
            Process.Start(new ProcessStartInfo { FileName = parentPath, WorkingDirectory = target, UseShellExecute = false });
            return 0;
        }
        catch (Exception ex)
        {
            // Writing result.txt is best-effort; WaitForReadyAsync in the parent stops on this
            // file.
            try { await File.WriteAllTextAsync(Path.Combine(directory, "result.txt"), ex.Message); } catch { }
            // If rollback restored an old executable while the parent is somehow absent, start it best-effort.
            if (restart is not null && target is not null)
            {
                var executable = restart;
                var running = false;
                try
                {
                    // Looks for a live process with the app's process name whose main module is
                    // exactly this path. Errors while reading process details are swallowed and
                    // leave running false.
                    using var process = Process.GetProcessesByName("Veldalio").FirstOrDefault(process => !process.HasExited && string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase));
                    running = process is not null;
                }
                catch { }
                if (!running && File.Exists(executable))
                {
                    // --updates is passed only on this failure restart path.
                    try { Process.Start(new ProcessStartInfo { FileName = executable, Arguments = "--updates", WorkingDirectory = target, UseShellExecute = false }); }
                    catch { }
                }
            }
            return 1;
        }
    }
    /// <summary>
    /// Polls every 100 ms until two minutes pass or token fires, either of which throws
    /// OperationCanceledException. ready.txt is checked before helper exit, so a helper that wrote
    /// the matching version and then ended still counts as ready. A ready.txt holding another
    /// version keeps the loop polling.
    /// </summary>
    public static async Task WaitForReadyAsync(Process helper, string directory, string version, CancellationToken token = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        var ready = Path.Combine(directory, "ready.txt");
        while (true)
        {
            timeout.Token.ThrowIfCancellationRequested();
            if (File.Exists(ready) && await File.ReadAllTextAsync(ready, timeout.Token) == version) return;
            // A result.txt without a matching ready.txt means RunAsync failed before the ready
            // signal, during validation or extraction.
            if (helper.HasExited || File.Exists(Path.Combine(directory, "result.txt"))) throw new InvalidDataException("Update helper rejected the package");
            await Task.Delay(100, timeout.Token);
        }
    }
    /// <summary>
    /// Extracts with per-entry path checks, at most 10,000 entries and 3 GiB of declared
    /// uncompressed size, and requires the executable at the archive root. It stops at the first
    /// bad entry, leaving the files already extracted in the staging folder.
    /// </summary>
    public static void ExtractChecked(string archivePath, string directory)
    {
        var full = DirectoryPrefix(directory);
        // Always extract into a nonexistent or empty directory. A reused empty staging directory could otherwise retain stale but correctly signed files.
        if (Directory.Exists(full) && ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0 || Directory.EnumerateFileSystemEntries(full).Any()))
            throw new IOException("Update staging is not empty or is linked");
        Directory.CreateDirectory(full);
        using var archive = ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count > 10_000) throw new InvalidDataException("Update has too many files");
        const long MaxExpandedBytes = 3L * 1024 * 1024 * 1024;
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            // Backslashes are folded to slashes, so Windows-style names are checked and combined
            // the same way.
            var normalized = entry.FullName.Replace('\\', '/');
            // Rejects rooted names, any colon (such as a drive-qualified name), . or .. segments,
            // and segments ending in a space or dot or holding invalid file-name characters. It
            // also rejects entries carrying the DOS reparse-point attribute 0x400 and entries
            // whose Unix mode in the high 16 bits marks a symbolic link (0xA000). For example,
            // ../x.dll and C:/x.dll both fail.
            if (normalized.StartsWith('/') || normalized.Contains(':') || normalized.Split('/').Any(p => p is "." or ".." || p.EndsWith(' ') || p.EndsWith('.') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) || (entry.ExternalAttributes & 0x400) != 0 || ((entry.ExternalAttributes >> 16) & 0x0f000) == 0x0a000)
                throw new InvalidDataException("Unsafe update archive path");
            // After the segment checks, the full combined path must still stay under the prefix.
            // The prefix ends in a separator, so a sibling folder such as staging2 cannot match.
            var destination = Path.GetFullPath(Path.Combine(full, normalized));
            if (!destination.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update archive escapes staging directory");
            // entry.Length is the declared uncompressed size. The running sum lets the 3 GiB cap
            // cover the whole archive, and it is checked before each entry is written.
            expanded += entry.Length;
            if (expanded > MaxExpandedBytes) throw new InvalidDataException("Update expanded size limit exceeded");
            // Names ending in / are directory entries. Files get their parent folders created and
            // are extracted without overwrite, so a duplicate entry name throws.
            if (normalized.EndsWith('/')) Directory.CreateDirectory(destination);
            else { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); entry.ExtractToFile(destination, false); }
        }
        // Only a root-level executable counts; one in a subfolder does not satisfy this check.
        if (!File.Exists(Path.Combine(full, ExecutableName))) throw new InvalidDataException("Update lacks " + ExecutableName);
    }
    /// <summary>
    /// Copies every file under source into target, first moving any existing file to the matching
    /// path under backup; target files absent from source are left alone. afterFile receives the
    /// number of files handled so far. On any failure the recorded steps are undone in reverse,
    /// then the exception is rethrown.
    /// </summary>
    public static void InstallWithRollback(string source, string target, string backup, Action<int>? afterFile = null)
    {
        var targetPrefix = DirectoryPrefix(target);
        var sourcePrefix = DirectoryPrefix(source);
        var backupPrefix = DirectoryPrefix(backup);
        // Backup must lie outside target: with target C:\app, a backup at C:\app\backup fails, and
        // so does a source equal to the target.
        if (sourcePrefix == targetPrefix || backupPrefix.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid backup directory");
        // Each entry holds where the new file went, where the old one was saved and whether an old
        // one existed, which is all the rollback needs.
        var backedUp = new List<(string Destination, string Backup, bool Existed)>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(sourcePrefix, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(sourcePrefix, file);
                AssertInstallRelative(relative);
                var destination = Path.GetFullPath(Path.Combine(targetPrefix, relative));
                var saved = Path.GetFullPath(Path.Combine(backupPrefix, relative));
                if (!destination.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase) || !saved.StartsWith(backupPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid install path");
                // Walks from the destination's folder up to the target folder itself, using the
                // prefix without its trailing separator. Any existing folder on that path that is
                // a reparse point, such as a junction or symlink, is rejected.
                for (var parent = Path.GetDirectoryName(destination); parent is not null && parent.StartsWith(targetPrefix.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
                    if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Update target includes a link");
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!); Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                var existed = File.Exists(destination); if (existed) File.Move(destination, saved);
                // The step is recorded right after the move, so a failing copy on the next line is
                // still undone.
                backedUp.Add((destination, saved, existed));
                File.Copy(file, destination);
                afterFile?.Invoke(backedUp.Count);
            }
        }
        catch
        {
            // Each new copy is deleted, and the original is moved back only where Existed is true;
            // files that were new are simply removed.
            foreach (var item in backedUp.AsEnumerable().Reverse()) { if (File.Exists(item.Destination)) File.Delete(item.Destination); if (item.Existed) File.Move(item.Backup, item.Destination); }
            // The partial update is unsafe to run; rethrow so the caller can restart the known-good executable.
            throw;
        }
    }
    /// <summary>
    /// Returns the full path with exactly one trailing separator, so C:\app and C:\app\ both become
    /// C:\app\. StartsWith tests then match whole folder names.
    /// </summary>
    private static string DirectoryPrefix(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    /// <summary>
    /// Throws for paths that would replace user data. A path outside engines fails if any segment
    /// is recordings, license, chats or models, and settings.json or .folders-meta.json fails
    /// anywhere; case is ignored. For example, models/a.bin fails, engines/models/a.bin passes and
    /// engines/settings.json fails.
    /// </summary>
    private static void AssertInstallRelative(string relative)
    {
        var first = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        if (!first.Equals("engines", StringComparison.OrdinalIgnoreCase) && relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(p => p.Equals("recordings", StringComparison.OrdinalIgnoreCase) || p.Equals("license", StringComparison.OrdinalIgnoreCase) || p.Equals("chats", StringComparison.OrdinalIgnoreCase) || p.Equals("models", StringComparison.OrdinalIgnoreCase)) || Path.GetFileName(relative).Equals("settings.json", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(relative).Equals(".folders-meta.json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Update attempts to replace user data");
    }
}
