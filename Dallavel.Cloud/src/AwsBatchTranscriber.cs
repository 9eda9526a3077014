/*
 * Runs one transcription end to end: a signed S3 PUT of the local file, a StartTranscriptionJob
 * call, GetTranscriptionJob polls until COMPLETED, FAILED or a deadline, then an unsigned download
 * of the transcript JSON that Parse turns into segments. Every Transcribe call goes through
 * Invoke, and every non-success HTTP response becomes an exception through AssertSuccess. The
 * uploaded and started flags pass state into the finally block, so cleanup deletes only what was
 * actually created, even after a failure or cancellation. Parse is static and depends on no
 * instance state.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using static Dallavel.Core.Logic.Bilingual;

namespace Dallavel.Cloud;

/// <summary>
/// StartSeconds is the start_time of the segment's first word; Speaker is a label such as "说话人1",
/// or null when the transcript carries no speaker label.
/// </summary>
public sealed record AwsSpeechSegment(double StartSeconds, string Text, string? Speaker);

/// <summary>
/// AWS Transcribe batch mode on S3: uploads a mono audio object, starts a
/// job with optional speaker labels, polls it with a growing interval and parses the word items
/// into speaker/punctuation sentences, then deletes the object and the job
/// in a best-effort cleanup.
/// </summary>
public sealed class AwsBatchTranscriber
{
    private readonly string _region;
    private readonly string _bucket;
    private readonly string _accessKey;
    private readonly string _secretKey;
    private readonly string? _token;
    private readonly HttpClient _http;

    /// <summary>
    /// A blank session token becomes null so signing sends no token; the default client has no
    /// overall timeout because each request links its own cancellation timeout.
    /// </summary>
    public AwsBatchTranscriber(string region, string bucket, string accessKey, string secretKey, string? sessionToken = null, HttpClient? http = null)
    {
        _region = region;
        _bucket = bucket;
        _accessKey = accessKey;
        _secretKey = secretKey;
        _token = string.IsNullOrWhiteSpace(sessionToken) ? null : sessionToken;
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Maps short codes to regional codes; any other value, such as "pt-BR", passes through
    /// unchanged.
    /// </summary>
    public static string LanguageCode(string language) => language switch
    {
        "zh" or "zh-Hans" => "zh-CN",
        "zh-Hant" => "zh-TW",
        "en" => "en-US",
        "ja" => "ja-JP",
        "ko" => "ko-KR",
        "de" => "de-DE",
        "fr" => "fr-FR",
        "es" => "es-ES",
        "ru" => "ru-RU",
        _ => language
    };

    public async Task<IReadOnlyList<AwsSpeechSegment>> TranscribeAsync(string monoFile, double duration, bool diarization, string language, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // All four settings are checked before anything is uploaded, so a misconfiguration leaves
        // nothing to clean up.
        if (string.IsNullOrWhiteSpace(_region) || string.IsNullOrWhiteSpace(_bucket) || string.IsNullOrWhiteSpace(_accessKey) || string.IsNullOrWhiteSpace(_secretKey))
            throw new InvalidOperationException(Pick("AWS 转写需要区域、S3 Bucket 和 AK/SK", "AWS transcription needs a region, an S3 bucket and an access key pair"));
        // The 32-hex-digit GUID makes both the job name and the object key unique, and both are
        // reused by the cleanup.
        var job = "veldalio-" + Guid.NewGuid().ToString("N");
        var key = "veldalio/" + job + ".m4a";
        // The base comes from DownloadSources.Host, with the bucket's regional S3 URL as its
        // default argument.
        var s3 = new Uri($"{Dallavel.Core.Logic.DownloadSources.Host("VELDALIO_AWS_ENDPOINT", $"https://{_bucket}.s3.{_region}.amazonaws.com")}/{key}");
        var uploaded = false;
        var started = false;
        try
        {
            progress?.Report(Pick("上传单声道音频…", "Uploading audio…"));
            using (var request = new HttpRequestMessage(HttpMethod.Put, s3))
            {
                // The file is streamed rather than buffered; UNSIGNED-PAYLOAD keeps the signature
                // from needing a hash of the body.
                request.Content = new StreamContent(File.OpenRead(monoFile));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");
                AwsSigV4.Sign(request, Array.Empty<byte>(), _accessKey, _secretKey, _region, "s3", null, _token, "UNSIGNED-PAYLOAD");
                // The 30-minute upload cap is linked to the caller's token, so either one ends the
                // PUT.
                using var uploadTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                uploadTimeout.CancelAfter(TimeSpan.FromMinutes(30));
                using var response = await _http.SendAsync(request, uploadTimeout.Token);
                await AssertSuccess(response, uploadTimeout.Token);
                uploaded = true;
            }
            var body = new Dictionary<string, object>
            {
                ["TranscriptionJobName"] = job,
                ["MediaFormat"] = "mp4",
                ["Media"] = new { MediaFileUri = "s3://" + _bucket + "/" + key }
            };
            // Null, empty or "auto" asks the service to identify the language; anything else goes
            // through LanguageCode.
            if (language is null or "" or "auto") body["IdentifyLanguage"] = true;
            else body["LanguageCode"] = LanguageCode(language);
            if (diarization) body["Settings"] = new { ShowSpeakerLabels = true, MaxSpeakerLabels = 6 };
            // started is set only after the start call succeeds, so a rejected job is never
            // deleted.
            using (await Invoke("StartTranscriptionJob", body, ct))
            {
                started = true;
                // The deadline is 1.5 times the audio length with a 900-second floor: 3600 s of
                // audio allows 5400 s, while 300 s still allows 900 s.
                var deadline = DateTime.UtcNow.AddSeconds(Math.Max(900, duration * 1.5));
                var interval = 5;
                while (DateTime.UtcNow < deadline)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report(Pick($"AWS 转写中 · 音频 {TimeSpan.FromSeconds(duration):hh\\:mm\\:ss}", $"Transcribing with AWS · audio {TimeSpan.FromSeconds(duration):hh\\:mm\\:ss}"));
                    await Task.Delay(TimeSpan.FromSeconds(interval), ct);
                    // The waits run 5, 10, 15, 15… seconds.
                    interval = Math.Min(15, interval + 5);
                    using var poll = await Invoke("GetTranscriptionJob", new { TranscriptionJobName = job }, ct);
                    var item = poll.RootElement.GetProperty("TranscriptionJob");
                    var status = item.GetProperty("TranscriptionJobStatus").GetString();
                    // A failed job ends the loop at once with the service's reason instead of
                    // waiting out the deadline.
                    if (status == "FAILED") throw new IOException(item.GetProperty("FailureReason").GetString());
                    if (status != "COMPLETED") continue;
                    // The transcript URI is fetched without signing, under its own 2-minute cap.
                    var uri = new Uri(item.GetProperty("Transcript").GetProperty("TranscriptFileUri").GetString()!);
                    using var resultTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    resultTimeout.CancelAfter(TimeSpan.FromMinutes(2));
                    return Parse(await _http.GetByteArrayAsync(uri, resultTimeout.Token));
                }
                throw new TimeoutException(Pick("AWS 转写超时，未覆盖原转写", "AWS transcription timed out; the existing transcript was not replaced"));
            }
        }
        finally
        {
            // This token is not linked to ct, so cleanup still gets 20 seconds after the caller
            // cancels; both deletes share that budget and swallow their errors.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            if (started) { try { using var response = await Invoke("DeleteTranscriptionJob", new { TranscriptionJobName = job }, cleanup.Token); } catch { } }
            if (uploaded) { try { using var request = new HttpRequestMessage(HttpMethod.Delete, s3); AwsSigV4.Sign(request, Array.Empty<byte>(), _accessKey, _secretKey, _region, "s3", null, _token); using var response = await _http.SendAsync(request, cleanup.Token); } catch { } }
        }
    }

    /// <summary>
    /// Sends one signed JSON POST and names the action in x-amz-target; the 40-second cap covers
    /// both sending and reading, and the caller must dispose the returned document.
    /// </summary>
    private async Task<JsonDocument> Invoke(string target, object body, CancellationToken ct)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(body);
        using var request = new HttpRequestMessage(HttpMethod.Post, Dallavel.Core.Logic.DownloadSources.Host("VELDALIO_AWS_ENDPOINT", "https://transcribe." + _region + ".amazonaws.com") + "/") { Content = new ByteArrayContent(payload) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-amz-json-1.1");
        request.Headers.Add("x-amz-target", "Transcribe." + target);
        AwsSigV4.Sign(request, payload, _accessKey, _secretKey, _region, "transcribe", null, _token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(40));
        using var response = await _http.SendAsync(request, timeout.Token);
        await AssertSuccess(response, timeout.Token);
        return JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(timeout.Token));
    }

    private static async Task AssertSuccess(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(ct);
        // Only the first 400 characters of the error body are kept.
        throw new HttpRequestException($"AWS HTTP {(int)response.StatusCode}: {body[..Math.Min(400, body.Length)]}");
    }

    /// <summary>
    /// Splits the items into segments at sentence-ending punctuation and at every speaker change.
    /// </summary>
    public static IReadOnlyList<AwsSpeechSegment> Parse(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        var items = document.RootElement.GetProperty("results").GetProperty("items");
        var segments = new List<AwsSpeechSegment>();
        var text = new StringBuilder();
        var start = 0.0;
        string? speaker = null;
        // Empty text adds no segment; speaker is reset so the next word sets it afresh.
        void Flush()
        {
            if (text.Length > 0) segments.Add(new AwsSpeechSegment(start, text.ToString().Trim(), speaker));
            text.Clear();
            speaker = null;
        }
        foreach (var item in items.EnumerateArray())
        {
            var type = item.GetProperty("type").GetString();
            var word = item.GetProperty("alternatives")[0].GetProperty("content").GetString() ?? "";
            if (type == "pronunciation")
            {
                var raw = item.TryGetProperty("speaker_label", out var label) ? label.GetString() : null;
                // "spk_0" becomes "说话人1"; a missing or unparsable label gives null.
                var newSpeaker = raw is not null && int.TryParse(raw.Replace("spk_", ""), out var index) ? $"说话人{index + 1}" : null;
                // A change in speaker, including to or from null, closes the current segment
                // before this word.
                if (newSpeaker != speaker && text.Length > 0) Flush();
                if (text.Length == 0) start = double.Parse(item.GetProperty("start_time").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
                speaker = newSpeaker;
                // Spaces go only before words, so "Hello", ",", "world" give "Hello, world".
                if (text.Length > 0) text.Append(' ');
            }
            text.Append(word);
            // Only . ? ! and their full-width forms close a segment; commas stay inside it.
            if (type == "punctuation" && (word == "." || word == "。" || word == "?" || word == "？" || word == "!" || word == "！")) Flush();
        }
        // Text after the last sentence-ending mark is kept as a final segment.
        Flush();
        return segments;
    }
}
