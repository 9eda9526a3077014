namespace Dallavel.App.Platform;

/// <summary>Which audio sources to mix.</summary>
public enum PlayerMix { Both, SystemOnly, MicOnly }
