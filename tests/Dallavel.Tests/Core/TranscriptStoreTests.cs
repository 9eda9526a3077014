/*
 * Exercises the JSON sidecar stored beside an audio file. Mutate reads the sidecar, applies a
 * change and writes it back: it upgrades the version, normalises channels and ids, and keeps keys
 * it does not know. If the file changed on disk between the read and the write, Mutate applies the
 * change again on the new content. It throws instead of overwriting a sidecar it cannot parse. The
 * last test checks that replacing entries keeps a single backup of the live captions, and that the
 * backup can be restored exactly once.
 */
using System.Text.Json.Nodes;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.Tests.Core;

public sealed class TranscriptStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a fresh instance for each test and disposes it afterwards, so every test gets
    /// its own empty folder.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("core-store-").FullName;
    string Audio => Path.Combine(_dir, "veldalio_20240305_142233.m4a");
    /// <summary>
    /// The sidecar shares the audio's name, with .json in place of .m4a.
    /// </summary>
    string Json => Path.Combine(_dir, "veldalio_20240305_142233.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void MutateKeepsEntriesChannelsAndUnknownKeys()
    {
        // Old version 3 data, with an extra calendarEvent key, an uppercase channel and lowercase
        // ids.
        File.WriteAllText(Json, """
            {"version":3,"calendarEvent":{"attendees":["Ann"]},"entries":[
              {"id":"0f8fad5b-d9cb-469f-a165-70867728950e","timestamp":"2024-03-05T14:22:40Z","channel":"MIC","text":"hi"},
              {"id":"7c9e6679-7425-40de-944b-e07fc1f90ae7","timestamp":"2024-03-05T14:22:41Z","channel":"system","speaker":"说话人1","text":"hello"}]}
            """);

        TranscriptStore.Mutate(Audio, doc => doc.Notes = "n");

        var saved = JsonNode.Parse(File.ReadAllText(Json))!;
        // Saving writes the current version 8 whatever version was read.
        Assert.Equal(8, (int)saved["version"]!);
        Assert.Equal("Ann", (string)saved["calendarEvent"]!["attendees"]![0]!);
        Assert.Equal("mic", (string)saved["entries"]![0]!["channel"]!);
        // The channel is written lowercase and the ids uppercase.
        Assert.Equal("0F8FAD5B-D9CB-469F-A165-70867728950E", (string)saved["entries"]![0]!["id"]!);
        var read = TranscriptStore.Read(Audio);
        Assert.Equal(SidecarState.Valid, read.State);
        var entries = read.Document!.Entries;
        Assert.Equal([Channel.Mic, Channel.System], entries.Select(e => e.Channel));
        // Speaker-name keys are built from the channel's name, so the aliases must not leak into it.
        Assert.Equal(["mic", "system"], entries.Select(e => e.Channel.ToString().ToLowerInvariant()));
        Assert.Equal(["hi", "hello"], entries.Select(e => e.Text));
        Assert.Equal(Guid.Parse("7c9e6679-7425-40de-944b-e07fc1f90ae7"), entries[1].Id);
        Assert.Equal("说话人1", entries[1].Speaker);
        Assert.Equal("n", read.Document.Notes);
    }

    [Fact]
    public void ChangeByAnotherWriterIsDetectedAndTheMutationReapplied()
    {
        TranscriptStore.SaveDoc(Audio, new TranscriptDocument { Notes = "old" });
        var runs = 0;

        TranscriptStore.Mutate(Audio, doc =>
        {
            // Another process rewrites the sidecar between our read and our write, once.
            if (runs++ == 0) File.WriteAllText(Json, """{"notes":"theirs"}""");
            doc.DisplayName = "mine";
        });

        Assert.Equal(2, runs);
        var doc = TranscriptStore.LoadDoc(Audio)!;
        Assert.Equal(("theirs", "mine"), (doc.Notes, doc.DisplayName));
    }

    [Fact]
    public void UnreadableSidecarIsNeverOverwritten()
    {
        // "both" is not a known channel, so the whole document fails to parse.
        File.WriteAllText(Json, """{"entries":[{"channel":"both"}]}""");

        Assert.Throws<SidecarConflictException>(() => TranscriptStore.Mutate(Audio, doc => doc.Notes = "x"));
        Assert.Equal(SidecarState.Invalid, TranscriptStore.Read(Audio).State);
        Assert.Contains("both", File.ReadAllText(Json));
    }

    [Fact]
    public void LiveCaptionsAreKeptOnceAndRestored()
    {
        var live = new TranscriptEntry { Channel = Channel.Mic, Text = "live" };
        TranscriptStore.Mutate(Audio, doc =>
        {
            // The first save records live captions from the realtime source.
            doc.TranscriptSource = "whisper-realtime";
            doc.Entries.Add(live);
        });

        // Two re-transcriptions: only the first one takes the backup.
        foreach (var source in new[] { "whisper-large-v3", "aws" })
            TranscriptStore.Mutate(Audio, doc =>
            {
                // The second run finds a backup already there and leaves it, so the saved captions
                // stay the realtime ones.
                LiveCaptionBackup.Keep(doc);
                doc.Entries = [new TranscriptEntry { Text = source }];
                doc.TranscriptSource = source;
            });
        Assert.True(LiveCaptionBackup.Exists(Audio));

        // Restore puts back the live source and entries and removes the backup, so a second call
        // returns false.
        Assert.True(LiveCaptionBackup.Restore(Audio));

        var restored = TranscriptStore.LoadDoc(Audio)!;
        Assert.Equal("whisper-realtime", restored.TranscriptSource);
        Assert.Equal(live.Id, Assert.Single(restored.Entries).Id);
        Assert.False(LiveCaptionBackup.Exists(restored));
        Assert.False(LiveCaptionBackup.Restore(Audio));
    }
}
