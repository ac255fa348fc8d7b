using BriteNo.Core.Mft;

namespace BriteNo.App;

/// <summary>
/// Builds a small $UsnJrnl:$J change journal from the sample volume's MFT and
/// writes it as a USN_RECORD_V2 stream, the same layout a live
/// <c>\\.\C:\$Extend\$UsnJrnl:$J</c> read yields.
///
/// The events:
/// <list type="bullet">
///   <item>CREATE | DATA_EXTEND, then CLOSE | DATA_OVERWRITE three seconds later, for
///   every in-use, named, resolvable file that carries a modified time.</item>
///   <item>One FILE_DELETE | CLOSE for the lowest-numbered of those files, under an
///   "old_" name and the next sequence number, 30 seconds before its create.</item>
/// </list>
/// </summary>
public static class SampleUsnJournal
{
    // USN_RECORD_V2's fixed part, before FileName. V2 carries the 64-bit file
    // reference (48-bit entry / 16-bit sequence) packed below.
    private const int FixedV2Length = 60;

    // USN reason bits.
    private const uint ReasonFileCreate = 0x00000100;   // USN_REASON_FILE_CREATE
    private const uint ReasonDataExtend = 0x00000002;   // USN_REASON_DATA_EXTEND
    private const uint ReasonDataOverwrite = 0x00000001; // USN_REASON_DATA_OVERWRITE
    private const uint ReasonRenameNewName = 0x00002000; // USN_REASON_RENAME_NEW_NAME
    private const uint ReasonClose = 0x80000000;        // USN_REASON_CLOSE
    private const uint ReasonFileDelete = 0x00000200;   // USN_REASON_FILE_DELETE

    private const uint FileAttrArchive = 0x00000020;

    /// <summary>
    /// One journal event: the file's entry and sequence, its parent's entry and sequence, its name,
    /// when it happened, and which USN reason bits it carries.
    /// </summary>
    private readonly record struct Change(long Entry, ushort Sequence, long ParentEntry,
                                          ushort ParentSequence, string Name,
                                          DateTime TimeStamp, uint Reason);

    /// <summary>
    /// Writes a sample journal derived from <paramref name="idx"/> and returns its
    /// temp path, or null when the MFT carries nothing to build one from (no named,
    /// resolvable file with a non-empty timestamp). The caller owns the lifetime.
    /// </summary>
    public static string? CreateSampleUsn(MftIndex idx, PathResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(idx);
        ArgumentNullException.ThrowIfNull(resolver);

        List<Change> changes = BuildChanges(idx, resolver);
        if (changes.Count == 0) return null;

        byte[] stream = Encode(changes);
        string path = Path.Combine(Path.GetTempPath(),
            $"scalpel-sample-{Guid.NewGuid():N}.$J");
        File.WriteAllBytes(path, stream);
        return path;
    }

    /// <summary>
    /// Walks the MFT in entry order and emits, per live file, a create and a close
    /// change anchored at the file's $STANDARD_INFORMATION modified time, then one
    /// delete change, and returns them sorted by timestamp.
    /// </summary>
    private static List<Change> BuildChanges(MftIndex idx, PathResolver resolver)
    {
        var changes = new List<Change>();
        // The records are copied and sorted by entry number, so changes[0] after the loop is
        // always the create change of the lowest-numbered qualifying file.
        var ordered = new List<MftRecord>(idx.Records);
        ordered.Sort((a, b) => a.EntryNumber.CompareTo(b.EntryNumber));

        foreach (MftRecord r in ordered)
        {
            if (r.IsDirectory || !r.InUse) continue;

            FileName? primary = r.PrimaryName();
            if (primary is null || primary.Value.Name.Length == 0) continue;

            ResolvedPath resolved = resolver.ResolvePrimary(r);
            // Files whose path does not resolve are left out, so every journal name has a known
            // parent.
            if (resolved.IsOrphan) continue;

            DateTime modified = r.Si.Modified;
            // MinValue marks a missing timestamp. Skipping it also keeps the delete change's
            // AddSeconds(-30) from running on MinValue, where it would throw.
            if (modified == DateTime.MinValue) continue;

            // Create, then close three seconds later.
            changes.Add(new Change(r.EntryNumber, r.SequenceNumber,
                primary.Value.ParentEntry, primary.Value.ParentSequence,
                primary.Value.Name, modified, ReasonFileCreate | ReasonDataExtend));
            changes.Add(new Change(r.EntryNumber, r.SequenceNumber,
                primary.Value.ParentEntry, primary.Value.ParentSequence,
                primary.Value.Name, modified.AddSeconds(3),
                ReasonClose | ReasonDataOverwrite));
        }

        // No qualifying file means an empty list, which CreateSampleUsn turns into null.
        if (changes.Count == 0) return changes;

        // One deleted file: the first change's record under an "old_" name and the
        // next sequence number, 30 seconds before its create.
        Change first = changes[0];
        // The sequence cast wraps in an unchecked context. Sequence 5 gives 6, and 65535 gives 0.
        // "report.docx" becomes "old_report.docx".
        changes.Add(new Change(first.Entry, (ushort)(first.Sequence + 1),
            first.ParentEntry, first.ParentSequence, "old_" + first.Name,
            first.TimeStamp.AddSeconds(-30),
            ReasonFileDelete | ReasonClose));

        // The sort runs after the delete is added, so the delete at T-30 s comes before the create
        // at T. List.Sort is unstable, so changes with equal timestamps keep no fixed order.
        changes.Sort((a, b) => a.TimeStamp.CompareTo(b.TimeStamp));
        return changes;
    }

