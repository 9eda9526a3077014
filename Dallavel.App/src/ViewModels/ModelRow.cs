/*
 * View-model for one Whisper model row. Apply turns a ModelInfo snapshot into observable display
 * text and flags. ReportProgress writes live download figures. The commands download, cancel,
 * verify and delete through the shared WhisperModelManager, always by Name. The _holdStatus flag
 * lets a verdict set by Fetch or Verify survive later Apply calls, until the next command clears
 * it.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.Application;
using Dallavel.App.Platform;

namespace Dallavel.App.ViewModels;

public partial class ModelRow : ObservableObject
{
    /// <summary>
    /// Shared manager; every command addresses this model through it by Name.
    /// </summary>
    private readonly WhisperModelManager _mgr;
    [ObservableProperty] private bool _downloading;
    [ObservableProperty] private bool _downloaded;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _canDownloadGpuFormat;

    public string Name { get; }
    public string DisplayName => WhisperModelManager.DisplayNameOf(Name);
    [ObservableProperty] private string _sizeText = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _downloadGpuLabel = "";
    // A verification or download verdict stays on the row until the next action on it.
    private bool _holdStatus;

    public ModelRow(WhisperModelManager mgr, ModelInfo info)
    {
        _mgr = mgr; Name = info.Name; Apply(info);
    }

    public void Apply(ModelInfo info)
    {
        Downloaded = info.State == ModelState.Downloaded;
        Downloading = info.State == ModelState.Downloading;
        // GPU handling applies only when the model has a GPU file (GpuBytes > 0) and the manager
        // wants that format for this name.
        var gpu = info.GpuBytes > 0 && WhisperModelManager.WantsGpuFormat(Name);
        // The GPU file's size is shown only while no CPU file is on disk; otherwise the expected
        // size is shown. For example, GpuBytes 1,540,000,000 with CpuDownloaded false gives "1.5
        // GB".
        SizeText = FormatBytes(gpu && !info.CpuDownloaded ? info.GpuBytes : info.ExpectedBytes);
        // The GPU download is offered only as an extra: the CPU file is present, the GPU file is
        // absent and nothing is downloading.
        CanDownloadGpuFormat = gpu && !Downloading && info.CpuDownloaded && !info.GpuDownloaded;
        DownloadGpuLabel = LocalizationService.T("下载 GPU 版 · " + FormatBytes(info.GpuBytes),
            "Download for GPU · " + FormatBytes(info.GpuBytes));
        // While downloading, ReportProgress owns Progress and StatusText; resetting them here
        // would wipe the live figures, as it would a held verdict.
        if (!Downloading && !_holdStatus)
        {
            Progress = 0;
            // The suffix names the formats on disk. It is empty when the model has no GPU file or
            // neither format is downloaded.
            var formats = info.GpuBytes == 0 ? ""
                : info.CpuDownloaded && info.GpuDownloaded
                    ? LocalizationService.T(" · CPU 版 + GPU 版", " · CPU + GPU formats")
                    : info.GpuDownloaded
                        ? LocalizationService.T(" · GPU 版", " · GPU format")
                        : info.CpuDownloaded
                            ? LocalizationService.T(" · CPU 版", " · CPU format") : "";
            // A downloaded model shows its verification state and size on disk. Otherwise a
            // partial file offers a resume, and with no partial file it reads as not downloaded.
            StatusText = Downloaded
                ? (info.Verified
                    ? LocalizationService.T("完整性已验证", "Integrity verified")
                    : LocalizationService.T("已下载，首次使用前将校验", "Downloaded; verified before first use"))
                    + " · " + FormatBytes(info.OnDiskBytes) + formats
                : info.PartialBytes > 0
                    ? LocalizationService.T("可继续下载 · " + FormatBytes(info.PartialBytes), "Resume available · " + FormatBytes(info.PartialBytes))
                    : LocalizationService.T("未下载", "Not downloaded");
        }
    }

    /// <summary>
    /// Decimal units: 466,000,000 bytes gives "466 MB", and 2,900,000,000 gives "2.9 GB".
    /// </summary>
    static string FormatBytes(long bytes) => bytes >= 1_000_000_000
        ? $"{bytes / 1e9:0.0} GB"
        : $"{bytes / 1e6:0} MB";

    public void ReportProgress(long done, long total)
    {
        Downloading = true;
        // With an unknown total (0), Progress keeps its last value and only the bytes done are
        // shown. For example, done 250,000,000 of 500,000,000 gives 0.5 and "250 MB / 500 MB".
        if (total > 0) Progress = (double)done / total;
        StatusText = total > 0
            ? $"{LocalizationService.T("下载中", "Downloading")} {FormatBytes(done)} / {FormatBytes(total)}"
            : LocalizationService.T("下载中", "Downloading") + " " + FormatBytes(done);
    }

    [RelayCommand]
    private Task Download() => Fetch(WhisperModelManager.WantsGpuFormat(Name));

    [RelayCommand]
    private Task DownloadGpu() => Fetch(true);

    private async Task Fetch(bool gpuFormat)
    {
        // Clearing the hold lets Apply refresh the status again.
        _holdStatus = false;
        try
        {
            await _mgr.DownloadAsync(Name, gpuFormat);
        }
        catch (OperationCanceledException)
        {
            // A cancelled download reads as paused and is held so Apply does not replace it.
            StatusText = LocalizationService.T("已暂停，可继续下载", "Paused; download can resume");
            _holdStatus = true;
        }
        catch (Exception e)
        {
            StatusText = LocalizationService.T("下载失败：", "Download failed: ") + e.Message;
            _holdStatus = true;
        }
    }

    [RelayCommand]
    private void CancelDownload() => _mgr.Cancel(Name);

    public string VerifyLabel => LocalizationService.T("校验", "Verify");

    [RelayCommand]
    private async Task Verify()
    {
        _holdStatus = false;
        try
        {
            // Set before the await so the row shows work in progress.
            StatusText = LocalizationService.T("正在校验…", "Verifying…");
            var valid = await _mgr.VerifyAsync(Name);
            StatusText = valid
                ? LocalizationService.T("完整性已验证", "Integrity verified")
                : LocalizationService.T("校验失败，请重新下载", "Verification failed. Download again.");
        }
        catch (Exception e) { StatusText = e.Message; }
        // Reached after both success and error, so either verdict is held.
        _holdStatus = true;
    }

    [RelayCommand]
    private void Delete()
    {
        // Drops any held verdict so the next Apply shows the fresh state; an error message set
        // here is not held.
        _holdStatus = false;
        try { _mgr.Delete(Name); }
        catch (Exception e) { StatusText = e.Message; }
    }
}
