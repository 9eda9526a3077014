/*
 * Turns streamed PCM audio into timed live captions on a background loop. Append stamps each chunk
 * with a per-channel frame clock and queues a copy. RunAsync, started by Start, gathers each
 * channel's audio into roughly six-second buffers, sends them to the speech model and raises
 * Caption with absolute times. Status reports loading, skipped audio and failures. DisposeAsync
 * lets the queue drain for up to two seconds before cancelling, while Abort cancels at once.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Dallavel.Core;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
namespace Dallavel.Transcription;

public sealed class LiveWhisperSession : IAsyncDisposable
{
    readonly string _model;
    readonly string _modelPath;
    readonly string? _language;
    readonly string? _micLanguage;
    readonly double _offset;
    /// <summary>
    /// Holds at most 1000 chunks. When it is full the oldest chunk is dropped, and RunAsync later
    /// sees that as a gap in the frame clock.
    /// </summary>
    readonly Channel<Chunk> _queue = System.Threading.Channels.Channel.CreateBounded<Chunk>(
        new BoundedChannelOptions(1000) { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
    readonly CancellationTokenSource _stop = new();
    Task? _task;
    /// <summary>
    /// Next frame index per channel, advanced by bytes / 4 in Append and touched only under _gate.
    /// </summary>
    readonly Dictionary<Dallavel.Core.Models.Channel, long> _clocks = new();
    readonly object _gate = new();
    public event Action<LocalCaption>? Caption;
    public event Action<string>? Status;
    sealed record Chunk(Dallavel.Core.Models.Channel Channel, long Start, byte[] Pcm);
    public LiveWhisperSession(string model, string modelPath, string? language, double offset = 0, string? micLanguage = null)
    { _model = model; _modelPath = modelPath; _language = language; _micLanguage = micLanguage ?? language; _offset = offset; }
    public void Start()
    {
        if (!File.Exists(_modelPath) && !Directory.Exists(_modelPath)) throw new InvalidOperationException(LiveCaptionText.T("本地语音模型尚未下载，请在设置 → AI 下载", "The local speech model is not downloaded yet. Download it in Settings → AI."));
        _task = Task.Run(RunAsync);
    }
    public void Append(Dallavel.Core.Models.Channel channel, byte[] pcm, int bytes)
    {
        if (_stop.IsCancellationRequested) return;
        lock (_gate)
        {
            var start = _clocks.GetValueOrDefault(channel);
            _clocks[channel] = start + bytes / 4;
            // The lock keeps clock stamps and queue order in step across callers, and the copy
            // lets the caller reuse its buffer.
            _queue.Writer.TryWrite(new Chunk(channel, start, pcm.AsSpan(0, bytes).ToArray()));
        }
    }
    async Task RunAsync()
    {
        try
        {
            Status?.Invoke(LiveCaptionText.T("本地实时字幕：模型加载中…", "Local live captions: loading the model…"));
            using var model = await SpeechEngines.CreateAsync(_model, _modelPath, null, true);
            var buffers = new Dictionary<Dallavel.Core.Models.Channel, MemoryStream>();
            var starts = new Dictionary<Dallavel.Core.Models.Channel, long>();
            Status?.Invoke(LiveCaptionText.T("本地实时字幕 · 约 6 秒延迟", "Local live captions · about 6 seconds behind"));
            await foreach (var c in _queue.Reader.ReadAllAsync(_stop.Token))
            {
                var b = buffers.TryGetValue(c.Channel, out var x) ? x : buffers[c.Channel] = new MemoryStream();
                if (b.Length == 0) starts[c.Channel] = c.Start;
                // A start that doesn't follow the buffered frames means chunks were dropped, so
                // the partial buffer is discarded instead of being stitched across the gap.
                if (starts[c.Channel] + b.Length / 4 != c.Start) { b.SetLength(0); starts[c.Channel] = c.Start; Status?.Invoke(LiveCaptionText.T("本地字幕处理较慢，部分音频跳过；完整录音仍已保存", "Local captions are running slowly and skipped some audio; the full recording is still saved.")); }
                b.Write(c.Pcm);
                // 1152000 bytes at 4 bytes per frame is 288000 frames, which is six seconds at 48
                // kHz.
                if (b.Length >= 1152000) { await Recognize(model, c.Channel, b, starts[c.Channel]); b.SetLength(0); }
            }
            // This runs only when the writer completes rather than on cancellation, and leftovers
            // of at least 96000 bytes (half a second) are still recognized.
            foreach (var (chan, x) in buffers) if (x.Length >= 96000) await Recognize(model, chan, x, starts[chan]);
            foreach (var x in buffers.Values) x.Dispose();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Status?.Invoke(LiveCaptionText.T("本地字幕不可用：" + ex.Message + "（录音继续保存）", "Local captions are unavailable: " + ex.Message + " (the recording continues)")); }
    }
    async Task Recognize(ISpeechTranscriber model, Dallavel.Core.Models.Channel channel, MemoryStream buffer, long start)
    {
        var pcm = buffer.ToArray();
        // Checks every 16th 16-bit sample and skips the buffer as silence when the peak magnitude
        // is below 160. An empty buffer gives 0.
        if (Enumerable.Range(0, pcm.Length / 2).Where(i => i % 16 == 0).Select(i => Math.Abs((int)BitConverter.ToInt16(pcm, i * 2))).DefaultIfEmpty().Max() < 160) return;
        var language = channel == Dallavel.Core.Models.Channel.Participant ? _micLanguage : _language;
        foreach (var s in await model.TranscribeAsync(pcm, 2, language == "auto" ? null : language, _stop.Token))
            if (!RepeatFilter.IsNonSpeech(s.Text))
                Caption?.Invoke(new LocalCaption(channel, ChineseVariant.Normalize(s.Text, language: language, detectedLanguage: s.Language), _offset + start / 48_000d + s.Start.TotalSeconds));
    }
    public void Abort() { _stop.Cancel(); _queue.Writer.TryComplete(); }
    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        // Completing the writer lets RunAsync flush its buffers. After two seconds cancellation
        // ends it, and any exception it throws is swallowed.
        if (_task is not null) { await Task.WhenAny(_task, Task.Delay(2000)).ConfigureAwait(false); _stop.Cancel(); try { await _task.ConfigureAwait(false); } catch { } }
        _stop.Dispose();
    }
}
