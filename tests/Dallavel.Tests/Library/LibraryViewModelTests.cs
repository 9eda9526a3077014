/*
 * Builds a temp profile with its own settings file and a library of two recordings. Each
 * recording's sidecar holds System lines ten seconds apart, counted from the start time in its
 * file name. Every test then drives one command or property of the view model and checks the
 * result on disk or in its rows. The post-processing queue's job returns null at once, so no
 * queued job does any work.
 */
using Dallavel.App.Platform;
using Dallavel.App.ViewModels;
using Dallavel.Application;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Stubs.Servers;

namespace Dallavel.Tests.Library;

/// <summary>The library window's jobs, through the view model as App builds it, on a library of two
/// recordings filed in two projects.</summary>
public sealed class LibraryViewModelTests : IDisposable
{
    /// <summary>
    /// Holds the library, settings.json and the profile root, and is deleted whole in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("library-test").FullName;
    private readonly string _alpha, _beta;
    private readonly HistoryViewModel _vm;

    public LibraryViewModelTests()
    {
        var library = Path.Combine(_root, "library");
        // Alpha starts at 10:00:00 local time, so its lines fall at 10:00:00, 10:00:10 and
        // 10:00:20.
        _alpha = Recording(library, "Alpha", "veldalio_20250714_100000.m4a", "Kickoff for the new app", "Budget is fixed at ten", "Next call on Friday");
        _beta = Recording(library, "Beta", "veldalio_20250715_090000.m4a", "Hiring plan review", "Two engineers join in May");
        var store = new SettingsStore(Path.Combine(_root, "settings.json"));
        var settings = store.Load();
        settings.LibraryRoot = library;
        settings.RememberSpeakers = false;
        store.Save(settings);
        // The view model reads the settings saved just above, which point LibraryRoot at this temp
        // library.
        _vm = new HistoryViewModel(new LibraryService(library), PostProcessQueue.ForJobs((_, _, _) => Task.FromResult<string?>(null)),
            new FfmpegPlayerService(), store, profileRoot: _root);
    }

    private static string Recording(string library, string project, string name, params string[] lines)
    {
        var folder = Directory.CreateDirectory(Path.Combine(library, "recordings", project)).FullName;
        var audio = Path.Combine(folder, name);
        File.WriteAllBytes(audio, new byte[64]);
        // The start time comes from the file name, so entry i is stamped at start plus 10·i
        // seconds.
        var start = RecordingSessionService.StartTimeOf(audio);
        var doc = new TranscriptDocument();
        for (var i = 0; i < lines.Length; i++)
            doc.Entries.Add(new TranscriptEntry { Timestamp = start.AddSeconds(10 * i), Channel = Channel.System, Text = lines[i] });
        TranscriptStore.SaveDoc(audio, doc);
        File.SetLastWriteTimeUtc(audio, DateTime.UtcNow.AddMinutes(-1));
        return audio;
    }

    /// <summary>
    /// Single throws unless exactly one listed item has this path.
    /// </summary>
    private void Open(string audio) => _vm.Selected = _vm.Items.Single(i => i.AudioPath == audio);