    /// <summary>
    /// Serialises the change list into a USN_RECORD_V2 stream. 4 KB of zero bytes up
    /// front stand in for the sparse-filled head of a real $J.
    /// </summary>
    private static byte[] Encode(List<Change> changes)
    {
        using var stream = new MemoryStream();
        // The records start at offset 4096.
        stream.Write(new byte[4096], 0, 4096);
        foreach (Change c in changes) WriteV2Record(stream, c);
        return stream.ToArray();
    }

    private static void WriteV2Record(Stream s, Change c)
    {
        // UTF-16LE, two bytes per character, matching USN FileName.
        byte[] name = System.Text.Encoding.Unicode.GetBytes(c.Name);
        int recordLen = FixedV2Length + name.Length;
        // Rounds up to a multiple of 8. "hosts" is 10 bytes, so 60 + 10 = 70 becomes 72. The
        // padding stays zero from the new array.
        int padded = (recordLen + 7) & ~7;
        var rec = new byte[padded];

        // Entry 0x40 with sequence 3 packs to 0x0003_0000_0000_0040. The entry is masked to its
        // low 48 bits.
        ulong frn = Pack(c.Entry, c.Sequence);
        ulong parentFrn = Pack(c.ParentEntry, c.ParentSequence);

        // The padded length is stored, so a reader that steps by RecordLength lands on the next
        // 8-byte-aligned record.
        BitConverter.GetBytes((uint)padded).CopyTo(rec, 0);                 // RecordLength
        BitConverter.GetBytes((ushort)2).CopyTo(rec, 4);                    // MajorVersion
        BitConverter.GetBytes((ushort)0).CopyTo(rec, 6);                    // MinorVersion
        BitConverter.GetBytes(frn).CopyTo(rec, 8);                          // FileReferenceNumber
        BitConverter.GetBytes(parentFrn).CopyTo(rec, 16);                   // ParentFileReferenceNumber
        // Every record carries USN 0. Only the stream order sequences them.
        BitConverter.GetBytes(0L).CopyTo(rec, 24);                          // Usn
        BitConverter.GetBytes(ToFileTime(c.TimeStamp)).CopyTo(rec, 32);     // TimeStamp
        BitConverter.GetBytes(c.Reason).CopyTo(rec, 40);                    // Reason
        BitConverter.GetBytes(0u).CopyTo(rec, 44);                          // SourceInfo
        BitConverter.GetBytes(0u).CopyTo(rec, 48);                          // SecurityId
        BitConverter.GetBytes(FileAttrArchive).CopyTo(rec, 52);             // FileAttributes
        BitConverter.GetBytes((ushort)name.Length).CopyTo(rec, 56);         // FileNameLength
        BitConverter.GetBytes((ushort)FixedV2Length).CopyTo(rec, 58);       // FileNameOffset
        name.CopyTo(rec, FixedV2Length);

        s.Write(rec, 0, rec.Length);
    }

    /// <summary>Packs a 48-bit entry + 16-bit sequence back into the 64-bit file reference.</summary>
    private static ulong Pack(long entry, ushort sequence) =>
        ((ulong)entry & 0x0000_FFFF_FFFF_FFFF) | ((ulong)sequence << 48);

    /// <summary>DateTime (UTC) -> FILETIME 100-ns ticks since 1601.</summary>
    private static long ToFileTime(DateTime utc) =>
        utc == DateTime.MinValue ? 0L : utc.ToFileTimeUtc();
}
