// Stand-in for the Windows Credential Manager (advapi32 CredRead/CredWrite/CredDelete), which
// exists only on Windows. CredentialStore picks it off Windows: each credential blob is kept in
// its own file (readable by the user only) in a folder under the profile; the file name is the
// hex of the UTF-8 target name (prefix + name), so every name maps to one valid file name.
using System.Text;

namespace Dallavel.Cloud;

internal sealed class FileCredentialBlobs : ICredentialBlobs
{
    private readonly string _folder;
    private readonly string _targetPrefix;

    public FileCredentialBlobs(string folder, string targetPrefix)
    {
        _folder = folder;
        _targetPrefix = targetPrefix;
    }

    public byte[]? Read(string name)
    {
        var path = PathOf(name);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Write(string name, byte[] blob)
    {
        Directory.CreateDirectory(_folder);
        // Written to a temporary file and renamed over the old one, so a reader sees either the
        // old or the new blob, never half of one.
        var temporary = PathOf(name) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temporary, options)) stream.Write(blob);
        File.Move(temporary, PathOf(name), overwrite: true);
    }

    // Deleting a credential that does not exist counts as success, as with CredDelete's not-found.
    public void Delete(string name)
    {
        var path = PathOf(name);
        if (File.Exists(path)) File.Delete(path);
    }

    private string PathOf(string name)
        => Path.Combine(_folder, Convert.ToHexString(Encoding.UTF8.GetBytes(_targetPrefix + name)).ToLowerInvariant());
}
