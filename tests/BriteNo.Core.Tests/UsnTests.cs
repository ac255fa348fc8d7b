/*
 * Tests the raw USN reader and the enricher. Records are hand-encoded in V2 and V3 layout,
 * concatenated with zero padding, and read back with their byte offsets. The reader must skip
 * padding and stop at a bad length. The enricher must build paths and flags when an event's
 * sequence numbers do not match the MFT.
 */
using BriteNo.Core.Correlate;
using BriteNo.Core.Mft;
using BriteNo.Core.Usn;

namespace BriteNo.Core.Tests;

public class UsnTests
{
    private static readonly DateTime T = new(2026, 3, 14, 13, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// V3 uses 128-bit file references at 0x08 and 0x18; only the low 8 bytes are written, as in
    /// Frn.Pack. Source info, security id and attributes stay zero.
    /// </summary>
    private static byte[] UsnV3(long entry, ushort seq, long parent, ushort parentSeq, string name)
    {
        byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(name);
        // For example, "b.docx" is 12 bytes, 0x4C + 12 = 88, already a multiple of 8.
        var rec = new byte[(0x4C + nameBytes.Length + 7) & ~7];
        BitConverter.TryWriteBytes(rec.AsSpan(0), rec.Length);
        BitConverter.TryWriteBytes(rec.AsSpan(4), (ushort)3);
        BitConverter.TryWriteBytes(rec.AsSpan(0x08), Frn.Pack(entry, seq));
        BitConverter.TryWriteBytes(rec.AsSpan(0x18), Frn.Pack(parent, parentSeq));
        BitConverter.TryWriteBytes(rec.AsSpan(0x28), 77L);
        BitConverter.TryWriteBytes(rec.AsSpan(0x30), T.ToFileTimeUtc());
        BitConverter.TryWriteBytes(rec.AsSpan(0x38), 0x100u);
        BitConverter.TryWriteBytes(rec.AsSpan(0x48), (ushort)nameBytes.Length);
        BitConverter.TryWriteBytes(rec.AsSpan(0x4A), (ushort)0x4C);
        nameBytes.CopyTo(rec, 0x4C);
        return rec;
    }

    private static List<RawUsnEntry> Read(params byte[][] parts) =>
        new RawUsnReader(new MemoryStream(parts.SelectMany(p => p).ToArray())).Enumerate().ToList();

    [Fact]
    public void ReaderParsesV2AndV3AcrossZeroPadding()
    {
        byte[] v2 = TestVolume.UsnV2(40, 3, 30, 1, "a.txt", T, 0x2);
        // The padding gives offsets as follows: 4096 zero bytes first, then the 72-byte V2 record
        // ("a.txt": 60 + 10 rounded to 72), then 16 zeros. That puts the V3 record at 4096 + 72 +
        // 16 = 4184.
        List<RawUsnEntry> entries = Read(new byte[4096], v2, new byte[16], UsnV3(0x1234_5678_9ABC, 9, 31, 2, "b.docx"));

        Assert.Equal(new[] { 4096L, 4096 + v2.Length + 16 }, entries.Select(e => e.Offset));
        Assert.Equal(new UsnRecord(2, 0, T, 0x2, 0x20, 40, 3, 30, 1, "a.txt"), entries[0].Record);
        // The V3 record carries USN 77 and attributes 0; its 48-bit entry number comes back whole.
        Assert.Equal(new UsnRecord(3, 77, T, 0x100, 0, 0x1234_5678_9ABC, 9, 31, 2, "b.docx"), entries[1].Record);
        // A journal whose length is no multiple of 8 can end in a partial run of padding.
        Assert.Equal("a.txt", Assert.Single(Read(v2, new byte[12])).Record.FileName);
    }

    [Fact]
    public void ReaderStopsAtABadLength()
    {
        byte[] bad = new byte[64];
        // A length of 36 is below the 60-byte V2 header.
        BitConverter.TryWriteBytes(bad.AsSpan(0), 36);
        List<RawUsnEntry> entries = Read(TestVolume.UsnV2(40, 3, 30, 1, "a.txt", T, 0x2), bad,
            TestVolume.UsnV2(41, 3, 30, 1, "b.txt", T, 0x2));

        // Reading stops at the bad length, so the valid record after it is lost too.
        Assert.Equal("a.txt", Assert.Single(entries).Record.FileName);
    }

    [Fact]
    public void EnricherFallsBackWhenSequencesDoNotMatch()
    {
        MftIndex idx = Records.Index(
            Records.Root(),
            (30, Records.Directory(2, Records.Name("docs", 5, 5))),
            (40, Records.File(4, Records.Times(T), Records.Name("new.txt", 30, 2))));
        var resolver = new PathResolver(idx);
        // Attributes 0x10 mark a directory. The event name "old.TXT" differs from the live name
        // new.txt.
        UsnRecord Event(long entry, ushort parentSeq) => new(2, 0, T, 0x8000_0208, 0x10, entry, 3, 30, parentSeq, "old.TXT");

        // Entry 40 exists, but its sequence does not match the event's.
        EnrichedEvent reused = Enricher.Enrich(Event(40, 2), idx, resolver, "$J");
        // Entry 41 is not in the MFT, and its parent sequence 1 does not match docs' sequence 2.
        EnrichedEvent unresolved = Enricher.Enrich(Event(41, 1), idx, resolver, "$J");

        // The path comes from the event's parent and name, directory status comes from the event's
        // attributes, and the extension is lower-cased.
        Assert.Equal((@"\docs\old.TXT", true, false, true, "txt"),
            (reused.FullPath, reused.InMft, reused.SeqMatch, reused.IsDirectory, reused.Extension));
        // The live record's times are not attached to an event whose sequence differs.
        Assert.Equal(MacbTimes.Empty, reused.Si);
        Assert.Equal((@"\$Unresolved\old.TXT", false), (unresolved.FullPath, unresolved.InMft));
        // Reason bits that have names are decoded, and the leftover 0x8 is shown as hex.
        Assert.Equal("FileDelete|Close|0x00000008", UsnReason.Decode(reused.Reason));
    }
}
