using System.Collections.Concurrent;
using System.Text.Json;
using Dallavel.Core.Json;
using Dallavel.Core.Models;

namespace Dallavel.Core.Storage;

/// <summary>
/// One transcript JSON per audio file, stored beside that audio.
/// Easy to inspect and debug; good enough while recordings number in the hundreds.
/// </summary>
public static class TranscriptStore
{
    /// <summary>
    /// One lock per sidecar path, so two mutations of different documents in one folder do not
    /// share a lock. The dictionary grows by one per recording ever mutated, which is nothing.
    /// Entries are never removed.
    /// </summary>
    static readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    /// <summary>
    /// "rec\m.wav" becomes "rec\m.json". Audio files that differ only in extension therefore share
    /// one sidecar and one lock.
    /// </summary>
    public static string JsonPathFor(string audioPath) =>
        Path.ChangeExtension(audioPath, ".json");

    /// <summary>
    /// Every non-valid state collapses to null here. Callers that must tell missing from busy
    /// should use Read.
    /// </summary>
    public static TranscriptDocument? LoadDoc(string? audioPath) =>
        audioPath is null ? null : Read(audioPath).Document;

    /// <summary>
    /// Reads the sidecar and distinguishes "there is a transcript" from "I could not tell".
    ///
    /// A sharing violation or an empty file is reported as busy, not as missing: it is not
    /// evidence the file is a stub, and must not be taken as a license to write over the top.
    /// </summary>
    public static SidecarReadResult Read(string audioPath)
    {
        var jsonPath = JsonPathFor(audioPath);
        byte[] bytes;
        // FileNotFoundException and DirectoryNotFoundException derive from IOException, so their
        // catches must stay ahead of it.
        try { bytes = File.ReadAllBytes(jsonPath); }
        catch (FileNotFoundException) { return SidecarReadResult.Missing; }
        // The folder itself is gone. Same meaning as no file: the write proceeds and SaveDoc creates the folder.
        catch (DirectoryNotFoundException) { return SidecarReadResult.Missing; }
        catch (IOException ex) { return SidecarReadResult.Busy(ex.Message); }
        catch (UnauthorizedAccessException ex) { return SidecarReadResult.Busy(ex.Message); }

        if (bytes.Length == 0)
            return SidecarReadResult.Busy("sidecar exists but is empty");

        try
        {
            var doc = Decode(bytes);
            if (doc is null) return SidecarReadResult.Invalid("decoded to null");
            // The fingerprint covers the exact bytes decoded. Any later rewrite, even one that
            // decodes to the same document, counts as a change.
            return SidecarReadResult.Valid(doc, SidecarFingerprint.Of(bytes));
        }
        catch (JsonException ex) { return SidecarReadResult.Invalid(ex.Message); }
    }

    public static TranscriptDocument? Decode(ReadOnlySpan<byte> utf8Json) =>
        JsonSerializer.Deserialize<TranscriptDocument>(utf8Json, DallavelJson.Options);

    /// <summary>The bytes <see cref="SaveDoc"/> writes — exposed so the write path can be exercised directly.</summary>
    public static byte[] Encode(TranscriptDocument doc) =>
        JsonSerializer.SerializeToUtf8Bytes(doc, DallavelJson.Options);

    public static void SaveDoc(string audioPath, TranscriptDocument doc)
    {
        var jsonPath = JsonPathFor(audioPath);
        var dir = Path.GetDirectoryName(jsonPath)!;
        Directory.CreateDirectory(dir);
        // Name.<guid>.tmp in the same folder: same volume for the rename, private to this writer, and
        // out of the way of the *.json glob.
        var tmp = Path.Combine(dir, $"{Path.GetFileName(jsonPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // Writing a temp file and then replacing means readers see either the old sidecar or
            // the new one, never a half-written one.
            File.WriteAllBytes(tmp, Encode(doc));
            File.Move(tmp, jsonPath, overwrite: true);
        }
        catch
        {
            // A failed cleanup must not hide the original exception, which is rethrown.
            try { File.Delete(tmp); } catch { /* ignore */ }
            throw;
        }
    }

    /// <summary>
    /// Reads the sidecar (or a fresh document if there is none), lets <paramref name="mutation"/>
    /// change it, verifies nothing changed under us, and writes it back — all under a per-file lock.
    ///
    /// A sidecar that exists but could not be read is never overwritten; that throws instead.
    ///
    /// The in-process lock cannot see another process, so the fingerprint read here is compared to
    /// a second one taken under the same lock, immediately before the write. If the sidecar moved in
    /// between, the whole thing is reloaded and the mutation applied once more.
    /// </summary>
    public static TranscriptDocument? Mutate(string audioPath, Action<TranscriptDocument> mutation)
    {
        // The key is the normalised sidecar path, so relative or differently cased forms of one
        // file share a gate. SemaphoreSlim is not reentrant: a mutation that calls Mutate for the
        // same file blocks forever.
        var gate = _locks.GetOrAdd(NormalizeKey(audioPath), static _ => new SemaphoreSlim(1, 1));
        // Wait sits outside the try, so Release only runs once the gate was actually taken.
        gate.Wait();
        try
        {
            const int maxConflicts = 3;
            var conflicts = 0;
            while (true)
            {
                var first = Read(audioPath);
                var doc = first.State switch
                {
                    // Nothing there — the one case a save is allowed to start from scratch.
                    SidecarState.Missing => new TranscriptDocument(),
                    SidecarState.Valid => first.Document!,
                    // Exists but could not be used; writing a blank document over it would lose it.
                    _ => throw new SidecarConflictException(
                        $"sidecar is {first.State} ({first.Error}) — refusing to overwrite"),
                };

                // Can run up to four times, each on a freshly read document. Any side effects
                // outside doc repeat with each run.
                mutation(doc);
                doc.Version = 8; // JSON may be round-tripped at old version

                // Counts as a conflict when a valid sidecar now reads differently or cannot be
                // read, or when a missing one has appeared. Busy and invalid sidecars never reach
                // this point because they threw above.
                var now = Read(audioPath);
                if (first.State == SidecarState.Valid &&
                    (now.State != SidecarState.Valid || now.Fingerprint != first.Fingerprint) ||
                    first.State == SidecarState.Missing && now.State != SidecarState.Missing)
                {
                    // With maxConflicts at 3 there are four passes in all, the first plus three
                    // retries, all under the held gate.
                    if (conflicts >= maxConflicts)
                        throw new SidecarConflictException(
                            $"sidecar keeps changing under concurrent writes — giving up after {maxConflicts + 1} attempts");
                    conflicts++;
                    continue;
                }

                SaveDoc(audioPath, doc);
                return doc;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Upper-casing folds case, so "Rec\M.wav" and "rec\m.WAV" map to one lock.
    /// </summary>
    static string NormalizeKey(string audioPath) =>
        Path.GetFullPath(JsonPathFor(audioPath)).ToUpperInvariant();

    /// <summary>
    /// <see cref="TranscriptDocument.LocalSummary"/>, or <see cref="TranscriptDocument.Summary"/> when
    /// the local one is empty.
    /// </summary>
    public static string EffectiveLocalSummary(TranscriptDocument doc) =>
        string.IsNullOrEmpty(doc.LocalSummary) ? doc.Summary ?? "" : doc.LocalSummary;
}
