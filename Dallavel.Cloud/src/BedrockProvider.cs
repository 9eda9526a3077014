/*
 * Sends chat messages to a Bedrock model's Converse endpoint, either as one request that returns
 * the whole text or as a stream of text deltas decoded from binary event-stream frames. Both paths
 * build the same JSON body through RequestBody, then attach either a bearer header or a SigV4
 * signature, depending on which constructor made the instance. ResponseError turns stop reasons
 * into localized exceptions; CompleteAsync checks the stop reason after the full reply, and
 * StreamAsync checks it on the final messageStop event.
 */
#pragma warning disable CS1591
using System.Text.Json;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;

namespace Dallavel.Cloud;

/// <summary>
/// AWS Bedrock driven through its native Converse API rather than the OpenAI-compatible surface, since Converse is
/// the uniform interface for every text model on Bedrock. Authenticates with a Bedrock API key as a bearer token
/// when supplied, otherwise with SigV4 access keys.
/// </summary>
public sealed class BedrockProvider : IChatProvider
{
    private readonly HttpClient _http;
    private readonly string _region, _modelId;
    /// <summary>
    /// Only one credential set is filled. The public constructor sets the access key, the secret
    /// key and the optional session token and leaves _bearerToken null, while the bearer-token
    /// constructor sets only _bearerToken. Both request methods choose the auth scheme from that
    /// null check.
    /// </summary>
    private readonly string? _accessKey, _secretKey, _sessionToken, _bearerToken;
    public string DisplayName { get; }

