using System.Buffers.Binary;
using System.Text;

namespace BriteNo.Core.Usn;

/// <summary>
/// Raw, zero-heuristic parser for NTFS <c>$Extend\$UsnJrnl:$J</c> streams. Honours record
/// alignment and handles the sparse 0x00 padding the journal carries between records.
/// </summary>
public sealed class RawUsnReader
{
    /// <summary>Minimum allowed record length (the 60-byte V2 header).</summary>
    private const int MinRecordLength = 60;

    /// <summary>Default scan-buffer size. 1&#160;MiB amortises stream round-trips while staying cheap.</summary>
    internal const int DefaultBufferSize = 1 << 20;

    /// <summary>Max plausible record size; above this the length field is garbage.</summary>
    private const int MaxRecordSize = 64 << 20;

    private readonly Stream _usn;
    private readonly int _initialBufferSize;

    /// <summary>Wraps a stream positioned at offset 0 of <c>$UsnJrnl:$J</c>.</summary>
    public RawUsnReader(Stream usn)
        : this(usn, DefaultBufferSize)
    {
    }

    internal RawUsnReader(Stream usn, int bufferSize)
    {
        ArgumentNullException.ThrowIfNull(usn);
        // A buffer smaller than one minimum record could never hold a full header, so construction
        // rejects it up front.
        if (bufferSize < MinRecordLength)
            throw new ArgumentOutOfRangeException(
                nameof(bufferSize),
                $"bufferSize must be >= {MinRecordLength}");
        _usn = usn;
        _initialBufferSize = bufferSize;
    }

    /// <summary>Walks the stream, yielding every well-formed v2/v3 record in ascending Offset.</summary>
    public IEnumerable<RawUsnEntry> Enumerate()
    {
        // The buffer may be replaced by a larger one when a record outgrows it, so this reference
        // is reassigned later.
        byte[] buf = new byte[_initialBufferSize];
        int filled = FillBuffer(_usn, buf, 0);
        int pos = 0;
        // Absolute stream offset of buf[0]; every yielded Offset is streamBase + pos, so it must
        // grow by exactly the bytes dropped from the front.
        long streamBase = 0;

        while (true)
        {
            // Header upcoming — need 4 bytes for the RecordLength prefix.
            if (filled - pos < 4)
            {
                // Compacting before refilling frees the consumed prefix; without it FillBuffer
                // sees a full buffer and reads nothing.
                CompactToFront(buf, ref pos, ref filled, ref streamBase);
                filled = FillBuffer(_usn, buf, filled);
                if (filled - pos < 4)
                    yield break;
            }

            // BitConverter reads in host byte order, so these reads match the little-endian layout
            // only on little-endian hosts.
            uint recordLength = BitConverter.ToUInt32(buf, pos);

            // Zero sentinel: journal padding between compacted records, or clean EOF. Skip 8-byte
            // steps (journal is QWORD-aligned) until the next non-zero RecordLength.
            if (recordLength == 0)
            {
                // The first step is taken unconditionally because the current length is already
                // known to be zero. Steps of 8 keep pos QWORD-aligned, e.g. zero runs from 0x100
                // resume at 0x108, 0x110, and so on.
                do
                {
                    pos += 8;
                }
                while (filled - pos >= 4 && BitConverter.ToUInt32(buf, pos) == 0);
                // If the scan runs past the buffered bytes, the next pass compacts and refills
                // before reading a length; pos can overshoot filled by up to 4 here, and the
                // compaction carries that overshoot over into the refilled buffer.
                continue;
            }

            // A length below the header size or not a multiple of 8 cannot be a record, so
            // enumeration stops rather than guessing where the next one starts.
            if (recordLength < MinRecordLength || (recordLength & 7) != 0)
                yield break;

            // Grow buffer on demand when a single record exceeds the initial size.
            if (recordLength > buf.Length)
            {
                // Caps growth at 64 MiB so a corrupt length cannot force a huge allocation.
                if (recordLength > MaxRecordSize)
                    yield break;
                int remaining = filled - pos;
                byte[] grown = new byte[recordLength];
                Buffer.BlockCopy(buf, pos, grown, 0, remaining);
                buf = grown;
                // The bytes before pos are discarded with the old buffer, so they are folded into
                // streamBase to keep offsets absolute.
                streamBase += pos;
                pos = 0;
                filled = remaining;
            }

            // Covers both the grown buffer, which holds only the copied tail, and a record that
            // straddles the end of the current buffer.
            if (filled - pos < recordLength)
            {
                CompactToFront(buf, ref pos, ref filled, ref streamBase);
                filled = FillBuffer(_usn, buf, filled);
                // A record cut off by the end of the stream ends enumeration instead of being
                // parsed from partial bytes.
                if (filled - pos < recordLength)
                    yield break;
            }

            // Records with any other major version are stepped over by their length and not
            // yielded.
            ushort majorVersion = BitConverter.ToUInt16(buf, pos + 4);
            if (majorVersion == 2)
                yield return new RawUsnEntry(streamBase + pos, (int)recordLength, ParseV2(buf, pos, (int)recordLength));
            else if (majorVersion == 3)
                yield return new RawUsnEntry(streamBase + pos, (int)recordLength, ParseV3(buf, pos, (int)recordLength));
            // Advancing by the whole recordLength keeps pos 8-aligned because the length was
            // checked to be a multiple of 8.
            pos += (int)recordLength;
        }
    }

