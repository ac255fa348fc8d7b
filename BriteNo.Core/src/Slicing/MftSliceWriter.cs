using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using BriteNo.Core.Io;
using BriteNo.Core.Mft;

namespace BriteNo.Core.Slicing;

/// <summary>
/// Writes a <b>shadow MFT</b>: a record-preserving export. The fixed-record array
/// is preserved byte-for-byte, but only the records in the retain set are kept.
/// Every dropped record becomes an all-zero slot.
///
/// <para><b>Record-preserving, not a compaction.</b> A retained record lands at the
/// same byte offset <c>entry × recordSize</c> it occupies in the source $MFT.
/// <c>MftRecord.EntryNumber</c> is the array index, never a compacted
/// output position.</para>
///
/// <para><b>Output is always SPARSE</b>: the output lives in the
/// case folder, and a normal stream would materialize the large dropped middle of
/// the $MFT as real zero bytes. <see cref="SparseFile.OpenNewSparse"/> marks the new
/// file sparse. An absent retained entry is simply left as the file's
/// zero-filled hole — never materialized.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class MftSliceWriter
{
    /// <summary>
    /// Streams the source $MFT record-by-record and writes every retained record at
    /// its original <c>entry × recordSize</c> offset into a sparse file at
    /// <paramref name="outPath"/>.
    /// </summary>
    /// <param name="sourceMft">The $MFT stream.</param>
    /// <param name="idx">Provides <c>TryGet</c> (skip entries absent from the array).</param>
    /// <param name="retain">Entry numbers to keep, as produced by <see cref="RetentionSet.Compute"/>.</param>
    /// <param name="recordSize">The fixed MFT record size. All records are the same
    /// shape within one $MFT, so this is the common record alignment.</param>
    /// <param name="outPath">Where the sparse shadow MFT is written.</param>
    public static void Write(
        Stream sourceMft,
        MftIndex idx,
        IReadOnlySet<long> retain,
        int recordSize,
        string outPath)
    {
        // Arguments are validated before the output file is created, so a bad call leaves no empty
        // file behind.
        ArgumentNullException.ThrowIfNull(sourceMft);
        ArgumentNullException.ThrowIfNull(idx);
        ArgumentNullException.ThrowIfNull(retain);
        ArgumentNullException.ThrowIfNull(outPath);
        if (recordSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(recordSize), "Record size must be positive.");

        // The retained entries, kept in a definite ascending order. Sorting makes the
        // sparse layout independent of HashSet enumeration order and puts the
        // largest entry number last, so the new end-of-file is fixed below.
        var orderedEntries = retain
            .Where(e => idx.TryGet(e, out _))
            .OrderBy(e => e)
            .ToList();

        using FileStream dest = SparseFile.OpenNewSparse(outPath);

        // Nothing to retain: an empty (zero-length) file is the least-surprising
        // export, and there is no highest entry to anchor a length on.
        if (orderedEntries.Count == 0)
            return;

        // Reused record-sized buffer — no fresh allocation per record.
        byte[] buffer = new byte[recordSize];

        foreach (long entry in orderedEntries)
        {
            // This is the same offset in source and output. For example, entry 40 with 1024-byte
            // records is at byte 40960 in both files.
            long srcOffset = entry * recordSize;
            // A record that is only partly past the source end is skipped whole. No truncated
            // record is ever written.
            if (srcOffset + recordSize > sourceMft.Length)
                continue; // wholly past the end of the source — leave the hole.

            sourceMft.Seek(srcOffset, SeekOrigin.Begin);
            // If the stream ends early, the rest of the buffer still holds the previous record's
            // bytes. Only the length check above keeps that from happening here.
            ReadExact(sourceMft, buffer, recordSize);

            // Seek to the record's own offset in the destination and write a
            // byte-identical copy. Non-retained entries are never written and stay the
            // file's default zero-filled hole.
            dest.Seek(srcOffset, SeekOrigin.Begin);
            // Only the full record-size bytes are written each time. Gaps between retained entries
            // are never written, so they stay unallocated in the sparse file.
            dest.Write(buffer, 0, recordSize);
        }

        // Extend the logical file to cover every record slot up to the highest
        // retained entry. Because orderedEntries is sorted ascending, the last element
        // is the highest entry number; the file ends exactly after that record's byte range.
        long highestEntry = orderedEntries[^1];
        // Retained entries are skipped when they lie past the source end. If the highest entry is
        // one of them, the file still extends to cover its slot, leaving that slot as a zero hole.
        // For example, highest entry 99 with 1024-byte records gives a length of 102400.
        dest.SetLength((highestEntry + 1) * recordSize);
    }

    /// <summary>
    /// Reads exactly <paramref name="count"/> bytes into <paramref name="buffer"/>,
    /// looping over partial reads. Stops early only at end of stream.
    /// </summary>
    private static void ReadExact(Stream stream, byte[] buffer, int count)
    {
        // A single Read may return fewer bytes than asked for. The loop keeps reading until count
        // bytes are filled or Read returns 0.
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0)
                return;
            read += n;
        }
    }
}
