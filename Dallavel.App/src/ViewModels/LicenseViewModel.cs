/*
 * Backs the licensing page: computed properties read the license service's current state and
 * localized text, while commands run refresh, activation, transfer, deactivation and purchase
 * flows. Each async command returns at once if Busy is set, so only one runs at a time. Once it
 * sets Busy itself, it ends by clearing Busy and calling RefreshProperties so every derived
 * property is re-read. Network permission is asked through a delegate on each command, and a
 * blocked online action only sets Message. State changes raised by the service are posted to the
 * UI thread before properties are refreshed.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application.Licensing;

namespace Dallavel.App.ViewModels;

/// The licensing page.
public partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseService _license;
    /// <summary>
    /// Invoked on every command rather than cached, so a change to the local-only setting applies
    /// without rebuilding this view model.
    /// </summary>
    private readonly Func<bool> _allowNetwork;

    /// <summary>
    /// The NotifyPropertyChangedFor attributes raise change events for dependent computed
    /// properties when the generated property is set; without them ShowMessage, CanActivate,
    /// ShowActivation and KeyEntryLabel would go stale in the view.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMessage))] private string? _message;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanActivate))] private bool _busy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanActivate))] private string _keyInput = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowActivation)), NotifyPropertyChangedFor(nameof(KeyEntryLabel))] private bool _showKeyEntry;
    /// <summary>
    /// Set when activation reports the key is bound to another device; the view then shows
    /// TransferMessage and waits for ConfirmTransfer or CancelTransfer.
    /// </summary>
    [ObservableProperty] private bool _transferPending;
    [ObservableProperty] private string? _transferMessage;
    /// <summary>
    /// Arms a two-step deactivation: Deactivate sets it, and only ConfirmDeactivation calls the
    /// service.
    /// </summary>
    [ObservableProperty] private bool _deactivationPending;

    /// <summary>
    /// Raised only by Done, and only while no command is running.
    /// </summary>
    public event Action? Completed;

    public LicenseViewModel(LicenseService license, Func<bool> allowNetwork)
    {
        _license = license;
        _allowNetwork = allowNetwork;
        // The handler is posted rather than run directly, so property notifications reach the view
        // on the UI thread even if the service raises Changed from another thread.
        license.Changed += _ => Dispatcher.UIThread.Post(RefreshProperties);
        LocalizationService.LanguageChanged += RefreshProperties;
    }

    /// <summary>
    /// Re-raises change events for every property computed from license state or language, since
    /// none of them are backed by fields the toolkit could track.
    /// </summary>
    private void RefreshProperties()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(ShowActivation));
        OnPropertyChanged(nameof(Email));
        foreach (var property in new[] { nameof(ShowRefresh), nameof(RefreshLabel), nameof(ShowTrialExplanation),
                                         nameof(DoneLabel), nameof(ManageLabel), nameof(ManageHint),
                                         nameof(KeyEntryLabel), nameof(LicensedHint), nameof(StatusGlyph),
                                         nameof(DeactivationHint), nameof(ConfirmDeactivationLabel) })
            OnPropertyChanged(property);
    }

    public bool IsLicensed => _license.State.IsLicensed;

    /// <summary>
    /// True when unlicensed, or when a licensed user has opened key entry to change keys.
    /// </summary>
    public bool ShowActivation => !IsLicensed || ShowKeyEntry;

    public bool ShowMessage => !string.IsNullOrWhiteSpace(Message);

    public bool CanActivate => !Busy && !string.IsNullOrWhiteSpace(KeyInput);

    /// <summary>
    /// Offered only when a network check can change the outcome; for example, TrialEnded or Revoked
    /// gives false because only a new key helps.
    /// </summary>
    public bool ShowRefresh => !IsLicensed
        && _license.State.Status is LicenseStatus.Unknown or LicenseStatus.Expired or LicenseStatus.NotLicensed;

    public bool ShowTrialExplanation => _license.State.Status
        is LicenseStatus.Trialing or LicenseStatus.TrialEnded or LicenseStatus.NotLicensed;

    public string RefreshLabel => _license.State.Status == LicenseStatus.NotLicensed
        ? LocalizationService.T("开始免费试用", "Start free trial")
        : LocalizationService.T("重新验证授权", "Verify license again");

    public string DoneLabel => LocalizationService.T("完成", "Done");

    public string ManageLabel => LocalizationService.T("管理授权", "Manage license");

    public string ManageHint => LocalizationService.T(
        "换新电脑时，先在这里解绑，再到新电脑输入同一个授权码。",
        "To move to another computer, deactivate here first, then enter the same key there.");

    public string KeyEntryLabel => ShowKeyEntry
        ? LocalizationService.T("收起", "Hide")
        : LocalizationService.T("更换授权码", "Change license key");

    public string LicensedHint => LocalizationService.T(
        "此设备可正常使用 Veldalio。",
        "Veldalio is ready to use on this device.");

    /// <summary>
    /// Licensed gives a check mark, Trialing a clock, and every other status, including Unknown, an
    /// exclamation mark.
    /// </summary>
    public string StatusGlyph => IsLicensed ? "✓" : _license.State.Status == LicenseStatus.Trialing ? "◷" : "!";

    public string DeactivationHint => LocalizationService.T(
        "解绑后此设备将不再授权。录音和配置会保留，你可以在另一台电脑激活同一个授权码。",
        "This device will lose its license. Recordings and settings remain; you can activate the same key on another computer.");

    public string ConfirmDeactivationLabel => LocalizationService.T("确认解绑", "Deactivate this device");

    public string Email => _license.State.Email ?? "";

    /// <summary>
    /// Trial text reads TrialDaysLeft on each access, so it stays current as long as
    /// RefreshProperties is raised.
    /// </summary>
    public string StatusText => _license.State.Status switch
    {
        LicenseStatus.Trialing => LocalizationService.T($"试用中，还剩 {_license.TrialDaysLeft} 天", $"Trial — {_license.TrialDaysLeft} days left"),
        LicenseStatus.Licensed => LocalizationService.T("已授权 · 所有后续版本终身免费更新", "Licensed · free lifetime updates"),
        LicenseStatus.TrialEnded => LocalizationService.T("试用已结束，请输入授权码继续使用", "Trial ended. Enter your license key to continue."),
        LicenseStatus.Expired => LocalizationService.T("授权离线宽限已结束，请联网刷新", "Offline grace ended. Connect to refresh your license."),
        LicenseStatus.Revoked => LocalizationService.T("此授权已失效", "This license is no longer valid."),
        LicenseStatus.NotLicensed => LocalizationService.T("尚未授权，联网后可开始免费试用", "Not licensed. Connect to start your free trial."),
        _ => LocalizationService.T("正在检查授权…", "Checking license…")
    };

    [RelayCommand]
    private void Done()
    {
        if (!Busy) Completed?.Invoke();
    }

    [RelayCommand]
    private async Task Refresh()
    {
        // Busy is checked and set before the first await, so a second click during the boot call
        // is ignored.
        if (Busy) return;
        Busy = true;
        Message = null;
        try
        {
            await _license.BootAsync(_allowNetwork());
            // Reports that only cached signed licenses were checked, not a failure.
            if (!_allowNetwork()) Message = LocalizationService.T("本地模式下仅检查已缓存的签名授权。",
                "Local-only mode checks cached signed licenses.");
        }
        catch
        {
            // Any exception from the boot call gets this generic message; Busy is still cleared in
            // finally.
            Message = LocalizationService.T("无法读取授权状态，请检查数据目录或稍后重试。",
                "Could not read license status. Check the data folder or retry.");
        }
        finally
        {
            Busy = false;
            RefreshProperties();
        }
    }

    [RelayCommand]
    private Task Activate() => ActivateCore(confirm: false);

    [RelayCommand]
    private Task ConfirmTransfer() => ActivateCore(confirm: true);

    [RelayCommand]
    private void CancelTransfer()
    {
        TransferPending = false;
        TransferMessage = null;
    }

    private async Task ActivateCore(bool confirm)
    {
        // Shared by Activate (confirm false) and ConfirmTransfer (confirm true); the second call
        // asks the service to take the key over from the device named in the first result.
        if (Busy || string.IsNullOrWhiteSpace(KeyInput)) return;
        // Checked before Busy is set, so a blocked attempt changes nothing but the message.
        if (!_allowNetwork()) { Message = LocalizationService.T("本地模式禁止联网激活。", "Local-only mode blocks online activation."); return; }
        Busy = true;
        Message = null;
        // Clears any earlier transfer prompt, so it only shows again if this call's result still
        // asks for a transfer.
        TransferPending = false;
        try
        {
            var result = await _license.ActivateAsync(KeyInput, confirm);
            if (result.TransferRequired)
            {
                TransferPending = true;
                TransferMessage = LocalizationService.T(
                    "授权目前绑定在：" + (result.CurrentDevice ?? "未知设备") + "。确认转移到这台 Windows 电脑？",
                    "Currently activated on: " + (result.CurrentDevice ?? "Unknown device") + ". Transfer to this Windows PC?");
            }
            else if (result.Activated)
            {
                // On success the key is cleared and key entry collapsed, which also hides the
                // activation panel once the state reports licensed.
                KeyInput = "";
                ShowKeyEntry = false;
                Message = LocalizationService.T("激活成功！", "Activated!");
            }
            else Message = ErrorText(result.Message);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            Message = LocalizationService.T("无法保存授权，请检查本机数据目录的写入权限后重试。",
                "Could not save your license. Check write access to the local data folder and retry.");
        }
        catch { Message = LocalizationService.T("激活失败，请检查网络后重试。", "Activation failed. Check your connection and retry."); }
        finally
        {
            Busy = false;
            RefreshProperties();
        }
    }

    [RelayCommand]
    private void Deactivate()
    {
        // Only arms the confirmation; nothing is sent until ConfirmDeactivation.
        if (!Busy && IsLicensed) DeactivationPending = true;
    }

    [RelayCommand]
    private void CancelDeactivation() => DeactivationPending = false;

    [RelayCommand]
    private async Task ConfirmDeactivation()
    {
        if (Busy || !DeactivationPending) return;
        // Cleared before the network check, so the confirmation closes even when local-only mode
        // blocks the call.
        DeactivationPending = false;
        if (!_allowNetwork()) { Message = LocalizationService.T("本地模式禁止联网解绑。", "Local-only mode blocks online deactivation."); return; }
        Busy = true;
        try
        {
            await _license.DeactivateAsync();
            Message = LocalizationService.T("已解绑。这台电脑不再授权。", "Deactivated on this computer.");
        }
        catch
        {
            // The message says the license is retained, since the deactivation call threw.
            Message = LocalizationService.T("解绑未完成，原授权已保留，请联网重试。", "Deactivation failed. Your license is retained; reconnect and retry.");
        }
        finally
        {
            Busy = false;
            RefreshProperties();
        }
    }

    [RelayCommand]
    private void ToggleKeyEntry()
    {
        if (!Busy) ShowKeyEntry = !ShowKeyEntry;
    }

    [RelayCommand]
    private void Purchase()
    {
        try
        {
            // UseShellExecute true lets the operating system open the address in the default
            // browser; without it Process.Start would try to run the address as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://shop.example/software/veldalio/") { UseShellExecute = true });
        }
        catch { Message = LocalizationService.T("无法打开浏览器，请稍后重试。", "Could not open the browser. Please retry."); }
    }

    /// <summary>
    /// Maps service error codes to localized text; both revoked and refunded share one message, and
    /// any unlisted code falls back to the generic network advice.
    /// </summary>
    private static string ErrorText(string code) => code switch
    {
        "license_not_found" => LocalizationService.T("找不到这个授权码，请检查输入。", "License key not found. Check your input."),
        "license_revoked" or "license_refunded" => LocalizationService.T("此授权已作废或退款，无法激活。", "This license was revoked or refunded."),
        "invalid_key_shape" => LocalizationService.T("授权码格式不正确。", "Invalid license key format."),
        "signature_invalid" => LocalizationService.T("授权签名校验失败。", "License signature verification failed."),
        "token_expired" => LocalizationService.T("服务器返回的授权已过期。", "The returned license has expired."),
        _ => LocalizationService.T("无法完成激活，请检查网络后重试。", "Could not activate. Check your connection and retry.")
    };
}
