/*
 * Keeps named string secrets as UTF-16 bytes in a layered store. The static facade forwards to one
 * shared vault. The vault writes a secret of up to 2560 bytes as a single raw blob. A larger
 * secret is split into numbered part blobs, plus a root blob that holds a marker, its length and
 * its SHA-256. Under the vault, a blob layer reads the current prefix first and migrates entries
 * found under a legacy prefix. That layer sits over Windows Credential Manager or, on other
 * systems, files. In Set, every part is written before the root, and the old generation's parts
 * are deleted only after the root is saved.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dallavel.Cloud;

/// <summary>
/// Stores cloud-provider keys in the Windows Credential Manager.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// Every blob name is prefixed with this, so "openai" becomes the target "Veldalio/openai".
    /// </summary>
    internal const string TargetPrefix = "Veldalio/";
    /// <summary>
    /// Entries saved under this prefix are still read, and each is moved to TargetPrefix the first
    /// time it is found.
    /// </summary>
    internal const string LegacyTargetPrefix = "Dallavel/";

    public static void Set(string name, string secret) => Default.Set(name, secret);

    public static string? Get(string name) => Default.Get(name);

    public static void Delete(string name) => Default.Delete(name);

    /// <summary>
    /// One vault instance, and therefore one lock, serves all callers of the static methods.
    /// </summary>
    public static ICredentialStore Default { get; } = new CredentialVault(
        new RenamedCredentialBlobs(Blobs(TargetPrefix), Blobs(LegacyTargetPrefix)));

    /// <summary>
    /// The Windows Credential Manager exists only on Windows; elsewhere the keys are kept in files
    /// under the profile folder.
    /// </summary>
    private static ICredentialBlobs Blobs(string prefix) => OperatingSystem.IsWindows()
        ? new WindowsCredentialBlobs(prefix)
        : new FileCredentialBlobs(Path.Combine(Dallavel.Core.Storage.DataFolders.ProfileRoot, "credentials"), prefix);
}

/// <summary>
/// Serves credentials from the current prefix and moves any found under the legacy prefix
/// over to the current one on first read.
/// </summary>
internal sealed class RenamedCredentialBlobs : ICredentialBlobs
{
    private readonly ICredentialBlobs _current;
    private readonly ICredentialBlobs _legacy;

    public RenamedCredentialBlobs(ICredentialBlobs current, ICredentialBlobs legacy)
    {
        _current = current;
        _legacy = legacy;
    }

    /// <summary>
    /// A hit under the current prefix returns at once. A hit only under the legacy prefix is copied
    /// forward first, so later reads stop at the current store.
    /// </summary>
    public byte[]? Read(string name)
    {
        var blob = _current.Read(name);
        if (blob is not null)
        {
            return blob;
        }

        blob = _legacy.Read(name);
        if (blob is null)
        {
            return null;
        }

        // The copy is written before the legacy entry is removed, so a failure here leaves the
        // legacy entry in place and the next read can retry the move.
        _current.Write(name, blob);
        TryDeleteLegacy(name);
        return blob;
    }

    public void Write(string name, byte[] blob)
    {
        _current.Write(name, blob);
        TryDeleteLegacy(name);
    }

    /// <summary>
    /// Failures from either store propagate here, unlike in TryDeleteLegacy.
    /// </summary>
    public void Delete(string name)
    {
        _current.Delete(name);
        _legacy.Delete(name);
    }

    private void TryDeleteLegacy(string name)
    {
        // Only Win32Exception is swallowed; other exception types from the legacy store still
        // reach the caller.
        try
        {
            _legacy.Delete(name);
        }
        catch (Win32Exception)
        {
            // The current copy is already saved; a leftover legacy entry is harmless.
        }
    }
}

internal sealed class WindowsCredentialBlobs : ICredentialBlobs
{
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    // Windows credentials are capped at 5 * 512 bytes; real provider secrets are far below that.
    private const int MaximumBlobSize = 2560;

    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    // Layout and field order must match the Win32 CREDENTIALW structure exactly.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string TargetName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Comment;

        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? TargetAlias;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string UserName;
    }

    public WindowsCredentialBlobs(string targetPrefix)
    {
        TargetPrefix = targetPrefix;
    }

    private string TargetPrefix { get; }

    public void Write(string name, byte[] blob)
    {
        // CredWrite is never reached with an oversized blob; the vault already splits anything
        // larger than its BlobLimit into parts.
        if (blob.Length > MaximumBlobSize)
        {
            throw new ArgumentException("Credential blob exceeds the Windows limit.", nameof(blob));
        }

        var credential = new CREDENTIAL
        {
            Type = CredTypeGeneric,
            TargetName = TargetPrefix + name,
            CredentialBlobSize = (uint)blob.Length,
            Persist = CredPersistLocalMachine,
        };

        // Unmanaged memory holds the blob only while CredWrite runs, and the finally block frees
        // it on both success and failure.
        var native = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, native, blob.Length);
            credential.CredentialBlob = native;

            // Writing a target name that already exists replaces the stored credential.
            if (!CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows Credential Manager could not save the key.");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(native);
        }
    }

    // Returns null when no credential exists, the stored blob otherwise.
    public byte[]? Read(string name)
    {
        // On success, CredRead hands back a buffer allocated by the system, which must be released
        // with CredFree; the finally block below does this.
        if (!CredRead(TargetPrefix + name, CredTypeGeneric, 0, out var native))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound)
            {
                return null;
            }

            throw new Win32Exception(error, "Windows Credential Manager could not read the key.");
        }

        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(native);
            // A credential stored with a zero-length blob comes back as an empty array, not as
            // null.
            if (credential.CredentialBlob == 0 || credential.CredentialBlobSize == 0)
            {
                return Array.Empty<byte>();
            }

            var blob = new byte[(int)credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return blob;
        }
        finally
        {
            CredFree(native);
        }
    }

    public void Delete(string name)
    {
        // A missing credential is not treated as an error, so deleting the same name twice
        // succeeds.
        if (CredDelete(TargetPrefix + name, CredTypeGeneric, 0))
        {
            return;
        }

        var error = Marshal.GetLastWin32Error();
        if (error != ErrorNotFound)
        {
            throw new Win32Exception(error, "Windows Credential Manager could not remove the key.");
        }
    }
}

internal sealed class CredentialVault : ICredentialStore
{
    /// <summary>
    /// A root blob begins with these bytes. A blob without them is decoded as a raw UTF-16 secret.
    /// </summary>
    private static readonly byte[] Marker = "Veldalio:credential:v1\n"u8.ToArray();
    internal const int BlobLimit = 2560;
    private const int SecretLimit = 1024 * 1024;
    /// <summary>
    /// Serializes Get, Set and Delete within this instance, so a read never sees the parts of a Set
    /// that is still running here.
    /// </summary>
    private readonly object _gate = new();

    public CredentialVault(ICredentialBlobs blobs)
    {
        _blobs = blobs;
    }

    private readonly ICredentialBlobs _blobs;

    public string? Get(string name)
    {
        lock (_gate)
        {
            // At most two passes are made. The exception filter retries only on the first pass, so
            // a second failure propagates.
            for (var attempt = 0; ; attempt++)
            {
                var root = _blobs.Read(name);
                if (root is null)
                {
                    return "";
                }

                // A blob that has the marker but a malformed body throws from Parse, outside the
                // try block, so that case is not retried.
                var parts = Parse(root);
                if (parts is null)
                {
                    return Encoding.Unicode.GetString(root);
                }

                try
                {
                    var bytes = new byte[parts.Length];
                    for (var index = 0; index < parts.Count; index++)
                    {
                        var part = _blobs.Read(PartName(name, parts, index));
                        // For a length of 6000 the count is 3, and the expected sizes are 2560,
                        // 2560 and 6000 - 5120 = 880.
                        var expected = Math.Min(BlobLimit, bytes.Length - (index * BlobLimit));
                        if (part is null || part.Length != expected)
                        {
                            throw new InvalidDataException("The saved credential is incomplete. Save the key again.");
                        }

                        part.CopyTo(bytes, index * BlobLimit);
                    }

                    // The hash check catches parts that have the right sizes but belong to a
                    // different save.
                    if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(parts.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("The saved credential is incomplete. Save the key again.");
                    }

                    return Encoding.Unicode.GetString(bytes);
                }
                catch (InvalidDataException) when (attempt == 0)
                {
                    // If the root has changed or disappeared since the first read, a writer
                    // outside this lock has replaced it, so the read starts over. An unchanged
                    // root means the parts really are damaged.
                    var replacement = _blobs.Read(name);
                    if (replacement is null || !replacement.AsSpan().SequenceEqual(root))
                    {
                        continue;
                    }

                    throw;
                }
            }
        }
    }

    public void Set(string name, string secret)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // The limit is checked on UTF-16 bytes, so 524,288 characters is the most that can be
        // stored.
        if (Encoding.Unicode.GetByteCount(secret) > SecretLimit)
        {
            throw new ArgumentException("The key is too large to store.", nameof(secret));
        }

        lock (_gate)
        {
            // The old root is read before anything is written, so the old generation's parts can
            // be found and removed afterwards.
            var old = ParseForReplacement(_blobs.Read(name));
            var bytes = Encoding.Unicode.GetBytes(secret);
            if (bytes.Length <= BlobLimit)
            {
                // Small keys are stored in the raw form without a parts root.
                _blobs.Write(name, bytes);
            }
            else
            {
                // A fresh generation id keeps the new parts from overwriting the parts that the
                // current root still points at.
                var parts = new Parts(Guid.NewGuid().ToString("N"), bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)));
                var written = new List<string>();
                try
                {
                    for (var index = 0; index < parts.Count; index++)
                    {
                        var part = PartName(name, parts, index);
                        // The name is recorded before the write, so a part whose write failed
                        // partway is still deleted during cleanup.
                        written.Add(part);
                        _blobs.Write(part, bytes.AsSpan(index * BlobLimit, Math.Min(BlobLimit, bytes.Length - (index * BlobLimit))).ToArray());
                    }

                    var root = JsonSerializer.SerializeToUtf8Bytes(parts);
                    // The root is written last, after all of its parts exist, and this write is
                    // what switches readers over to the new secret.
                    _blobs.Write(name, [.. Marker, .. root]);
                }
                catch
                {
                    // The old root and its parts are left untouched here, so a failed save keeps
                    // the previous secret readable.
                    foreach (var part in written)
                    {
                        TryDelete(part);
                    }

                    throw;
                }
            }

            // Remove generation parts only after the new root is committed, so a failed save leaves
            // the old credential usable instead of pointing at deleted part credentials.
            if (old is not null)
            {
                for (var index = 0; index < old.Count; index++)
                {
                    TryDelete(PartName(name, old, index));
                }
            }
        }
    }

    public void Delete(string name)
    {
        lock (_gate)
        {
            // If the root is malformed it is still deleted, but no parts can be found for it.
            var old = ParseForReplacement(_blobs.Read(name));
            _blobs.Delete(name);
            if (old is not null)
            {
                for (var index = 0; index < old.Count; index++)
                {
                    TryDelete(PartName(name, old, index));
                }
            }
        }
    }

    /// <summary>
    /// Every exception is swallowed, so cleanup of one part never stops the cleanup of the rest.
    /// </summary>
    private void TryDelete(string name)
    {
        try
        {
            _blobs.Delete(name);
        }
        catch
        {
            // Best effort: a leftover part credential is never read once no root points at it.
        }
    }

    /// <summary>
    /// For name "key", generation g and index 1, this yields "key/VeldalioParts/g/1".
    /// </summary>
    private static string PartName(string name, Parts parts, int index)
        => $"{name}/VeldalioParts/{parts.Generation}/{index}";

    private static Parts? Parse(byte[]? root)
    {
        if (root is null || !root.AsSpan().StartsWith(Marker))
        {
            return null;
        }

        try
        {
            var parts = JsonSerializer.Deserialize<Parts>(root.AsSpan(Marker.Length));
            // A valid root needs a 32-hex-digit generation, a length above BlobLimit and no
            // greater than SecretLimit, an even length (whole UTF-16 units) and 64 hex digits of
            // hash.
            if (parts is null || !Guid.TryParseExact(parts.Generation, "N", out _) ||
                parts.Length <= BlobLimit || parts.Length > SecretLimit || parts.Length % 2 != 0 ||
                parts.Sha256.Length != 64 || !parts.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException();
            }

            return parts;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or NullReferenceException)
        {
            throw new InvalidDataException("The saved credential is incomplete. Save the key again.", exception);
        }
    }

    // A malformed root is ignored during replacement instead of making the whole update impossible.
    private static Parts? ParseForReplacement(byte[]? root)
    {
        try
        {
            return Parse(root);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    private sealed record Parts(string Generation, int Length, string Sha256)
    {
        /// <summary>
        /// Rounds up: a length of 5121 gives (5121 + 2559) / 2560 = 3 parts.
        /// </summary>
        public int Count => (Length + BlobLimit - 1) / BlobLimit;
    }
}
