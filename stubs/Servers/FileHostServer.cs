// Stand-in of the update feed (UpdateService: latest.json and the release archive) and of the model
// download hosts (WhisperModelManager/ModelDownloader: {host}/{repo}/resolve/main/{file}, and the
// mirror). Serves files from --root by request path, with HTTP Range (206/416) so downloads resume.
// --cut-after N ends the first response for each path after N body bytes by dropping the
// connection, to exercise resume. The code's own size, hash and signature checks judge
// what it gets.
using System.Collections.Concurrent;
using System.Net;

namespace Dallavel.Stubs.Servers;

public sealed class FileHostServer : StubServer
{
    private readonly ConcurrentDictionary<string, bool> _cut = new();

    protected override async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        if (context.Request.HttpMethod is not ("GET" or "HEAD"))
        {
            await JsonAsync(context.Response, 405, new { error = "method_not_allowed" });
            return;
        }
        var root = Options.Root ?? Directory.GetCurrentDirectory();
        var cut = Options.CutAfter is { } option && _cut.TryAdd(context.Request.Url!.AbsolutePath, true) ? option : (long?)null;
        if (!await TryServeAsync(context, root, cut, Log))
            await JsonAsync(context.Response, 404, new { error = "not_found", path = context.Request.Url!.AbsolutePath });
    }

    /// <summary>Serves root/path (or root/filename when the full path is absent). False when there is no such file.</summary>
    internal static async Task<bool> TryServeAsync(HttpListenerContext context, string root, long? cutAfter, Action<string>? log)
    {
        var request = context.Request;
        var response = context.Response;
        var relative = Uri.UnescapeDataString(request.Url!.AbsolutePath).TrimStart('/');
        var fullRoot = Path.GetFullPath(root);
        var file = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!File.Exists(file)) file = Path.GetFullPath(Path.Combine(fullRoot, Path.GetFileName(relative)));
        // Nothing outside the root is served.
        if (!file.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            return false;

        var length = new FileInfo(file).Length;
        long from = 0, to = length - 1;
        var status = 200;
        response.AddHeader("Accept-Ranges", "bytes");
        var range = request.Headers["Range"];
        if (range is not null)
        {
            var spec = range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) ? range[6..].Split(',')[0].Trim() : "";
            var dash = spec.IndexOf('-');
            bool ok = dash >= 0;
            if (ok && dash == 0)
            {
                // bytes=-N: the last N bytes.
                ok = long.TryParse(spec[1..], out var suffix) && suffix > 0;
                if (ok) from = Math.Max(0, length - suffix);
            }
            else if (ok)
            {
                ok = long.TryParse(spec[..dash], out from)
                     && (dash == spec.Length - 1 || long.TryParse(spec[(dash + 1)..], out to));
                if (ok) to = Math.Min(to, length - 1);
            }
            if (!ok || from >= length || from > to)
            {
                response.StatusCode = 416;
                response.AddHeader("Content-Range", $"bytes */{length}");
                response.ContentLength64 = 0;
                response.Close();
                log?.Invoke($"{relative}: range {range} not satisfiable ({length} bytes)");
                return true;
            }
            status = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{length}");
        }
        response.StatusCode = status;
        response.ContentType = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
        var count = to - from + 1;
        response.ContentLength64 = count;
        if (request.HttpMethod == "HEAD") { response.Close(); return true; }

        await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        input.Position = from;
        var limit = cutAfter is { } c ? Math.Min(c, count) : count;
        var buffer = new byte[1 << 16];
        long sent = 0;
        while (sent < limit)
        {
            var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, limit - sent)));
            if (read == 0) break;
            await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
        }
        if (sent < count)
        {
            // The declared length was not delivered: drop the connection as a cut line would.
            await response.OutputStream.FlushAsync();
            log?.Invoke($"{relative}: connection cut after {sent} of {count} bytes");
            response.Abort();
            return true;
        }
        response.Close();
        log?.Invoke($"{relative}: {status} bytes {from}-{from + count - 1}/{length}");
        return true;
    }
}
