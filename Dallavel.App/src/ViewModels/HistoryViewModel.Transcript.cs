/*
 * Loads a recording's transcript into rows and builds the list that the document view shows. That
 * list holds either the minutes header or a window of transcript lines, with hint rows where the
 * window cuts off earlier or later lines. It also handles find and jumps to a time. LoadDetailCore
 * fills Entries and the parallel timestamp array. RebuildDocumentRows reads Entries and the
 * current window, and every method here that moves the window calls it afterwards. Jumps switch to
 * the transcript tab, highlight the row, raise JumpEntryRequested for the view and settle the
 * playhead.
 */
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;

namespace Dallavel.App.ViewModels;

/// <summary>
/// Row placed first in the document list on the transcript tab, where the minutes tab uses
/// DocumentHeader instead.
/// </summary>
public sealed record TranscriptHeader(HistoryViewModel Owner);

/// <summary>
/// A hint row at an end of the stretch of a long transcript that the list currently holds.
/// </summary>
public sealed record TranscriptHint(HistoryViewModel Owner, bool IsTop, string Text, string ButtonText)
{
    /// <summary>
    /// Tooltip shared by both hint rows, whichever end they sit at.
    /// </summary>
    public string Tip => LocalizationService.T(
        "这场转写很长，列表里一次只放一段；跳转和查找会自动换到对应的一段。",
        "This transcript is very long, so the list holds one stretch of it at a time. Jumps and find move to the right stretch by themselves.");
}

/// <summary>The open recording's detail: its transcript rows, the stretch of them the document
/// list holds, find, and jumps to a time.</summary>
public partial class HistoryViewModel
{
    /// <summary>
    /// The range of Entries indexes that the list holds on the transcript tab, with Start included
    /// and End excluded, as the loop in RebuildDocumentRows reads it.
    /// </summary>
    private Dallavel.Core.Logic.LineRange _lineWindow;
    /// <summary>
    /// _foundRow is the row whose IsFound is set, kept so MarkFound can clear it when the highlight
    /// moves.
    /// </summary>
    private EntryRow? _currentPlaybackEntry, _foundRow;
    /// <summary>
    /// The recording's start; each row's Offset is its timestamp minus this.
    /// </summary>
    private DateTimeOffset _selectedStart;
    /// <summary>
    /// Matches for the last trimmed query, reused while the query text is unchanged.
    /// </summary>
    private (string Query, IReadOnlyList<EntryRow> Rows)? _findCache;
    /// <summary>
    /// Set by SetFindPosition; while set, FindStatus shows it as Index/Count.
    /// </summary>
    private (int Index, int Count)? _findPosition;
    /// <summary>The recording the player holds, so reloading the same one keeps the playhead.</summary>
    private string? _playerPath;

    /// <summary>
    /// Raised after a jump has marked a row, so the view can scroll to it.
    /// </summary>
    public event Action<EntryRow>? JumpEntryRequested;
    /// <summary>
    /// Raised with the row that was first before earlier lines were added, so the view can hold it
    /// in place.
    /// </summary>
    public event Action<EntryRow>? KeepInPlaceRequested;
    public event Action? FindRestartRequested;

    /// <summary>
    /// RebuildDocumentRows branches on the same values: 0 for minutes, 1 for the transcript.
    /// </summary>
    public bool IsMinutesTab => DetailTab == 0;
    public bool IsTranscriptTab => DetailTab == 1;

