using System.Diagnostics;
using System.IO.Pipes;

namespace Dallavel.Audio.Windows.Writer;

/// <summary>
/// 用 ffmpeg 子进程写双轨 AAC M4A。
/// 本类负责 ffmpeg 生命周期：15 秒 Finalize 超时 + 超时后 Kill。
/// </summary>
public sealed class FfmpegDualTrackWriter(string path, string ffmpegExe, bool includeMic = true, bool includeSystem = true) : IDualTrackWriter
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
    // Blocks written before ffmpeg has opened a pipe wait here (at most 10 s of audio).
    private readonly MemoryStream _sysPending = new(), _micPending = new();
    private const int MaxPendingBytes = 48000 * BytesPerFrame * 10;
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

            string sysPipeName = _pipeBase + "_sys";
            string micPipeName = _pipeBase + "_mic";
            // Each pipe allows only one instance, and ffmpeg opens it as the client. The 1 MiB out
            // buffer absorbs short encoder stalls.
            // A track that is not recorded gets neither a pipe nor an input, as in MfDualTrackWriter.
            _sysPipe = !includeSystem ? null : new NamedPipeServerStream(sysPipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, inBufferSize: 0, outBufferSize: 1 << 20);
            _micPipe = !includeMic ? null : new NamedPipeServerStream(micPipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, inBufferSize: 0, outBufferSize: 1 << 20);

            // Input order fixes track order: the system pipe is input 0 and becomes the first
            // track, and mic becomes the second.
            string args = string.Join(" ",
                "-hide_banner -loglevel error -y",
                includeSystem ? "-f s16le -ar 48000 -ac 2 -i " + PipeAddress(sysPipeName) : "",
                includeMic ? "-f s16le -ar 48000 -ac 2 -i " + PipeAddress(micPipeName) : "",
                includeSystem && includeMic ? "-map 0:a -map 1:a" : "-map 0:a",
                "-c:a aac -b:a 128k",
                "-movflags empty_moov+frag_keyframe -frag_duration 10000000 -flush_packets 1",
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
            proc.BeginErrorReadLine();   // drained, so a chatty ffmpeg never blocks on a full stderr

            // ffmpeg opens its second input only after it has read from the first, so the mic
            // pipe is waited for only when it is the sole input; until it connects, its blocks
            // wait in _micPending.
            _sysPipe?.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(10));
            var micConnected = _micPipe?.WaitForConnectionAsync();
            if (_sysPipe == null) micConnected?.Wait(TimeSpan.FromSeconds(10));
        }
    }

    /// <summary>ffmpeg's address of a pipe. Off Windows .NET serves a named pipe as a Unix socket
    /// in the temp folder.</summary>
    private static string PipeAddress(string name) => OperatingSystem.IsWindows()
        ? "\\\\.\\pipe\\" + name
        : "unix:" + Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name);

    public void WriteSystem(byte[] pcm, int bytes) => Write(_sysPipe, _sysPending, ref _systemFrames, pcm, bytes);
    public void WriteMic(byte[] pcm, int bytes) => Write(_micPipe, _micPending, ref _micFrames, pcm, bytes);

    private void Write(NamedPipeServerStream? pipe, MemoryStream pending, ref long frames, byte[] pcm, int bytes)
    {
        lock (_lock)
        {
            if (pipe == null || _finalized || bytes <= 0) return;
            try
            {
                if (!pipe.IsConnected)
                {
                    if (pending.Length + bytes > MaxPendingBytes) return;
                    pending.Write(pcm, 0, bytes);
                }
                else
                {
                    if (pending.Length > 0) { pending.WriteTo(pipe); pending.SetLength(0); }
                    pipe.Write(pcm, 0, bytes);
                }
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
