using System.Buffers.Binary;

namespace BriteNo.Core.Mft;

public static class MftLayout
{
    /// <summary>
    /// Reads the FILE record header at the stream's position and returns its allocated record
    /// size (uint32 at 0x1C). The position is left after the bytes read.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// No FILE record starts there, or the size is not a power of two from 256 to 65536.
    /// </exception>
    public static int DetectRecordSize(Stream mft)
    {
        ArgumentNullException.ThrowIfNull(mft);
        Span<byte> header = stackalloc byte[0x20];
        if (mft.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length
            || !header[..4].SequenceEqual("FILE"u8))
            throw new InvalidDataException("No FILE record at the start of the MFT.");

        uint size = BinaryPrimitives.ReadUInt32LittleEndian(header[0x1C..]);
        if (size < 256 || size > 65536 || (size & (size - 1)) != 0)
            throw new InvalidDataException($"Implausible MFT record size {size}.");
        return (int)size;
    }
}
