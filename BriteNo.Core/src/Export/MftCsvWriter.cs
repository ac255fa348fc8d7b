/*
 * Writes one CSV row per MFT record that passes the same filter chain as the timeline export: $SI
 * time window, extension include or exclude, resolved path prefixes and name substring. Rows
 * follow idx.Records order after a CRLF-terminated header. BuildRow lays out the primary name, a
 * parent path cut from the resolved path, anomaly flags from Anomalies.For, and each $SI timestamp
 * next to its $FILE_NAME counterpart. Columns the record data does not fill are written empty, so
 * every row keeps the header's 34 positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;

namespace BriteNo.Core.Export;

/// <summary>
/// Emits the full per-record CSV shape.
/// One row per record, carrying the record's primary $FN plus $SI block.
/// Output ordering: MFT record order.
/// </summary>
public static class MftCsvWriter
{
    private const string Header =
        "EntryNumber,SequenceNumber,InUse,ParentEntryNumber,ParentSequenceNumber,ParentPath,FileName,Extension,FileSize,ReferenceCount,ReparseTarget,IsDirectory,HasAds,IsAds,SI<FN,uSecZeros,Copied,SiFlags,NameType,Created0x10,Created0x30,LastModified0x10,LastModified0x30,LastRecordChange0x10,LastRecordChange0x30,LastAccess0x10,LastAccess0x30,UpdateSequenceNumber,LogfileSequenceNumber,SecurityId,ObjectIdFileDroid,LoggedUtilStream,ZoneIdContents,SourceFile";

    public static void Write(MftIndex idx, PathResolver resolver, ExportFilter filter, TextWriter outw, string sourceFile)
    {
        ArgumentNullException.ThrowIfNull(idx);
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(outw);

        outw.Write(Header);
        outw.Write("\r\n");

        var siPredicate = FilterPredicate.SiOnly(filter.Window);
        bool hasInclude = filter.IncludeExtensions is { Count: > 0 };

        foreach (var rec in idx.Records)
        {
            // The time check runs first, so path resolution is spent only on records that survive
            // it.
            if (!siPredicate.Keeps(rec)) continue;

            var primary = rec.PrimaryName();
            string ext = ExtensionOf(primary?.Name);
            // While include extensions exist, the exclude list is ignored. ext is lowercased and
            // dot-free, and the same value later fills the Extension column.
            if (hasInclude && !filter.IncludeExtensions!.Contains(ext)) continue;
            if (!hasInclude && filter.ExcludeExtensions is { Count: > 0 } && filter.ExcludeExtensions.Contains(ext)) continue;

            var resolved = resolver.ResolvePrimary(rec);
            if (filter.IncludePathPrefixes is { Count: > 0 } &&
                !StartsWithAny(resolved.Path, filter.IncludePathPrefixes)) continue;
            // Exclude prefixes are checked whether or not include prefixes were given. A matching
            // exclude drops the record even inside an included path.
            if (StartsWithAny(resolved.Path, filter.ExcludePathPrefixes)) continue;

            // A record with no primary name is dropped whenever a name substring filter is set.
            // The match is case-insensitive.
            if (filter.FilenameContains is { Length: > 0 } &&
                (primary?.Name is null ||
                 primary.Value.Name.IndexOf(filter.FilenameContains, StringComparison.OrdinalIgnoreCase) < 0))
                continue;

            outw.Write(BuildRow(rec, primary, resolved.Path, ext, sourceFile));
        }
    }

    private static string BuildRow(MftRecord rec, FileName? primary, string resolvedPath, string ext, string sourceFile)
    {
        var anoms = Anomalies.For(rec);
        string parentPath = ComputeParentPath(resolvedPath, primary?.Name);

        // Parent reference, namespace label and every $FILE_NAME timestamp come from the primary
        // name, so all of them are empty when the record has none.
        string parentEntry = primary?.ParentEntry.ToString() ?? string.Empty;
        string parentSeq   = primary?.ParentSequence.ToString() ?? string.Empty;
        string ns          = primary is { } name ? NamespaceLabel(name.Namespace) : string.Empty;

        // $SI values fill the 0x10 columns and $FILE_NAME values fill the 0x30 columns. They are
        // interleaved in Created, Modified, record change, Access order.
        string siCrTs  = Csv.Ts(rec.Si.Created);
        string siMoTs  = Csv.Ts(rec.Si.Modified);
        string siChTs  = Csv.Ts(rec.Si.MftChanged);
        string siAcTs  = Csv.Ts(rec.Si.Accessed);
        string fnCrTs  = primary is null ? string.Empty : Csv.Ts(primary.Value.Fn.Created);
        string fnMoTs  = primary is null ? string.Empty : Csv.Ts(primary.Value.Fn.Modified);
        string fnChTs  = primary is null ? string.Empty : Csv.Ts(primary.Value.Fn.MftChanged);
        string fnAcTs  = primary is null ? string.Empty : Csv.Ts(primary.Value.Fn.Accessed);

        // Arguments are purely positional and must line up one-to-one with Header. The empty
        // strings hold columns with no data so that later values stay in place.
        return Csv.Line(
            rec.EntryNumber.ToString(),
            rec.SequenceNumber.ToString(),
            rec.InUse ? "True" : "False",
            parentEntry,
            parentSeq,
            parentPath,
            primary?.Name ?? string.Empty,
            ext,
            rec.FileSize.ToString(),
            string.Empty,          // ReferenceCount
            string.Empty,          // ReparseTarget
            rec.IsDirectory ? "True" : "False",
            string.Empty,          // HasAds
            string.Empty,          // IsAds
            anoms.SiLtFn ? "True" : "False",
            anoms.USecZeros ? "True" : "False",
            string.Empty,          // Copied
            string.Empty,          // SiFlags
            ns,
            siCrTs,
            fnCrTs,
            siMoTs,
            fnMoTs,
            siChTs,
            fnChTs,
            siAcTs,
            fnAcTs,
            string.Empty,          // UpdateSequenceNumber
            string.Empty,          // LogfileSequenceNumber
            string.Empty,          // SecurityId
            string.Empty,          // ObjectIdFileDroid
            string.Empty,          // LoggedUtilStream
            string.Empty,          // ZoneIdContents
            sourceFile);
    }

    private static string ExtensionOf(string? name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        int dot = name.LastIndexOf('.');
        if (dot < 0 || dot == name.Length - 1) return string.Empty;
        // Takes the text after the last dot, lowercased. It returns empty when there is no dot or
        // the dot ends the name.
        return name[(dot + 1)..].ToLowerInvariant();
    }

    private static bool StartsWithAny(string path, IReadOnlyList<string>? prefixes)
    {
        if (prefixes is null || prefixes.Count == 0) return false;
        foreach (var p in prefixes)
        {
            // Empty prefixes are ignored so they cannot match every path.
            if (string.IsNullOrEmpty(p)) continue;
            if (path.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static string ComputeParentPath(string resolvedPath, string? fileName)
    {
        // Without a file name there is no last segment to strip, so the parent path is empty.
        if (string.IsNullOrEmpty(fileName)) return string.Empty;
        // A path of at most one character, such as the root "\", is returned unchanged.
        if (resolvedPath.Length <= 1) return resolvedPath;
        int lastSep = resolvedPath.LastIndexOf('\\');
        // A separator only at index 0, or none at all, maps to the root. For example, "\file.txt"
        // gives "\" while "\Windows\notepad.exe" gives "\Windows".
        if (lastSep <= 0) return "\\";
        return resolvedPath.Substring(0, lastSep);
    }

    /// <summary>
    /// Labels the NTFS file name namespace byte. Values outside 0 to 3 are printed as the number
    /// itself.
    /// </summary>
    private static string NamespaceLabel(byte ns) => ns switch
    {
        0 => "POSIX",
        1 => "Windows",
        2 => "DOS",
        3 => "DOS+Windows",
        _ => ns.ToString(),
    };
}
