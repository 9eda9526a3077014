using NAudio.Wave;
using Dallavel.Core.Logic;

namespace Dallavel.Audio.Windows.Capture;

/// <summary>
/// Placeholder capture source used when the user has turned a channel off (e.g.
/// "Don't capture system audio"). Start/Stop only toggle <see cref="IsRunning"/>;
/// no audio events ever fire.
/// </summary>
public sealed class DisabledCaptureSource : IAudioCaptureSource
{
    /// <summary>
    /// Nominal format only. No bytes are ever produced in it.
    /// </summary>
    public WaveFormat Format { get; } = new WaveFormat(48000, 16, 2);

    public bool IsRunning { get; private set; }

    public string SourceName => Bilingual.Pick("系统声音已关闭", "System audio is off");

#pragma warning disable CS0067
    /// <summary>
    /// Empty accessors drop every handler, so subscribers are never held or called.
    /// </summary>
    public event Action<AudioChunk>? DataAvailable { add { } remove { } }
    public event Action<Exception?>? Stopped { add { } remove { } }
#pragma warning restore CS0067

    public void Start()
    {
        IsRunning = true;
    }

    public void Stop()
    {
        IsRunning = false;
    }

    public void Dispose()
    {
        Stop();
    }
}
