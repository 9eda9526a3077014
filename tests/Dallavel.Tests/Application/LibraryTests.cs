/*
 * Tests the recording library under a temp root whose "recordings" folder holds the audio. The
 * `Recording` helper writes placeholder audio and, when given a title, a sidecar transcript. The
 * tests cover scanning, project folders, moving, and trashing and restoring files together with
 * their sidecars.
 */
using Dallavel.Application;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;

namespace Dallavel.Tests.Application;

public sealed class LibraryTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("appl-lib-").FullName;
    string Recordings => Path.Combine(_root, "recordings");

    /// <summary>
    /// Writes 64 placeholder bytes; a sidecar document is saved only when a title is given.
    /// </summary>
    string Recording(string relative, string? title = null, string? notes = null)
    {
        var path = Path.Combine(Recordings, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[64]);
        if (title is not null) TranscriptStore.SaveDoc(path, new TranscriptDocument { DisplayName = title, Notes = notes });
        return path;
    }

    [Fact]
    public void ScanListsRecordingsWithTheirSidecars()
    {
        Recording("veldalio_20260514_013100.m4a", "Weekly sync", "Ask about Q3");
        Recording("veldalio_20260515_090000.m4a");
        // A name starting with a dot is left out of the scan, which the count of 2 confirms.
        Recording(".import_x.m4a");

        var items = new LibraryService(_root).Scan().Items;

        Assert.Equal(2, items.Count);
        Assert.Equal("veldalio_20260515_090000", items[0].DisplayName);   // newest first
        // The recording without a title has no sidecar, so it shows its file name and the state
        // Missing.
        Assert.Equal(SidecarState.Missing, items[0].SidecarState);
        Assert.Equal("Weekly sync", items[1].DisplayName);
        Assert.Equal(SidecarState.Valid, items[1].SidecarState);
        Assert.True(items[1].HasNotes);
    }

    [Fact]
    public void ProjectsAreCreatedFilledAndRenamed()
    {
        var audio = Recording("veldalio_20260514_013100.m4a", "Kickoff");
        var folders = new FolderService(_root);

        var project = folders.Create("Alpha");
        // The recording keeps its sidecar title after the move, which the DisplayName check below
        // confirms.
        LibraryFileOperations.Move(audio, folders.DirectoryOf(project));
        var renamed = folders.Rename(project, "Beta");

        var snapshot = new LibraryService(_root).Scan();
        Assert.Equal(new[] { "Beta" }, snapshot.Folders);
        var item = Assert.Single(snapshot.Items);
        Assert.Equal("Beta", item.Folder);
        Assert.Equal("Kickoff", item.DisplayName);
        // Rename returns the new folder name.
        Assert.Equal("Beta", renamed);
    }

    [Fact]
    public void MoveRefusesToOverwriteAndLeavesTheSourceInPlace()
    {
        var audio = Recording("a/veldalio_20260514_013100.m4a");
        Recording("b/veldalio_20260514_013100.m4a");

        // A file of the same name already in "b" makes the move throw rather than replace it.
        Assert.Throws<IOException>(() => LibraryFileOperations.Move(audio, Path.Combine(Recordings, "b")));
        Assert.True(File.Exists(audio));
    }

    [Fact]
    public void TrashedRecordingIsRestoredWithItsTranscript()
    {
        var audio = Recording("veldalio_20260514_013100.m4a", "Budget");
        var trash = new LibraryTrashService(_root);

        trash.Delete(audio);
        Assert.False(File.Exists(audio));
        // Deleting sends the sidecar JSON away along with the audio.
        Assert.False(File.Exists(TranscriptStore.JsonPathFor(audio)));

        // A restore returns the original path; with the trash then empty, the next restore returns
        // null.
        Assert.Equal(audio, trash.RestoreLatest());
        Assert.Equal("Budget", TranscriptStore.LoadDoc(audio)!.DisplayName);
        Assert.Null(trash.RestoreLatest());
    }

    [Fact]
    public void TrashRefusesPathsOutsideRecordings()
    {
        var outside = Path.Combine(_root, "elsewhere.m4a");
        File.WriteAllBytes(outside, new byte[8]);

        // Only paths inside the recordings folder can be trashed, so a file elsewhere under the
        // root throws.
        Assert.Throws<IOException>(() => new LibraryTrashService(_root).Delete(outside));
    }

    public void Dispose() => Directory.Delete(_root, true);
}
