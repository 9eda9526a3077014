using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Logic;

namespace Dallavel.App.ViewModels;

/// <summary>
/// One row of the speaker list: the diarizer's label, how much was said, and the name the user gave.
/// </summary>
public sealed partial class SpeakerNameRow : ObservableObject
{
    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _isAuto;

    /// <summary>
    /// The name last stored, kept beside the one shown, so only a real change counts as an edit.
    /// </summary>
    private string _savedName;

    public SpeakerNameRow(SpeakerRow speaker)
    {
        Label = speaker.Label;
        Lines = speaker.Lines;
        HasVoice = speaker.HasVoice;
        // Shown and stored name start equal, so a freshly read row never counts as edited.
        _name = _savedName = speaker.Name;
        _isAuto = speaker.IsAuto;
    }

    public string Label { get; }
    public int Lines { get; }
    public bool HasVoice { get; }

    /// <summary>True when the text differs from what the meeting record holds.</summary>
    public bool IsEdited => (Name ?? "").Trim() != _savedName.Trim();

    /// <summary>
    /// Marks the current text as stored, so losing focus again does nothing.
    /// </summary>
    internal void MarkSaved() => _savedName = Name ?? "";

    /// <summary>The label as it reads: plain Chinese, or English next to the model's own names.</summary>
    public string DisplayLabel =>
        SpeakerLabelText.Display(Label, LocalizationService.IsEnglish);

    public string LinesText =>
        LocalizationService.T($"{Lines} 句", Lines == 1 ? "1 line" : $"{Lines} lines");

    public string NameWatermark => LocalizationService.T("名字", "Name");
    public string AutoText => LocalizationService.T("按声音自动认出", "Recognised by voice");
    public string ConfirmLabel => LocalizationService.T("没错", "Correct");
    public string RejectLabel => LocalizationService.T("不是", "Not them");
    public string SuggestTip => LocalizationService.T(
        "从记住的人里选", "Pick someone you have named before");
}

/// <summary>
/// Naming the speakers one recording holds: a list of rows, the people already remembered, and a
/// drop-down to reuse a name without typing it.
/// </summary>
public sealed partial class SpeakerNamesViewModel : ObservableObject
{
    private readonly Func<string, SpeakerMemoryService> _memory;

    private string? _audioPath;

    public SpeakerNamesViewModel(Func<string, SpeakerMemoryService>? memory = null)
    {
        // Settings are loaded inside the delegate rather than once here, so each call of it reads
        // the setting as it stands at that moment.
        _memory = memory
            ?? (path => SpeakerMemoryService.ForRecording(
                path,
                enabled: () => new SettingsStore().Load().RememberSpeakers));

        LocalizationService.LanguageChanged += () =>
        {
            // An empty property name announces every property at once, so all the texts here are
            // read again in the new language.
            OnPropertyChanged(string.Empty);
            // Rows are rebuilt because their own texts raise no change when the language switches.
            Load(_audioPath);
        };
    }

    public ObservableCollection<SpeakerNameRow> Speakers { get; } = new();

    /// <summary>The names already remembered, offered in the drop-down on every row.</summary>
    public IReadOnlyList<string> Suggestions { get; private set; } = Array.Empty<string>();

    [ObservableProperty] private bool _hasSpeakers;

    /// <summary>
    /// The recording has speakers but no stored voices, so the speakers have to be separated once
    /// more before named people can be remembered.
    /// </summary>
    [ObservableProperty] private bool _showNoVoicesHint;

    /// <summary>Shown when remembering failed for a reason worth naming.</summary>
    [ObservableProperty] private string? _error;

    public string Title => LocalizationService.T("说话人", "Speakers");
    public string EmptyText => LocalizationService.T(
        "还没有分离出说话人。先点「分离说话人」。",
        "No speakers have been separated yet. Use \"Identify speakers\" first.");

    public string NoVoicesHint => LocalizationService.T(
        "重新分离一次后，起了名字的人会被记住，以后的录音里自动认出。",
        "Separate the speakers once more and the people you name will be remembered and recognised in later recordings.");

