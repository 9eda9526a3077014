using System.Text.Json;

namespace Dallavel.Cloud;

/// <summary>Local API-key storage.</summary>
public interface ICredentialStore
{
    /// <summary>Returns the saved secret, or an empty string if none is saved.</summary>
    string? Get(string name);
    /// <summary>Replaces or creates the saved secret.</summary>
    void Set(string name, string secret);
    /// <summary>Deletes the saved secret when present.</summary>
    void Delete(string name);
}

/// <summary>Named binary blobs behind a local credential store.</summary>
internal interface ICredentialBlobs
{
    /// <summary>
    /// The nullable result allows a name with no blob, so callers must handle null before using the
    /// bytes.
    /// </summary>
    byte[]? Read(string name);
    void Write(string name, byte[] blob);
    void Delete(string name);
}