    /// <summary>
    /// With null, clears every detail field and unloads the player only if one was loaded.
    /// Otherwise it gives each row an Index equal to its position, which the window and Reveal
    /// depend on.
    /// </summary>
    private void LoadDetailCore(LibraryItem? item)
    {
        _currentPlaybackEntry = null;
        _foundRow = null;
        if (item is null)
        {
            _selectedStart = default;
            _entryTimes = [];
            Entries.Reset([]);
            _loadedTitle = "";
            RecordingTitle = "";
            Notes = "";
            CloudSummary = null;
            LocalSummary = null;
            SpeakerNamesText = "";
            ForcedLanguageIndex = 0;
            TranslateToEnglish = false;
            SourceBadge = "";
            SourceIsCloud = false;
            DetailStatus = "";
            if (_playerPath is not null)
            {
                PausePlayback();
                _playerPath = null;
                DurationSeconds = 0;
                SettlePlayhead(0);
            }
            return;
        }
        _selectedStart = item.StartedAt;
        // Document can be null when the sidecar is unreadable or busy; entries is then empty,
        // fields take defaults and DetailStatus says why.
        var read = Dallavel.Core.Storage.TranscriptStore.Read(item.AudioPath);
        var doc = read.Document;
        var entries = doc?.Entries ?? [];
        var rows = new List<EntryRow>(entries.Count);
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // doc is non-null here because entries is empty when doc is null. Example: an entry at
            // 14:04:12 in a recording started at 14:00:00 gets Offset 00:04:12.
            rows.Add(new EntryRow(entry.Id, entry.Timestamp.ToLocalTime().ToString("HH:mm:ss"), SpeakerLabel(doc!, entry),
                entry.Text, entry.Channel == Dallavel.Core.Models.Channel.Microphone, entry.Timestamp - _selectedStart, entry.IsEdited)
            { Index = i });
        }
        // Parallel to Entries by index, so JumpToClock can turn the nearest index straight into
        // Entries[index].
        _entryTimes = entries.Select(e => e.Timestamp).ToArray();
        Entries.Reset(rows);
        _loadedTitle = item.DisplayName;
        RecordingTitle = item.DisplayName;
        Notes = doc?.Notes ?? "";
        CloudSummary = doc?.CloudSummary;
        LocalSummary = doc is null ? null : Dallavel.Core.Storage.TranscriptStore.EffectiveLocalSummary(doc);
        // The format SaveEdits parses back: one key=value per line.
        SpeakerNamesText = string.Join("\n", (doc?.SpeakerNames ?? new Dictionary<string, string>()).Select(p => p.Key + "=" + p.Value));
        // 0 means no forced language, and Languages[k] becomes k+1. A language missing from
        // Languages gives -1 + 1 = 0.
        ForcedLanguageIndex = doc?.AudioLanguage is { } language ? Array.IndexOf(Languages, language) + 1 : 0;
        TranslateToEnglish = doc?.TranslateToEnglish == true;
        var source = Dallavel.Core.Logic.TranscriptSourceLabel.KindOf(doc?.TranscriptSource);
        // Two live-caption labels count as cloud too, though their kind is not Aws.
        SourceIsCloud = source.Kind == Dallavel.Core.Logic.TranscriptSourceKind.Kinds.Aws
                        || doc?.TranscriptSource is Dallavel.Core.Logic.TranscriptSourceLabel.WindowsAwsLive
                            or Dallavel.Core.Logic.TranscriptSourceLabel.WindowsDashScopeLive;
        // No badge when there is no document or it has no lines.
        SourceBadge = doc is null || entries.Count == 0 ? "" : source.Kind switch
        {
            Dallavel.Core.Logic.TranscriptSourceKind.Kinds.Live => LocalizationService.T("实时字幕", "Live captions"),
            Dallavel.Core.Logic.TranscriptSourceKind.Kinds.Aws => LocalizationService.T("云端转写", "Cloud transcript"),
            Dallavel.Core.Logic.TranscriptSourceKind.Kinds.Whisper => "Whisper " + source.Detail,
            Dallavel.Core.Logic.TranscriptSourceKind.Kinds.Qwen3 => "Qwen3-ASR",
            _ => source.Detail,
        };
        DetailStatus = read.State switch
        {
            Dallavel.Core.Storage.SidecarState.Invalid => LocalizationService.T("转写文件无法读取：", "The transcript file cannot be read: ") + read.Error,
            Dallavel.Core.Storage.SidecarState.BusyOrUnstable => LocalizationService.T("转写文件正在写入，稍后再看。", "The transcript file is being written; look again shortly."),
            _ => "",
        };
        // Only a different recording pauses, resets the playhead and starts loading the player
        // without awaiting it.
        if (!SamePath(_playerPath, item.AudioPath))
        {
            PausePlayback();
            _playerPath = item.AudioPath;
            SettlePlayhead(0);
            _ = LoadPlayerAsync(item);
        }
    }

    private void RebuildDocumentRows()
    {
        // Clamps the window to the current count first. Example: window 200..700 of 1000 lines
        // gives a hint "200 earlier lines", 500 line rows and a hint "300 later lines".
        _lineWindow = Dallavel.Core.Logic.LineWindow.Fitted(_lineWindow, Entries.Count);
        var rows = new List<object>();
        if (DetailTab == 0)
            rows.Add(new DocumentHeader(this));
        else
        {
            rows.Add(new TranscriptHeader(this));
            if (_lineWindow.Start > 0)
                rows.Add(new TranscriptHint(this, true,
                    LocalizationService.T($"前面还有 {_lineWindow.Start} 行", $"{_lineWindow.Start} earlier lines"),
                    LocalizationService.T("载入前面", "Show earlier")));
            for (var i = _lineWindow.Start; i < _lineWindow.End; i++) rows.Add(Entries[i]);
            if (_lineWindow.End < Entries.Count)
                rows.Add(new TranscriptHint(this, false,
                    LocalizationService.T($"后面还有 {Entries.Count - _lineWindow.End} 行", $"{Entries.Count - _lineWindow.End} later lines"),
                    LocalizationService.T("载入后面", "Show later")));
        }
        DocumentRows.Reset(rows);
    }

    [RelayCommand]
    private void LoadLaterLines()
    {
        // Nothing later to add.
        if (_lineWindow.End >= Entries.Count) return;
        _lineWindow = Dallavel.Core.Logic.LineWindow.ExtendedDown(_lineWindow, Entries.Count);
        RebuildDocumentRows();
    }

    [RelayCommand]
    private void LoadEarlierLines()
    {
        // Nothing earlier to add, or a window left beyond the current count.
        if (_lineWindow.Start <= 0 || _lineWindow.Start >= Entries.Count) return;
        // The line that was first stays where the reader had it.
        var first = Entries[_lineWindow.Start];
        _lineWindow = Dallavel.Core.Logic.LineWindow.ExtendedUp(_lineWindow);
        RebuildDocumentRows();
        // Raised after the rebuild, so the row is already back in the list.
        KeepInPlaceRequested?.Invoke(first);
    }

    /// <summary>The transcript lines holding the find text, case-insensitively.</summary>
    public IReadOnlyList<EntryRow> FindMatches
    {
        get
        {
            // An empty query after trimming returns no matches without scanning.
            var query = FindText.Trim();
            if (query.Length == 0) return [];
            if (_findCache is { } cached && cached.Query == query) return cached.Rows;
            var rows = Entries.Where(e => e.Text.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
            _findCache = (query, rows);
            return rows;
        }
    }

    /// <summary>
    /// Shows the position when one is set, then "No matches" for a non-empty query with none, and
    /// otherwise nothing.
    /// </summary>
    public string FindStatus => _findPosition is { } at ? $"{at.Index}/{at.Count}"
        : FindText.Trim().Length > 0 && FindMatches.Count == 0 ? LocalizationService.T("无匹配", "No matches") : "";

    public void SetFindPosition(int index, int count)
    {
        _findPosition = (index, count);
        // FindStatus is computed, so it needs its own notification.
        OnPropertyChanged(nameof(FindStatus));
    }

    /// <summary>Moves the found highlight to a line (none for null) and brings it into the list.</summary>
    public void MarkFound(EntryRow? row)
    {
        // The old row is cleared only when the highlight moves to a different row.
        if (_foundRow is not null && !ReferenceEquals(_foundRow, row)) _foundRow.IsFound = false;
        _foundRow = row;
        if (row is null) return;
        row.IsFound = true;
        Reveal(row);
    }

    /// <summary>Moves the list's stretch of a long transcript so it holds the line.</summary>
    public void Reveal(EntryRow row)
    {
        // The list is rebuilt only when MustMove says the line needs a new window, which Around
        // then places for that index.
        if (!Dallavel.Core.Logic.LineWindow.MustMove(row.Index, _lineWindow, Entries.Count)) return;
        _lineWindow = Dallavel.Core.Logic.LineWindow.Around(row.Index, Entries.Count);
        RebuildDocumentRows();
    }

    /// <summary>Goes to the line nearest a wall-clock time ("14:04:12") and cues the player there.</summary>
    public void JumpToClock(string clock)
    {
        // An unreadable clock and a lack of any nearest line both end the jump silently.
        if (Dallavel.Core.Logic.TranscriptSeek.SecondsOfDay(clock) is not { } seconds
            || Dallavel.Core.Logic.TranscriptSeek.Nearest(seconds, _entryTimes) is not { } index) return;
        JumpToRow(Entries[index]);
    }

    private void RevealOffset(TimeSpan offset)
    {
        // Takes the last row whose Offset is at or before the time, falling back to the first row.
        // Example: rows at 0:00, 1:30 and 3:00 with offset 2:10 give the 1:30 row.
        var row = Entries.LastOrDefault(e => e.Offset <= offset) ?? Entries.FirstOrDefault();
        if (row is null) return;
        DetailTab = 1;
        MarkFound(row);
        JumpEntryRequested?.Invoke(row);
        // Moves only the playhead, without seeking the player as JumpToRow does.
        SettlePlayhead(Math.Max(0, offset.TotalSeconds));
    }

    private void JumpToRow(EntryRow row)
    {
        DetailTab = 1;
        MarkFound(row);
        JumpEntryRequested?.Invoke(row);
        // A line stamped before the recording's start gives a negative offset, clamped to zero.
        var offset = row.Offset < TimeSpan.Zero ? TimeSpan.Zero : row.Offset;
        try { _player.Seek(offset, IsPlaying); }
        catch (Exception ex) { JobStatus = ex.Message; }
        SettlePlayhead(offset.TotalSeconds);
    }
}
