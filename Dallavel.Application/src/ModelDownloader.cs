using System.Net;
using System.Security.Cryptography;
using Dallavel.Core.Logic;

namespace Dallavel.Application;

/// <summary>
/// Downloads model files resumably, over HTTP ranges, checking the bytes'
/// SHA-256 before the file is installed.
///
/// The transfer resumes from the .part file's length, so invoking it again
/// after an interruption moves only what remains. A rejected range restarts
/// the whole file once. A file that fails verification is deleted before
/// anything is moved, and the next source is tried where the failure allows it.
/// </summary>
public sealed class ModelDownloader
{
    /// <summary>Headroom kept clear on the target drive for the rest of the system.</summary>
    public const long DiskMargin = 64L << 20;

    /// <summary>
    /// How long one step of the transfer may take before it is abandoned.
    /// </summary>
    public static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;

    /// <summary>Whether this device may make network calls at all (Local only mode off).</summary>
    private readonly Func<bool> _allowNetwork;
    private readonly Action<string> _log;

    private readonly TimeSpan _stallTimeout;

    // Free bytes on the drive holding a path; the real drive by default.
    private readonly Func<string, long?> _freeSpace;

    /// <summary>The cancellation message when Local only mode stops a download.</summary>
    public const string LocalOnlyMessage =
        "Local-only mode blocks model downloads. Existing models remain usable.";

    public ModelDownloader(HttpClient http, Func<bool>? allowNetwork = null,
        Action<string>? log = null, TimeSpan? stallTimeout = null,
        Func<string, long?>? freeSpace = null)
    {
        _http = http;
        _allowNetwork = allowNetwork ?? (() => true);
        _log = log ?? (_ => { });
        _stallTimeout = stallTimeout ?? DefaultStallTimeout;
        _freeSpace = freeSpace ?? FreeSpaceOf;
    }

    /// <param name="verify">
    /// Checks a finished file against the target; the default compares its
    /// SHA-256 with the target's hash.
    /// </param>
    public async Task DownloadAsync(DownloadTarget target,
        Action<long>? progress = null, CancellationToken ct = default,
        Func<string, CancellationToken, Task<bool>>? verify = null)
    {
        verify ??= (path, token) => HashMatchesAsync(path, target.Sha256, token);
        // Blank entries are dropped and case-insensitive duplicates removed, so one source is
        // never tried twice.
        var urls = target.Urls.Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (urls.Count == 0) throw new ArgumentException("A download needs at least one source.", nameof(target));
        for (var i = 0; i < urls.Count; i++)
        {
            // The last source's failure, or any failure TriesNext rejects, reaches the caller
            // unchanged.
            try
            {
                await FromSourceAsync(urls[i], target, progress, verify, ct);
                return;
            }
            catch (Exception e) when (i < urls.Count - 1
                && DownloadSources.TriesNext(Classify(e, ct)))
            {
                // The failure allows another source: move on to the next one.
                _log($"download of {Path.GetFileName(target.Path)} from {HostOf(urls[i])} failed ({e.Message}); trying {HostOf(urls[i + 1])}");
            }
        }
    }

    /// <summary>
    /// How one attempt ended for source fallback (see DownloadSources):
    /// cancelled, disk full, or any other failure counted as network.
    /// </summary>
    public static DownloadSources.Failure Classify(Exception ex, CancellationToken ct)
    {
        // Cancellation takes precedence over the exception's type, and a Local only stop counts as
        // Cancelled.
        if (ct.IsCancellationRequested || ex is OperationCanceledException)
            return DownloadSources.Failure.Cancelled;
        // DiskFullException and IOExceptions with either listed HResult count as disk full;
        // anything else counts as network.
        if (ex is DiskFullException || ex is IOException io
            && io.HResult is unchecked((int)0x80070027) or unchecked((int)0x80070070))
            return DownloadSources.Failure.DiskFull;
        return DownloadSources.Failure.Network;
    }

    /// <summary>
    /// One source, resuming from the .part file's length. A file that fails
    /// verification or runs past its size is deleted before the throw. A
    /// rejected range restarts the file once; a second rejection fails. A
    /// response whose range or length does not fit the file is refused.
    /// </summary>
    private async Task FromSourceAsync(string url, DownloadTarget target,
        Action<long>? progress, Func<string, CancellationToken, Task<bool>> verify, CancellationToken ct)
    {
        var part = target.Path + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(target.Path)!);

        for (var attempts = 0; ; attempts++)
        {
            ct.ThrowIfCancellationRequested();
            // Local only mode may have been switched on since the last attempt.
            if (!_allowNetwork()) throw new OperationCanceledException(LocalOnlyMessage);
            long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part file longer than the model cannot be a prefix of it, so it starts over.
            if (existing > target.Bytes)
            {
                File.Delete(part);
                existing = 0;
            }

            // A complete part file is verified and installed without a request;
            // one that fails verification is discarded.
            if (existing == target.Bytes)
            {
                if (await verify(part, ct))
                {
                    Install(part, target, progress);
                    return;
                }
                File.Delete(part);
                existing = 0;
            }

            // Room is asked only for the missing bytes plus DiskMargin: a 1,000,000,000-byte file
            // with 400,000,000 already on disk asks for 600,000,000 plus 67,108,864.
            if (!DownloadResume.HasRoom(_freeSpace(part), target.Bytes - existing, DiskMargin))
                throw new DiskFullException("Not enough free disk space for this model.");

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (existing > 0) request.Headers.Range = new(existing, null);

            // Headers only, so the status and ranges are checked before any body is read.
            using var response = await Guarded(token => _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, token), ct);
            var code = (int)response.StatusCode;
            var step = DownloadResume.StepFor(code, existing);
            if (step.Kind == DownloadResume.StepKind.Fail)
                throw new HttpRequestException($"Model download failed (server returned {code}).", null, response.StatusCode);
            if (step.Kind == DownloadResume.StepKind.Restart && !DownloadResume.BodyIsUsable(code))
            {
                // A rejected range restarts the file once; a second rejection fails.
                if (attempts > 0)
                    throw new HttpRequestException($"Model download failed (server returned {code}).", null, response.StatusCode);
                File.Delete(part);
                // The part file is gone, so the next pass sends no Range header.
                continue;
            }

