/*
 * Streams captured audio to one of two realtime speech services over a WebSocket and raises
 * caption events timed from the start of capture. The audio thread calls Append, which downmixes
 * and downsamples into a bounded queue. RunAsync, launched by Start on the thread pool, opens a
 * connection and runs a sender that drains the queue and a receiver that parses results, then
 * retries after a backoff. Each queued chunk carries its sample position, so chunks lost to a full
 * queue show up as a gap that ends the connection. DisposeAsync completes the queue for a graceful
 * finish, while Abort stops at once.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Dallavel.Core.Logic;

namespace Dallavel.Cloud;

/// <summary>Realtime captions over WebSocket: Alibaba DashScope Paraformer-realtime or
/// Amazon Transcribe Streaming, chosen by the engine name.</summary>
public sealed class StreamingSpeechClient : IAsyncDisposable
{
    /// <summary>
    /// Every branch compares this against "aws"; any other value takes the DashScope path.
    /// </summary>
    private readonly string _engine;
    private readonly string _language;
    private readonly string _region;
    private readonly string _key;
    private readonly string _secret;          // AWS secret access key
    private readonly string _sessionToken;    // AWS temporary session token, when present
    /// <summary>
    /// Read only when the engine is aws and the language is "auto".
    /// </summary>
    private readonly string[] _autoLanguages;
    /// <summary>
    /// Holds the RunAsync task; it stays null until Start and is awaited by DisposeAsync.
    /// </summary>
    private Task? _task;
    /// <summary>
    /// Holds the socket of the current attempt so Abort and DisposeAsync can abort it from another
    /// thread; each reconnect replaces it.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// Written by the receiver or right after connecting, and polled by the sender on another task;
    /// volatile makes the poll see the write.
    /// </summary>
    private volatile bool _ready;

    /// <summary>
    /// Raised on the receiver's task, not the caller's thread; the start time is in seconds from
    /// the first appended audio.
    /// </summary>
    public event Action<SpeechCaption>? Caption;
    public event Action<string>? Status;
    /// <summary>
    /// Raised once, when the last allowed attempt fails.
    /// </summary>
    public event Action? Failed;

    /// <summary>
    /// Position is the index of the chunk's first 16 kHz mono sample, counted from the first
    /// Append.
    /// </summary>
    private sealed record AudioChunk(long Position, byte[] Bytes);

    // 48 kHz stereo s16le PCM, converted to 16 kHz mono s16le on every append. A bounded
    // queue avoids blocking the capture thread; a gap in positions forces a reconnect so
    // timestamps stay exact instead of silently deleting audio.
    private readonly Channel<AudioChunk> _audio = Channel.CreateBounded<AudioChunk>(
        new BoundedChannelOptions(100) { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
    /// <summary>
    /// Cancelled by Abort or DisposeAsync; it is linked into each connection's token and into the
    /// backoff delay.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Serializes Append so the carried partial group and the sample counter stay consistent
    /// between calls.
    /// </summary>
    private readonly object _appendGate = new();
    /// <summary>
    /// Together with _partialFrames, carries up to two stereo frames between calls so every output
    /// sample averages exactly three frames, even across buffer boundaries.
    /// </summary>
    private int _partialSum;
    private int _partialFrames;
    /// <summary>
    /// Advances even when the queue later drops a chunk, which is what makes a drop visible as a
    /// position gap.
    /// </summary>
    private long _capturedSamples;
    private string _taskId = "";
    /// <summary>
    /// Service timestamps start at zero on each connection; adding this converts them to capture
    /// time.
    /// </summary>
    private double _connectionOffset;

    /// <summary>Engine is "aws" for Amazon Transcribe; any other value uses DashScope.</summary>
    public StreamingSpeechClient(string engine, string language, string key,
        string region = "us-east-1", string secret = "", string? sessionToken = null,
        string[]? autoLanguages = null)
    {
        _engine = engine;
        _language = language;
        _key = key;
        _region = region;
        _secret = secret;
        _sessionToken = sessionToken;
        _autoLanguages = autoLanguages ?? new[] { "zh-CN", "en-US" };
    }

    /// <summary>
    /// AWS needs both key and secret, while DashScope needs only the key; RunAsync is started
    /// without being awaited.
    /// </summary>
    public void Start()
    {
        if (string.IsNullOrWhiteSpace(_key) ||
            (_engine == "aws" && string.IsNullOrWhiteSpace(_secret)))
        {
            throw new InvalidOperationException(
                Bilingual.Pick("实时转写凭证未配置", "The credentials for live transcription are not set"));
        }
        _task = Task.Run(RunAsync);
    }

    /// <summary>Accepts stereo s16le 48 kHz frames from the audio thread. Trailing bytes
    /// short of a whole frame are ignored.</summary>
    public void Append(byte[] pcm, int length)
    {
        // Once stopped, new audio is discarded.
        if (_stop.IsCancellationRequested) return;
        lock (_appendGate)
        {
            // One stereo s16le frame is 4 bytes, left then right.
            var frames = length / 4;
            // Sizes the output for every complete group of three frames. Example: 1000 bytes is
            // 250 frames; with 1 frame carried over, 251 / 3 = 83 samples, so 166 bytes, and 2
            // frames remain pending.
            var mono = new byte[(frames + _partialFrames) / 3 * 2];
            var output = 0;
            for (var frame = 0; frame < frames; frame++)
            {
                // The running sum of up to six 16-bit samples stays far inside int range.
                _partialSum += BitConverter.ToInt16(pcm, frame * 4) + BitConverter.ToInt16(pcm, frame * 4 + 2);
                if (++_partialFrames == 3) // downsample 48 kHz → 16 kHz
                {
                    // Averaging both channels over three frames is a simple box filter; dividing
                    // by 6 keeps the value within short range.
                    var sample = (short)(_partialSum / 6);
                    mono[output++] = (byte)sample;
                    mono[output++] = (byte)(sample >> 8);
                    _partialSum = 0;
                    _partialFrames = 0;
                }
            }

            // The position is taken before the counter advances, so it names the chunk's first
            // sample.
            var position = _capturedSamples;
            _capturedSamples += mono.Length / 2;
            // TryWrite never blocks: when the queue already holds 100 chunks the oldest is
            // dropped, and after the writer is completed the chunk is discarded.
            if (mono.Length > 0) _audio.Writer.TryWrite(new AudioChunk(position, mono));
        }
    }

    private async Task RunAsync()
    {
        // The counter advances after every connection that ends, including ones that ran for a
        // while, so at most six connections are made in total.
        var attempt = 0;
        while (attempt < 6 && !_stop.IsCancellationRequested)
        {
            try
            {
                _ready = false;
                // A new socket is needed per attempt because a ClientWebSocket can connect only
                // once.
                using var socket = new ClientWebSocket();
                _socket = socket;
                var endpoint = new Uri(DownloadSources.Host("VELDALIO_DASHSCOPE_WS", "wss://dashscope.aliyuncs.com/api-ws/v1/inference"));
                if (_engine == "aws")
                {
                    // "auto" asks Transcribe to identify the language; otherwise a two-letter code
                    // is mapped to a regional one.
                    var query = _language == "auto"
                        ? BuildAutoLanguageQuery(_autoLanguages)
                        : $"language-code={LanguageCode(_language)}";
                    // AWS authentication travels in presigned query parameters, and the sample
                    // rate matches the 16 kHz output of Append.
                    endpoint = AwsSigV4.PresignWebSocket(new Uri(
                        DownloadSources.Host("VELDALIO_TRANSCRIBE_STREAMING", $"wss://transcribestreaming.{_region}.amazonaws.com:8443") + "/stream-transcription-websocket" +
                        $"?{query}&media-encoding=pcm&sample-rate=16000"),
                        _key, _secret, _region, "transcribe", sessionToken: _sessionToken);
                }
                else
                {
                    // DashScope authenticates with a header on the upgrade request instead.
                    socket.Options.SetRequestHeader("Authorization", "bearer " + _key);
                }
                Status?.Invoke(attempt == 0
                    ? Bilingual.Pick("实时字幕：连接中…", "Live captions: connecting…")
                    : Bilingual.Pick("实时字幕：重连中…", "Live captions: reconnecting…"));

                // The 15-second limit covers only the handshake; it is lifted once the socket is
                // open.
                using var connection = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                connection.CancelAfter(TimeSpan.FromSeconds(15));
                await socket.ConnectAsync(endpoint, connection.Token);
                connection.CancelAfter(Timeout.InfiniteTimeSpan);
                // A fresh id per connection, reused by the finish-task message.
                _taskId = Guid.NewGuid().ToString("N");
                if (_engine == "aws") _ready = true; // Transcribe streams immediately after the WebSocket upgrade
                else
                {
                    // DashScope expects run-task before any audio; the sender waits until the
                    // receiver sees task-started.
                    await SendJson(
                        socket,
                        new
                        {
                            header = new { action = "run-task", task_id = _taskId, streaming = "duplex" },
                            payload = new
                            {
                                task_group = "audio",
                                task = "asr",
                                function = "recognition",
                                model = "paraformer-realtime-v2",
                                parameters = new
                                {
                                    format = "pcm",
                                    sample_rate = 16000,
                                    language_hints = _language == "auto"
                                        ? new[] { "zh", "en", "ja", "ko" }
                                        : new[] { _language, "en" }.Distinct().ToArray(),
                                },
                                input = new { },
                            },
                        },
                        connection.Token);
                }
                var receive = ReceiveAsync(socket, connection.Token);
                var send = SendAudioAsync(socket, connection.Token);
                // Whichever side finishes first ends this connection; the other is cancelled.
                var completed = await Task.WhenAny(receive, send);
                // Cancelling the linked token stops the other side, including the sender's
                // readiness wait.
                connection.Cancel();
                // Waiting for both keeps the socket in use until neither side touches it, before
                // the using block disposes it.
                try { await Task.WhenAll(receive, send); } catch { }
                // A drained queue means DisposeAsync completed the writer: a normal end, not a drop.
                if (_stop.IsCancellationRequested || _audio.Reader.Completion.IsCompleted) break;
                // Rethrows a fault from the first finisher so the catch below reports it.
                await completed; // surface the error of the side that finished first, if any
                // The connection ended without an error; the outer loop reconnects after backoff.
                throw new IOException(Bilingual.Pick(
                    "实时字幕连接已关闭", "The live caption connection was closed"));
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                // A stop during connecting or sending ends the loop without reporting an error.
                break;
            }
            catch (Exception error)
            {
                // Attempt 5 is the last one, so the message says captions have stopped.
                Status?.Invoke(attempt == 5
                    ? Bilingual.Pick("实时字幕停止：" + error.Message + "（录音继续保存）",
                        "Live captions stopped: " + error.Message + " (the recording continues)")
                    : Bilingual.Pick("实时字幕连接中断：" + error.Message, "The live caption connection was interrupted: " + error.Message));
                if (attempt == 5) Failed?.Invoke();
                // Backoff before the next attempt: 1,2,4,8,16 s.
                if (attempt < 5)
                {
                    // Attempts 0 to 4 wait 1, 2, 4, 8 and 16 seconds; a stop during the wait ends
                    // the loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(16, 1 << attempt)), _stop.Token); }
                    catch (OperationCanceledException) { break; }
                }
            }
            attempt++;
        }
    }

    /// <summary>
    /// Duplicates are removed in first-seen order, and the first code becomes the preferred
    /// language. Example: zh-CN, en-US, zh-CN gives language-options=zh-CN%2Cen-US and
    /// preferred-language=zh-CN.
    /// </summary>
    public static string BuildAutoLanguageQuery(IEnumerable<string> options)
    {
        var codes = options.Distinct(StringComparer.Ordinal).ToArray();
        // Accepts only 2 to 5 distinct codes, each shaped like zh-CN.
        if (codes.Length is < 2 or > 5 ||
            codes.Any(s => !System.Text.RegularExpressions.Regex.IsMatch(s, @"^[a-z]{2}-[A-Z]{2}$")))
            throw new ArgumentException(
                "AWS automatic language detection needs 2–5 language codes, such as zh-CN,en-US.");
        return "identify-language=true&language-options=" +
            Uri.EscapeDataString(string.Join(",", codes)) +
            "&preferred-language=" + Uri.EscapeDataString(codes[0]);
    }

    private async Task SendAudioAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // The 8-second wait counts from when the sender starts, after the socket is open.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (!_ready)
        {
            // The WebSocket can be accepted slightly before RunTask is acknowledged. Keep a small
            // pre-roll instead of failing a good session the moment recording begins.
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException(
                    Bilingual.Pick("语音引擎未就绪", "The speech engine is not ready"));
            await Task.Delay(50, ct);
        }
        Status?.Invoke(_engine == "aws" ? Bilingual.Pick("AWS 实时字幕", "AWS live captions") : Bilingual.Pick("阿里云实时字幕", "Alibaba Cloud live captions"));
        // Holds the position the next chunk must have; null until the first chunk of this
        // connection.
        long? expected = null;
        await foreach (var chunk in _audio.Reader.ReadAllAsync(ct))
        {
            // The first chunk fixes the time offset. Example: position 480000 gives 30.0 seconds.
            if (expected is null) _connectionOffset = chunk.Position / 16_000.0;
            else if (chunk.Position != expected.Value)
                throw new IOException(Bilingual.Pick(
                    "字幕缓冲已满，重新连接以保持时间戳准确",
                    "The caption buffer is full; reconnecting to keep the timestamps accurate"));
            // Each mono sample is 2 bytes, so the next chunk must start this many samples later.
            expected = chunk.Position + chunk.Bytes.Length / 2;
            // AWS needs each chunk wrapped in an event-stream audio event; DashScope takes raw
            // PCM.
            var packet = _engine == "aws" ? AwsEventStream.AudioEvent(chunk.Bytes) : chunk.Bytes;
            await socket.SendAsync(packet.AsMemory(), WebSocketMessageType.Binary, true, ct);
        }
        // The loop exits only once the writer is completed and the queue is drained, so this sends
        // the end-of-stream signal.
        if (_engine == "aws")
        {
            // An empty audio event tells Transcribe the stream has ended.
            await socket.SendAsync(
                AwsEventStream.AudioEvent(Array.Empty<byte>()).AsMemory(),
                WebSocketMessageType.Binary, true, ct);
        }
        else
        {
            await SendJson(
                socket,
                new
                {
                    header = new { action = "finish-task", task_id = _taskId, streaming = "duplex" },
                    payload = new { input = new { } },
                },
                ct);
        }
        // Keeping the sender alive briefly gives final results time to arrive before WhenAny
        // cancels the receiver.
        await Task.Delay(400, ct);
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        while (!ct.IsCancellationRequested)
            using (var message = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    // A close frame ends the receiver without error, which makes the connection
                    // end and reconnect unless stopping.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    // A reassembled message is capped at 1 MiB.
                    if (message.Length + result.Count > 1024 * 1024)
                        throw new InvalidDataException(Bilingual.Pick("字幕消息过大", "The caption message is too large"));
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var payloadBytes = message.ToArray();
                if (_engine == "aws")
                {
                    var aws = AwsEventStream.Decode(payloadBytes);
                    if (aws.Headers.GetValueOrDefault(":message-type") == "exception")
                        throw new IOException(Encoding.UTF8.GetString(aws.Payload));
                    // Only transcript events carry captions; other non-exception events are
                    // skipped.
                    if (aws.Headers.GetValueOrDefault(":event-type") != "TranscriptEvent") continue;
                    using var detail = JsonDocument.Parse(aws.Payload);
                    foreach (var transcriptResult in detail.RootElement.GetProperty("Transcript")
                        .GetProperty("Results").EnumerateArray())
                    {
                        var alternatives = transcriptResult.GetProperty("Alternatives");
                        // A result with no alternatives yields no caption.
                        if (alternatives.GetArrayLength() is 0) continue;
                        var text = alternatives[0].GetProperty("Transcript").GetString() ?? "";
                        // IsPartial false marks the caption final; StartTime is in seconds from
                        // the start of this connection's stream.
                        if (text.Length > 0) Caption?.Invoke(new SpeechCaption(
                            text,
                            !transcriptResult.GetProperty("IsPartial").GetBoolean(),
                            _connectionOffset + transcriptResult.GetProperty("StartTime").GetDouble()));
                    }
                    continue;
                }
                using var document = JsonDocument.Parse(payloadBytes);
                var header = document.RootElement.GetProperty("header");
                switch (header.GetProperty("event").GetString())
                {
                    // This unblocks the sender's readiness wait.
                    case "task-started":
                        _ready = true;
                        break;
                    case "task-failed":
                        throw new IOException(header.TryGetProperty("error_message", out var error)
                            ? error.GetString()
                            : Bilingual.Pick("识别任务失败", "The recognition task failed"));
                    // Other events, such as task-finished, are ignored.
                    case "result-generated":
                        var sentence = document.RootElement.GetProperty("payload")
                            .GetProperty("output").GetProperty("sentence");
                        var text = sentence.GetProperty("text").GetString() ?? "";
                        // A missing sentence_end counts as not final.
                        var ends = sentence.TryGetProperty("sentence_end", out var end) && end.GetBoolean();
                        // begin_time is in milliseconds. Example: 2500 becomes 2.5 seconds.
                        var offset = sentence.TryGetProperty("begin_time", out var begin)
                            ? begin.GetDouble() / 1000 : 0;
                        if (text.Length > 0)
                            Caption?.Invoke(new SpeechCaption(text, ends, _connectionOffset + offset));
                        break;
                }
            }
    }

    /// <summary>
    /// The anonymous objects already use the services' snake_case names, so default serialization
    /// sends them unchanged.
    /// </summary>
    private static Task SendJson(ClientWebSocket socket, object body, CancellationToken ct) =>
        socket.SendAsync(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)).AsMemory(),
            WebSocketMessageType.Text, true, ct).AsTask();

    /// <summary>Transcribe uses region language codes; two-letter codes such as "zh"
    /// are rejected, so map to the dominant regional variant.</summary>
    private static string LanguageCode(string code) => code switch
    {
        "zh" => "zh-CN",
        "en" => "en-US",
        "ja" => "ja-JP",
        "ko" => "ko-KR",
        "de" => "de-DE",
        "fr" => "fr-FR",
        "es" => "es-US",
        _ => code,
    };

    /// <summary>
    /// Completing the writer lets the sender drain what is queued and send the end signal. RunAsync
    /// then gets up to one second before it is cancelled and its socket aborted.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _audio.Writer.TryComplete();
        if (_task is not null)
        {
            // Give the final caption a short grace to arrive, then unblock the socket.
            await Task.WhenAny(_task, Task.Delay(1000)).ConfigureAwait(false);
            _stop.Cancel();
            _socket?.Abort();
            try { await _task.ConfigureAwait(false); } catch { }
        }
        _stop.Dispose();
    }

    /// <summary>Immediate stop that does not wait for the WebSocket to close.</summary>
    public void Abort()
    {
        // Unlike DisposeAsync, this neither waits for RunAsync nor disposes the token source.
        _stop.Cancel();
        _socket?.Abort();
        _audio.Writer.TryComplete();
    }
}
