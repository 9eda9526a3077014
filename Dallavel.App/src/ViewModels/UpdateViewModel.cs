/*
 * Drives the app's self-update flow on Windows. It checks a release feed through UpdateService,
 * downloads a verified archive and records it in pending.json, then starts a helper process that
 * installs once this process exits. CheckIfStale is the background entry point: it reloads any
 * staged update once, runs a silent check when the schedule is due, and may then start an
 * automatic install. Check, Install, Cancel and Notes are the UI commands. Busy stops checks and
 * installs from overlapping, and each run creates its own _cts, so Cancel reaches only the current
 * run. Store-managed editions skip all of this and only open the store.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Application.Updates;

namespace Dallavel.App.ViewModels;

public partial class UpdateViewModel : ObservableObject
{
    private readonly UpdateService _service;
    private readonly Func<bool> _allowNetwork;
    private readonly Func<Task<bool>> _confirmExit;
    private readonly Action _exit;
    /// <summary>
    /// These are evaluated on every call, so a settings change takes effect at the next
    /// CheckIfStale without rebuilding the view model.
    /// </summary>
    private readonly Func<bool> _automatic, _automaticInstall, _canAutoInstall;
    /// <summary>
    /// When supplied, the lease it returns is held for the whole install run and disposed when
    /// InstallCore returns.
    /// </summary>
    private readonly Func<IDisposable>? _idleLease;
    private readonly UpdateSchedule _schedule;
    private readonly bool _storeManaged;
    private readonly Action _openStore;
    private readonly string _pendingPath;
    private string? _stagedArchive;               // verified, ready to install
    private bool _pendingLoaded;
    /// <summary>
    /// Starts at the default minimum value, so the first automatic install is never delayed. It is
    /// set six hours ahead after any failed install.
    /// </summary>
    private DateTimeOffset _retryInstallAfter;
    /// <summary>
    /// Holds the signed manifest of a release whose install failed. That release is excluded from
    /// automatic installs, but a manual install can still try it.
    /// </summary>
    private string? _blockedAutomaticManifest;
    private CancellationTokenSource? _cts;

    public UpdateViewModel(UpdateService service, Func<bool> allowNetwork,
        Func<Task<bool>> confirmExit, Action exit,
        Func<bool>? automatic = null, Func<bool>? automaticInstall = null,
        Func<bool>? canAutoInstall = null, Func<IDisposable>? idleLease = null,
        string? updateRoot = null, bool? storeManaged = null, Action? openStore = null)
    {
        _service = service;
        _allowNetwork = allowNetwork;
        _confirmExit = confirmExit;
        _exit = exit;
        // By default, background checks are on, and automatic installs are off unless both install
        // callbacks are supplied.
        _automatic = automatic ?? (() => true);
        _automaticInstall = automaticInstall ?? (() => false);
        _canAutoInstall = canAutoInstall ?? (() => false);
        _idleLease = idleLease;
        _storeManaged = storeManaged ?? PackageIdentity.IsPackaged;
        _openStore = openStore ?? (() => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("ms-windows-store://downloadsandupdates")
                { UseShellExecute = true }));
        updateRoot ??= Path.Combine(AppPaths.ProfileRoot, "updates");
        _schedule = new UpdateSchedule(Path.Combine(updateRoot, "last-attempt.txt"));
        _pendingPath = Path.Combine(updateRoot, "pending.json");
        StatusText = _storeManaged
            ? LocalizationService.T("此版本由 Microsoft Store 管理更新。", "Microsoft Store manages updates for this edition.")
            : LocalizationService.T("点击检查更新。", "Check for available updates.");
    }

    [ObservableProperty] private string _statusText = "";
    /// <summary>
    /// CanInstall reads both Busy and Release, so each of them raises change notification for it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanInstall))]
    private bool _busy;
    [ObservableProperty] private double _progress;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasUpdate))]
    [NotifyPropertyChangedFor(nameof(CanInstall))]
    [NotifyPropertyChangedFor(nameof(LatestVersion))]
    private UpdateRelease? _release;
    public string InstalledVersion => AppVersion.File;
    public bool StoreManaged => _storeManaged;
    public string LatestVersion => Release?.DisplayVersion ?? "";
    public bool HasUpdate => Release is not null;
    public bool CanInstall => HasUpdate && !Busy;
    public event Action? UpdateAvailable;

    public async Task CheckIfStale()
    {
        if (_storeManaged) return;
        if (Busy || !_allowNetwork() || !_automatic()) return;
        LoadPending();
        // A silent check runs only when the schedule is due and either nothing is staged or the
        // staged release is the blocked one. A usable staged update therefore suppresses checks,
        // while a blocked one can still be replaced by a newer release.
        if ((_stagedArchive is null || _blockedAutomaticManifest == Release?.SignedManifest)
            && _schedule.IsDue())
            await CheckCore(silent: true);
        // Busy is checked again because the check above may still be in progress from a UI
        // command.
        if (Release is not null && _automaticInstall() && _blockedAutomaticManifest != Release.SignedManifest
            && DateTimeOffset.UtcNow >= _retryInstallAfter && !Busy)
            await InstallCore(automatic: true);
    }
    private void LoadPending()
    {
        if (_pendingLoaded) return;
        // The flag is set before any reading, so a corrupt file is handled once and not reread on
        // later calls.
        _pendingLoaded = true;
        if (!File.Exists(_pendingPath)) return;
        try
        {
            // The limit is 1024 × 1024 + 8 × 1024 = 1,056,768 bytes; anything larger counts as
            // corrupt.
            if (new FileInfo(_pendingPath).Length > 1024 * 1024 + 8 * 1024)
                throw new InvalidDataException();
            var p = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(_pendingPath))
                ?? throw new InvalidDataException();
            var root = Path.GetFullPath(Path.GetDirectoryName(_pendingPath)!);
            var archive = Path.GetFullPath(p.Archive);
            var work = Path.GetDirectoryName(archive)!;
            // The archive must be exactly <updates>/<32 hex digit guid>/update.zip, with a work
            // directory that is not a reparse point. For example, updates/update.zip fails because
            // its parent's parent is not the updates root.
            if (Path.GetDirectoryName(work) != root || Path.GetFileName(archive) != "update.zip"
                || !Guid.TryParseExact(Path.GetFileName(work), "N", out _)
                || (Directory.Exists(work) && File.GetAttributes(work).HasFlag(FileAttributes.ReparsePoint)))
                throw new InvalidDataException();
            var m = _service.VerifyRelease(p.Manifest);   // re-verify — nothing trusted on disk
            // A release that is not newer than the running build, or whose archive is gone, is
            // discarded together with its record.
            if (Version.Parse(m.Version) <= Version.Parse(InstalledVersion) || !File.Exists(archive))
            {
                File.Delete(_pendingPath);                // stale or already installed
                return;
            }
            Release = m; _stagedArchive = archive;
            StatusText = LocalizationService.T("更新已验证，等待安装。", "Update verified; waiting for installation.");
            var result = Path.Combine(Path.GetDirectoryName(archive)!, "result.txt");
            // A result.txt in the work directory holding anything other than "installed" marks the
            // last install of this release as failed, which blocks automatic retries.
            if (File.Exists(result) && File.ReadAllText(result) != "installed")
            {
                _blockedAutomaticManifest = m.SignedManifest;
                StatusText = LocalizationService.T(
                    "上次更新安装失败，当前版本已保留。请检查更新后重试。",
                    "The previous update failed; your current version was preserved. Check for updates and try again.");
            }
        }
        catch
        {
            File.Delete(_pendingPath);                    // corrupt is treated as absent
        }
    }

    [RelayCommand]
    private Task Check() => CheckCore(silent: false);

    private async Task CheckCore(bool silent)
    {
        // A manual check opens the store's downloads page; a silent check in a store edition does
        // nothing.
        if (_storeManaged)
        {
            if (!silent)
            {
                try
                {
                    _openStore();
                }
                catch
                {
                    StatusText = LocalizationService.T("请打开 Microsoft Store 的下载页面检查更新。",
                        "Open Downloads in Microsoft Store to check for updates.");
                }
            }
            return;
        }
        if (Busy) return;
        Busy = true; Progress = 0;
        _cts = new CancellationTokenSource();
        StatusText = LocalizationService.T("正在检查更新…", "Checking for updates…");
        try
        {
            // The attempt is recorded before the network call, so failed or canceled checks still
            // push back the next scheduled check.
            _schedule.MarkAttempt();
            var release = await _service.CheckAsync(Version.Parse(InstalledVersion),
                LocalizationService.IsEnglish ? "en" : "zh", _cts.Token);
            // If the feed now offers a different release, or none, the staged archive no longer
            // matches. It is dropped so that Install downloads again.
            if (release?.SignedManifest != Release?.SignedManifest && _stagedArchive is not null)
            {
                _stagedArchive = null; File.Delete(_pendingPath);
            }
            Release = release;
            StatusText = Release is null
                ? LocalizationService.T("已是最新 Windows 版本。", "You have the latest Windows version.")
                : LocalizationService.T($"发现新版本 {Release.DisplayVersion}。",
                    $"Update available: {Release.DisplayVersion}.");
            // The UpdateAvailable event fires only for silent checks that will not lead to an
            // automatic install, and it is posted to the UI thread.
            if (silent && Release is not null && !_automaticInstall())
                Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdateAvailable?.Invoke());
            return;
        }
        catch (CloudBlockedException)
        {
            StatusText = LocalizationService.T("本地模式下不会联网检查更新。",
                "Local-only mode blocks update checks.");
            return;
        }
        catch (OperationCanceledException)
        {
            StatusText = LocalizationService.T("检查已取消或超时。", "Check canceled or timed out.");
            return;
        }
        catch (InvalidDataException)
        {
            StatusText = LocalizationService.T("更新签名或清单无效，已拒绝该更新。",
                "Invalid update signature or manifest. Update rejected.");
            return;
        }
        catch
        {
            StatusText = LocalizationService.T("无法取得 Windows 更新清单，请稍后重试。",
                "Could not retrieve the Windows update feed. Try again later.");
            return;
        }
        finally
        {
            // Busy is cleared on every path, including the early returns in the try and catch
            // blocks, so later checks are not locked out.
            Busy = false;
            _cts.Dispose(); _cts = null;
        }
    }
    [RelayCommand]
    private Task Install() => InstallCore(automatic: false);

    /// <summary>
    /// Downloads the release unless a verified one is staged, asks to quit (a manual install), then
    /// hands over to the helper copy of the app, which installs once this process has exited.
    /// </summary>
    private async Task InstallCore(bool automatic)
    {
        if (_storeManaged || Release is not { } release || Busy) return;
        // Automatic installs also need the caller's readiness callback, which by default always
        // refuses.
        if (automatic && !_canAutoInstall()) return;
        using var lease = _idleLease?.Invoke();
        Busy = true; Progress = 0;
        _cts = new CancellationTokenSource();
        try
        {
            if (_stagedArchive is null)
            {
                StatusText = LocalizationService.T("正在下载更新…", "Downloading the update…");
                // A fresh guid directory under the updates root matches the layout that
                // LoadPending accepts on the next start.
                var work = Path.Combine(Path.GetDirectoryName(_pendingPath)!, Guid.NewGuid().ToString("N"));
                var archive = await _service.DownloadAsync(release, work,
                    new Progress<double>(p => Progress = p), _cts.Token);
                // The pending record is written only after DownloadAsync returns, so a restart can
                // reuse the staged archive without downloading again.
                File.WriteAllText(_pendingPath, JsonSerializer.Serialize(new PendingUpdate(archive, release.SignedManifest)));
                _stagedArchive = archive;
            }
            StatusText = LocalizationService.T("更新已验证，等待安装。", "Update verified; waiting for installation.");
            // Declining the exit prompt leaves the archive staged; the finally block clears Busy
            // so the user can install later.
            if (!automatic && !await _confirmExit()) return;
            var directory = Path.GetDirectoryName(_stagedArchive)!;
            // The plan passes this app's base directory, the staged archive, the signed manifest
            // and this process's id and path to the helper, which is prepared inside the work
            // directory.
            var helper = UpdateInstaller.PrepareHelper(new UpdatePlan(AppContext.BaseDirectory, _stagedArchive,
                release.SignedManifest, Environment.ProcessId, Environment.ProcessPath!), directory);
            StatusText = LocalizationService.T("正在安装更新…", "Installing the update…");
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper)
            {
                ArgumentList = { Program.ApplyUpdateOption, Path.Combine(directory, "plan.json") },
                UseShellExecute = false,
            })!;
            // This process calls _exit only after the helper reports ready; a failure or
            // cancellation while waiting leaves the current version running.
            await UpdateInstaller.WaitForReadyAsync(process, directory, release.Version, _cts.Token);
            _exit();
        }
        catch (OperationCanceledException)
        {
            StatusText = LocalizationService.T("更新已取消。", "Update canceled.");
        }
        catch
        {
            StatusText = LocalizationService.T("更新安装失败，当前版本已保留。",
                "The update could not be installed; your current version was kept.");
            // An automatic attempt is not repeated for this release; a manual install still is.
            if (automatic) _blockedAutomaticManifest = release.SignedManifest;
            // The delay is set after manual failures as well, but only CheckIfStale reads it.
            _retryInstallAfter = DateTimeOffset.UtcNow.AddHours(6);
        }
        finally
        {
            Busy = false;
            _cts.Dispose(); _cts = null;
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void Notes()
    {
        if (Release?.NotesUrl is null) return;
        var lang = LocalizationService.IsEnglish ? "en" : "zh";
        // Setting Query replaces any query already present in the notes URL with the current UI
        // language.
        var b = new UriBuilder(Release.NotesUrl) { Query = "lang=" + lang };
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(b.Uri.AbsoluteUri)
            { UseShellExecute = true });
    }
    /// <summary>
    /// This is the shape of pending.json. LoadPending re-verifies Manifest with the service rather
    /// than trusting the file.
    /// </summary>
    private sealed record PendingUpdate(string Archive, string Manifest);
}
