/*
 * Checks transcription on synthetic WAV files. A Qwen engine built from a GGUF file or from an
 * ONNX folder must give one entry per tone burst, with that burst's pitch in the text. Commit
 * writes those entries to the sidecar. The diarizer labels each entry by the segment its time
 * falls in. An automatic commit leaves alone a transcript with a hand-edited line.
 */
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Transcription;

namespace Dallavel.Tests.Transcription;

public class TranscriptionTests
{
    /// <summary>Writes 16 kHz mono 16-bit WAV: each part is (seconds, pitch in Hz, 0 for silence).</summary>
    static string Wav(params (double Seconds, double Hz)[] parts)
    {
        // Each short s is passed as s / 32767f, which NAudio writes back as exactly s.
        var samples = parts.SelectMany(p => Enumerable.Range(0, (int)(p.Seconds * 16000)).Select(i => p.Hz == 0 ? 0
            : (short)(6000 * Enumerable.Range(1, 5).Sum(h => Math.Sin(2 * Math.PI * p.Hz * h * i / 16000) / h)) / 32767f)).ToArray();
        // Dividing the sample count by 16000 gives a length that makes TestMedia.Wav write each
        // precomputed sample exactly once, indexed by frame.
        return TestMedia.Wav(Path.Combine(Directory.CreateTempSubdirectory("dallavel-trans").FullName, "meeting.wav"), samples.Length / 16000.0, i => samples[i]);
    }

    [Fact]
    public async Task QwenTrackIsTranscribedAndCommittedToTheSidecar()
    {
        // 0.5 s of silence, 2.5 s at 150 Hz, 1 s of silence, 2 s at 250 Hz and 0.5 s of silence.
        // The second tone starts at 4.0 s.
        var wav = Wav((0.5, 0), (2.5, 150), (1.0, 0), (2.0, 250), (0.5, 0));
        var model = Path.Combine(Path.GetDirectoryName(wav)!, "Qwen3-ASR-0.6B-Q8_0.gguf");
        // A one-byte model file is accepted by CreateAsync in this test.
        File.WriteAllBytes(model, [0]);
        var start = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        // allowGpu false keeps the engine on the CPU, which the Device check confirms.
        using var engine = await SpeechEngines.CreateAsync("qwen3-asr-0.6b", model, allowGpu: false);

        var track = await new TranscriptionPipeline(engine).TranscribeTrackAsync(wav, 0, Channel.System, start);
        TranscriptionPipeline.Commit(wav, [track], engine.Source);

        var doc = TranscriptStore.LoadDoc(wav)!;
        Assert.Equal("CPU", engine.Device);
        Assert.Equal(2, doc.Entries.Count);
        Assert.Contains("150 hertz", doc.Entries[0].Text);
        Assert.Contains("250 hertz", doc.Entries[1].Text);
        Assert.InRange((doc.Entries[1].Timestamp - start).TotalSeconds, 3, 4); // stored to the second
    }

    [Fact]
    public async Task QwenOnnxFolderIsTranscribedOnTheCpu()
    {
        // Tones at 0.5 to 2.5 s (200 Hz) and 3.5 to 5.0 s (120 Hz).
        var wav = Wav((0.5, 0), (2.0, 200), (1.0, 0), (1.5, 120), (0.5, 0));
        var folder = Path.Combine(Path.GetDirectoryName(wav)!, "qwen3-asr-0.6b");
        Directory.CreateDirectory(Path.Combine(folder, "tokenizer"));
        // The folder needs these three ONNX names and a tokenizer folder, and empty files are
        // enough here.
        foreach (var file in new[] { "conv_frontend.onnx", "encoder.int8.onnx", "decoder.int8.onnx" })
            File.WriteAllBytes(Path.Combine(folder, file), []);
        using var engine = await SpeechEngines.CreateAsync("qwen3-asr-0.6b", folder, allowGpu: false);

        // The track is not committed, so its entries are checked directly.
        var track = await new TranscriptionPipeline(engine).TranscribeTrackAsync(wav, 0, Channel.System, DateTimeOffset.UnixEpoch);

        Assert.Equal("CPU", engine.Device);
        Assert.Equal(2, track.Entries.Count);
        Assert.Contains("200 hertz", track.Entries[0].Text);
        Assert.Contains("120 hertz", track.Entries[1].Text);
    }

    [Fact]
    public async Task SpeakerSeparationLabelsEntriesBySegment()
    {
        // Tones at 0 to 2 s (140 Hz), 3 to 5 s (520 Hz) and 6 to 8 s (140 Hz), with silence
        // between them.
        var wav = Wav((2, 140), (1, 0), (2, 520), (1, 0), (2, 140));
        var start = DateTimeOffset.UnixEpoch;
        var found = await SpeakerDiarizer.IdentifyWithVoicesAsync(wav, 0, "segmentation.onnx", "embedding.onnx");
        // The entries at 1, 4 and 7 s each fall inside one tone, so the first and third share a
        // label.
        var entries = new[] { 1.0, 4.0, 7.0 }
            .Select(s => new TranscriptEntry { Channel = Channel.Mixed, Text = "x", Timestamp = start.AddSeconds(s) }).ToList();

        // Apply returns how many distinct speakers it assigned: two.
        Assert.Equal(2, SpeakerDiarizer.Apply(found.Segments, entries, start));
        Assert.Equal(["说话人1", "说话人2", "说话人1"], entries.Select(e => e.Speaker));
        Assert.Equal(2, found.Voices.Count);
    }

    [Fact]
    public void AutomaticCommitLeavesAHandEditedTranscript()
    {
        // A tenth of a second of silence, needed only for a path to put a sidecar beside.
        var wav = Wav((0.1, 0));
        // EditedAt marks this entry as hand-edited.
        TranscriptStore.Mutate(wav, doc => doc.Entries.Add(new TranscriptEntry { Channel = Channel.System, Text = "fixed", EditedAt = DateTimeOffset.Now }));
        var track = new TrackTranscript(Channel.System, [new TranscriptEntry { Channel = Channel.System, Text = "new" }], null);

        // The commit reports EditedByHand and writes nothing, so the "fixed" line stays the only
        // entry.
        Assert.Equal(TranscriptionPipeline.AutomaticCommit.EditedByHand, TranscriptionPipeline.CommitKeepingLive(wav, [track], "qwen3-asr"));
        Assert.Equal("fixed", Assert.Single(TranscriptStore.LoadDoc(wav)!.Entries).Text);
    }
}
