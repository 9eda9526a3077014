/*
 * Runs ffprobe and ffmpeg as child processes through one helper that drains stdout and stderr and
 * throws with stderr's text on a nonzero exit. Probing reads the container duration and counts
 * audio streams from ffprobe's JSON. Merging probes first, then either mixes every audio stream
 * into one or maps the single stream, and encodes it as mono AAC in an MP4 container.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Dallavel.Transcription;

/// <summary>Facts about an audio file and whole-file conversions, through ffprobe and ffmpeg.</summary>
public static class AudioMedia
{
    public sealed record Probe(double DurationSeconds, int TrackCount);

    public static async Task<Probe> ProbeAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The recording is missing.", path);
        var ffprobe = AudioDecoder.FindTool("ffprobe") ?? throw new InvalidOperationException("ffprobe was not found.");
        var json = await RunAsync(ffprobe, ["-v", "error", "-show_entries", "format=duration:stream=codec_type", "-of", "json", path], ct);
        using var doc = JsonDocument.Parse(json);
        // A missing or unparsable duration becomes 0; parsing uses the invariant culture so a
        // decimal point reads the same everywhere.
        var duration = doc.RootElement.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var d)
            && double.TryParse(d.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : 0;
        var tracks = doc.RootElement.TryGetProperty("streams", out var streams)
            ? streams.EnumerateArray().Count(s => s.TryGetProperty("codec_type", out var t) && t.GetString() == "audio")
            : 0;
        return new Probe(duration, tracks);
    }

    /// <summary>Mixes every audio track of {src} into one mono AAC track in an .m4a at {destM4a}.</summary>
    public static async Task MergeToMonoAsync(string src, string destM4a, CancellationToken ct)
    {
        var probe = await ProbeAsync(src, ct);
        if (probe.TrackCount == 0) throw new InvalidOperationException("The file has no audio.");
        var ffmpeg = AudioDecoder.FindFfmpeg() ?? throw new InvalidOperationException("ffmpeg was not found.");
        // "-y" overwrites an existing destination file.
        var args = new List<string> { "-v", "error", "-nostdin", "-y", "-i", src };
        if (probe.TrackCount > 1)
        {
            // With 3 tracks this builds
            // "[0:a:0][0:a:1][0:a:2]amix=inputs=3:duration=longest:normalize=0[m]". The mix lasts
            // as long as the longest track, and normalize=0 keeps each input's level rather than
            // scaling it by the track count.
            var inputs = string.Concat(Enumerable.Range(0, probe.TrackCount).Select(i => $"[0:a:{i}]"));
            args.AddRange(["-filter_complex", $"{inputs}amix=inputs={probe.TrackCount}:duration=longest:normalize=0[m]", "-map", "[m]"]);
        }
        else args.AddRange(["-map", "0:a:0"]);
        args.AddRange(["-vn", "-ac", "1", "-c:a", "aac", "-b:a", "96k", "-f", "mp4", destM4a]);
        await RunAsync(ffmpeg, args, ct);
    }

    static async Task<string> RunAsync(string tool, IEnumerable<string> args, CancellationToken ct)
    {
        var info = new ProcessStartInfo(tool)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Both pipes are read from the start, without the token, so they keep draining while
        // waiting for exit; cancellation is handled by killing the process instead.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw;
        }
        if (process.ExitCode != 0)
            throw new IOException($"{Path.GetFileNameWithoutExtension(tool)} failed: {(await errors).Trim()}");
        return await output;
    }
}
