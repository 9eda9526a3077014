// Stand-in infrastructure: the loopback HTTP/WebSocket listener every server stand-in in this
// project runs on (System.Net.HttpListener), the body, reply and whole-WebSocket-message helpers
// they share, and the one Start entry point for programs and tests.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Dallavel.Stubs.Servers;

/// <summary>What a stand-in is started with. Only the options its kind reads matter.</summary>
public sealed record StubOptions
{
    /// <summary>Folder the file host serves (update feed, model files) or the licence host's GETs.</summary>
    public string? Root { get; init; }
    /// <summary>File host: the first response for each path stops after this many body bytes (a cut connection).</summary>
    public long? CutAfter { get; init; }
    /// <summary>Chat model: the model names /api/tags lists.</summary>
    public IReadOnlyList<string> Models { get; init; } = ["qwen2.5:7b"];
    /// <summary>Chat model: requests whose messages exceed this many characters get HTTP 400 (context window exceeded).</summary>
    public int? MaxChars { get; init; }
    /// <summary>DashScope: every run-task fails with this message.</summary>
    public string? FailTask { get; init; }
}

/// <summary>A running stand-in on 127.0.0.1. Dispose stops it.</summary>
public abstract class StubServer : IDisposable
{
    private HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    /// <summary>e.g. http://127.0.0.1:41234 (no trailing slash).</summary>
    public string BaseUrl { get; private set; } = "";
    public int Port { get; private set; }
    protected StubOptions Options { get; private set; } = new();

    /// <summary>Starts a stand-in of <paramref name="kind"/> (chat, license, files, aws, dashscope) on
    /// <paramref name="port"/>, or on a free port when 0.</summary>
    public static StubServer Start(string kind, int port = 0, StubOptions? options = null)
    {
        StubServer server = kind.ToLowerInvariant() switch
        {
            "chat" => new ChatModelServer(),
            "license" => new LicenseServer(),
            "files" => new FileHostServer(),
            "aws" => new AwsServer(),
            "dashscope" => new DashScopeServer(),
            _ => throw new ArgumentException("unknown stand-in kind: " + kind, nameof(kind)),
        };
        server.Options = options ?? new StubOptions();
        server.Listen(port);
        return server;
    }

    private void Listen(int port)
    {
        for (var attempt = 0; ; attempt++)
        {
            var chosen = port != 0 ? port : FreePort();
            try
            {
                _listener.Prefixes.Clear();
                // Both loopback names, as clients address it either way (the Ollama default is localhost).
                _listener.Prefixes.Add($"http://127.0.0.1:{chosen}/");
                _listener.Prefixes.Add($"http://localhost:{chosen}/");
                _listener.Start();
                Port = chosen;
                BaseUrl = $"http://127.0.0.1:{chosen}";
                break;
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                try { _listener.Close(); } catch { }
                _listener = new HttpListener();
            }
        }
        _loop = Task.Run(LoopAsync);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested || !_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(context, _stop.Token); }
                // A WebSocket client that went away, or the stand-in stopping, ends a request quietly.
                catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
                catch (Exception error)
                {
                    Log($"{context.Request.HttpMethod} {context.Request.Url?.PathAndQuery} failed: {error.Message}");
                    try { context.Response.Abort(); } catch { }
                }
            });
        }
    }

    protected abstract Task HandleAsync(HttpListenerContext context, CancellationToken ct);

    protected static void Log(string line) => Console.Error.WriteLine("[stand-in] " + line);

    protected static async Task<string> ReadBodyAsync(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    protected static async Task<byte[]> ReadBytesAsync(HttpListenerRequest request)
    {
        using var memory = new MemoryStream();
        await request.InputStream.CopyToAsync(memory);
        return memory.ToArray();
    }

    /// <summary>One whole WebSocket message, or null once the client closed (its Close answered).</summary>
    protected static async Task<(WebSocketMessageType Type, byte[] Bytes)?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer, ct);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                return null;
            }
            message.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);
        return (received.MessageType, message.ToArray());
    }

    protected static async Task WriteAsync(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
        response.Close();
    }

    protected static Task JsonAsync(HttpListenerResponse response, int status, object body, string contentType = "application/json") =>
        WriteAsync(response, status, contentType, JsonSerializer.SerializeToUtf8Bytes(body));

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); _listener.Close(); } catch { }
        try { _loop?.Wait(2000); } catch { }
        GC.SuppressFinalize(this);
    }
}
