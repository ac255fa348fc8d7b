namespace BriteNo.Core.Slicing;

/// <summary>One include/exclude rule.</summary>
/// <param name="IncludeExtensions">Extensions without the dot (e.g. <c>"png"</c>) to keep. Empty = no restriction.</param>
/// <param name="ExcludeExtensions">Extensions to drop.</param>
/// <param name="ExcludePathPrefixes">Archive-relative path prefixes to drop.</param>
/// <param name="IncludePathPrefixes">Archive-relative path prefixes to keep (OR'd together).</param>
/// <param name="FilenameContains">Substring (case-insensitive) the entry's filename must contain.</param>
public sealed record FilterClause(
    IReadOnlySet<string>? IncludeExtensions = null,
    IReadOnlySet<string>? ExcludeExtensions = null,
    IReadOnlyList<string>? ExcludePathPrefixes = null,
    IReadOnlyList<string>? IncludePathPrefixes = null,
    string? FilenameContains = null)
{
    /// <summary>Does an entry with this extension/path/filename survive the filter?</summary>
    public bool Matches(string ext, string path, string name)
    {
        // Each check can only reject, so order changes nothing but which test fails first. A null
        // or empty set or list disables that check. Extension lookups use the set's own comparer,
        // so case handling depends on how the set was built.
        if (IncludeExtensions is { Count: > 0 } inc && !inc.Contains(ext)) return false;
        if (ExcludeExtensions is { Count: > 0 } exc && exc.Contains(ext)) return false;
        // An entry in both an include and an exclude prefix is dropped.
        if (IncludePathPrefixes is { Count: > 0 } incp && !StartsWithAny(path, incp)) return false;
        if (ExcludePathPrefixes is { Count: > 0 } excp && StartsWithAny(path, excp)) return false;
        // A null name fails whenever a fragment is required.
        if (FilenameContains is { Length: > 0 } sub && !(name?.Contains(sub, StringComparison.OrdinalIgnoreCase) ?? false))
            return false;
        return true;
    }

    private static bool StartsWithAny(string path, IReadOnlyList<string> prefixes)
    {
        foreach (var p in prefixes)
        {
            // Empty or null prefixes are skipped, since an empty prefix would match every path.
            if (!string.IsNullOrEmpty(p) && path.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
