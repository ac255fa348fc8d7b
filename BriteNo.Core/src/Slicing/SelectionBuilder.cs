using System;
using System.Collections.Generic;
using BriteNo.Core.Mft;

namespace BriteNo.Core.Slicing;

/// <summary>
/// Derives the Slice Export's primary selection (entry numbers) from a resolved
/// <see cref="ExportFilter"/> against a materialized <see cref="MftIndex"/>.
/// Extension/path/filename narrowing applies on the MFT side.
/// </summary>
public static class SelectionBuilder
{
    /// <summary>
    /// The MFT selection: records the resolved <paramref name="filter"/>'s time window
    /// keeps that also pass its extension, path-prefix, and filename narrowing — each
    /// applied only when set ("all" otherwise). The window uses SI-only semantics; the
    /// base/extension/parent closure is added downstream (see
    /// RetentionSet.ComputeFromSelection).
    /// </summary>
    public static HashSet<long> PrimaryEntries(MftIndex idx, PathResolver resolver, ExportFilter filter)
    {
        ArgumentNullException.ThrowIfNull(idx);
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(filter);

        // The time test always uses SI-only semantics, whatever mode a caller might want.
        // FILE_NAME times never select a record here.
        var predicate = FilterPredicate.SiOnly(filter.Window);
        var selection = new HashSet<long>();

        // When an include-extension allow-list is present it is the authoritative
        // deciding set: keep only records whose extension is in it, and ignore the exclude list.
        bool includeAllowList = filter.IncludeExtensions is { Count: > 0 };

        foreach (MftRecord record in idx.Records)
        {
            if (!predicate.Keeps(record))
                continue;

            // Extensions are lowercased, but the filter sets are matched as given. Set entries
            // must be lowercase and have no dot to match.
            string ext = ExtensionOf(record);

            if (includeAllowList && !filter.IncludeExtensions!.Contains(ext))
                continue;

            if (!includeAllowList && filter.ExcludeExtensions is { Count: > 0 } exc && exc.Contains(ext))
                continue;

            // With include prefixes set, only records under one of them pass.
            if (filter.IncludePathPrefixes is { Count: > 0 } && !PathStartsWithAny(record, resolver, filter.IncludePathPrefixes))
                continue;

            if (PathStartsWithAny(record, resolver, filter.ExcludePathPrefixes))
                continue;

            // An empty needle counts as no filter. A record with no primary name fails a non-empty
            // needle.
            if (filter.FilenameContains is { Length: > 0 } needle)
            {
                string? name = record.PrimaryName()?.Name;
                if (name is null || name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
            }

            selection.Add(record.EntryNumber);
        }

        return selection;
    }

    /// <summary>Lowercased extension of the resolved primary name, "" when none.</summary>
    private static string ExtensionOf(MftRecord rec)
    {
        string? name = rec.PrimaryName()?.Name;
        if (string.IsNullOrEmpty(name))
            return string.Empty;
        int dot = name.LastIndexOf('.');
        // A trailing dot gives no extension. A name like ".bashrc" yields the extension "bashrc",
        // because only the last dot counts.
        if (dot < 0 || dot == name.Length - 1)
            return string.Empty;
        return name[(dot + 1)..].ToLowerInvariant();
    }

    /// <summary>True when the record's resolved path starts with any of the given prefixes.</summary>
    private static bool PathStartsWithAny(
        MftRecord rec,
        PathResolver resolver,
        IReadOnlyList<string>? prefixes)
    {
        if (prefixes is null || prefixes.Count == 0)
            return false;
        // The path is resolved only when prefixes are set, since resolution walks the parent chain
        // and is costly. Empty prefixes are skipped, so "" never matches every path.
        string path = resolver.ResolvePrimary(rec).Path;
        foreach (string prefix in prefixes)
        {
            if (string.IsNullOrEmpty(prefix))
                continue;
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
