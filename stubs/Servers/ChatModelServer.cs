// Stand-in of the chat/minutes model server on the Ollama endpoint (OllamaEndpoint, default
// http://localhost:11434): the OpenAI-compatible {base}/chat/completions route (plain and SSE
// streaming) that OpenAICompatProvider calls, GET /api/tags (model list, HealthCheckService), and for
// the other providers' own request/response code: the Anthropic-format {base}/messages, the Responses
// route {base}/responses, and Bedrock's /model/{id}/converse and /converse-stream (event-stream
// frames). Every reply is computed by ReplyWriter from the messages received.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dallavel.Stubs.Servers;

public sealed class ChatModelServer : StubServer
{
    protected override async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod == "GET" && path == "/api/tags")
        {
            // Each model is listed with size 0 and an empty digest, and without the modified time
            // and details that real Ollama reports.
            await JsonAsync(response, 200, new
            {
                models = Options.Models.Select(name => new { name, model = name, size = 0, digest = "" }).ToArray()
            });
            return;
        }
        if (request.HttpMethod != "POST")
        {
            await JsonAsync(response, 404, new { error = new { message = "not found", type = "invalid_request_error" } });
            return;
        }
        JsonNode? body;
        try { body = JsonNode.Parse(await ReadBodyAsync(request)); }
        catch (JsonException) { await JsonAsync(response, 400, new { error = new { message = "invalid JSON body" } }); return; }
        if (body is null) { await JsonAsync(response, 400, new { error = new { message = "empty body" } }); return; }

        string format = path.EndsWith("/chat/completions", StringComparison.Ordinal) ? "openai"
            : path.EndsWith("/messages", StringComparison.Ordinal) ? "anthropic"
            : path.EndsWith("/responses", StringComparison.Ordinal) ? "responses"
            : path.EndsWith("/converse-stream", StringComparison.Ordinal) ? "converse-stream"
            : path.EndsWith("/converse", StringComparison.Ordinal) ? "converse"
            : "";
        if (format == "") { await JsonAsync(response, 404, new { error = new { message = "no such route " + path } }); return; }

        var messages = Messages(body, format);
        if (messages.Count == 0)
        {
            await JsonAsync(response, 400, new { error = new { message = "messages must not be empty", type = "invalid_request_error" } });
            return;
        }
        var size = messages.Sum(m => m.Content.Length);
        // The limit is counted in characters of message text, not in tokens as a real model's
        // context window is.
        if (Options.MaxChars is { } max && size > max)
        {
            Log($"{format}: {size} characters exceed the context window of {max}");
            await JsonAsync(response, 400, new { error = new { message = $"model_context_window_exceeded: {size} > {max}", code = "model_context_window_exceeded" } });
            return;
        }
        var reply = ReplyWriter.Reply(messages);
        var model = (string?)body["model"] ?? "stand-in";
        var stream = body["stream"]?.GetValue<bool>() == true || format == "converse-stream";
        Log($"{format}{(stream ? " stream" : "")}: {messages.Count} messages, {size} chars -> {reply.Length} chars");
        switch (format, stream)
        {
            case ("openai", false):
                // The reply carries no usage or created fields, which the real chat completion
                // object includes.
                await JsonAsync(response, 200, new
                {
                    id = "chatcmpl-" + Guid.NewGuid().ToString("N"), @object = "chat.completion", model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
                });
                break;
            case ("openai", true):
                await SseAsync(response, Pieces(reply).Select(piece => Data(new { choices = new[] { new { index = 0, delta = new { content = piece }, finish_reason = (string?)null } } }))
                    .Append(Data(new { choices = new[] { new { index = 0, delta = new { }, finish_reason = "stop" } } }))
                    .Append("data: [DONE]\n\n"), ct);
                break;
            case ("anthropic", false):
                await JsonAsync(response, 200, new { type = "message", role = "assistant", model, content = new[] { new { type = "text", text = reply } }, stop_reason = "end_turn" });
                break;
            case ("anthropic", true):
                // The stream leaves out the content_block_start and content_block_stop events of a
                // real Anthropic stream, and message_start carries no message object.
                await SseAsync(response, new[] { "event: message_start\n" + Data(new { type = "message_start" }) }
                    .Concat(Pieces(reply).Select(piece => "event: content_block_delta\n" + Data(new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = piece } })))
                    .Append("event: message_delta\n" + Data(new { type = "message_delta", delta = new { stop_reason = "end_turn" } }))
                    .Append("event: message_stop\n" + Data(new { type = "message_stop" })), ct);
                break;
            case ("responses", false):
                await JsonAsync(response, 200, ResponseObject(model, reply));
                break;
            case ("responses", true):
                await SseAsync(response, Pieces(reply).Select(piece => "event: response.output_text.delta\n" + Data(new { type = "response.output_text.delta", delta = piece }))
                    .Append("event: response.completed\n" + Data(new { type = "response.completed", response = ResponseObject(model, reply) })), ct);
                break;
            case ("converse", _):
                await JsonAsync(response, 200, new { output = new { message = new { role = "assistant", content = new[] { new { text = reply } } } }, stopReason = "end_turn" });
                break;
            case ("converse-stream", _):
                // Only contentBlockDelta and messageStop frames are sent, whereas real Bedrock
                // streams also send messageStart, contentBlockStop and metadata events.
                await StreamAsync(response, "application/vnd.amazon.eventstream", Pieces(reply)
                    .Select(piece => EventStreamFrames.Event("contentBlockDelta", JsonSerializer.SerializeToUtf8Bytes(new { contentBlockIndex = 0, delta = new { text = piece } })))
                    .Append(EventStreamFrames.Event("messageStop", JsonSerializer.SerializeToUtf8Bytes(new { stopReason = "end_turn" }))), ct);
                break;
        }
    }

    private static object ResponseObject(string model, string reply) => new
    {
        id = "resp_" + Guid.NewGuid().ToString("N"), @object = "response", status = "completed", model,
        output = new[] { new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text = reply } } } },
        output_text = reply,
    };

    private static string Data(object value) => "data: " + JsonSerializer.Serialize(value) + "\n\n";

    private static Task SseAsync(HttpListenerResponse response, IEnumerable<string> events, CancellationToken ct) =>
        StreamAsync(response, "text/event-stream", events.Select(Encoding.UTF8.GetBytes), ct);

    /// <summary>A chunked 200 response, each chunk flushed as it is written.</summary>
    private static async Task StreamAsync(HttpListenerResponse response, string contentType, IEnumerable<byte[]> chunks, CancellationToken ct)
    {
        response.StatusCode = 200;
        response.ContentType = contentType;
        response.SendChunked = true;
        foreach (var chunk in chunks)
        {
            await response.OutputStream.WriteAsync(chunk, ct);
            await response.OutputStream.FlushAsync(ct);
        }
        response.Close();
    }

    /// <summary>The reply in small pieces, never splitting a surrogate pair.</summary>
    private static IEnumerable<string> Pieces(string text)
    {
        for (var i = 0; i < text.Length;)
        {
            var n = Math.Min(24, text.Length - i);
            if (i + n < text.Length && char.IsHighSurrogate(text[i + n - 1])) n++;
            yield return text.Substring(i, n);
            i += n;
        }
    }

    /// <summary>The conversation in (role, text) form, whichever wire format carried it.</summary>
    private static List<ReplyWriter.Message> Messages(JsonNode body, string format)
    {
        var list = new List<ReplyWriter.Message>();
        static string Text(JsonNode? content) => content switch
        {
            null => "",
            JsonValue value => value.GetValue<string>(),
            JsonArray parts => string.Concat(parts.Select(p => p is JsonValue v ? v.GetValue<string>() : (string?)p?["text"] ?? "")),
            _ => (string?)content["text"] ?? "",
        };
        // System text carried outside the message list (Anthropic, Bedrock, Responses).
        var system = body["system"] switch
        {
            JsonValue value => value.GetValue<string>(),
            JsonArray parts => string.Join("\n", parts.Select(p => (string?)p?["text"] ?? "")),
            _ => "",
        };
        if (body["instructions"] is JsonValue instructions) system = (system + "\n" + instructions.GetValue<string>()).Trim();
        if (system.Length > 0) list.Add(new("system", system));
        var items = format == "responses" ? body["input"] : body["messages"];
        if (items is JsonValue single) list.Add(new("user", single.GetValue<string>()));
        else if (items is JsonArray array)
            foreach (var item in array)
            {
                var role = (string?)item?["role"] ?? "user";
                list.Add(new(role == "developer" ? "system" : role, Text(item?["content"])));
            }
        return list;
    }
}
