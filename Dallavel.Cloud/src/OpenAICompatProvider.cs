/*
 * Sends a list of chat messages to an HTTP model endpoint and returns the reply, either whole or
 * as streamed text chunks, in the OpenAI chat/completions shape or the Anthropic messages shape
 * depending on the format string. Endpoint, model, key, auth style and format are fixed at
 * construction, and CompleteAsync and StreamAsync each build their own URL, headers and JSON body
 * from them. Both turn a failed HTTP status into ProviderErrors.Http and check each finish reason
 * with ProviderErrors.RequireComplete, which throws ResponseTruncatedException for token-budget
 * stops and InvalidOperationException for blocked or tool stops. Streaming also throws IOException
 * when the connection closes before a finish marker.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dallavel.Core.Logic;
using System.Text.Json.Serialization;

namespace Dallavel.Cloud;

/// <summary>
/// OpenAI-compatible chat.completions client. One implementation serves OpenAI,
/// Azure OpenAI, DeepSeek, OpenRouter, Moonshot/Kimi, Zhipu/GLM, Qwen/DashScope
/// and Ollama — they all speak the same wire format.
/// </summary>
public sealed class OpenAICompatProvider : IChatProvider
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;   // e.g. https://api.deepseek.com/v1
    private readonly string _model;
    private readonly string? _apiKey;
    /// <summary>
    /// Only the exact value "azure" changes behaviour (api-key header plus api-version query); any
    /// other value falls back to a Bearer header.
    /// </summary>
    private readonly string _authStyle;
    private readonly string? _apiVersion;
    /// <summary>
    /// Only the exact value "anthropic" selects the Anthropic URL, headers, body and parsing; any
    /// other value uses the OpenAI shape.
    /// </summary>
    private readonly string _format;

    public string DisplayName { get; }

    /// <summary>True if the endpoint is loopback (e.g. local Ollama): transcripts
    /// can be sent without cloud-consent.</summary>
    public bool IsLocal => IsLocalEndpoint(_baseUrl);

    public OpenAICompatProvider(string displayName, string baseUrl, string model,
                                string? apiKey = null, HttpClient? http = null,
                                string authStyle = "bearer", string? apiVersion = null, string format = "openai")
    {
        DisplayName = displayName;
        _baseUrl = baseUrl.TrimEnd('/');
        _model = model;
        _apiKey = apiKey;
        _authStyle = authStyle;          // "bearer" | "azure" (api-key header)
        _apiVersion = apiVersion;        // Azure: ?api-version=…
        _format = format;                // "openai" | "anthropic"
        // A client created here gets a five-minute timeout to allow long generations; a
        // caller-supplied client keeps its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    /// <summary>Convenience: local Ollama with its OpenAI-compatible endpoint.</summary>
    public static OpenAICompatProvider Ollama(string model = "qwen2.5:7b",
                                              string baseUrl = "http://localhost:11434/v1")
        => new("Ollama (本地)", baseUrl, model);

    /// <summary>
    /// A relative or unparsable URL returns false, so it is treated as non-local; IsLoopback also
    /// accepts loopback addresses beyond the three literal hosts, e.g. 127.0.0.2.
    /// </summary>
    public static bool IsLocalEndpoint(string baseUrl)
        => Uri.TryCreate(baseUrl, UriKind.Absolute, out var u) &&
           (u.Host == "localhost" || u.Host == "127.0.0.1" || u.Host == "::1" || u.IsLoopback);

    public async Task<string> CompleteAsync(IReadOnlyList<ChatMessage> messages,
                                            CancellationToken ct = default)
    {
        var url = _format == "anthropic" ? _baseUrl + "/messages" : $"{_baseUrl}/chat/completions";
        // The api-version query is added only for azure auth with a non-blank version, and it is
        // escaped so it cannot break the URL.
        if (_authStyle == "azure" && !string.IsNullOrWhiteSpace(_apiVersion))
            url += "?api-version=" + Uri.EscapeDataString(_apiVersion!);
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        if (!string.IsNullOrEmpty(_apiKey))
        {
            // The Anthropic format always uses x-api-key, whatever the auth style; with no key, no
            // auth header is sent at all, as a local Ollama needs.
            if (_format == "anthropic") req.Headers.Add("x-api-key", _apiKey);
            else if (_authStyle == "azure") req.Headers.Add("api-key", _apiKey);     // Azure OpenAI
            else req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        }
        if (_format == "anthropic") req.Headers.Add("anthropic-version", "2023-06-01");
        // For Anthropic, system messages are pulled out and joined with newlines into the
        // top-level system field, e.g. two system messages "A" and "B" give "A\nB", or an empty
        // string if there are none; the other messages keep their order.
        req.Content = _format == "anthropic"
            ? JsonContent.Create(new
            {
                model = _model,
                max_tokens = ProviderLimits.ClaudeMaxTokens,
                system = string.Join("\n", messages.Where(m => m.Role == "system").Select(m => m.Content)),
                messages = messages.Where(m => m.Role != "system").Select(m => new { role = m.Role, content = m.Content })
            })
            : JsonContent.Create(new
            {
                model = _model,
                // Isolated tab-summary generation must be allowed to finish without truncation.
                max_tokens = ProviderLimits.OpenAICompatMaxTokens,
                messages = messages.Select(m => new { role = m.Role, content = m.Content }),
                stream = false
            });

        // The body is read in full before the status check, but the exception for a failed status
        // carries only the status code, not the body.
        using var resp = await _http.SendAsync(req, ct);   // surfaces HttpRequestException on failure
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw ProviderErrors.Http(DisplayName, resp.StatusCode);
        if (_format == "anthropic")
        {
            using var anthropic = JsonDocument.Parse(body);
            // Only blocks of type "text" are concatenated, so other block kinds add nothing; a
            // response without a content array throws KeyNotFoundException from GetProperty.
            var text = string.Concat(anthropic.RootElement.GetProperty("content").EnumerateArray()
                .Where(b => b.GetProperty("type").GetString() == "text")
                .Select(b => b.GetProperty("text").GetString()));
            // The stop reason is checked before the empty-text check, so a truncated reply throws
            // ResponseTruncatedException carrying whatever text arrived.
            if (anthropic.RootElement.TryGetProperty("stop_reason", out var reason))
                ProviderErrors.RequireComplete(DisplayName, reason.GetString(), text);
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException($"{ProviderErrors.Name(DisplayName)}: no usable text in response");
            return text;
        }

        // Deserialize returns null only for a JSON null; a response with no choices yields an
        // empty list, so first is null, RequireComplete passes on the null reason, and the
        // whitespace check below throws.
        var parsed = JsonSerializer.Deserialize<ChatCompletionResponse>(body)
                     ?? throw new InvalidOperationException($"{ProviderErrors.Name(DisplayName)}: empty response");
        var first = parsed.Choices.FirstOrDefault();
        ProviderErrors.RequireComplete(DisplayName, first?.FinishReason, first?.Message?.Content);
        if (string.IsNullOrWhiteSpace(first?.Message?.Content))
            throw new InvalidOperationException($"{ProviderErrors.Name(DisplayName)}: no usable text in response");
        // The whitespace check above guarantees first and its content are non-null here.
        return first.Message.Content;
    }

    // ── OpenAI chat.completions wire models ──

    private sealed class ChatCompletionResponse
    {
        /// <summary>
        /// The initializer gives an empty list when the choices field is absent, so FirstOrDefault
        /// works on a missing field.
        /// </summary>
        [JsonPropertyName("choices")] public List<Choice> Choices { get; set; } = new();
    }
    private sealed class Choice
    {
        [JsonPropertyName("message")] public Msg? Message { get; set; }
        [JsonPropertyName("finish_reason")] public string? FinishReason { get; set; }
    }
    private sealed class Msg
    {
        [JsonPropertyName("content")] public string? Content { get; set; }
    }

    /// <summary>Streaming chat.completions (SSE). Throws if the stream ends without a
    /// finish marker — a dropped connection must be distinguishable from a finished
    /// summary, otherwise the partial text would be saved as if it were complete.</summary>
    public async IAsyncEnumerable<string> StreamAsync(IReadOnlyList<ChatMessage> messages,
                                                      [EnumeratorCancellation] CancellationToken ct = default)
    {
        var url = _format == "anthropic" ? _baseUrl + "/messages" : $"{_baseUrl}/chat/completions";
        if (_authStyle == "azure" && !string.IsNullOrEmpty(_apiVersion))
            url += "?api-version=" + Uri.EscapeDataString(_apiVersion!);
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        if (!string.IsNullOrEmpty(_apiKey))
        {
            if (_format == "anthropic") req.Headers.Add("x-api-key", _apiKey);
            else if (_authStyle == "azure") req.Headers.Add("api-key", _apiKey!);
            else req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        }
        if (_format == "anthropic") req.Headers.Add("anthropic-version", "2023-06-01");
        req.Content = _format == "anthropic" ? JsonContent.Create(new { model = _model, max_tokens = ProviderLimits.ClaudeMaxTokens, stream = true, system = string.Join("\n", messages.Where(m => m.Role == "system").Select(m => m.Content)), messages = messages.Where(m => m.Role != "system").Select(m => new { role = m.Role, content = m.Content }) }) : JsonContent.Create(new { model = _model, max_tokens = ProviderLimits.OpenAICompatMaxTokens, stream = true, messages = messages.Select(m => new { role = m.Role, content = m.Content }) });

        // ResponseHeadersRead makes SendAsync return once the headers arrive, so chunks can be
        // yielded while the body is still downloading instead of after it is fully buffered.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
            throw ProviderErrors.Http(DisplayName, resp.StatusCode);

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        // Set only by OpenAI's [DONE] line or Anthropic's message_stop event; a finish_reason of
        // "stop" alone does not set it.
        bool sawFinishStop = false;
        while (true)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line is null) break;                                    // stream closed
            // A single SSE line longer than 1,048,576 characters is rejected rather than parsed.
            if (line.Length > 1024 * 1024)
                throw new InvalidDataException(Bilingual.Pick("AI 流消息过大", "The AI stream message is too large"));
            // Event-name lines, comments and blank separators are skipped; only data lines carry
            // payloads.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // Strips the five-character "data:" prefix and surrounding whitespace, e.g. "data:
            // {...}" becomes "{...}".
            var data = line[5..].Trim();
            if (data == "[DONE]") { sawFinishStop = true; break; }
            if (data.Length == 0) continue;
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            // Any event carrying an error object ends the stream as a retryable IOException, so
            // text already yielded must not be treated as complete.
            if (root.TryGetProperty("error", out _))
                throw new IOException($"{ProviderErrors.Name(DisplayName)}: streaming provider error. Retry the request.");
            string? delta = null, reason = null;
            if (_format == "anthropic")
            {
                if (root.TryGetProperty("type", out var type) && type.GetString() == "message_stop")
                { sawFinishStop = true; break; }
                // Anthropic sends the stop reason inside a message_delta event's delta and the
                // text inside a content_block_delta's delta.text; a non-string stop_reason is
                // ignored.
                if (root.TryGetProperty("delta", out var d) && d.TryGetProperty("stop_reason", out var sr) && sr.ValueKind == JsonValueKind.String) reason = sr.GetString();
                if (root.TryGetProperty("delta", out d) && d.TryGetProperty("text", out var tx)) delta = tx.GetString();
            }
            else if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                var c = choices[0];
                // A null finish_reason, as on ordinary chunks, is not a string and leaves reason
                // null.
                if (c.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String) reason = fr.GetString();
                if (c.TryGetProperty("delta", out var d) && d.TryGetProperty("content", out var cont) &&
                    cont.ValueKind == JsonValueKind.String) delta = cont.GetString();
            }
            // The chunk is yielded before the finish reason is checked, so text arriving in the
            // same event as "length" still reaches the consumer.
            if (!string.IsNullOrEmpty(delta)) yield return delta!;
            if (sawFinishStop) break;
            // No partial text is passed here, so a streaming ResponseTruncatedException has a null
            // PartialText and the consumer must keep its own accumulated chunks; "stop",
            // "end_turn" and null pass and reading continues.
            ProviderErrors.RequireComplete(DisplayName, reason);
        }
        // Reached when the reader hits end of stream without [DONE] or message_stop, e.g. a
        // dropped connection or a server that closes after finish_reason "stop".
        if (!sawFinishStop)
            throw new IOException($"{ProviderErrors.Name(DisplayName)}: response stream ended before completion. Retry the request.");
    }
}

/// <summary>A model stopped for a reason that leaves its output unusable (token budget).
/// Carries any partial text so the UI can preview it —
/// but it is never saved: the durable summary only ever holds a complete summary.</summary>
public sealed class ResponseTruncatedException : InvalidOperationException
{
    /// <summary>Text produced before the model stopped. Advisory only — do not save it.</summary>
    public string? PartialText { get; }
    /// <summary>
    /// PartialText defaults to null when the thrower has no text to attach, as in streaming.
    /// </summary>
    public ResponseTruncatedException(string message, string? partialText = null) : base(message)
        => PartialText = partialText;
}

internal static class ProviderErrors
{
    public static string Name(string provider) => AiServiceLabelText.Display(provider);

    /// <summary>A user-actionable diagnostic: a short English cause + next step, without raw response data.</summary>
    public static HttpRequestException Http(string provider, System.Net.HttpStatusCode status)
    {
        // Specific codes are matched before the 500-and-above range, e.g. 503 gives the
        // temporary-unavailability text, while 400 or 418 fall to the generic rejection.
        string cause = (int)status switch { 401 => "Authentication failed. Check the saved credential.", 403 => "Access denied. Check model permission and region.", 404 => "Endpoint or model unavailable. Check the API protocol, model and region.", 429 => "Rate limited. Wait before retrying.", >= 500 => "The provider is temporarily unavailable. Retry later.", _ => "Request rejected. Check the selected protocol and model." };
        // The status is also stored in the exception's StatusCode so callers can branch on it
        // without parsing the message.
        return new HttpRequestException($"{Name(provider)}: HTTP {(int)status}. {cause}", null, status);
    }

    /// <summary>
    /// Reasons not listed, such as "stop", "end_turn", null or unknown values, return without
    /// throwing.
    /// </summary>
    public static void RequireComplete(string provider, string? reason, string? partial = null)
    {
        // Token-budget exhaustion is recoverable: surface it as a distinct, catchable type
        // carrying the partial output, so callers can fall back instead of saving it.
        if (reason is "length" or "max_tokens")
            throw new ResponseTruncatedException(
                $"{Name(provider)}: Response incomplete or blocked ({reason}). The previous summary was preserved.",
                partial);
        // Safety/refusal and unsupported-tool finishes are not resumable — refuse them.
        if (reason is "content_filter" or "refusal" or "tool_calls" or "function_call" or "tool_use" or "pause_turn")
            throw new InvalidOperationException($"{Name(provider)}: Response incomplete or blocked ({reason}). The previous summary was preserved.");
    }
}
