// Stand-in of DashScope's realtime speech recognition WebSocket (/api-ws/v1/inference) as
// StreamingSpeechClient speaks it: run-task (JSON) → task-started; binary 16 kHz mono PCM →
// result-generated sentences computed from the audio (SpeechSpans); finish-task → the last sentence
// and task-finished. Invalid parameters, or --fail-task MESSAGE, answer task-failed.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dallavel.Stubs.Servers;

public sealed class DashScopeServer : StubServer
{
    protected override async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        if (!context.Request.Url!.AbsolutePath.EndsWith("/api-ws/v1/inference", StringComparison.Ordinal))
        {
            await JsonAsync(context.Response, 404, new { code = "NotFound", message = "no such route" });
            return;
        }
        var auth = context.Request.Headers["Authorization"] ?? "";
        // Any non-empty bearer token is let through here, whereas DashScope checks the API key
        // itself and answers 401 for a key it does not know.
        if (!auth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) || auth[7..].Trim().Length == 0)
        {
            await JsonAsync(context.Response, 401, new { code = "InvalidApiKey", message = "Invalid API-key provided." });
            return;
        }
        if (!context.Request.IsWebSocketRequest)
        {
            await JsonAsync(context.Response, 426, new { code = "UpgradeRequired", message = "WebSocket upgrade required" });
            return;
        }
        using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var taskId = "";
        SpeechSpans? spans = null;
        var chinese = false;

        // Every message is {header: {task_id, event, [error_code, error_message,] attributes}, payload}.
        Task Send(string name, object payload, string? code = null, string? message = null)
        {
            var header = new JsonObject { ["task_id"] = taskId, ["event"] = name };
            if (code is not null) { header["error_code"] = code; header["error_message"] = message; }
            header["attributes"] = new JsonObject();
            return socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { header, payload }), WebSocketMessageType.Text, true, ct);
        }
        Task Sentence(SpeechSpans.Span span, bool end) => Send("result-generated", new
        {
            output = new
            {
                sentence = new
                {
                    begin_time = (long)(span.Start * 1000),
                    end_time = end ? (long?)(span.End * 1000) : null,
                    text = span.Text(chinese),
                    sentence_end = end,
                    words = span.Words.Select(w => new { begin_time = (long)(w.Start * 1000), end_time = (long)(w.End * 1000), text = w.Text }).ToArray(),
                },
            },
        });
        async Task Failed(string code, string message)
        {
            await Send("task-failed", new { }, code, message);
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
        }

        while (socket.State == WebSocketState.Open && await ReceiveAsync(socket, ct) is { } message)
        {
            if (message.Type == WebSocketMessageType.Binary)
            {
                if (spans is null) { await Failed("InvalidTask", "Audio arrived before run-task."); return; }
                foreach (var span in spans.Add(message.Bytes)) await Sentence(span, true);
                if (spans.DuePartial() is { } open) await Sentence(open, false);
                continue;
            }

            JsonNode? command;
            try { command = JsonNode.Parse(Encoding.UTF8.GetString(message.Bytes)); }
            catch (JsonException) { await Failed("InvalidParameter", "The message is not JSON."); return; }
            var action = (string?)command?["header"]?["action"];
            taskId = (string?)command?["header"]?["task_id"] ?? taskId;
            if (action == "run-task")
            {
                var parameters = command!["payload"]?["parameters"];
                var model = (string?)command["payload"]?["model"] ?? "";
                var format = (string?)parameters?["format"] ?? "";
                var rate = parameters?["sample_rate"]?.GetValue<int>() ?? 0;
                if (Options.FailTask is { } reason) { await Failed("InvalidParameter", reason); return; }
                if (taskId.Length != 32 || !taskId.All(Uri.IsHexDigit)) { await Failed("InvalidParameter", "task_id must be 32 hexadecimal characters."); return; }
                // Any non-empty model name is accepted in this stub, whereas DashScope refuses a
                // model it does not serve.
                if (model.Length == 0) { await Failed("ModelNotFound", "Model not found."); return; }
                // Only pcm at 16000 Hz passes here, whereas DashScope's realtime recognition also
                // takes other formats such as wav or opus, and other sample rates.
                if (format != "pcm" || rate != 16000) { await Failed("InvalidParameter", $"Unsupported audio {format} at {rate} Hz; this stand-in takes pcm at 16000 Hz."); return; }
                var hints = parameters?["language_hints"] as JsonArray;
                chinese = hints is { Count: > 0 } && (string?)hints[0] == "zh";
                spans = new SpeechSpans(chinese);
                await Send("task-started", new { });
            }
            else if (action == "finish-task")
            {
                if (spans?.Flush() is { } last) await Sentence(last, true);
                Log($"dashscope task {taskId} finished at {spans?.Seconds ?? 0:0.0} s");
                await Send("task-finished", new { output = new { } });
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                return;
            }
            else { await Failed("InvalidParameter", "Unknown action " + action); return; }
        }
    }
}
