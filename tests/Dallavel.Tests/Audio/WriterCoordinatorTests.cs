/*
 * Tests WriterCoordinator with LogWriter, which records each write as its track, its frame count
 * (bytes / 4 for 48 kHz stereo s16) and whether the first byte is zero. The tests check that
 * silence fills each track up to a given clock after that track's own audio. They also check that
 * pausing, and finishing, stop every write.
 */
using Dallavel.Audio.Windows.Capture;
using Dallavel.Audio.Windows.Recording;
using Dallavel.Audio.Windows.Writer;
using NAudio.Wave;

namespace Dallavel.Tests.Audio;

public class WriterCoordinatorTests
{
    private sealed class LogWriter : IDualTrackWriter
    {
        public readonly List<string> Log = new();
        public void Start() { }
        public void WriteSystem(byte[] pcm, int bytes) => Log.Add($"sys {bytes / 4} {(pcm[0] == 0 ? "silence" : "audio")}");
        public void WriteMic(byte[] pcm, int bytes) => Log.Add($"mic {bytes / 4} {(pcm[0] == 0 ? "silence" : "audio")}");
        public void FinalizeFile() { }
        public (double SystemSeconds, double MicSeconds) WrittenSeconds => (0, 0);
        public void Dispose() { }
    }

    /// <summary>
    /// Filled with byte 1 so LogWriter tags the chunk as audio. It holds frames * 4 bytes of stereo
    /// s16.
    /// </summary>
    private static AudioChunk Tone(int frames)
    {
        var buffer = new byte[frames * 4];
        Array.Fill(buffer, (byte)1);
        return new AudioChunk(buffer, buffer.Length, 0, false);
    }

    [Fact]
    public void SilenceFillsEachTrackUpToTheClockAfterItsAudio()
    {
        var writer = new LogWriter();
        var format = new WaveFormat(48000, 16, 2);
        using var coordinator = new WriterCoordinator(writer, format, format);

        coordinator.AppendSystem(Tone(24000));                     // 0.5 s of system audio
        coordinator.BackfillSilence(TimeSpan.FromSeconds(1), micActive: true);
        coordinator.AppendMic(Tone(480));

        // System already had 24000 frames (0.5 s), so backfilling to 1 s adds 24000 silent frames.
        // The microphone had none, so it gets a full 48000, and its 480 audio frames follow.
        Assert.Equal(["sys 24000 audio", "sys 24000 silence", "mic 48000 silence", "mic 480 audio"], writer.Log);
        // The microphone ends at 48480 frames, which is 1.01 s at 48 kHz; the system track stays
        // at 1.0 s.
        Assert.Equal((1.0, 1.01), coordinator.WrittenSeconds);
    }

    [Fact]
    public void NothingIsWrittenWhilePausedOrAfterFinishing()
    {
        var writer = new LogWriter();
        var format = new WaveFormat(48000, 16, 2);
        using var coordinator = new WriterCoordinator(writer, format, format);

        coordinator.SetPaused(true);
        coordinator.AppendSystem(Tone(480));
        coordinator.BackfillSilence(TimeSpan.FromSeconds(1), micActive: true);
        coordinator.SetPaused(false);
        // Finishing begins after unpausing, and it alone must block the AppendMic that follows.
        coordinator.BeginFinishing();
        coordinator.AppendMic(Tone(480));

        Assert.Empty(writer.Log);
    }
}