            // A 200 then (a whole file): the part file starts over. A 206 whose
            // range does not begin where the part file ends, or whose complete
            // length is not the expected file, is refused, as is a body whose
            // length is not the file's.
            var append = step.Kind == DownloadResume.StepKind.Append && existing > 0;
            // A usable restart body (attempt without append) rewrites the part file from byte 0
            // via FileMode.Create.
            var from = append ? existing : 0;
            if (code == (int)HttpStatusCode.PartialContent)
            {
                var range = response.Content.Headers.ContentRange;
                // The range must start exactly where the part file ends; an unknown complete
                // length is accepted, and a known one must equal the file's size.
                if (range is null || range.From != from
                    || (range.Length is long fullLength && fullLength != target.Bytes))
                    throw new IOException("Model download failed (the server answered with a different part of the file).");
            }
            else if (response.Content.Headers.ContentLength is long length
                && length != target.Bytes)
                throw new IOException($"Model download failed (the server sent {length} bytes where the file has {target.Bytes}).");

            try
            {
                await using var source = await Guarded(token => response.Content.ReadAsStreamAsync(token), ct);
                await using var file = new FileStream(part, append ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 64 << 10, useAsync: true);
                var buffer = new byte[64 << 10];
                // Progress counts bytes already on disk, not just this response.
                var total = from;
                var reported = from;
                progress?.Invoke(total);
                while (true)
                {
                    // Each read gets its own stall timer, so a slow transfer that keeps delivering
                    // bytes is never cut off; only a single read longer than _stallTimeout is.
                    var read = await Guarded(token => source.ReadAsync(buffer, token).AsTask(), ct);
                    if (read == 0) break;
                    // Local only mode switched on mid-transfer stops the bytes here.
                    if (!_allowNetwork()) throw new OperationCanceledException(LocalOnlyMessage);
                    total += read;
                    // Checked before the write, so the part file never grows past the expected
                    // size; a body running over is caught below and its part file deleted.
                    if (total > target.Bytes)
                        throw new InvalidDataException("Model download exceeds its expected size.");
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Progress is reported about every 2,000,000 bytes; Install reports the final
                    // size.
                    if (total - reported >= 2_000_000)
                    {
                        reported = total;
                        progress?.Invoke(total);
                    }
                }
            }
            catch (InvalidDataException)
            {
                // Only an oversize body deletes the part file here; a network, stall or Local only
                // failure leaves it, so the next call resumes from its length.
                TryDelete(part);
                throw;
            }

            // Stream ended: trust only what can prove it is the model.
            if (new FileInfo(part).Length != target.Bytes || !await verify(part, ct))
            {
                // A stream that ended early also lands here, so a short file is deleted rather
                // than kept for resuming.
                TryDelete(part);
                throw new InvalidDataException("The downloaded model file failed verification and was deleted. Try again.");
            }

            Install(part, target, progress);
            return;
        }
    }

    private static void Install(string part, DownloadTarget target, Action<long>? progress)
    {
        // Replaces any model already installed at the target path.
        File.Move(part, target.Path, overwrite: true);
        progress?.Invoke(target.Bytes);
    }

    /// <summary>Runs one step under the stall timeout: a step that takes longer than _stallTimeout becomes a TimeoutException.</summary>
    private async Task<T> Guarded<T>(Func<CancellationToken, Task<T>> step, CancellationToken ct)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(_stallTimeout);
        // A stall cancels only the linked token, so this becomes a TimeoutException; the caller's
        // own cancellation passes through as OperationCanceledException.
        try
        {
            return await step(stall.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Model download failed (no answer from the server for {_stallTimeout.TotalSeconds:0} seconds).");
        }
    }

    /// <summary>
    /// Whether the file's SHA-256 matches the expected hex digest, hashed
    /// asynchronously so the caller is not blocked.
    /// </summary>
    public static async Task<bool> HashMatchesAsync(string path, string sha256,
        CancellationToken ct = default)
    {
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 << 10, useAsync: true);
        var hash = await SHA256.HashDataAsync(input, ct);
        // Upper- and lower-case hex digests both match.
        return DownloadResume.Hex(hash).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Free bytes on the drive holding the file, or null when they cannot be read.</summary>
    private static long? FreeSpaceOf(string path)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to the raw text so the log line always names something.
    /// </summary>
    private static string HostOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;

    private static void TryDelete(string path)
    {
        // Failures are swallowed so the exception being thrown is the one the caller sees.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Thrown when the drive lacks room for the rest of a download.
/// </summary>
public sealed class DiskFullException : IOException
{
    public DiskFullException(string message) : base(message) { }
}
