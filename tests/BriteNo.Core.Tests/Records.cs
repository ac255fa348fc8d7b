/*
 * Hand-encodes NTFS FILE records so the tests control every byte. Each record has a header, an
 * optional resident $STANDARD_INFORMATION (type 0x10), resident $FILE_NAME attributes (0x30), an
 * optional non-resident $DATA header and an end marker, and then the update sequence fixups are
 * applied. Mft places each record at entry × Size in a zero-filled stream, and Index parses that
 * stream through RawMftReader into an MftIndex.
 */
using System.Buffers.Binary;
using System.Text;
using BriteNo.Core.Mft;

namespace BriteNo.Core.Tests;

/// <summary>Hand-encoded 1024-byte FILE records, with their update sequence fixups in place.</summary>
internal static class Records
{
    /// <summary>
    /// The fixup loop below covers exactly two 512-byte sectors, which matches this size.
    /// </summary>
    public const int Size = 1024;
    public const ushort UpdateSequence = 0x4242;

    public static MacbTimes Times(DateTime t) => new(t, t, t, t);

    public static FileName Name(string name, long parent, ushort parentSeq = 1, byte ns = 1, MacbTimes? fn = null) =>
        new(name, parent, parentSeq, ns, fn ?? MacbTimes.Empty);

    /// <summary>
    /// Flags 0x01 mark the record in use, and Directory adds 0x02 for a directory. A base entry of
    /// 0 marks a base record, and a data size of -1 leaves out $DATA.
    /// </summary>
    public static byte[] File(ushort seq, MacbTimes? si, params FileName[] names) =>
        Encode(seq, 0x01, 0, si, -1, names);

    public static byte[] Directory(ushort seq, params FileName[] names) =>
        Encode(seq, 0x03, 0, null, -1, names);

    /// <summary>The root directory, entry 5, named "." under itself.</summary>
    public static (long, byte[]) Root() => (5, Directory(5, Name(".", 5, 5, 3)));

    public static byte[] Encode(ushort seq, ushort flags, long baseEntry, MacbTimes? si, long dataSize, params FileName[] names)
    {
        var rec = new byte[Size];
        "FILE"u8.CopyTo(rec);
        // The update sequence array sits at 0x30 and holds 3 words: the sequence number and one
        // saved word per sector.
        Put16(rec, 0x04, 0x30);
        Put16(rec, 0x06, 3);
        Put16(rec, 0x10, seq);
        // The first attribute starts at 0x38, the first 8-aligned offset after the array ends at
        // 0x36.
        Put16(rec, 0x14, 0x38);
        Put16(rec, 0x16, flags);
        // This is the allocated size; the used size at 0x18 is written once the end marker is
        // placed.
        Put32(rec, 0x1C, Size);
        BinaryPrimitives.WriteInt64LittleEndian(rec.AsSpan(0x20), baseEntry);
        // The header's own record number, which the reader must not use.
        Put32(rec, 0x2C, 0xDEAD);

        int pos = 0x38;
        if (si is { } times)
            pos = Resident(rec, pos, 0x10, TimesBytes(times));
        foreach (FileName name in names)
        {
            // The fixed part is 0x42 bytes and each UTF-16 character adds 2, so "a.txt" needs 0x42
            // + 10 = 76 bytes.
            byte[] content = new byte[0x42 + name.Name.Length * 2];
            BinaryPrimitives.WriteUInt64LittleEndian(content, Frn.Pack(name.ParentEntry, name.ParentSequence));
            TimesBytes(name.Fn).CopyTo(content, 0x08);
            // The length field counts characters, not bytes.
            content[0x40] = (byte)name.Name.Length;
            content[0x41] = name.Namespace;
            Encoding.Unicode.GetBytes(name.Name).CopyTo(content, 0x42);
            pos = Resident(rec, pos, 0x30, content);
        }
        if (dataSize >= 0)
        {
            Put32(rec, pos, 0x80);
            Put32(rec, pos + 4, 0x48);
            rec[pos + 8] = 1;
            BinaryPrimitives.WriteInt64LittleEndian(rec.AsSpan(pos + 0x30), dataSize);
            pos += 0x48;
        }
        Put32(rec, pos, 0xFFFF_FFFF);
        // The used size covers the 8 bytes that start at the end marker.
        Put32(rec, 0x18, pos + 8);

        // Protect the record as NTFS stores it: each sector's last two bytes move into the
        // update sequence array and the update sequence number takes their place.
        Put16(rec, 0x30, UpdateSequence);
        for (int i = 1; i <= 2; i++)
        {
            // The last word of each sector sits at 510 and 1022, and its original value is saved
            // to 0x32 and 0x34 respectively.
            int end = i * 512 - 2;
            rec.AsSpan(end, 2).CopyTo(rec.AsSpan(0x30 + i * 2));
            Put16(rec, end, UpdateSequence);
        }
        return rec;
    }

    /// <summary>A $MFT stream with each record in its own slot; the other slots stay zero.</summary>
    public static MemoryStream Mft(params (long Entry, byte[] Record)[] slots)
    {
        // The stream runs up to the highest entry given, so slots 0, 20, 30 and 3000 produce 3001
        // × 1024 bytes.
        var bytes = new byte[(slots.Max(s => s.Entry) + 1) * Size];
        foreach ((long entry, byte[] record) in slots)
            record.CopyTo(bytes, entry * Size);
        return new MemoryStream(bytes);
    }

    public static MftIndex Index(params (long Entry, byte[] Record)[] slots) =>
        MftIndex.Build(new RawMftReader(Mft(slots), Size));

    private static int Resident(byte[] rec, int pos, uint type, byte[] content)
    {
        // The attribute length is rounded up to 8. For example, 0x18 + 76 = 100 becomes 104.
        int length = (0x18 + content.Length + 7) & ~7;
        Put32(rec, pos, type);
        Put32(rec, pos + 4, length);
        Put32(rec, pos + 0x10, content.Length);
        Put16(rec, pos + 0x14, 0x18);
        content.CopyTo(rec, pos + 0x18);
        return pos + length;
    }

    private static byte[] TimesBytes(MacbTimes t)
    {
        var bytes = new byte[0x30];
        // Times are written in $STANDARD_INFORMATION order: created, modified, MFT changed,
        // accessed. A MinValue stays as zero bytes, so that time reads as absent.
        DateTime[] values = [t.Created, t.Modified, t.MftChanged, t.Accessed];
        for (int i = 0; i < 4; i++)
            if (values[i] != DateTime.MinValue)
                BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(i * 8), values[i].ToFileTimeUtc());
        return bytes;
    }

    private static void Put16(byte[] rec, int at, int value) => BinaryPrimitives.WriteUInt16LittleEndian(rec.AsSpan(at), (ushort)value);

    private static void Put32(byte[] rec, int at, long value) => BinaryPrimitives.WriteUInt32LittleEndian(rec.AsSpan(at), (uint)value);
}