    public BedrockProvider(string modelId, string region, string accessKey, string secretKey, string? sessionToken = null, string? displayName = null, HttpClient? http = null)
    {
        _modelId = modelId; _region = region;
        _accessKey = accessKey; _secretKey = secretKey; _sessionToken = sessionToken;
        DisplayName = displayName ?? $"AWS Bedrock ({modelId})";
        // A client created here gets a five-minute timeout; an injected client keeps its own
        // settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    private BedrockProvider(string modelId, string region, string bearerToken, string? displayName, HttpClient? http)
    {
        _modelId = modelId; _region = region; _bearerToken = bearerToken;
        DisplayName = displayName ?? $"AWS Bedrock ({modelId})";
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    /// <summary>Build a provider that authenticates with a Bedrock API key (bearer token) rather than SigV4.</summary>
    public static BedrockProvider WithBearerToken(string modelId, string region, string bearerToken, string? displayName = null, HttpClient? http = null)
        => new(modelId, region, bearerToken, displayName, http);

    private byte[] RequestBody(IReadOnlyList<ChatMessage> messages)
    {
        // System messages are moved into the top-level system array as text blocks. The other
        // messages keep their order, and each becomes one text content block under its role, so
        // [system, user, assistant] yields one system block and a two-item messages array.
        var system = messages.Where(m => m.Role == "system").Select(m => new { text = m.Content }).ToArray();
        var conv = messages.Where(m => m.Role != "system").Select(m => new { role = m.Role, content = new[] { new { text = m.Content } } }).ToArray();
        var body = new Dictionary<string, object> { ["messages"] = conv };
        // The system key is left out entirely when there are no system messages.
        if (system.Length > 0) body["system"] = system;
        // Bedrock Claude 3.7+ defaults to a low output ceiling well below these models' capability.
        if (_modelId.Contains("anthropic.claude-", StringComparison.OrdinalIgnoreCase)
            && new[] { "claude-3-7", "claude-sonnet-4", "claude-opus-4", "claude-sonnet-5", "claude-opus-5", "claude-fable-5", "claude-mythos-5" }.Any(f => _modelId.Contains(f, StringComparison.OrdinalIgnoreCase)))
            body["inferenceConfig"] = new { maxTokens = ProviderLimits.ClaudeMaxTokens };
        return JsonSerializer.SerializeToUtf8Bytes(body);
    }

    public async Task<string> CompleteAsync(IReadOnlyList<ChatMessage> messages, CancellationToken ct = default)
    {
        var body = RequestBody(messages);
        // The model id is percent-escaped because it is placed in a path segment; the regional
        // runtime host is passed to DownloadSources.Host as the fallback argument.
        var url = $"{DownloadSources.Host("VELDALIO_BEDROCK_ENDPOINT", $"https://bedrock-runtime.{_region}.amazonaws.com")}/model/{Uri.EscapeDataString(_modelId)}/converse";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new ByteArrayContent(body);
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        // The bearer token takes precedence. Otherwise the request is signed after its content is
        // set, because SigV4 signs the exact body bytes passed in, so that same array must be the
        // one sent.
        if (_bearerToken != null)
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _bearerToken);
        else
            AwsSigV4.Sign(req, body, _accessKey!, _secretKey!, _region, "bedrock", sessionToken: _sessionToken);
        using var resp = await _http.SendAsync(req, ct);
        // The body is read before the status check; on failure only the status code reaches the
        // thrown error.
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw ProviderErrors.Http(DisplayName, resp.StatusCode);
        var data = JsonSerializer.Deserialize<ConverseResponse>(text);
        var stop = data?.StopReason;
        // Text from every content block is joined. Null blocks, null text or a missing output
        // chain add nothing, so a reply without text yields an empty string.
        var partial = string.Concat(data?.Output?.Message?.Content?.Select(block => block?.Text) ?? Enumerable.Empty<string?>());
        // These stop reasons fail even when some text arrived, and the partial text is passed
        // along so that a max_tokens stop can carry it.
        if (stop is "max_tokens" or "model_context_window_exceeded" or "guardrail_intervened"
            or "content_filtered" or "tool_use" or "malformed_model_output" or "malformed_tool_use")
            throw ResponseError(stop, partial);
        // Any other stop reason, including null, is accepted only when non-blank text came back.
        if (string.IsNullOrWhiteSpace(partial)) throw ResponseError(stop);
        return partial;
    }

    private InvalidOperationException ResponseError(string? reason, string? partial = null)
    {
        var cause = reason switch
        {
            "max_tokens" => Bilingual.Pick("生成达到输出上限，未返回完整正文", "the output limit was reached before the answer was complete"),
            "model_context_window_exceeded" => Bilingual.Pick("超出模型上下文容量，未返回完整正文", "the model's context size was exceeded, so the answer is not complete"),
            "guardrail_intervened" or "content_filtered" => Bilingual.Pick("响应被服务端内容策略拦截", "the response was blocked by the service's content policy"),
            "tool_use" => Bilingual.Pick("模型请求了工具调用，未完成正文回答", "the model asked for a tool call and did not finish its answer"),
            "malformed_model_output" or "malformed_tool_use" => Bilingual.Pick("模型返回了无效输出", "the model returned invalid output"),
            _ => Bilingual.Pick("未返回可用正文", "no usable text was returned"),
        };
        // The reason is echoed only when it is 1 to 64 ASCII letters, digits or underscores, so
        // "end_turn" is kept while null, an empty string or "bad reason" become "unknown".
        var safeReason = string.IsNullOrEmpty(reason) || reason.Length > 64
            || !reason.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? "unknown" : reason;
        var message = Bilingual.Pick($"{DisplayName}: {cause}（stopReason: {safeReason}）", $"{ProviderErrors.Name(DisplayName)}: {cause} (stopReason: {safeReason})");
        // Only max_tokens yields ResponseTruncatedException, which carries the partial text;
        // StreamAsync passes no partial, so the partial is null there.
        return reason == "max_tokens" ? new ResponseTruncatedException(message, partial) : new InvalidOperationException(message);
    }

    /// <summary>
    /// Mirrors only stopReason and the output.message.content[].text path of the Converse reply;
    /// deserialization ignores other fields.
    /// </summary>
    private sealed class ConverseResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("output")] public OutputObj? Output { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("stopReason")] public string? StopReason { get; set; }
    }
    private sealed class OutputObj { [System.Text.Json.Serialization.JsonPropertyName("message")] public MessageObj? Message { get; set; } }
    private sealed class MessageObj { [System.Text.Json.Serialization.JsonPropertyName("content")] public List<ContentObj>? Content { get; set; } }
    private sealed class ContentObj { [System.Text.Json.Serialization.JsonPropertyName("text")] public string? Text { get; set; } }

    public async IAsyncEnumerable<string> StreamAsync(IReadOnlyList<ChatMessage> messages, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var body = RequestBody(messages);
        var url = $"{DownloadSources.Host("VELDALIO_BEDROCK_ENDPOINT", $"https://bedrock-runtime.{_region}.amazonaws.com")}/model/{Uri.EscapeDataString(_modelId)}/converse-stream";
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        if (_bearerToken != null)
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _bearerToken);
        else
            AwsSigV4.Sign(req, body, _accessKey!, _secretKey!, _region, "bedrock", sessionToken: _sessionToken);
        // ResponseHeadersRead returns as soon as the headers arrive, so frames can be decoded
        // while the body streams in.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode) throw ProviderErrors.Http(DisplayName, resp.StatusCode);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        // Each event-stream frame starts with a 12-byte prelude holding the total length, the
        // headers length and the prelude CRC, all big-endian.
        var prelude = new byte[12];
        while (true)
        {
            // Reading one byte first separates a clean end of stream between frames, reported as
            // ending before messageStop, from a cut inside a frame, where ReadExactlyAsync throws
            // EndOfStreamException.
            if (await stream.ReadAsync(prelude.AsMemory(0, 1), ct) == 0)
                throw new IOException($"{ProviderErrors.Name(DisplayName)}: response stream ended before messageStop.");
            await stream.ReadExactlyAsync(prelude.AsMemory(1), ct);
            var total = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(prelude);
            // 16 is the smallest frame, a bare prelude plus the 4-byte message CRC, and the 1 MiB
            // cap bounds the allocation below. A total of 100 reads 88 more bytes after the
            // prelude.
            if (total is < 16 or > 1048576) throw new InvalidDataException("Invalid Bedrock frame size");
            var frame = new byte[total];
            // The prelude is copied into the frame so that AwsEventStream.Decode receives the
            // whole message from byte zero.
            prelude.CopyTo(frame, 0);
            await stream.ReadExactlyAsync(frame.AsMemory(12), ct);
            var decoded = AwsEventStream.Decode(frame);
            // An exception-type message ends the stream with a generic error and does not pass on
            // its payload.
            if (decoded.Headers.GetValueOrDefault(":message-type") == "exception")
                throw new IOException($"{ProviderErrors.Name(DisplayName)}: provider returned a streaming error.");
            if (decoded.Headers.GetValueOrDefault(":event-type") == "messageStop")
            {
                using var finalDoc = JsonDocument.Parse(decoded.Payload);
                string? stop = finalDoc.RootElement.TryGetProperty("stopReason", out var stopProp) ? stopProp.GetString() : null;
                // Only a clean end of turn counts as complete; a missing or other stop reason is reported as an error.
                if (stop is not ("end_turn" or "stop_sequence"))
                    throw ResponseError(stop);
                // Breaking ends the enumeration, so no bytes after messageStop are read.
                break;
            }
            // Every event type other than contentBlockDelta and messageStop is skipped.
            if (decoded.Headers.GetValueOrDefault(":event-type") != "contentBlockDelta") continue;
            using var doc = JsonDocument.Parse(decoded.Payload);
            // A delta without a text property yields nothing, and a null text yields an empty
            // string.
            if (doc.RootElement.GetProperty("delta").TryGetProperty("text", out var t)) yield return t.GetString() ?? "";
        }
    }
}
