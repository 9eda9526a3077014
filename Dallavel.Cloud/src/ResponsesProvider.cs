using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Dallavel.Cloud;

/// <summary>
/// OpenAI Responses API client (POST {base}/responses). Serves OpenAI-compatible endpoints that
/// speak the Responses shape, and Bedrock's Mantle endpoint, whose requests a signer signs with SigV4.
/// </summary>
public sealed class ResponsesProvider : IChatProvider
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _model;
    private readonly string? _apiKey;
    private readonly string _authStyle;
    private readonly string? _apiVersion;
    private readonly Action<HttpRequestMessage, byte[]>? _signer;

    public string DisplayName { get; }

    public ResponsesProvider(string displayName, string baseUrl, string model, string? apiKey, HttpClient? http,
                             string authStyle, string? apiVersion, Action<HttpRequestMessage, byte[]>? signer)
    {
        DisplayName = displayName;
        _baseUrl = baseUrl.TrimEnd('/');
        _model = model;
        _apiKey = apiKey;
        _authStyle = authStyle;          // "bearer" | "azure" (api-key header)
        _apiVersion = apiVersion;        // Azure: ?api-version=…
        _signer = signer;                // signs the finished request over the exact body bytes
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    public async Task<string> CompleteAsync(IReadOnlyList<ChatMessage> messages, CancellationToken ct = default)
    {
        using var req = Request(messages, stream: false);
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw ProviderErrors.Http(DisplayName, resp.StatusCode);

        using var doc = JsonDocument.Parse(body);
        var text = OutputText(doc.RootElement);
        RequireComplete(doc.RootElement, text);
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException($"{ProviderErrors.Name(DisplayName)}: no usable text in response");
        return text;
    }

    /// <summary>Streaming responses (SSE). Only response.completed ends the stream as finished;
    /// a stream that closes before it throws, so partial text is never taken as complete.</summary>
    public async IAsyncEnumerable<string> StreamAsync(IReadOnlyList<ChatMessage> messages,
                                                      [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var req = Request(messages, stream: true);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
            throw ProviderErrors.Http(DisplayName, resp.StatusCode);

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        bool completed = false;
        while (true)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line is null) break;
            if (line.Length > 1024 * 1024)
                throw new InvalidDataException(Dallavel.Core.Logic.Bilingual.Pick("AI 流消息过大", "The AI stream message is too large"));
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = line[5..].Trim();
            if (data.Length == 0 || data == "[DONE]") continue;
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            if (type is "error" or "response.failed")
                throw new IOException($"{ProviderErrors.Name(DisplayName)}: streaming provider error. Retry the request.");
            if (type == "response.output_text.delta" && root.TryGetProperty("delta", out var delta) &&
                delta.ValueKind == JsonValueKind.String && delta.GetString() is { Length: > 0 } text)
                yield return text;
            // response.incomplete carries the reason (token budget, content filter) and throws here.
            if (type is "response.completed" or "response.incomplete")
            {
                RequireComplete(root.GetProperty("response"), null);
                completed = true;
                break;
            }
        }
        if (!completed)
            throw new IOException($"{ProviderErrors.Name(DisplayName)}: response stream ended before completion. Retry the request.");
    }

    private HttpRequestMessage Request(IReadOnlyList<ChatMessage> messages, bool stream)
    {
        var url = _baseUrl + "/responses";
        if (_authStyle == "azure" && !string.IsNullOrWhiteSpace(_apiVersion))
            url += "?api-version=" + Uri.EscapeDataString(_apiVersion!);
        // The body is serialized once, because a SigV4 signature covers these exact bytes.
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            model = _model,
            max_output_tokens = ProviderLimits.OpenAICompatMaxTokens,
            input = messages.Select(m => new { role = m.Role, content = m.Content }),
            stream
        });
        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        if (!string.IsNullOrEmpty(_apiKey))
        {
            if (_authStyle == "azure") req.Headers.Add("api-key", _apiKey);
            else req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        }
        _signer?.Invoke(req, body);
        return req;
    }

    /// <summary>Joins the output_text parts of every message item; reasoning and other items carry none.</summary>
    private static string OutputText(JsonElement response)
    {
        if (!response.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
            return "";
        return string.Concat(output.EnumerateArray()
            .Where(item => item.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.Array)
            .SelectMany(item => item.GetProperty("content").EnumerateArray())
            .Where(part => part.TryGetProperty("type", out var pt) && pt.GetString() == "output_text")
            .Select(part => part.GetProperty("text").GetString()));
    }

    /// <summary>A failed response throws; an incomplete one throws as truncated or blocked by its reason.</summary>
    private void RequireComplete(JsonElement response, string? partial)
    {
        var status = response.TryGetProperty("status", out var s) ? s.GetString() : null;
        if (status == "failed")
            throw new InvalidOperationException($"{ProviderErrors.Name(DisplayName)}: the provider reported a failed response.");
        if (status != "incomplete") return;
        var reason = response.TryGetProperty("incomplete_details", out var details) && details.ValueKind == JsonValueKind.Object &&
                     details.TryGetProperty("reason", out var r) ? r.GetString() : null;
        // An incomplete response is never taken as finished: a content filter blocks it, any other
        // reason (max_output_tokens, the Responses token-budget stop) counts as truncated.
        ProviderErrors.RequireComplete(DisplayName, reason == "content_filter" ? reason : "max_tokens", partial);
    }
}
