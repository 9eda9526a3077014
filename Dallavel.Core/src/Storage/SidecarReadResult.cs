using Dallavel.Core.Models;

namespace Dallavel.Core.Storage;

/// <summary>
/// Why there may or may not be a document, named.
///
/// A bare <c>null</c> would blur four meanings — no file, a file that cannot be opened because
/// something holds it, an empty file, and a file whose bytes did not decode.
/// </summary>
public sealed record SidecarReadResult(SidecarState State, TranscriptDocument? Document, SidecarFingerprint? Fingerprint, string? Error)
{
    /// <summary>
    /// One shared instance is enough because the record is immutable.
    /// </summary>
    public static readonly SidecarReadResult Missing = new(SidecarState.Missing, null, null, null);

    /// <summary>
    /// Only a valid result carries a fingerprint, and Mutate's change check relies on that.
    /// </summary>
    public static SidecarReadResult Valid(TranscriptDocument doc, SidecarFingerprint fp) => new(SidecarState.Valid, doc, fp, null);

    public static SidecarReadResult Invalid(string error) => new(SidecarState.Invalid, null, null, error);

    /// <summary>
    /// Surfaces as BusyOrUnstable, which Mutate refuses to overwrite.
    /// </summary>
    public static SidecarReadResult Busy(string error) => new(SidecarState.BusyOrUnstable, null, null, error);
}
