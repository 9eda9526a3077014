using Dallavel.Core.Logic;
using Dallavel.Core.Models;

namespace Dallavel.Core.Storage;

/// <summary>
/// Keeps the transcript a live caption session first wrote, before the audio is re-transcribed.
/// </summary>
public static class LiveCaptionBackup
{
    /// <summary>
    /// A backup exists whenever LiveEntries is non-null. Keep never stores an empty list.
    /// </summary>
    public static bool Exists(TranscriptDocument? doc) => doc?.LiveEntries is not null;

    public static bool Exists(string? audioPath) => Exists(TranscriptStore.LoadDoc(audioPath));

    /// <summary>
    /// Snapshot the live transcript before it is overwritten. Only the first post-live result gets
    /// kept: later re-runs of the same audio replace each other, but the original survives.
    ///
    /// Nothing is copied when a backup already exists, when there is nothing to keep, or when the
    /// transcript is not live at all.
    /// </summary>
    public static bool Keep(TranscriptDocument doc)
    {
        // The LiveEntries check is what preserves the first snapshot: once it is set, later runs
        // return here until Restore clears it.
        if (doc.LiveEntries is not null || doc.Entries.Count == 0) return false;
        if (!TranscriptSourceLabel.IsLive(doc.TranscriptSource)) return false;

        // ToList builds a new list, so replacing or adding to Entries afterwards leaves the
        // snapshot intact.
        doc.LiveEntries = doc.Entries.ToList();
        doc.LiveTranscriptSource = doc.TranscriptSource ?? "";
        return true;
    }

    /// <summary>Put the live transcript back. Returns false when there is nothing to restore.</summary>
    public static bool Restore(TranscriptDocument doc)
    {
        if (doc.LiveEntries is null) return false;

        // Entries takes the backup list itself. Clearing LiveEntries afterwards lets a later live
        // run be kept again.
        doc.Entries = doc.LiveEntries;
        doc.TranscriptSource = doc.LiveTranscriptSource;
        doc.LiveEntries = null;
        doc.LiveTranscriptSource = null;
        return true;
    }

    /// <summary>
    /// Puts the live transcript back through a mutation that holds the sidecar lock, so a save racing
    /// the repair cannot interleave with it. Returns whether there was anything to restore.
    /// </summary>
    public static bool Restore(string? audioPath)
    {
        // This is a cheap check outside the lock. The decision that counts is repeated inside
        // Mutate, which saves the document even when nothing was restored and throws if the
        // sidecar is unreadable.
        if (!Exists(audioPath)) return false;

        var restored = false;
        TranscriptStore.Mutate(audioPath!, doc => { restored = Restore(doc); });
        return restored;
    }
}
