using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Dallavel.App.Platform;

/// <summary>
/// One running instance per profile: the first holds a named mutex and listens on a named pipe; a
/// later launch finds the mutex taken, asks the first through the pipe to show itself, and gets null.
/// </summary>
public sealed class SingleInstanceService : IDisposable
{
    readonly Mutex _mutex;
    readonly string _pipeName;
    readonly CancellationTokenSource _stop = new();

    /// <summary>Raised on a pipe thread when another launch asked this instance to show itself.</summary>
    public event Action? ActivationRequested;

    SingleInstanceService(Mutex mutex, string pipeName)
    {
        _mutex = mutex;
        _pipeName = pipeName;
        _ = Task.Run(ListenAsync);
    }

    /// <summary>
    /// The service when this is the first instance for <paramref name="key"/> (the profile root);
    /// otherwise signals the running one and returns null.
    /// </summary>
    public static SingleInstanceService? TryAcquire(string key)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16];
        var name = "Veldalio-" + hash;
        var mutex = new Mutex(true, (OperatingSystem.IsWindows() ? "" : @"Global\") + name, out bool createdNew);
        if (createdNew) return new SingleInstanceService(mutex, name);
        mutex.Dispose();
        try
        {
            using var client = new NamedPipeClientStream(".", name, PipeDirection.Out);
            client.Connect(3000);
            client.WriteByte(1);
            client.Flush();
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            // The running instance is starting or stopping; it is left alone either way.
        }
        return null;
    }

    async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_stop.Token);
                var buffer = new byte[1];
                if (await server.ReadAsync(buffer, _stop.Token) > 0)
                    ActivationRequested?.Invoke();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A client that went away mid-way; wait for the next one.
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }
}