    public void Dispose()
    {
        _vm.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void Browse_lists_both_projects_and_their_recordings()
    {
        // Recording rows appear in the sidebar only under expanded projects.
        _vm.ExpandAllFoldersCommand.Execute(null);
        Assert.Equal(["Alpha", "Beta"], _vm.SidebarRows.Where(r => r.IsProject).Select(r => r.ProjectPath));
        Assert.Equal(2, _vm.SidebarRows.Count(r => r.IsRecording));
        Assert.Equal(2, _vm.Items.Count);
    }

    [Fact]
    public void Search_finds_a_recording_by_its_transcript_text()
    {
        // Search looks at transcript text as well: "engineers" appears only in Beta's second line.
        _vm.SearchText = "engineers";
        Assert.Equal([_beta], _vm.Items.Select(i => i.AudioPath));
    }

    [Fact]
    public void Edited_transcript_line_is_saved_to_the_sidecar()
    {
        Open(_alpha);
        // Entries[1] is Alpha's line at 10 s. Saving must also stamp EditedAt, which is what marks
        // a line as edited by hand.
        _vm.Entries[1].Text = "Budget is fixed at twelve";
        _vm.SaveEditsCommand.Execute(null);
        var saved = TranscriptStore.LoadDoc(_alpha)!.Entries[1];
        Assert.Equal("Budget is fixed at twelve", saved.Text);
        Assert.NotNull(saved.EditedAt);
    }

    [Fact]
    public void Rename_writes_the_display_name()
    {
        Open(_alpha);
        _vm.RecordingTitle = "App kickoff";
        _vm.SaveEditsCommand.Execute(null);
        Assert.Equal("App kickoff", TranscriptStore.LoadDoc(_alpha)!.DisplayName);
    }

    [Fact]
    public void Speaker_names_typed_with_windows_line_breaks_are_saved()
    {
        Open(_alpha);
        // The CRLF endings and the blank line are tolerated, and "mic=Me" is stored under the key
        // "mic".
        _vm.SpeakerNamesText = "system=Remote\r\n\r\nmic=Me\r\n";
        _vm.SaveEditsCommand.Execute(null);
        Assert.Equal("Me", TranscriptStore.LoadDoc(_alpha)!.SpeakerNames!["mic"]);
    }

    [Fact]
    public void Move_to_a_project_moves_audio_and_transcript()
    {
        Open(_alpha);
        // The file keeps its name in Beta's folder, and the sidecar moves with it.
        _vm.ProjectName = "Beta";
        _vm.MoveToProjectCommand.Execute(null);
        var moved = Path.Combine(Path.GetDirectoryName(_beta)!, Path.GetFileName(_alpha));
        Assert.True(File.Exists(moved));
        Assert.False(File.Exists(_alpha));
        Assert.Equal("Budget is fixed at ten", TranscriptStore.LoadDoc(moved)!.Entries[1].Text);
    }

    [Fact]
    public async Task Delete_goes_to_the_trash_and_undo_brings_it_back()
    {
        // Approves the deletion without showing a dialog.
        _vm.ConfirmDelete = (_, _) => Task.FromResult(true);
        Open(_beta);
        await _vm.DeleteRecordingCommand.ExecuteAsync(null);
        Assert.False(File.Exists(_beta));
        Assert.True(_vm.ShowJobStatus);   // the status line holds the undo button
        _vm.UndoDeleteCommand.Execute(null);
        Assert.True(File.Exists(_beta));
        Assert.Equal("Hiring plan review", TranscriptStore.LoadDoc(_beta)!.Entries[0].Text);
    }

    [Fact]
    public async Task Analysis_panel_probes_ollama_at_the_preset_endpoint()
    {
        var store = new SettingsStore(Path.Combine(_root, "settings.json"));
        var settings = store.Load();
        using (var chat = StubServer.Start("chat"))
        {
            settings.Cloud.OllamaEndpoint = chat.BaseUrl + "/v1";   // as the "Ollama (本地)" preset stores it
            store.Save(settings);
            var ready = _vm.CreateAnalysisPanel();
            await ready.ProbeLocalAsync();
            // The probe succeeds while the server answers at that endpoint.
            Assert.True(ready.LocalAvailable);
        }
        // The using block has disposed the server, so the same saved endpoint no longer answers.
        var stopped = _vm.CreateAnalysisPanel();
        await stopped.ProbeLocalAsync();
        Assert.True(stopped.LocalUnavailable);
    }

    [Fact]
    public async Task Export_writes_markdown_beside_the_audio()
    {
        Open(_beta);
        await _vm.ExportCommand.ExecuteAsync(null);
        // The exported file takes the audio's path with a .md extension.
        Assert.Contains("Two engineers join in May", File.ReadAllText(Path.ChangeExtension(_beta, ".md")));
    }

    [Fact]
    public void Find_and_jump_to_a_time_land_on_the_right_line()
    {
        Open(_alpha);
        _vm.FindText = "budget";
        // Find ignores case: "budget" matches only Alpha's line at index 1.
        Assert.Equal([1], _vm.FindMatches.Select(r => r.Index));
        EntryRow? jumped = null;
        _vm.JumpEntryRequested += row => jumped = row;
        // 10:00:19 is 19 s into Alpha. It lands on the line at 20 s (index 2), not the one at 10
        // s, marks that row as found and switches to detail tab 1.
        _vm.JumpToClock("10:00:19");
        Assert.Equal(2, jumped?.Index);
        Assert.True(jumped!.IsFound);
        Assert.Equal(1, _vm.DetailTab);

        // 12 s lands on the 10 s line (index 1).
        _vm.OpenCitation("veldalio_20250714_100000 @ 00:12");   // minutes:seconds into the recording
        Assert.Equal(1, jumped?.Index);
    }
}