    /// <summary>
    /// Shifts unconsumed tail to position 0 and folds the dropped prefix into <c>streamBase</c>. A
    /// <paramref name="pos"/> past <paramref name="filled"/> keeps its overshoot over an empty buffer.
    /// </summary>
    private static void CompactToFront(byte[] buf, ref int pos, ref int filled, ref long streamBase)
    {
        // Nothing consumed yet, so there is nothing to shift and streamBase must stay unchanged.
        if (pos <= 0)
            return;
        int drop = Math.Min(pos, filled);
        int live = filled - drop;
        if (live > 0)
            Buffer.BlockCopy(buf, drop, buf, 0, live);
        streamBase += drop;
        pos -= drop;
        filled = live;
    }

    /// <summary>Reads until <paramref name="filled"/> reaches capacity or the stream ends.</summary>
    private static int FillBuffer(Stream stream, byte[] buf, int filled)
    {
        int cap = buf.Length;
        while (filled < cap)
        {
            // Stream.Read may return fewer bytes than asked, so reading loops until the buffer is
            // full or Read returns 0 at end of stream.
            int n = stream.Read(buf, filled, cap - filled);
            if (n == 0)
                break;
            filled += n;
        }
        return filled;
    }

    /// <summary>Slides bytes left by <paramref name="advance"/>; clears the vacated tail.</summary>
    private static void Compact(byte[] buf, ref int filled, int advance)
    {
        int live = filled - advance;
        if (live > 0)
            Buffer.BlockCopy(buf, advance, buf, 0, live);
        // Zeroing the vacated tail keeps stale bytes from being read as a non-zero length later.
        if (live < filled)
            Array.Clear(buf, Math.Max(0, live), filled - live);
        filled = live;
    }

    /// <summary>
    /// V2 layout (all LE):
    /// <code>
    /// 0x00 DWORD  RecordLength
    /// 0x04 WORD   MajorVersion
    /// 0x06 WORD   MinorVersion
    /// 0x08 QWORD  FileReferenceNumber   (48-bit MFT# | 16-bit sequence)
    /// 0x10 QWORD  ParentFileReferenceNumber
    /// 0x18 QWORD  Usn                   (signed)
    /// 0x20 QWORD  TimeStamp             (FILETIME, UTC)
    /// 0x28 DWORD  Reason
    /// 0x2C DWORD  SourceInfo
    /// 0x30 DWORD  SecurityId
    /// 0x34 DWORD  FileAttributes
    /// 0x38 WORD   FileNameLength        (bytes)
    /// 0x3A WORD   FileNameOffset        (from record start)
    /// 0x3C WORD[] FileName
    /// </code>
    /// </summary>
    private static UsnRecord ParseV2(byte[] data, int pos, int recordLength)
    {
        ulong frn = BitConverter.ToUInt64(data, pos + 0x08);
        ulong parent = BitConverter.ToUInt64(data, pos + 0x10);
        long usn = BitConverter.ToInt64(data, pos + 0x18);
        long filetime = BitConverter.ToInt64(data, pos + 0x20);
        uint reason = BitConverter.ToUInt32(data, pos + 0x28);
        uint attrs = BitConverter.ToUInt32(data, pos + 0x34);
        ushort nameBytes = BitConverter.ToUInt16(data, pos + 0x38);
        ushort nameOffset = BitConverter.ToUInt16(data, pos + 0x3A);

        return new UsnRecord(
            MajorVersion: 2,
            Usn: usn,
            TimeStamp: FileTimeToUtc(filetime),
            Reason: reason,
            FileAttributes: attrs,
            FileReferenceEntry: (long)(frn & 0x0000_FFFF_FFFF_FFFF),
            FileReferenceSequence: (ushort)(frn >> 48),
            ParentReferenceEntry: (long)(parent & 0x0000_FFFF_FFFF_FFFF),
            ParentReferenceSequence: (ushort)(parent >> 48),
            FileName: ReadName(data, pos, recordLength, nameOffset, nameBytes));
    }

