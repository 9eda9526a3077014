using System.Diagnostics;
using System.IO.Pipes;

namespace Dallavel.Audio.Windows.Writer;

/// <summary>
/// 用 ffmpeg 子进程写双轨 AAC M4A。
/// 本类负责 ffmpeg 生命周期：15 秒 Finalize 超时 + 超时后 Kill。
/// </summary>
public sealed class FfmpegDualTrackWriter(string path, string ffmpegExe) : IDualTrackWriter
{
    private readonly string _path = path;
    private readonly string _ffmpegExe = ffmpegExe;
    /// <summary>
    /// A random suffix keeps the pipe names of concurrent recordings from colliding.
    /// </summary>
    private readonly string _pipeBase = "veldalio_" + Guid.NewGuid().ToString("N")[..8];

    private Process? _proc;
    private NamedPipeServerStream? _sysPipe;
    private NamedPipeServerStream? _micPipe;
    // 统一口径为“已送给 ffmpeg 的 PCM 时间轴”。
    private long _systemFrames;
    private long _micFrames;
    private bool _finalized;
    /// <summary>
    /// 48 kHz stereo s16le uses 2 channels × 2 bytes per frame.
    /// </summary>
    private const int BytesPerFrame = 4;
    private readonly object _lock = new();

    public (double SystemSeconds, double MicSeconds) WrittenSeconds
    {
        get { lock (_lock) return (_systemFrames / 48000.0, _micFrames / 48000.0); }
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_proc != null) return;

            string sp = _pipeBase + "_sys";
            string mp = _pipeBase + "_mic";
            // Each pipe allows only one instance, and ffmpeg opens it as the client. The 1 MiB out
            // buffer absorbs short encoder stalls.
            _sysPipe = new NamedPipeServerStream(sp, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, inBufferSize: 0, outBufferSize: 1 << 20);
            _micPipe = new NamedPipeServerStream(mp, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, inBufferSize: 0, outBufferSize: 1 << 20);

            // Input order fixes track order: the system pipe is input 0 and becomes the first
            // track, and mic becomes the second.
            string args = string.Join(" ",
                "-hide_banner -loglevel error -y",
                "-f s16le -ar 48000 -ac 2 -i \\\\.\\pipe\\" + sp,
                "-f s16le -ar 48000 -ac 2 -i \\\\.\\pipe\\" + mp,
                "-map 0:a -map 1:a -c:a aac -b:a 128k",
                "-movflags empty_moov+frag_keyframe -frag_duration 10000000",
                "-f mp4",
                "\"" + _path + "\"");

            ProcessStartInfo si = new()
            {
                FileName = _ffmpegExe,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            Process? proc = Process.Start(si);
            if (proc == null) throw new InvalidOperationException("ffmpeg failed to start");
            _proc = proc;

            // ffmpeg 以客户端形式连接，启动写入前先等它连上。
            _sysPipe.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(10));
            _micPipe.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(10));
        }
    }

    public void WriteSystem(byte[] pcm, int bytes) => Write(_sysPipe, ref _systemFrames, pcm, bytes);
    public void WriteMic(byte[] pcm, int bytes) => Write(_micPipe, ref _micFrames, pcm, bytes);

    private void Write(NamedPipeServerStream? pipe, ref long frames, byte[] pcm, int bytes)
    {
        lock (_lock)
        {
            if (pipe == null || _finalized || bytes <= 0 || !pipe.IsConnected) return;
            try
            {
                pipe.Write(pcm, 0, bytes);
                // Frames are counted only after the write succeeds.
                frames += bytes / BytesPerFrame;
            }
            catch (System.IO.IOException) { /* ffmpeg 退出了；停止写入 */ }
        }
    }

    public void FinalizeFile()
    {
        lock (_lock)
        {
            if (_finalized) return;
            _finalized = true;
            // Closing the pipes gives ffmpeg end-of-input, which is what lets it finish the file.
            // This must happen before waiting.
            _sysPipe?.Dispose();
            _micPipe?.Dispose();
            _sysPipe = _micPipe = null;
        }
        // The wait runs outside the lock so WrittenSeconds readers are not blocked for up to 15 s.
        if (_proc != null && !_proc.WaitForExit(15_000))
        {
            _proc.Kill();
            throw new TimeoutException("ffmpeg did not finalize within 15s.");
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _finalized = true;
            _sysPipe?.Dispose();
            _micPipe?.Dispose();
            _sysPipe = _micPipe = null;
        }
        if (_proc != null)
        {
            // Dispose allows a shorter grace period than FinalizeFile and kills ffmpeg without
            // reporting an error.
            if (!_proc.WaitForExit(5_000)) { try { _proc.Kill(); } catch { } }
            _proc.Dispose();
            _proc = null;
        }
    }
}
