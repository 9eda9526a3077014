using System.Text.Json.Serialization;

namespace Dallavel.Core.Models;

/// <summary>
/// Which track a transcript line came from. Written "system"/"mic" through <see cref="ChannelConverter"/>.
/// The canonical names come first, so ToString gives "System" or "Mic"; the rest are other names
/// callers use for the same two tracks.
/// </summary>
[JsonConverter(typeof(ChannelConverter))]
public enum Channel
{
    System = 0,
    Mic = 1,

    Microphone = Mic,
    Me = Mic,
    Participant = Mic,

    Them = System,
    Remote = System,
    Both = System,
    Mixed = System,
}
