/*
 * Immutable record pairing a path and byte count with an optional SHA-256 string and a list of
 * URLs.
 */
namespace Dallavel.Application;

public sealed record DownloadTarget(string Path, long Bytes, string? Sha256, IReadOnlyList<string> Urls);
