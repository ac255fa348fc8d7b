using System.Buffers.Binary;
using System.Text;

namespace BriteNo.Core.Mft;

/// <summary>
/// Walks a $MFT stream record by record from its position. A slot is a record when it starts with
/// "FILE"; zero-filled and damaged slots are skipped. The update sequence fixups are applied to a
/// copy of each record, never to the stream.
/// </summary>
public sealed class RawMftReader
{
    private const uint AttrStandardInformation = 0x10;
    private const uint AttrFileName = 0x30;
    private const uint AttrData = 0x80;
    private const uint AttrEnd = 0xFFFF_FFFF;

    private readonly Stream _mft;
    private readonly int _recordSize;

    public RawMftReader(Stream mft, int recordSize)
    {
        ArgumentNullException.ThrowIfNull(mft);
        if (recordSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(recordSize), "Record size must be positive.");
        _mft = mft;
        _recordSize = recordSize;
    }

    /// <summary>Yields every FILE record in ascending entry order.</summary>
    public IEnumerable<MftRecord> Enumerate()
    {
        byte[] buf = new byte[_recordSize];
        long offset = _mft.Position;
        while (_mft.ReadAtLeast(buf, _recordSize, throwOnEndOfStream: false) == _recordSize)
        {
            // The entry number is the slot index; the header's own record-number field is not
            // trusted, so a compacted slice numbers its records by position.
            long entry = offset / _recordSize;
            offset += _recordSize;
            if (!buf.AsSpan(0, 4).SequenceEqual("FILE"u8))
                continue;
            MftRecord? record = Parse(buf, entry);
            if (record is not null)
                yield return record;
        }
    }

    private MftRecord? Parse(byte[] raw, long entry)
    {
        byte[] rec = (byte[])raw.Clone();
        if (!ApplyFixups(rec))
            return null;

        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(0x16));
        MacbTimes si = MacbTimes.Empty;
        long fileSize = 0;
        bool haveData = false;
        var names = new List<FileName>();

        int pos = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(0x14));
        // Each attribute needs at least its 16-byte common header; a zero or overrunning length
        // ends the walk rather than looping or reading the next record.
        while (pos + 16 <= rec.Length)
        {
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(pos));
            if (type == AttrEnd)
                break;
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(pos + 4));
            if (length < 16 || pos + length > rec.Length)
                break;
            ReadOnlySpan<byte> attr = rec.AsSpan(pos, length);
            bool nonResident = attr[8] != 0;
            byte nameLength = attr[9];

            if (!nonResident && type is AttrStandardInformation or AttrFileName)
            {
                int contentLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(attr[0x10..]);
                int contentOffset = BinaryPrimitives.ReadUInt16LittleEndian(attr[0x14..]);
                if (contentOffset + contentLength <= length)
                {
                    ReadOnlySpan<byte> content = attr.Slice(contentOffset, contentLength);
                    if (type == AttrStandardInformation && content.Length >= 0x20)
                        si = ReadTimes(content);
                    else if (type == AttrFileName && content.Length >= 0x42)
                        ReadFileName(content, names);
                }
            }
            else if (type == AttrData && nameLength == 0 && !haveData)
            {
                haveData = true;
                fileSize = nonResident
                    ? (length >= 0x38 ? BinaryPrimitives.ReadInt64LittleEndian(attr[0x30..]) : 0)
                    : BinaryPrimitives.ReadUInt32LittleEndian(attr[0x10..]);
            }
            pos += length;
        }

        return new MftRecord
        {
            EntryNumber = entry,
            SequenceNumber = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(0x10)),
            InUse = (flags & 0x01) != 0,
            IsDirectory = (flags & 0x02) != 0,
            BaseRecordEntry = (long)(BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(0x20)) & 0xFFFF_FFFF_FFFFUL),
            FileSize = fileSize,
            Si = si,
            FileNames = names,
        };
    }

    /// <summary>
    /// Puts back the last two bytes of every stride the update sequence array covers. Returns
    /// false when the array does not fit the record.
    /// </summary>
    private bool ApplyFixups(byte[] rec)
    {
        int usaOffset = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(0x04));
        int usaCount = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(0x06));
        if (usaCount < 2 || usaOffset + usaCount * 2 > rec.Length)
            return false;
        int stride = _recordSize / (usaCount - 1);
        for (int i = 1; i < usaCount; i++)
        {
            int end = i * stride - 2;
            if (end < 0 || end + 2 > rec.Length)
                return false;
            rec[end] = rec[usaOffset + i * 2];
            rec[end + 1] = rec[usaOffset + i * 2 + 1];
        }
        return true;
    }

    private static MacbTimes ReadTimes(ReadOnlySpan<byte> times) => new(
        MacbTimes.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(times)),
        MacbTimes.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(times[0x08..])),
        MacbTimes.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(times[0x10..])),
        MacbTimes.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(times[0x18..])));

    private static void ReadFileName(ReadOnlySpan<byte> content, List<FileName> names)
    {
        ulong parent = BinaryPrimitives.ReadUInt64LittleEndian(content);
        int chars = content[0x40];
        if (0x42 + chars * 2 > content.Length)
            return;
        names.Add(new FileName(
            Encoding.Unicode.GetString(content.Slice(0x42, chars * 2)),
            (long)(parent & 0xFFFF_FFFF_FFFFUL),
            (ushort)(parent >> 48),
            content[0x41],
            ReadTimes(content[0x08..])));
    }
}
