using Dallavel.App.ViewModels;
using Dallavel.Application;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.Tests.Library;

/// <summary>Naming a speaker in the library's Voices panel, through the view model as the window builds it.</summary>
public sealed class SpeakerNamingTests
{
    [Fact]
    public void NamedSpeakerIsStoredOnceAndLabelsTheRecording()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("speaker-names").FullName, "recordings")).FullName;
        var audio = Path.Combine(folder, "veldalio_20250714_100000.m4a");
        File.WriteAllBytes(audio, new byte[64]);
        var start = RecordingSessionService.StartTimeOf(audio);
        var doc = new TranscriptDocument();
        doc.Entries.Add(new TranscriptEntry { Timestamp = start, Channel = Channel.System, Speaker = "说话人1", Text = "Budget is fixed" });
        doc.Entries.Add(new TranscriptEntry { Timestamp = start.AddSeconds(5), Channel = Channel.System, Speaker = "说话人2", Text = "Agreed" });
        TranscriptStore.SaveDoc(audio, doc);

        var vm = new SpeakerNamesViewModel(null);
        vm.Load(audio);
        var row = vm.Speakers.Single(r => r.Label == "说话人1");
        row.Name = "Alice";
        vm.CommitCommand.Execute(row);

        // Enter saved it: the focus loss that follows finds nothing left to save.
        Assert.False(row.IsEdited);
        Assert.Equal("Alice", TranscriptStore.LoadDoc(audio)!.SpeakerNames!["system#说话人1"]);
        Assert.Equal("Alice", vm.Speakers.Single(r => r.Label == "说话人1").Name);
    }
}
