/*
 * Maps a recording's track count and source labels to the ordered list of speakers its tracks
 * carry.
 */
using System;
using System.Collections.Generic;

namespace Dallavel.Core.Logic
{
    /// <summary>How a recording's audio tracks map to speakers.</summary>
    public static class TrackLayout
    {
        public enum Speaker { System, Microphone }

        public static IReadOnlyList<Speaker> Speakers(int trackCount, IReadOnlyList<string> sources, bool liveCaptionsAllFromMicrophone = false)
        {
            if (trackCount <= 0) return Array.Empty<Speaker>();
            // Two or more tracks give System then Microphone, unless the sources are exactly
            // "system", which gives System alone.
            if (trackCount >= 2) return Is(sources, "system") ? new[] { Speaker.System } : new[] { Speaker.System, Speaker.Microphone };
            // One track: with no source list the flag picks Microphone; otherwise Microphone only
            // for exactly "mic", else System.
            return sources == null
                ? liveCaptionsAllFromMicrophone ? new[] { Speaker.Microphone } : new[] { Speaker.System }
                : Is(sources, "mic") ? new[] { Speaker.Microphone } : new[] { Speaker.System };
        }

        /// <summary>
        /// True only for a non-null list holding a single entry equal to the label, so
        /// "mic","system" is false.
        /// </summary>
        static bool Is(IReadOnlyList<string> sources, string only) => sources != null && sources.Count == 1 && sources[0] == only;
    }
}