    public string RememberHint => LocalizationService.T(
        "起了名字的人会按声音记住，以后的录音里自动认出。声音特征只存在这台电脑上。",
        "People you name are remembered by voice and recognised in later recordings. The voice features stay on this computer.");

    /// <summary>The remembering note shows when there are speakers and no hint to separate again.</summary>
    public bool ShowRememberHint => HasSpeakers && !ShowNoVoicesHint;

    /// <summary>
    /// Raised when a person is filed away, so the recording's own name for them can follow.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// ShowRememberHint is computed, so it has to be announced whenever one of its inputs changes.
    /// </summary>
    partial void OnShowNoVoicesHintChanged(bool value) => OnPropertyChanged(nameof(ShowRememberHint));

    /// <summary>
    /// Reads the speakers one recording holds each time it is opened. Nothing from one recording may
    /// reach another, so the list is read again rather than kept between openings.
    /// </summary>
    public void Load(string? audioPath)
    {
        _audioPath = audioPath;
        // Cleared before reading, so neither a missing path nor a failed read leaves rows from the
        // recording opened before.
        Speakers.Clear();
        Error = null;

        // A null path and a null service both end with an empty list and no error.
        var service = audioPath is null ? null : _memory(audioPath);
        if (audioPath is not null && service is not null)
        {
            try
            {
                foreach (var speaker in service.Speakers(audioPath))
                {
                    Speakers.Add(new SpeakerNameRow(speaker));
                }

                Suggestions = service.Suggestions(audioPath);
                // The hint needs speakers, so a recording with none never asks to separate again.
                ShowNoVoicesHint = Speakers.Count > 0 && !service.HasVoices(audioPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or InvalidOperationException)
            {
                // Only I/O, access and invalid-operation failures become a message; rows read
                // before the throw stay listed, and any other exception reaches the caller.
                Error = ex.Message;
            }
        }

        HasSpeakers = Speakers.Count > 0;
        // Reset here as well, since the branch above may not have run and the hint could still
        // belong to the previous recording.
        if (!HasSpeakers)
        {
            ShowNoVoicesHint = false;
        }

        // Suggestions has a plain setter and HasSpeakers has no hook for ShowRememberHint, so both
        // are announced by hand.
        OnPropertyChanged(nameof(Suggestions));
        OnPropertyChanged(nameof(ShowRememberHint));
    }

    [RelayCommand]
    private void Commit(SpeakerNameRow? row)
    {
        // Text equal to the stored name apart from surrounding spaces writes nothing, so leaving a
        // field untouched stores nothing.
        if (row is null || !row.IsEdited)
        {
            return;
        }

        // Apply returns before running the change when there is no path, so the null-forgiving
        // access is only reached with one.
        Apply(memory => { memory.SetName(_audioPath!, row.Label, row.Name); row.MarkSaved(); });
    }

    /// <summary>Fills a row from the drop-down and files it away in one step.</summary>
    public void Use(SpeakerNameRow row, string name)
    {
        row.Name = name;
        Apply(memory => memory.SetName(_audioPath!, row.Label, name));
    }

    /// <summary>Keeps a name a voice suggested.</summary>
    [RelayCommand]
    private void Confirm(SpeakerNameRow? row)
    {
        if (row is not null)
        {
            Apply(memory => memory.Confirm(_audioPath!, row.Label));
        }
    }

    /// <summary>Drops a name a voice suggested.</summary>
    [RelayCommand]
    private void Reject(SpeakerNameRow? row)
    {
        if (row is not null)
        {
            Apply(memory => memory.Reject(_audioPath!, row.Label));
        }
    }

    /// <summary>
    /// Store, then read back, then notify, so listeners see the stored state. A failed change skips
    /// the reload and the event and leaves the rows as they were.
    /// </summary>
    private void Apply(Action<SpeakerMemoryService> change)
    {
        if (_audioPath is null || _memory(_audioPath) is not { } memory)
        {
            return;
        }

        try
        {
            change(memory);
            // Rebuilds every row from storage and clears any earlier error; the new rows hold the
            // stored name as saved.
            Load(_audioPath);
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or InvalidOperationException)
        {
            Error = ex.Message;
        }
    }
}
