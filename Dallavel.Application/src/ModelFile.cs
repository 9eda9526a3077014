namespace Dallavel.Application;

/// <summary>
/// One checksummed file of a speech model: its path relative to the models
/// directory, its size, its expected hash, and where it is downloaded from —
/// the primary URL and a mirror.
/// </summary>
public sealed record ModelFile(
    string RelativePath, long Bytes, string Hash, string Url, string MirrorUrl);
