using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallavel.Core.Logic
{
    /// <summary>
    /// Which recordings a drop onto the recordings page refers to.
    ///
    /// A dropped path is compared with each item's path after both are made
    /// absolute, ignoring case. When no path matches, the file name is used instead,
    /// but a name only counts when exactly one library item carries it, so the drop
    /// can never guess between two.
    ///
    /// When nothing resolves the answer is nothing.
    /// </summary>
    public static class DroppedRecordings
    {
        /// <summary>
        /// The items to act on, each at most once, in the drop's own order.
        /// <paramref name="selection"/> decides what a drop landing on a selected
        /// item means: when more than one item is selected, it acts on the whole selection.
        /// An item whose path cannot be normalised is compared as it stands.
        /// </summary>
        public static IReadOnlyList<T> Resolve<T>(
            IEnumerable<string> droppedPaths,
            IReadOnlyList<T> library,
            IReadOnlyCollection<T> selection,
            Func<T, string> path)
        {
            // Keeps first-seen order. `seen` uses T's default equality and stops an item being
            // added twice, for example by two drops of one file or a selected batch hit twice.
            var result = new List<T>();
            var seen = new HashSet<T>();
            void Add(T item)
            {
                if (seen.Add(item))
                {
                    result.Add(item);
                }
            }

            // A selection that is already a set is used as is, with its own comparer. Any other is
            // copied so Contains is a hash lookup.
            var held = selection as ISet<T> ?? new HashSet<T>(selection);

            foreach (var drop in droppedPaths)
            {
                // Each drop is normalised once, but each item is normalised again for every drop.
                var wanted = Normalized(drop);
                var found = false;
                T match = default!;
                foreach (var item in library)
                {
                    // When two items share a path, the first in library order wins.
                    if (SamePath(Normalized(path(item)), wanted))
                    {
                        match = item;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // `C:\a\meeting.m4a` gives `meeting.m4a`, compared ignoring case.
                    var name = System.IO.Path.GetFileName(wanted);
                    // Two hits are enough to know a name is ambiguous. Two items named
                    // `meeting.m4a` in different folders leave the drop unresolved.
                    var named = library.Where(item => SamePath(System.IO.Path.GetFileName(path(item)), name)).Take(2).ToList();
                    if (named.Count == 1)
                    {
                        match = named[0];
                        found = true;
                    }
                }

                if (!found)
                {
                    continue;
                }

                // A selection of one is not expanded. A drop on an unselected item acts on that
                // item alone, even while others are selected.
                if (held.Count > 1 && held.Contains(match))
                {
                    // Library order, so a batch acts in the order it is shown.
                    foreach (var item in library)
                    {
                        if (held.Contains(item))
                        {
                            // Add skips duplicates, so a second drop inside the same selection
                            // adds nothing.
                            Add(item);
                        }
                    }
                }
                else
                {
                    Add(match);
                }
            }

            return result;
        }

        /// <summary>
        /// The cache with its keys moved to new paths and the rest untouched: applied
        /// after a batch merge, when the clips the old keys pointed at no longer exist.
        ///
        /// A move whose source is not cached, or whose target is the same key, is skipped.
        /// Keys compare the way the cache's own dictionary does, and ignoring case otherwise.
        /// </summary>
        public static Dictionary<string, TValue> Rekeyed<TValue>(
            IReadOnlyDictionary<string, TValue> cache,
            IReadOnlyDictionary<string, string> moves)
        {
            // Only a Dictionary exposes its comparer. Any other dictionary gets OrdinalIgnoreCase,
            // so its keys that differ only in case collapse and the later one wins.
            var comparer = (cache as Dictionary<string, TValue>)?.Comparer
                           ?? StringComparer.OrdinalIgnoreCase;
            var result = new Dictionary<string, TValue>(comparer);
            foreach (var entry in cache)
            {
                result[entry.Key] = entry.Value;
            }

            // All removals happen before any write, so a chain of moves keeps every value. With a
            // to b and b to c, b's old value goes to c and a's goes to b. Writing as it went would
            // lose one.
            var carried = new List<(string Target, TValue Value)>();
            foreach (var (source, target) in moves)
            {
                // Values are read from the original cache, not from the result being built. A move
                // whose source is not cached leaves its target untouched.
                if (comparer.Equals(source, target) || !cache.TryGetValue(source, out var value))
                {
                    continue;
                }

                carried.Add((target, value));
                result.Remove(source);
            }

            foreach (var (target, value) in carried)
            {
                // An existing target is overwritten. When two moves share a target, the later one
                // in `moves` wins.
                result[target] = value;
            }

            return result;
        }

        /// <summary>
        /// Paths compare ignoring case, even on a case-sensitive file system.
        /// </summary>
        static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static string Normalized(string path)
        {
            try
            {
                // Relative paths resolve against the current directory, and `.` and `..` segments
                // are collapsed.
                return System.IO.Path.GetFullPath(path);
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
            {
                // Only these three exceptions fall back to the raw string. Any other propagates.
                return path;
            }
        }
    }
}
