using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Dallavel.Core.Logic
{
    /// <summary>
    /// How a stored speaker label reads.
    ///
    /// A transcript stores `说话人1`, `说话人2`, with nothing in front of the digit.
    /// A person switched to English reads `Speaker 1`, `Speaker 2` instead.
    /// </summary>
    public static class SpeakerLabelText
    {
        /// <summary>
        /// What a transcript stores: the speaker word without a space and the number.
        /// </summary>
        public const string StoredPrefix = "说话人";

        /// <summary>
        /// Turns `说话人2` into `Speaker 2` when a person chose English, and returns every other string
        /// untouched: a real name typed there, or anything that is not a numbered
        /// speaker at all.
        /// </summary>
        [return: NotNullIfNotNull(nameof(stored))]
        public static string? Display(string? stored, bool english)
        {
            // NumberStyles.None accepts digits only. `说话人 2`, `说话人-1`, a bare `说话人` and numbers
            // beyond int all fail the parse and come back as stored.
            if (!english
                || stored is null
                || !stored.StartsWith(StoredPrefix, StringComparison.Ordinal)
                || !int.TryParse(
                    stored.AsSpan(StoredPrefix.Length), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var number))
            {
                return stored;
            }

            // Parsing drops leading zeros, so `说话人07` reads `Speaker 7`.
            return $"Speaker {number}";
        }
    }
}
