/*
 * Finds ffmpeg and runs it to decode one audio track of a file into 16 kHz mono 32-bit floats
 * (f32le) written to its stdout, then wraps the running process as a sample source. Each read
 * fills a reusable byte buffer, turns the whole four-byte groups into floats, and keeps any
 * trailing partial float for the next call. Stderr is collected in the background and only read
 * when ffmpeg ends with a nonzero exit code. Disposing kills the process tree if it is still
 * running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dallavel.Transcription;

/// <summary>
/// Decodes audio files through ffmpeg, streaming its output rather than holding a whole track.
/// </summary>
public static class AudioDecoder
{
    /// <summary>ffmpeg next to the app first, then on PATH; null when there is none.</summary>
    public static string? FindFfmpeg() => FindTool("ffmpeg");

    internal static string? FindTool(string name)
    {
        // On Windows the ".exe" suffix is needed for File.Exists to match the file.
        var file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var folders = new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        // The first candidate that exists wins, so a copy in the app folder beats any copy on
        // PATH, and PATH entries are tried in order.
        return folders.Select(folder => Path.Combine(folder, file)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The {streamIndex}th audio track of the file as 16 kHz mono floats, read off ffmpeg's stdout.
    /// Disposing stops ffmpeg.
    /// </summary>
    public static IPcmSampleSource OpenPcm16kMonoFloat(string path, int streamIndex)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The recording is missing.", path);
        var ffmpeg = FindFfmpeg() ?? throw new InvalidOperationException("ffmpeg was not found; install it to decode recordings.");
        var info = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each item as its own argument, so a path with spaces needs no
        // quoting; "0:a:N" picks the N-th audio stream, counting from 0, and "-" sends the output
        // to stdout.
        foreach (var arg in new[] { "-v", "error", "-nostdin", "-i", path, "-map", $"0:a:{streamIndex}",
                     "-ac", "1", "-ar", "16000", "-f", "f32le", "-" })
            info.ArgumentList.Add(arg);
        return new FfmpegSamples(Process.Start(info)!);
    }

    sealed class FfmpegSamples : IPcmSampleSource
    {
        readonly Process _process;
        readonly Stream _output;
        readonly Task<string> _errors;
        // A float can arrive split across two reads; its first bytes wait here.
        readonly byte[] _partial = new byte[4];
        int _partialLength;
        byte[] _bytes = [];

        public FfmpegSamples(Process process)
        {
            _process = process;
            _output = process.StandardOutput.BaseStream;
            // Reading stderr from the start keeps ffmpeg from blocking on a full stderr pipe while
            // stdout is being consumed.
            _errors = process.StandardError.ReadToEndAsync();
        }

        public async ValueTask<int> ReadSamplesAsync(Memory<float> buffer, CancellationToken ct = default)
        {
            if (buffer.Length == 0) return 0;
            var want = buffer.Length * 4;
            if (_bytes.Length < want) _bytes = new byte[want];
            Array.Copy(_partial, _bytes, _partialLength);
            var filled = _partialLength;
            _partialLength = 0;
            // A single read may return fewer bytes than asked, so reading stops once at least one
            // whole float is present. For example, 2 carried bytes plus a read of 4093 gives 4095
            // bytes: 1023 samples are returned and 3 bytes are kept.
            while (filled < 4)
            {
                var n = await _output.ReadAsync(_bytes.AsMemory(filled, want - filled), ct).ConfigureAwait(false);
                if (n == 0)
                {
                    // At the end of stdout, the exit code tells a finished decode, which returns
                    // 0, from a failed one.
                    await _process.WaitForExitAsync(ct).ConfigureAwait(false);
                    if (_process.ExitCode != 0)
                        throw new IOException("ffmpeg could not decode the audio: " + (await _errors.ConfigureAwait(false)).Trim());
                    return 0;
                }
                filled += n;
            }
            var samples = filled / 4;
            _partialLength = filled - samples * 4;
            Array.Copy(_bytes, samples * 4, _partial, 0, _partialLength);
            MemoryMarshal.Cast<byte, float>(_bytes.AsSpan(0, samples * 4)).CopyTo(buffer.Span);
            return samples;
        }

        public void Dispose()
        {
            // If the process exits between the check and the kill, the kill throws
            // InvalidOperationException, which is ignored.
            try { if (!_process.HasExited) _process.Kill(true); }
            catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