    /// <summary>
    /// V3 widens the 64-bit FRN slots to 128-bit and shifts the name-offset/length pair accordingly:
    /// <code>
    /// 0x08 FILE_ID_128 FileReferenceNumber
    /// 0x18 FILE_ID_128 ParentFileReferenceNumber
    /// 0x28 QWORD       Usn
    /// 0x30 QWORD       TimeStamp
    /// 0x38 DWORD       Reason
    /// 0x3C DWORD       SourceInfo
    /// 0x40 DWORD       SecurityId
    /// 0x44 DWORD       FileAttributes
    /// 0x48 WORD        FileNameLength    (bytes)
    /// 0x4A WORD        FileNameOffset    (from record start)
    /// 0x4C WORD[]      FileName
    /// </code>
    /// </summary>
    private static UsnRecord ParseV3(byte[] data, int pos, int recordLength)
    {
        // Only the low 64 bits of each 128-bit ID are read; the high halves at 0x10 and 0x20 are
        // ignored.
        ulong frnLow = BitConverter.ToUInt64(data, pos + 0x08);
        ulong parentLow = BitConverter.ToUInt64(data, pos + 0x18);
        long usn = BitConverter.ToInt64(data, pos + 0x28);
        long filetime = BitConverter.ToInt64(data, pos + 0x30);
        uint reason = BitConverter.ToUInt32(data, pos + 0x38);
        uint attrs = BitConverter.ToUInt32(data, pos + 0x44);
        ushort nameBytes = BitConverter.ToUInt16(data, pos + 0x48);
        ushort nameOffset = BitConverter.ToUInt16(data, pos + 0x4A);

        return new UsnRecord(
            MajorVersion: 3,
            Usn: usn,
            TimeStamp: FileTimeToUtc(filetime),
            Reason: reason,
            FileAttributes: attrs,
            FileReferenceEntry: (long)(frnLow & 0x0000_FFFF_FFFF_FFFF),
            FileReferenceSequence: (ushort)(frnLow >> 48),
            ParentReferenceEntry: (long)(parentLow & 0x0000_FFFF_FFFF_FFFF),
            ParentReferenceSequence: (ushort)(parentLow >> 48),
            FileName: ReadName(data, pos, recordLength, nameOffset, nameBytes));
    }

    private static DateTime FileTimeToUtc(long filetime)
    {
        // Zero or negative FILETIMEs, and values DateTime cannot represent, all map to
        // DateTime.MinValue in UTC so one bad stamp does not abort enumeration.
        if (filetime <= 0)
            return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        try
        {
            return DateTime.FromFileTimeUtc(filetime);
        }
        catch (ArgumentOutOfRangeException)
        {
            return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Locates and decodes the file-name WORDs inside the record. NameBytes is clamped to remaining
    /// capacity and truncated to an even count so malformed records can't overread.
    /// </summary>
    private static string ReadName(byte[] data, int recordStart, int recordLength, ushort nameOffset, ushort nameBytes)
    {
        if (nameBytes == 0)
            return string.Empty;

        int start = recordStart + nameOffset;
        int end = start + nameBytes;
        int recordEnd = recordStart + recordLength;
        // An offset that points outside this record yields an empty name instead of reading a
        // neighbouring record.
        if (start < recordStart || start >= recordEnd)
            return string.Empty;

        int capacity = recordEnd - start;
        // Clamped to the record's end, e.g. an offset 0x3C into a 0x50-byte record allows at most
        // 20 bytes, 10 characters.
        int len = Math.Min(nameBytes, capacity);
        // Dropping an odd trailing byte keeps the decode on whole UTF-16 code units.
        len &= ~1; // UTF-16 WORD alignment
        if (len <= 0)
            return string.Empty;

        return Encoding.Unicode.GetString(data, start, len);
    }
}
