using BriteNo.Core.Mft;

namespace BriteNo.Core.Slicing;

/// <summary>
/// Writes a <b>compact</b> MFT slice: the retained records, byte for byte and back to back, in
/// ascending entry order, into a plain file. Entry numbers are then slot positions in the slice,
/// so the returned composition maps each source entry to its record index in the slice.
/// </summary>
public static class CompactMftSliceWriter
{
    public static IReadOnlyDictionary<long, long> Write(
        Stream sourceMft,
        MftIndex idx,
        IReadOnlySet<long> retain,
        int recordSize,
        string outPath)
    {
        ArgumentNullException.ThrowIfNull(sourceMft);
        ArgumentNullException.ThrowIfNull(idx);
        ArgumentNullException.ThrowIfNull(retain);
        ArgumentNullException.ThrowIfNull(outPath);
        if (recordSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(recordSize), "Record size must be positive.");

        // Entries only partly inside the source are left out, as MftSliceWriter leaves them.
        var ordered = retain
            .Where(e => idx.TryGet(e, out _) && (e + 1) * recordSize <= sourceMft.Length)
            .OrderBy(e => e)
            .ToList();

        var composition = new Dictionary<long, long>(ordered.Count);
        byte[] buffer = new byte[recordSize];
        using var dest = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None);
        foreach (long entry in ordered)
        {
            sourceMft.Seek(entry * recordSize, SeekOrigin.Begin);
            sourceMft.ReadExactly(buffer, 0, recordSize);
            dest.Write(buffer, 0, recordSize);
            composition[entry] = composition.Count;
        }
        return composition;
    }
}
