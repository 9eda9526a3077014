using System.Collections.Concurrent;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.Tests.Recording;

// Live captions in rolling mode: Qwen on the stand-in GPU (GPU setting Automatic) through the backend,
// the WAV stand-in microphone and the transcribe.cpp stand-in's Vulkan device (needs ffmpeg).
public class RollingCaptionTests
{
    [Fact]
    public void QwenOnTheGpuShowsInterimsAndKeepsFinalsFromTheAudio()
    {
        var dir = Directory.CreateTempSubdirectory("rec-rolling-").FullName;
        // 4 s: 250 Hz from 0.5 s for 2.3 s
        var mic = TestMedia.Wav(Path.Combine(dir, "mic.wav"), 4, i => i >= 8000 && i < 44800 ? 0.3f * MathF.Sin(i * 2 * MathF.PI * 250 / 16000) : 0);
        TestMedia.QwenGguf();
        var settings = new AppSettings { RealtimeEngine = "whisper", IncludeSystem = false, MicrophoneDeviceId = mic };

        var interims = new ConcurrentQueue<string>();
        var backend = new WindowsRecordingBackend(settings: () => settings, requireLicense: () => true);
        backend.InterimCaptionReceived += (channel, text, _) => { if (channel == Channel.Me && text.Length > 0) interims.Enqueue(text); };
        var path = Path.Combine(dir, "take.m4a");
        backend.Start(path, null, true, false);
        Thread.Sleep(4500);
        backend.Stop();

        Assert.Contains(interims, t => t.Contains("about 250 hertz")); // only the rolling session shows interims
        var entry = Assert.Single(TranscriptStore.LoadDoc(path)!.Entries);
        Assert.Equal(Channel.Mic, entry.Channel);
        Assert.Contains("about 250 hertz", entry.Text);
    }
}
