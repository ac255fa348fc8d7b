/*
 * Checks raw MFT parsing on synthetic records: fixups, slot numbering, record-size detection, the
 * choice of primary name and the two timestamp anomaly flags.
 */
using BriteNo.Core.Mft;

namespace BriteNo.Core.Tests;

public class MftTests
{
    private static readonly DateTime T = new(2026, 3, 14, 13, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ReaderAppliesFixupsToACopyAndNumbersRecordsBySlot()
    {
        // A name long enough to cross the first sector's end, where the fixup sits.
        string longName = new string('n', 200) + ".txt";
        // The flags 0x03 mark the record in use and a directory. The base reference keeps entry 9
        // in its low 48 bits and sequence 2 in its high 16 bits.
        byte[] record = Records.Encode(7, 0x03, 0x0002_0000_0000_0009, Records.Times(T), 4096,
            Records.Name(longName, 5, 5, 1, Records.Times(T.AddDays(-1))));
        // A slot without a FILE signature is skipped, so only one record is parsed.
        byte[] notFile = new byte[Records.Size];
        "BAAD"u8.CopyTo(notFile);
        using MemoryStream mft = Records.Mft((1, notFile), (3, record));

        MftRecord parsed = Assert.Single(new RawMftReader(mft, Records.Size).Enumerate());

        // The entry number comes from the slot position, 3, not from any field in the record.
        Assert.Equal(3, parsed.EntryNumber);
        Assert.Equal(7, parsed.SequenceNumber);
        Assert.True(parsed.InUse);
        Assert.True(parsed.IsDirectory);
        Assert.Equal(9, parsed.BaseRecordEntry);
        Assert.Equal(4096, parsed.FileSize);
        Assert.Equal(T, parsed.Si.Accessed);
        FileName name = Assert.Single(parsed.FileNames);
        Assert.Equal(longName, name.Name);
        Assert.Equal((5L, (ushort)5, (byte)1), (name.ParentEntry, name.ParentSequence, name.Namespace));
        Assert.Equal(T.AddDays(-1), name.Fn.Created);
        // The stream still holds the protected bytes.
        Assert.Equal(Records.UpdateSequence, BitConverter.ToUInt16(mft.ToArray(), 3 * Records.Size + 510));
    }

    [Fact]
    public void DetectRecordSizeNeedsAFileRecordOfAPlausibleSize()
    {
        byte[] record = Records.File(1, null);
        // A single valid file record is enough to detect 1024.
        Assert.Equal(1024, MftLayout.DetectRecordSize(new MemoryStream(record)));

        // A buffer with no file record signature cannot yield a size.
        Assert.Throws<InvalidDataException>(() => MftLayout.DetectRecordSize(new MemoryStream(new byte[1024])));
        // Setting the header's allocated-size field at 0x1C to 1000, an implausible size, makes
        // detection fail.
        BitConverter.TryWriteBytes(record.AsSpan(0x1C), 1000);
        Assert.Throws<InvalidDataException>(() => MftLayout.DetectRecordSize(new MemoryStream(record)));
    }

    [Fact]
    public void PrimaryNamePrefersWin32ThenPosixThenDos()
    {
        // Namespace values follow NTFS: 2 is DOS, 0 is POSIX and 1 is Win32. A record with no
        // names has no primary name.
        FileName dos = Records.Name("REPORT~1.DOC", 5, 5, 2);
        FileName posix = Records.Name("Report.docx", 5, 5, 0);
        FileName win32 = Records.Name("report.docx", 5, 5, 1);
        MftIndex idx = Records.Index(
            (20, Records.File(1, null, dos, posix, win32)),
            (21, Records.File(1, null, dos, posix)),
            (22, Records.File(1, null, dos)),
            (23, Records.File(1, null)));

        Assert.Equal(new FileName?[] { win32, posix, dos, null }, idx.Records.Select(r => r.PrimaryName()));
    }

    [Fact]
    public void AnomaliesFlagSiBeforeFnAndWholeSecondTimes()
    {
        // precise has sub-second ticks, so only the bare T counts as a whole-second time.
        DateTime precise = T.AddTicks(1234567);
        MftIndex idx = Records.Index(
            (20, Records.File(1, Records.Times(precise), Records.Name("a", 5, 5, 1, Records.Times(precise.AddDays(1))))),
            (21, Records.File(1, Records.Times(precise), Records.Name("b", 5, 5, 1, Records.Times(precise.AddDays(-1))))),
            (22, Records.File(1, new MacbTimes(precise, precise, T, precise), Records.Name("c", 5))),
            (23, Records.File(1, new MacbTimes(precise, precise, precise, T), Records.Name("d", 5))));

        // Record a has $SI earlier than $FN and is flagged; b has it later and is not. Record c,
        // with T in the third position, is flagged as whole-second, while d, with T in the fourth,
        // is not.
        Assert.Equal(
            new[] { new Anomalies(true, false), new Anomalies(false, false), new Anomalies(false, true), new Anomalies(false, false) },
            idx.Records.Select(Anomalies.For));
    }
}
