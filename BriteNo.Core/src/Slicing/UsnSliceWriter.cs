using BriteNo.Core.Io;
using BriteNo.Core.Usn;

namespace BriteNo.Core.Slicing;

/// <summary>
/// Writes the raw bytes of the $UsnJrnl:$J records a predicate keeps: each at its own offset in a
/// sparse file (<c>preserveOffsets</c>), or back to back. Either way the slice reads back with
/// <see cref="RawUsnReader"/>.
/// </summary>
public static class UsnSliceWriter
{
    public static void Write(Stream usn, FilterPredicate keep, string outPath, bool preserveOffsets)
    {
        ArgumentNullException.ThrowIfNull(usn);
        ArgumentNullException.ThrowIfNull(keep);
        ArgumentNullException.ThrowIfNull(outPath);

        // The reader owns the stream while it enumerates, so the kept ranges are gathered first and
        // copied in a second pass. Offsets are relative to where the reader started.
        long start = usn.Position;
        var kept = new RawUsnReader(usn).Enumerate()
            .Where(e => keep.Keeps(e.Record))
            .Select(e => (e.Offset, e.Length))
            .ToList();

        using FileStream dest = preserveOffsets
            ? SparseFile.OpenNewSparse(outPath)
            : new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None);
        byte[] buffer = new byte[4096];
        foreach ((long offset, int length) in kept)
        {
            if (buffer.Length < length)
                buffer = new byte[length];
            usn.Seek(start + offset, SeekOrigin.Begin);
            usn.ReadExactly(buffer, 0, length);
            if (preserveOffsets)
                dest.Seek(offset, SeekOrigin.Begin);
            dest.Write(buffer, 0, length);
        }
    }
}
