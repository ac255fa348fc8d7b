/*
 * Turns one USN journal record into an EnrichedEvent by looking up its file entry in an MftIndex.
 * When an entry exists and its sequence number matches the USN reference, the path, size, MACB
 * times and anomaly flags come from that MFT record. Otherwise only USN-derived fields are kept,
 * and the path is rebuilt from the parent directory when possible. The extension always comes from
 * the USN file name.
 */
namespace BriteNo.Core.Correlate;

using BriteNo.Core.Mft;
using BriteNo.Core.Usn;

public static class Enricher
{
    public static EnrichedEvent Enrich(UsnRecord usn, MftIndex idx, PathResolver resolver, string sourceFile)
    {
        ArgumentNullException.ThrowIfNull(idx);
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(sourceFile);

        long entry = usn.FileReferenceEntry;
        ushort seq = usn.FileReferenceSequence;
        ulong fileReference = Frn.Pack(entry, seq);

        string usnFileName = usn.FileName;
        string extension = ExtractExtension(usnFileName);

        long parentEntry = usn.ParentReferenceEntry;
        ushort parentSeq = usn.ParentReferenceSequence;

        // Bit 0x10 is the Windows directory attribute; it is the only directory hint left when the
        // MFT record cannot be used.
        bool isDirectoryHint = (usn.FileAttributes & 0x10u) != 0;

        bool found = idx.TryGet(entry, out MftRecord? record);
        // The found && guard keeps record! from being read when TryGet fails; seqMatch is then
        // false.
        bool seqMatch = found && record!.SequenceNumber == seq;

        if (seqMatch)
        {
            string fullPath = ResolveFullPath(record!, resolver);
            MacbTimes fn = record!.PrimaryName()?.Fn ?? MacbTimes.Empty;
            Anomalies anomalies = Anomalies.For(record!);

            return new EnrichedEvent(
                usn.TimeStamp, usn.Reason,
                fullPath, usnFileName, extension,
                entry, seq, parentEntry, parentSeq,
                fileReference,
                InMft: true, InUse: record!.InUse, SeqMatch: true,
                IsDirectory: record!.IsDirectory, FileSize: record!.FileSize,
                Si: record!.Si, Fn: fn,
                SiLtFn: anomalies.SiLtFn, USecZeros: anomalies.USecZeros,
                SourceFile: sourceFile);
        }
        else
        {
            // InMft still reports whether an entry existed, so an entry found with a different
            // sequence (InMft true, SeqMatch false) differs from one that is missing.
            string fallbackPath = ResolveFallbackPath(usn, idx, usnFileName);
            return new EnrichedEvent(
                usn.TimeStamp, usn.Reason,
                fallbackPath, usnFileName, extension,
                entry, seq, parentEntry, parentSeq,
                fileReference,
                InMft: found, InUse: false, SeqMatch: false,
                IsDirectory: isDirectoryHint, FileSize: 0,
                Si: MacbTimes.Empty, Fn: MacbTimes.Empty,
                SiLtFn: false, USecZeros: false,
                SourceFile: sourceFile);
        }
    }

    private static string ResolveFullPath(MftRecord rec, PathResolver resolver)
    {
        IReadOnlyList<ResolvedPath> paths = resolver.ResolveAll(rec);
        // Only the first resolved path is kept; a record with no resolvable name becomes, for
        // example, \$NoName\42 for entry 42.
        return paths.Count > 0 ? paths[0].Path : $"\\$NoName\\{rec.EntryNumber}";
    }

    private static string ResolveFallbackPath(UsnRecord usn, MftIndex idx, string fileName)
    {
        long parentEntry = usn.ParentReferenceEntry;
        ushort parentSeq = usn.ParentReferenceSequence;
        // The parent is used only if its sequence number also matches the USN parent reference.
        if (idx.TryGet(parentEntry, out MftRecord? parent) && parent.SequenceNumber == parentSeq)
        {
            PathResolver resolver = new PathResolver(idx);
            IReadOnlyList<ResolvedPath> paths = resolver.ResolveAll(parent);
            string parentPath = paths.Count > 0 ? paths[0].Path : $"\\$NoName\\{parentEntry}";
            // TrimEnd prevents a doubled separator: a parent path of \ plus a.txt gives \a.txt,
            // not \\a.txt.
            return parentPath.TrimEnd('\\') + "\\" + fileName;
        }
        // Reached when the parent entry is missing or its sequence number differs.
        return $"\\$Unresolved\\{fileName}";
    }

    private static string ExtractExtension(string fileName)
    {
        int dot = fileName.LastIndexOf('.');
        // Takes the text after the last dot, lowercased: Report.TXT gives txt, while archive. and
        // noext give an empty string.
        if (dot < 0 || dot == fileName.Length - 1)
        {
            return string.Empty;
        }
        return fileName.Substring(dot + 1).ToLowerInvariant();
    }
}
