/*
 * Tests the slice writers and the verifier on one small $MFT holding entries 0, 20, 30 and 3000.
 * MftSliceWriter keeps each kept record at its original offset and leaves zeroed holes.
 * CompactMftSliceWriter packs kept records together and returns where each one went. SliceVerifier
 * re-reads a slice and reports entries that are missing, entries that should not be there, and
 * files that cannot be parsed.
 */
using BriteNo.Core.Io;
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;

namespace BriteNo.Core.Tests;

public class SliceWriterTests
{
    private static (MemoryStream Mft, MftIndex Idx) Source()
    {
        MemoryStream mft = Records.Mft(
            (0, Records.File(1, null, Records.Name("$MFT", 5, 5))),
            (20, Records.File(1, null, Records.Name("a.txt", 5, 5))),
            (30, Records.File(1, null, Records.Name("b.txt", 5, 5))),
            (3000, Records.File(1, null, Records.Name("c.txt", 5, 5))));
        return (mft, MftIndex.Build(new RawMftReader(mft, Records.Size)));
    }

    /// <summary>
    /// Copies out the record at a given entry, using the fixed 1024-byte stride.
    /// </summary>
    private static byte[] Slot(byte[] bytes, long entry) => bytes.AsSpan((int)(entry * Records.Size), Records.Size).ToArray();

    [Fact]
    public void PositionPreservingSliceKeepsOffsetsAndLeavesHoles()
    {
        (MemoryStream mft, MftIndex idx) = Source();
        string path = Path.Combine(TestVolume.TempDir(), "MFT.slice");

        // Entry 25 is an empty slot in the source. The slice still runs to entry 3000, the highest
        // kept record, which gives 3001 slots.
        MftSliceWriter.Write(mft, idx, new HashSet<long> { 20, 3000, 25 }, Records.Size, path);

        byte[] slice = File.ReadAllBytes(path);
        Assert.Equal(3001 * Records.Size, slice.Length);
        Assert.Equal(Slot(mft.ToArray(), 3000), Slot(slice, 3000));
        Assert.Equal(Slot(mft.ToArray(), 20), Slot(slice, 20));
        Assert.All(Slot(slice, 30), b => Assert.Equal(0, b));
        // Most of the 3001 slots are holes, so if they are left unallocated the file takes less
        // than half its length on disk.
        Assert.True(SparseFile.GetAllocatedSize(path) < slice.Length / 2);
    }

    [Fact]
    public void CompactSliceMapsRetainedEntriesToSlots()
    {
        (MemoryStream mft, MftIndex idx) = Source();
        string path = Path.Combine(TestVolume.TempDir(), "MFT.slice");

        IReadOnlyDictionary<long, long> composition =
            CompactMftSliceWriter.Write(mft, idx, new HashSet<long> { 3000, 20, 25, 5000 }, Records.Size, path);

        Assert.Equal(new Dictionary<long, long> { [20] = 0, [3000] = 1 }, composition);
        byte[] slice = File.ReadAllBytes(path);
        Assert.Equal(2 * Records.Size, slice.Length);
        Assert.Equal(Slot(mft.ToArray(), 3000), Slot(slice, 1));
    }

    [Fact]
    public void VerifierCatchesUnexpectedMissingAndUnreadableSlices()
    {
        (MemoryStream mft, MftIndex idx) = Source();
        string path = Path.Combine(TestVolume.TempDir(), "MFT.slice");
        // Record size is read from entry 0, so a slice always keeps it.
        MftSliceWriter.Write(mft, idx, new HashSet<long> { 0, 20, 30 }, Records.Size, path);

        // Entry 40 is expected but was never written, and entry 30 was written but is not
        // expected.
        VerificationReport report = SliceVerifier.Verify(path, new HashSet<long> { 0, 20, 40 });

        Assert.False(report.Ok);
        Assert.Equal(3, report.RecordsPresent);
        // The root, entry 5, is not in the slice, so every name is an orphan.
        Assert.Equal(3, report.OrphanPaths);
        Assert.Equal(new[]
        {
            "unexpected entry 30 present in slice (out-of-window leak)",
            "expected entry 40 missing from slice",
        }, report.Failures);

        // A one-record file of zeros holds no FILE record, so parsing fails and that is the only
        // failure reported.
        File.WriteAllBytes(path, new byte[Records.Size]);
        Assert.StartsWith("slice failed to parse", Assert.Single(SliceVerifier.Verify(path, new HashSet<long>()).Failures));
    }
}
