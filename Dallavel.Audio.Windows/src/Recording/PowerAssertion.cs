using System.Runtime.InteropServices;

namespace Dallavel.Audio.Windows.Recording;

/// <summary>
/// Windows 电源请求 API（SetThreadExecutionState）：运行时无需 admin，也不会
/// 彻底禁止休眠，只提示系统在录制期间别主动睡。
/// </summary>
public static class PowerAssertion
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

    /// <summary>录制开始时请求系统保持唤醒（持续 + 系统请求）。</summary>
    public static void Hold()
    {
        if (!OperatingSystem.IsWindows()) return;   // kernel32 exists only on Windows
        // The request belongs to the calling thread and lasts until that thread calls again.
        // SystemRequired blocks idle sleep but not display-off.
        SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired);
    }

    /// <summary>释放——只保留 Continuous，清除之前的系统请求。</summary>
    public static void Release()
    {
        if (!OperatingSystem.IsWindows()) return;   // kernel32 exists only on Windows
        // Continuous alone clears the earlier SystemRequired, so Release should run on the thread
        // that called Hold.
        SetThreadExecutionState(ExecutionState.Continuous);
    }

    [Flags]
    private enum ExecutionState : uint
    {
        Continuous = 0x80000000u,
        SystemRequired = 0x00000001u,
    }
}
