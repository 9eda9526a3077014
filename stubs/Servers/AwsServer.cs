// Stand-in of the AWS endpoints the cloud speech code calls: Transcribe streaming
// (/stream-transcription-websocket, event-stream frames over WebSocket, StreamingSpeechClient), S3
// object PUT/GET/DELETE and the Transcribe batch JSON API (POST / with X-Amz-Target
// Start/Get/DeleteTranscriptionJob) plus the transcript file it points to (AwsBatchTranscriber).
// Captions and transcripts are computed from the audio received (SpeechSpans); uploads are kept under
// --root (or a temporary folder). Signatures are not verified, only required to be present.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dallavel.Stubs.Servers;

public sealed class AwsServer : StubServer
{
    private sealed class Job
    {
        public required string Name;
        public required string Language;
        public required bool Speakers;
        public string Status = "IN_PROGRESS";
        public string? Failure;
        public byte[]? Transcript;
    }

    private readonly ConcurrentDictionary<string, Job> _jobs = new();
    private string? _store;

    private string Store => _store ??= Directory.CreateDirectory(Options.Root is { } root
        ? Path.Combine(root, "s3")
        : Path.Combine(Path.GetTempPath(), "aws-stand-in-" + Port)).FullName;

    protected override async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        if (path.EndsWith("/stream-transcription-websocket", StringComparison.Ordinal))
        {
            await StreamAsync(context, ct);
            return;
        }
        if (request.HttpMethod == "POST" && path == "/" && request.Headers["X-Amz-Target"] is { } target)
        {
            await BatchAsync(context, target);
            return;
        }
        if (request.HttpMethod == "GET" && path.StartsWith("/transcripts/", StringComparison.Ordinal))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            if (_jobs.TryGetValue(name, out var job) && job.Transcript is { } bytes) await WriteAsync(context.Response, 200, "application/json", bytes);
            else await S3ErrorAsync(context.Response, 404, "NoSuchKey", "The specified key does not exist.");
            return;
        }
        await ObjectAsync(context);
    }

    // ── S3 ──

    private string ObjectPath(string key) => Path.GetFullPath(Path.Combine(Store, key.TrimStart('/')));

    private async Task ObjectAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var key = Uri.UnescapeDataString(request.Url!.AbsolutePath).TrimStart('/');
        var file = ObjectPath(key);
        // A request with no key is refused here, where real S3 would treat it as a bucket or
        // service request, such as a listing.
        if (key.Length == 0 || !file.StartsWith(Store + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            await S3ErrorAsync(response, 400, "InvalidRequest", "A key is required.");
            return;
        }
        // Unsigned GETs are served here, whereas real S3 answers 403 when a private object is
        // requested without a signature.
        if (!(request.Headers["Authorization"] ?? "").StartsWith("AWS4-HMAC-SHA256 ", StringComparison.Ordinal) && request.HttpMethod != "GET")
        {
            await S3ErrorAsync(response, 403, "AccessDenied", "Missing SigV4 authorization.");
            return;
        }
        switch (request.HttpMethod)
        {
            case "PUT":
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var bytes = await ReadBytesAsync(request);
                await File.WriteAllBytesAsync(file, bytes);
                response.AddHeader("ETag", "\"" + Convert.ToHexString(System.Security.Cryptography.MD5.HashData(bytes)).ToLowerInvariant() + "\"");
                Log($"s3 PUT {key} ({bytes.Length} bytes)");
                await WriteAsync(response, 200, "text/plain", []);
                break;
            case "GET":
                if (File.Exists(file)) await WriteAsync(response, 200, "application/octet-stream", await File.ReadAllBytesAsync(file));
                else await S3ErrorAsync(response, 404, "NoSuchKey", "The specified key does not exist.");
                break;
            case "DELETE":
                if (File.Exists(file)) File.Delete(file);
                Log($"s3 DELETE {key}");
                response.StatusCode = 204;
                response.Close();
                break;
            default:
                await S3ErrorAsync(response, 405, "MethodNotAllowed", "The specified method is not allowed against this resource.");
                break;
        }
    }

    private static Task S3ErrorAsync(HttpListenerResponse response, int status, string code, string message) =>
        WriteAsync(response, status, "application/xml", Encoding.UTF8.GetBytes(
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>{code}</Code><Message>{message}</Message></Error>"));

    // ── Transcribe batch ──

    private async Task BatchAsync(HttpListenerContext context, string target)
    {
        Task Reply(int status, object value) => JsonAsync(context.Response, status, value, "application/x-amz-json-1.1");
        if (!(context.Request.Headers["Authorization"] ?? "").StartsWith("AWS4-HMAC-SHA256 Credential=", StringComparison.Ordinal))
        {
            await Reply(400, new { __type = "MissingAuthenticationTokenException", message = "Missing Authentication Token" });
            return;
        }
        JsonNode? body;
        try { body = JsonNode.Parse(await ReadBodyAsync(context.Request)); }
        catch (JsonException) { body = null; }
        var name = (string?)body?["TranscriptionJobName"] ?? "";
        Task Fail(string type, string message) => Reply(400, new { __type = type, Message = message });
        switch (target)
        {
            case "Transcribe.StartTranscriptionJob":
            {
                if (name.Length == 0) { await Fail("BadRequestException", "TranscriptionJobName is required."); return; }
                if (_jobs.ContainsKey(name)) { await Fail("ConflictException", "The requested job name already exists."); return; }
                var uri = (string?)body!["Media"]?["MediaFileUri"] ?? "";
                var key = uri.StartsWith("s3://", StringComparison.Ordinal) ? uri[5..] : "";
                var slash = key.IndexOf('/');
                var objectKey = slash >= 0 ? key[(slash + 1)..] : key;
                // The object is where a virtual-hosted PUT left it (by key) or a path-style one (bucket/key).
                var file = new[] { ObjectPath(objectKey), ObjectPath(key) }.FirstOrDefault(File.Exists);
                if (file is null) { await Fail("BadRequestException", "The URI you specified doesn't point to an S3 object. Make sure that the object exists and try again."); return; }
                var identify = body["IdentifyLanguage"]?.GetValue<bool>() == true;
                // With IdentifyLanguage and no LanguageCode, the job keeps an empty language, so
                // Describe never reports one; real Transcribe reports the language it identified.
                var language = (string?)body["LanguageCode"] ?? (identify ? "" : null);
                if (language is null) { await Fail("BadRequestException", "Either LanguageCode or IdentifyLanguage is required."); return; }
                var job = new Job { Name = name, Language = language, Speakers = body["Settings"]?["ShowSpeakerLabels"]?.GetValue<bool>() == true };
                _jobs[name] = job;
                _ = Task.Run(() => Transcribe(job, file));
                await Reply(200, new { TranscriptionJob = Describe(job) });
                return;
            }
            case "Transcribe.GetTranscriptionJob":
                if (!_jobs.TryGetValue(name, out var found)) { await Fail("BadRequestException", "The requested job couldn't be found. Check the job name and try your request again."); return; }
                await Reply(200, new { TranscriptionJob = Describe(found) });
                return;
            case "Transcribe.DeleteTranscriptionJob":
                if (!_jobs.TryRemove(name, out _)) { await Fail("BadRequestException", "The requested job couldn't be found."); return; }
                await Reply(200, new { });
                return;
            default:
                await Fail("UnknownOperationException", "Unknown operation " + target);
                return;
        }
    }

    /// <summary>
    /// Only these five fields are returned, unlike real Transcribe, which also reports fields such
    /// as the media, the media format and the creation time. The transcript URI points at this
    /// server's /transcripts/ route rather than at a presigned S3 URL.
    /// </summary>
    private object Describe(Job job) => new Dictionary<string, object?>
    {
        ["TranscriptionJobName"] = job.Name,
        ["TranscriptionJobStatus"] = job.Status,
        ["LanguageCode"] = job.Language.Length > 0 ? job.Language : null,
        ["FailureReason"] = job.Failure,
        ["Transcript"] = job.Status == "COMPLETED" ? new { TranscriptFileUri = $"{BaseUrl}/transcripts/{job.Name}.json" } : null,
    }.Where(p => p.Value is not null).ToDictionary(p => p.Key, p => p.Value);

    private void Transcribe(Job job, string file)
    {
        try
        {
            var chinese = job.Language.StartsWith("zh", StringComparison.Ordinal);
            var spans = SpeechSpans.OfFile(file, chinese);
            // Two voices when the spans' brightness (zero-crossing rate) falls into two clearly apart groups.
            var labels = Speakers(spans);
            var items = new JsonArray();
            var full = new StringBuilder();
            for (var s = 0; s < spans.Count; s++)
            {
                foreach (var word in spans[s].Words)
                {
                    // Every word gets the fixed confidence 0.9, where real Transcribe scores each
                    // word on its own.
                    var item = new JsonObject
                    {
                        ["type"] = "pronunciation",
                        ["start_time"] = word.Start.ToString("0.000", CultureInfo.InvariantCulture),
                        ["end_time"] = word.End.ToString("0.000", CultureInfo.InvariantCulture),
                        ["alternatives"] = new JsonArray(new JsonObject { ["confidence"] = "0.9", ["content"] = word.Text }),
                    };
                    if (job.Speakers) item["speaker_label"] = "spk_" + labels[s];
                    items.Add(item);
                }
                items.Add(new JsonObject
                {
                    ["type"] = "punctuation",
                    ["alternatives"] = new JsonArray(new JsonObject { ["confidence"] = "0.0", ["content"] = chinese ? "。" : "." }),
                });
                full.Append(spans[s].Text(chinese)).Append(chinese ? "" : " ");
            }
            // Speaker labels appear only on the items, whereas the real output with
            // ShowSpeakerLabels also carries a separate speaker_labels section in results.
            var result = new JsonObject
            {
                ["jobName"] = job.Name,
                ["status"] = "COMPLETED",
                ["results"] = new JsonObject
                {
                    ["transcripts"] = new JsonArray(new JsonObject { ["transcript"] = full.ToString().Trim() }),
                    ["items"] = items,
                },
            };
            job.Transcript = Encoding.UTF8.GetBytes(result.ToJsonString());
            job.Status = "COMPLETED";
            Log($"transcribe job {job.Name}: {spans.Count} voiced spans");
        }
        catch (Exception error)
        {
            job.Failure = error.Message;
            job.Status = "FAILED";
            Log($"transcribe job {job.Name} failed: {error.Message}");
        }
    }

    private static int[] Speakers(List<SpeechSpans.Span> spans)
    {
        var labels = new int[spans.Count];
        if (spans.Count < 2) return labels;
        var values = spans.Select(s => s.Crossings).ToArray();
        double low = values.Min(), high = values.Max();
        if (high - low < 0.02) return labels;
        for (var round = 0; round < 10; round++)
        {
            var middle = (low + high) / 2;
            var a = values.Where(v => v <= middle).DefaultIfEmpty(low).Average();
            var b = values.Where(v => v > middle).DefaultIfEmpty(high).Average();
            (low, high) = (a, b);
        }
        var split = (low + high) / 2;
        var first = values[0] > split ? 1 : 0;
        // Whoever speaks first is spk_0.
        for (var i = 0; i < values.Length; i++) labels[i] = (values[i] > split ? 1 : 0) ^ first;
        return labels;
    }

    // ── Transcribe streaming ──

    private async Task StreamAsync(HttpListenerContext context, CancellationToken ct)
    {
        var query = context.Request.QueryString;
        if (!context.Request.IsWebSocketRequest)
        {
            await JsonAsync(context.Response, 426, new { message = "WebSocket upgrade required" });
            return;
        }
        if (string.IsNullOrEmpty(query["X-Amz-Signature"]) || string.IsNullOrEmpty(query["X-Amz-Credential"]))
        {
            await JsonAsync(context.Response, 403, new { message = "The request is not presigned (X-Amz-Credential, X-Amz-Signature)." });
            return;
        }
        var language = query["language-code"] ?? (query["identify-language"] == "true" ? query["preferred-language"] ?? "en-US" : null);
        // Only pcm is accepted, while real Transcribe streaming also takes ogg-opus and flac.
        if (language is null || query["media-encoding"] != "pcm" || query["sample-rate"] is not { } rate || !int.TryParse(rate, out var sampleRate))
        {
            await JsonAsync(context.Response, 400, new { message = "language-code (or identify-language), media-encoding=pcm and sample-rate are required." });
            return;
        }
        using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var chinese = language.StartsWith("zh", StringComparison.Ordinal);
        var spans = new SpeechSpans(chinese);
        var resultId = Guid.NewGuid().ToString();
        async Task Send(SpeechSpans.Span span, bool partial)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                Transcript = new
                {
                    Results = new[]
                    {
                        new
                        {
                            ResultId = resultId + "-" + span.Start.ToString("0.00", CultureInfo.InvariantCulture),
                            StartTime = Math.Round(span.Start, 3), EndTime = Math.Round(span.End, 3), IsPartial = partial, ChannelId = "ch_0",
                            LanguageCode = language,
                            Alternatives = new[] { new { Transcript = span.Text(chinese) } },
                        },
                    },
                },
            });
            await socket.SendAsync(EventStreamFrames.Event("TranscriptEvent", payload), WebSocketMessageType.Binary, true, ct);
        }
        while (socket.State == WebSocketState.Open && await ReceiveAsync(socket, ct) is { } message)
        {
            (Dictionary<string, string> Headers, byte[] Payload) frame;
            try { frame = EventStreamFrames.Decode(message.Bytes); }
            catch (InvalidDataException error)
            {
                await socket.SendAsync(EventStreamFrames.Exception("BadRequestException", error.Message), WebSocketMessageType.Binary, true, ct);
                await socket.CloseOutputAsync(WebSocketCloseStatus.ProtocolError, "bad frame", ct);
                return;
            }
            if (frame.Headers.GetValueOrDefault(":event-type") != "AudioEvent") continue;
            if (frame.Payload.Length == 0)
            {
                // End of audio: the last open span becomes final.
                if (spans.Flush() is { } last) await Send(last, false);
                Log($"transcribe stream ended at {spans.Seconds:0.0} s");
                continue;
            }
            foreach (var span in spans.Add(sampleRate == 16000 ? frame.Payload : Resample(frame.Payload, sampleRate)))
                await Send(span, false);
            if (spans.DuePartial() is { } open) await Send(open, true);
        }
    }

    /// <summary>Nearest-sample conversion of mono s16le to 16 kHz.</summary>
    private static byte[] Resample(byte[] pcm, int rate)
    {
        var samples = pcm.Length / 2;
        var count = (int)((long)samples * 16000 / rate);
        var output = new byte[count * 2];
        for (var i = 0; i < count; i++)
        {
            var source = (int)((long)i * rate / 16000) * 2;
            output[i * 2] = pcm[source];
            output[i * 2 + 1] = pcm[source + 1];
        }
        return output;
    }
}
