/*
 * Serves exactly one HTTP exchange on loopback. The constructor asks the OS for a free port,
 * starts listening on it, and hands the first request to a background task. That task stores the
 * request's path, headers and body, then sends the fixed status, content type and UTF-8 reply.
 * Path, Headers and Body are set by that task, so read them only after the request has completed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dallavel.Tests.Cloud;

/// <summary>Answers one HTTP request on 127.0.0.1 with a fixed reply and keeps what was asked.</summary>
sealed class LoopbackServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Task _serve;
    public string BaseUrl { get; }
    public int Port { get; }
    public string? Path, Body;
    public WebHeaderCollection? Headers;

    public LoopbackServer(string contentType, string reply, int status = 200)
    {
        // Binding to port 0 makes the OS pick a free port. The probe is stopped so that
        // HttpListener can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // BaseUrl ends in /v1 while the listener prefix is the root, so any path a client builds
        // under /v1 still reaches this listener.
        BaseUrl = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _serve = Task.Run(async () =>
        {
            var context = await _listener.GetContextAsync();
            Path = context.Request.Url!.PathAndQuery;
            Headers = (WebHeaderCollection)context.Request.Headers;
            Body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            var bytes = Encoding.UTF8.GetBytes(reply);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });
    }

    public void Dispose() => _listener.Close();
}
