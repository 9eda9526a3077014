using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallavel.Core.Models;

/// <summary>
/// folders.meta.json mirror.
///
/// Extra top-level keys are caught by [JsonExtensionData] into ExtraFields and re-emitted on write.
///
/// On SERIALIZE this omits the folderOrder key entirely when FolderOrder is null, so loading and
/// saving a file that lacked the key does not add it.
/// </summary>
public sealed class FoldersMeta
{
    /// <summary>
    /// Unknown top-level keys land here and are written back, so fields this class lacks survive a
    /// load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtraFields { get; set; }

    /// <summary>
    /// Display colour per folder, under "folderColors". Empty when the key is absent.
    /// </summary>
    [JsonPropertyName("folderColors")]
    public Dictionary<string, string> FolderColors { get; set; } = new();

    /// <summary>
    /// Manual folder order. null means "no manual order" (fall back to alphabetical).
    /// </summary>
    [JsonPropertyName("folderOrder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? FolderOrder { get; set; }

    /// <summary>
    /// Orders <paramref name="allFolders"/> by <see cref="FolderOrder"/>: folders listed there that
    /// still exist come first, in that order; a folder absent from it lands at the end in
    /// alphabetical order.
    /// </summary>
    public IReadOnlyList<string> ApplyOrder(IEnumerable<string> allFolders)
    {
        // Example: FolderOrder [B, Gone, A] with folders [c, A, B, a2] gives [B, A, a2, c]. "Gone"
        // drops out.
        var all = allFolders.ToList();
        // Matching is case-sensitive, so "a" in FolderOrder does not place "A". Only the trailing
        // sort ignores case.
        var onDisk = new HashSet<string>(all);
        var known = (FolderOrder ?? new()).Where(onDisk.Contains).ToList();
        var inOrder = new HashSet<string>(known);
        var fresh = all.Where(f => !inOrder.Contains(f)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
        return known.Concat(fresh).ToList();
    }
}
