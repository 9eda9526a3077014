namespace Dallavel.App.ViewModels;

/// <summary>An input device as the microphone picker lists it; shown by its name.</summary>
public sealed record MicrophoneOption(string Id, string Name)
{
    /// <summary>
    /// Controls that show an item as text list the device name, not the record's generated text
    /// with the Id.
    /// </summary>
    public override string ToString() => Name;
}
