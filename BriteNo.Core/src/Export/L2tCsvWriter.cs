/*
 * Writes a UTC timeline CSV from an MFT index. Write runs each record through the $SI time window,
 * the extension lists, the resolved path prefixes and a name substring. WriteEvents then turns the
 * record's four $SI timestamps into rows, one per distinct non-zero value inside the window. The
 * header goes out first, then rows in the order idx.Records yields them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;

namespace BriteNo.Core.Export;

/// <summary>
/// Emits a UTC L2t-shaped timeline CSV. One row per distinct non-zero $SI
/// MACB timestamp inside the filter window, sentinel "-".
/// </summary>
public static class L2tCsvWriter
{
    private const string Header =
        "date,time,timezone,MACB,source,sourcetype,type,user,host,short,desc,version,filename,inode,notes,format,extra";

    private const string Source     = "FILE";
    private const string SourceType = "NTFS $MFT";
    private const string Format     = "BriteNo";

    public static void Write(MftIndex idx, PathResolver resolver, ExportFilter filter, TextWriter outw, string sourceFile = "$MFT")
    {
        ArgumentNullException.ThrowIfNull(idx);
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(outw);

        outw.Write(Header);
        outw.Write("\r\n");

        var siPredicate = FilterPredicate.SiOnly(filter.Window);
        // An include list takes precedence: when it has entries the exclude list is never
        // consulted. Both are matched against the lowercased extension without its dot.
        bool hasInclude = filter.IncludeExtensions is { Count: > 0 };

        foreach (var rec in idx.Records)
        {
            if (!siPredicate.Keeps(rec)) continue;

            var primary = rec.PrimaryName();
            string ext  = ExtensionOf(primary?.Name);
            if (hasInclude && !filter.IncludeExtensions!.Contains(ext)) continue;
            if (!hasInclude && filter.ExcludeExtensions is { Count: > 0 } && filter.ExcludeExtensions.Contains(ext)) continue;

            // Path resolution only happens after the cheaper time and extension checks have
            // passed.
            var resolved = resolver.ResolvePrimary(rec);
            // With include prefixes set, a record is kept only when its path starts with one of
            // them, case-insensitively.
            if (filter.IncludePathPrefixes is { Count: > 0 } &&
                !StartsWithAny(resolved.Path, filter.IncludePathPrefixes)) continue;
            // Exclude prefixes apply whether or not include prefixes were given, so an excluded
            // folder nested inside an included one still drops the record.
            if (StartsWithAny(resolved.Path, filter.ExcludePathPrefixes)) continue;

            // With a substring filter set, a record with no primary name is dropped, and the match
            // ignores case.
            if (filter.FilenameContains is { Length: > 0 } &&
                (primary?.Name is null ||
                 primary.Value.Name.IndexOf(filter.FilenameContains, StringComparison.OrdinalIgnoreCase) < 0))
                continue;

            WriteEvents(rec, primary?.Name, resolved.Path, filter.Window, sourceFile, outw);
        }
    }

    private static void WriteEvents(MftRecord rec, string? name, string path, TimeWindow window, string sourceFile, TextWriter outw)
    {
        Span<DateTime> vals = stackalloc DateTime[4];
        vals[0] = rec.Si.Modified;
        vals[1] = rec.Si.Accessed;
        vals[2] = rec.Si.MftChanged;
        vals[3] = rec.Si.Created;

        Span<char> macb = stackalloc char[4];
        for (int i = 0; i < 4; i++)
        {
            var v = vals[i];
            // Zero-valued timestamps and those outside the window produce no row.
            if (v == MacbTimes.UtcMinValue || !window.Contains(v)) continue;

            bool seen = false;
            // Only the first slot holding a given value emits a row, so equal timestamps collapse
            // into one event.
            for (int j = 0; j < i; j++) if (vals[j] == v) { seen = true; break; }
            if (seen) continue;

            // Every slot equal to v gets its letter. With Modified == Created == T and Accessed ==
            // T2, the rows are "M..B" at T and ".A.." at T2.
            for (int k = 0; k < 4; k++) macb[k] = vals[k] == v ? MacbLetters[k] : '.';
            outw.Write(BuildRow(v, new string(macb), rec, name, path, sourceFile));
        }
    }

    private static string BuildRow(DateTime v, string macb, MftRecord rec, string? name, string path, string sourceFile)
    {
        // Time keeps whole seconds only, so 05:06:07.89 prints as 05:06:07. The type column
        // repeats the mask, as in "$SI [M..B]".
        return Csv.Line(
            v.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            v.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            "UTC",
            macb,
            Source,
            SourceType,
            "$SI [" + macb + "]",
            "-",
            "-",
            name ?? string.Empty,   // short
            path,
            "2",
            sourceFile,
            rec.EntryNumber.ToString(CultureInfo.InvariantCulture),
            "-",                    // notes
            Format,
            $"seq={rec.SequenceNumber}; size={rec.FileSize}");
    }

    private static string ExtensionOf(string? name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        int dot = name.LastIndexOf('.');
        // "a.tar.gz" gives "gz" and ".bashrc" gives "bashrc", while "name." or "name" gives an
        // empty extension.
        if (dot < 0 || dot == name.Length - 1) return string.Empty;
        return name[(dot + 1)..].ToLowerInvariant();
    }

    private static bool StartsWithAny(string path, IReadOnlyList<string>? prefixes)
    {
        if (prefixes is null || prefixes.Count == 0) return false;
        foreach (var p in prefixes)
        {
            // Empty prefixes are skipped, since an empty string would match every path.
            if (string.IsNullOrEmpty(p)) continue;
            if (path.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Indexed in the same order as vals in WriteEvents: Modified, Accessed, MftChanged, Created.
    /// </summary>
    private static readonly char[] MacbLetters = { 'M', 'A', 'C', 'B' };
}
