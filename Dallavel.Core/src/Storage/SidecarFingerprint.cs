using System.Security.Cryptography;
using Dallavel.Core.Models;

namespace Dallavel.Core.Storage;

/// <summary>
/// Length and SHA-256 of a sidecar's bytes as read, so a later read can tell whether the file
/// changed in between.
/// </summary>
public sealed record SidecarFingerprint(long Length, string Sha256)
{
    /// <summary>
    /// Record equality compares Length and the hash by value, which is what Mutate's != uses. The
    /// hash is 64 uppercase hex characters.
    /// </summary>
    public static SidecarFingerprint Of(ReadOnlySpan<byte> bytes) =>
        new(bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)));
}

/// <summary>
/// The sidecar changed between the read and the write, or exists but could not be used.
///
/// Deliberately not an <see cref="IOException"/>: a write that would overwrite a concurrent
/// update does not recover by trying again — it has to reload and be reapplied.
/// </summary>
public sealed class SidecarConflictException(string message) : Exception(message);
