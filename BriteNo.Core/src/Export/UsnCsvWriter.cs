using System;
using System.IO;
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;
using BriteNo.Core.Usn;

namespace BriteNo.Core.Export;

/// <summary>
/// Emits the $UsnJrnl:$J CSV shape.
/// Header: Name,Extension,EntryNumber,SequenceNumber,ParentEntryNumber,
///         ParentSequenceNumber,ParentPath,UpdateSequenceNumber,
///         UpdateTimestamp,UpdateReasons,FileAttributes,OffsetToData,SourceFile
///
/// ParentPath is joined from $MFT via the supplied PathResolver: we look up the
/// UsnRecord's ParentReferenceEntry in the MftIndex and resolve the parent
/// directory's canonical path. If the parent record is missing from $MFT,
/// its sequence number no longer matches, or no index was supplied, the field
/// falls back to an empty string rather than fabricating a value.
/// </summary>
public static class UsnCsvWriter
{
    /// <summary>
    /// BuildRow fills these 13 columns positionally in this order.
    /// </summary>
    private const string Header =
        "Name,Extension,EntryNumber,SequenceNumber,ParentEntryNumber,ParentSequenceNumber,ParentPath,UpdateSequenceNumber,UpdateTimestamp,UpdateReasons,FileAttributes,OffsetToData,SourceFile";

    /// <summary>
    /// Writes the USN CSV to <paramref name="outw"/>, resolving parent paths
    /// through <paramref name="idx"/> + <paramref name="resolver"/>.
    /// </summary>
    /// <param name="usnSource">Stream holding the raw USN journal data.</param>
    /// <param name="idx">MFT index used to resolve ParentReferenceEntry -> full path.</param>
    /// <param name="resolver">Path resolver that walks idx chains. The caller is expected to have already built it over the same idx.</param>
    /// <param name="filter">Filter; only its time window is applied to the event timestamps.</param>
    /// <param name="outw">Destination writer (CRLF line endings).</param>
    /// <param name="sourceFile">SourceFile column value.</param>
    public static void Write(Stream usnSource, MftIndex idx, PathResolver resolver, ExportFilter filter, TextWriter outw, string sourceFile)
    {
        // idx and resolver are deliberately unchecked; a null for either only blanks ParentPath in
        // ResolveParentPath.
        ArgumentNullException.ThrowIfNull(usnSource);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(outw);

        outw.Write(Header);
        outw.Write("\r\n");

        var reader = new RawUsnReader(usnSource);
        // Only the time window filters events here. Extension, path and name filters are not
        // applied to the journal.
        foreach (var entry in reader.Enumerate())
        {
            var rec = entry.Record;

            // Skip events with no real timestamp.
            if (rec.TimeStamp == DateTime.MinValue) continue;
            // The MinValue test runs first so sentinel timestamps are dropped even by an unbounded
            // window.
            if (!filter.Window.Contains(rec.TimeStamp)) continue;

            string parentPath = ResolveParentPath(rec, idx, resolver);
            // The extension comes from the event's own file name, not from the MFT, so it stays
            // right after renames or deletes.
            string ext = ExtensionOf(rec.FileName);

            outw.Write(BuildRow(entry, rec, ext, parentPath, sourceFile));
        }
    }

    private static string BuildRow(RawUsnEntry entry, UsnRecord rec, string ext, string parentPath, string sourceFile)
    {
        return Csv.Line(
            rec.FileName,
            ext,
            rec.FileReferenceEntry.ToString(),
            rec.FileReferenceSequence.ToString(),
            rec.ParentReferenceEntry.ToString(),
            rec.ParentReferenceSequence.ToString(),
            parentPath,
            rec.Usn.ToString(),
            Csv.Ts(rec.TimeStamp),
            UsnReason.Decode(rec.Reason),
            $"0x{rec.FileAttributes:X8}",
            entry.Offset.ToString(),
            sourceFile);
    }

    /// <summary>
    /// Resolves the parent path for a USN record via $MFT lookup. Returns an
    /// empty string when the parent can't be resolved (missing index, parent
    /// record not in the $MFT snapshot, or sequence mismatch indicating the
    /// parent directory has been recycled).
    /// </summary>
    private static string ResolveParentPath(UsnRecord rec, MftIndex idx, PathResolver resolver)
    {
        // Either object missing gives an empty ParentPath instead of an exception.
        if (idx == null || resolver == null) return string.Empty;
        if (!idx.TryGet(rec.ParentReferenceEntry, out var parentRec)) return string.Empty;
        // NTFS semantics: if the parent directory's sequence number has advanced
        // past the ref the USN event pinned, the parent has been deleted and
        // its entry slot reused. Don't return the name of the slot's current
        // occupant as if it were the original parent.
        if (parentRec.SequenceNumber != rec.ParentReferenceSequence) return string.Empty;
        // The result is the parent directory's own path; the event's file name is not appended.
        var resolved = resolver.ResolvePrimary(parentRec);
        return resolved.Path;
    }

    private static string ExtensionOf(string? name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        int dot = name.LastIndexOf('.');
        if (dot < 0 || dot == name.Length - 1) return string.Empty;
        return name[(dot + 1)..].ToLowerInvariant();
    }
}
