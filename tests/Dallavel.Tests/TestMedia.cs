using System.Diagnostics;
using System.Globalization;
using Dallavel.Application;
using NAudio.Wave;

namespace Dallavel.Tests;

/// <summary>The audio and model files the tests write, and the probe that reads takes back.</summary>
internal static class TestMedia
{
    /// <summary>Writes 16-bit WAV: sample(i) for frame i on every channel (NAudio stores (short)(32767 * sample)).</summary>
    public static string Wav(string path, double seconds, Func<int, float> sample, int rate = 16000, int channels = 1)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, channels));
        for (var i = 0; i < (int)(seconds * rate); i++)
            for (var c = 0; c < channels; c++)
                writer.WriteSample(sample(i));
        return path;
    }

    /// <summary>Writes tone bursts with ffmpeg, one track per expression of t (seconds).</summary>
    public static string Tones(string path, string format, params string[] tracks)
    {
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in new[] { "-v", "error", "-y" }) info.ArgumentList.Add(a);
        foreach (var t in tracks) foreach (var a in new[] { "-f", "lavfi", "-i", $"aevalsrc='{t}':s=48000:d=4" }) info.ArgumentList.Add(a);
        for (var i = 0; i < tracks.Length; i++) { info.ArgumentList.Add("-map"); info.ArgumentList.Add($"{i}:a"); }
        foreach (var a in format.Split(' ').Append(path)) info.ArgumentList.Add(a);
        using var ffmpeg = Process.Start(info)!;
        ffmpeg.WaitForExit();
        Assert.True(ffmpeg.ExitCode == 0, ffmpeg.StandardError.ReadToEnd());
        return path;
    }

    /// <summary>Each stream's duration in seconds, as ffprobe reads it.</summary>
    public static double[] TrackSeconds(string file)
    {
        using var ffprobe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=duration -of csv=p=0 \"{file}\"") { RedirectStandardOutput = true })!;
        return ffprobe.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => double.Parse(l, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>The Qwen GGUF in the default models folder, installed as the catalogue sizes it (the stand-in
    /// engine loads any file). A file already that size is left alone: tests running in parallel share it.</summary>
    public static string QwenGguf()
    {
        const string model = "qwen3-asr-0.6b-gguf";
        var path = WhisperModelManager.PathIn(WhisperModelManager.DefaultDirectory, model);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!WhisperModelManager.HasFiles(WhisperModelManager.DefaultDirectory, model))
            using (var f = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) f.SetLength(WhisperModelManager.BytesOf(model));
        return path;
    }
}

/// <summary>Remembers the variables' values and puts them back on Dispose.</summary>
internal sealed class EnvironmentScope(params string[] names) : IDisposable
{
    readonly (string Name, string? Value)[] _before = names.Select(n => (n, Environment.GetEnvironmentVariable(n))).ToArray();
    public void Dispose() { foreach (var (name, value) in _before) Environment.SetEnvironmentVariable(name, value); }
}
