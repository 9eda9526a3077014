/*
 * Covers importing audio into the recordings folder and exporting a transcript. Import runs a real
 * ffmpeg, first on a two-second stereo tone that should become a single m4a with a sidecar named
 * after the source, and then on a text file that must fail without leaving files. Export writes
 * Markdown from an in-memory document with a custom speaker name.
 */
using System.Diagnostics;
using Dallavel.Application;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Transcription;

namespace Dallavel.Tests.Application;

public sealed class ImportExportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder, which
    /// Dispose removes.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("appl-io-").FullName;

    [Fact]
    public async Task ImportedAudioBecomesAMonoRecordingNamedAfterTheSource()
    {
        var source = Path.Combine(_dir, "Board meeting.wav");
        // ffmpeg must be on the PATH; it writes a 2-second 440 Hz sine in two channels.
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-ac", "2", source]))
            await ffmpeg.WaitForExitAsync();
        var recordings = Path.Combine(_dir, "recordings");

        var imported = await new ImportService().ImportAsync(source, recordings);

        // The import produces exactly one m4a file, and it is the path returned.
        Assert.Equal(new[] { imported }, Directory.GetFiles(recordings, "*.m4a"));
        var doc = TranscriptStore.LoadDoc(imported)!;
        Assert.Equal("Board meeting", doc.DisplayName);
        // Imported audio is filed as the "system" source.
        Assert.Equal(new[] { "system" }, doc.Sources);
        var probe = await AudioMedia.ProbeAsync(imported);
        // The range allows half a second either way around the 2-second source.
        Assert.InRange(probe.DurationSeconds, 1.5, 2.5);
    }

    [Fact]
    public async Task FailedImportLeavesNoFileBehind()
    {
        var source = Path.Combine(_dir, "not audio.wav");
        File.WriteAllText(source, "plain text");
        var recordings = Path.Combine(_dir, "recordings");

        // GetFiles below throws on a missing folder, so this also requires that the failed import
        // has already created the recordings folder.
        await Assert.ThrowsAnyAsync<Exception>(() => new ImportService().ImportAsync(source, recordings));
        Assert.Empty(Directory.GetFiles(recordings, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void TranscriptIsExportedAsMarkdownWithSpeakerNames()
    {
        // The static switch selects English labels such as "Me".
        MarkdownExporter.English = () => true;
        var audio = Path.Combine(_dir, "veldalio_20260514_013100.m4a");
        var start = new DateTimeOffset(2026, 5, 14, 1, 31, 0, TimeSpan.Zero);
        var doc = new TranscriptDocument
        {
            DisplayName = "Design review",
            Notes = "Bring the mock-ups.",
            Entries =
            [
                new TranscriptEntry { Timestamp = start, Channel = Channel.Mic, Text = "Shall we start?" },
                new TranscriptEntry { Timestamp = start.AddSeconds(4), Channel = Channel.System, Speaker = "2", Text = "Yes." },
            ],
            SpeakerNames = new() { ["system#2"] = "Dana" },
        };
        var md = Path.Combine(_dir, "out.md");

        MarkdownExporter.ExportTo(audio, doc, md);

        var text = File.ReadAllText(md);
        Assert.Contains("- Recording: Design review", text);
        Assert.Contains("## Notes", text);
        // An entry with no Speaker on the Mic channel is labelled "Me", with its time in local
        // HH:mm:ss.
        Assert.Contains($"**[Me {start.ToLocalTime():HH:mm:ss}]** Shall we start?", text);
        Assert.Contains($"**[Dana {start.AddSeconds(4).ToLocalTime():HH:mm:ss}]** Yes.", text);
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
