/*
 * Checks the chat providers against LoopbackServer, which replies with a fixed body and records
 * the request's path, headers and body. Streams from OpenAICompatProvider and ResponsesProvider
 * are joined into one string and must end at their end markers. A Responses stream that stops
 * without a completed event must throw, and a non-streamed incomplete response must raise
 * ResponseTruncatedException with its partial text. A Bedrock config goes through
 * CloudConfigService's connection test with SigV4, and its requests are rerouted to the loopback
 * port.
 */
using System.Text.Json;
using Dallavel.Application;
using Dallavel.Cloud;

namespace Dallavel.Tests.Cloud;

public class ChatProviderTests
{
    /// <summary>
    /// A system message followed by a user message, so tests can check the role order in the body
    /// that was sent.
    /// </summary>
    static readonly ChatMessage[] Conversation = [ChatMessage.System("Be brief."), ChatMessage.User("Hi")];

    /// <summary>
    /// Enumerates the whole stream, so any exception the provider throws partway through comes out
    /// of this method.
    /// </summary>
    static async Task<string> Collect(IAsyncEnumerable<string> stream)
    {
        var text = "";
        await foreach (var part in stream) text += part;
        return text;
    }

    [Fact]
    public async Task OpenAICompatStreamsDeltasUntilDone()
    {
        using var server = new LoopbackServer("text/event-stream",
            "data: {\"choices\":[{\"delta\":{\"content\":\"Hel\"},\"finish_reason\":null}]}\n\n" +
            "data: {\"choices\":[{\"delta\":{\"content\":\"lo\"},\"finish_reason\":\"stop\"}]}\n\ndata: [DONE]\n\n");
        // The path asserted below shows that the provider adds /v1/chat/completions to the base
        // URL it is given.
        var provider = new OpenAICompatProvider("Test", server.BaseUrl, "m1", "k1");

        Assert.Equal("Hello", await Collect(provider.StreamAsync(Conversation)));
        Assert.Equal("/v1/chat/completions", server.Path);
        Assert.Equal("Bearer k1", server.Headers!["Authorization"]);
        using var body = JsonDocument.Parse(server.Body!);
        Assert.True(body.RootElement.GetProperty("stream").GetBoolean());
        Assert.Equal("system", body.RootElement.GetProperty("messages")[0].GetProperty("role").GetString());
    }

    sealed class Keys : Dictionary<string, string>, ICredentialStore
    {
        /// <summary>
        /// An unknown name gives an empty string, not null.
        /// </summary>
        public string? Get(string name) => TryGetValue(name, out var secret) ? secret : "";
        public void Set(string name, string secret) => this[name] = secret;
        public void Delete(string name) => Remove(name);
    }

    // Sends the Bedrock host's requests to the loopback server instead.
    sealed class ToLoopback(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the scheme, host and port change. The path and query stay, so the server still
            // records the path the provider built.
            request.RequestUri = new Uri($"http://127.0.0.1:{port}{request.RequestUri!.PathAndQuery}");
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task BedrockResponsesApiSignsAndParsesThroughCloudConfig()
    {
        using var server = new LoopbackServer("application/json",
            "{\"status\":\"completed\",\"output\":[{\"type\":\"reasoning\",\"summary\":[]}," +
            "{\"type\":\"message\",\"content\":[{\"type\":\"output_text\",\"text\":\"ok\"}]}]}");
        var cfg = new CloudProviderConfig { Kind = ProviderKind.Bedrock, BedrockAuthStyle = "sigv4", BedrockApi = "responses", BedrockModel = "m2" };
        // The key holds the access key and the secret joined by a colon; the Authorization pattern
        // below expects AKID as the access key.
        var keys = new Keys { [CloudConfigService.BedrockKeyName] = "AKID:SECRET" };
        var service = new CloudConfigService(new PrivacyPolicy(() => false), () => cfg, keys, new HttpClient(new ToLoopback(server.Port)));

        var (ok, message) = await service.TestConnectionAsync();

        Assert.True(ok, message);
        Assert.Equal("/openai/v1/responses", server.Path);
        // The date part is matched as any eight digits because signing here uses the current time,
        // not a fixed one.
        Assert.Matches("^AWS4-HMAC-SHA256 Credential=AKID/\\d{8}/us-east-1/bedrock-mantle/aws4_request, SignedHeaders=content-type;host;x-amz-date, Signature=[0-9a-f]{64}$",
            server.Headers!["Authorization"]);
        using var body = JsonDocument.Parse(server.Body!);
        Assert.Equal("m2", body.RootElement.GetProperty("model").GetString());
        // In the Responses body, messages go under input rather than messages.
        Assert.Equal("user", body.RootElement.GetProperty("input")[0].GetProperty("role").GetString());
    }

    [Fact]
    public async Task ResponsesStreamsDeltasUntilCompleted()
    {
        using var server = new LoopbackServer("text/event-stream",
            "event: response.output_text.delta\ndata: {\"type\":\"response.output_text.delta\",\"delta\":\"Hel\"}\n\n" +
            "data: {\"type\":\"response.output_text.delta\",\"delta\":\"lo\"}\n\n" +
            "data: {\"type\":\"response.completed\",\"response\":{\"status\":\"completed\"}}\n\n");
        // The first event has an event: line and the second does not, and both deltas must be
        // read.
        var provider = new ResponsesProvider("Test", server.BaseUrl, "m3", "k3", null, "bearer", null, null);

        Assert.Equal("Hello", await Collect(provider.StreamAsync(Conversation)));
        Assert.Equal("Bearer k3", server.Headers!["Authorization"]);
        // Checked as raw text, the body must ask for streaming.
        Assert.Contains("\"stream\":true", server.Body);
    }

    [Fact]
    public async Task ResponsesStreamCutBeforeCompletionThrows()
    {
        using var server = new LoopbackServer("text/event-stream",
            "data: {\"type\":\"response.output_text.delta\",\"delta\":\"Hel\"}\n\n");
        var provider = new ResponsesProvider("Test", server.BaseUrl, "m", "k", null, "bearer", null, null);

        // The stream ends without response.completed, so the provider must throw IOException
        // rather than return "Hel".
        await Assert.ThrowsAsync<IOException>(() => Collect(provider.StreamAsync(Conversation)));
    }

    [Fact]
    public async Task ResponsesIncompleteForTokenLimitIsTruncation()
    {
        using var server = new LoopbackServer("application/json",
            "{\"status\":\"incomplete\",\"incomplete_details\":{\"reason\":\"max_output_tokens\"}," +
            "\"output\":[{\"type\":\"message\",\"content\":[{\"type\":\"output_text\",\"text\":\"Half\"}]}]}");
        var provider = new ResponsesProvider("Test", server.BaseUrl, "m", "k", null, "bearer", null, null);

        var error = await Assert.ThrowsAsync<ResponseTruncatedException>(() => provider.CompleteAsync(Conversation));
        // The text received before the token limit stays on the exception.
        Assert.Equal("Half", error.PartialText);
    }
}
