/*
 * Packs a 16-bit sequence number above a 48-bit entry number in one ulong, and splits it back.
 */
namespace BriteNo.Core.Mft;

public static class Frn
{
    public static ulong Pack(long entry, ushort seq) => ((ulong)seq << 48) | ((ulong)entry & 0xFFFFFFFFFFFFUL);
    public static (long Entry, ushort Seq) Split(ulong frn) => ((long)(frn & 0xFFFFFFFFFFFFUL), (ushort)(frn >> 48));
}
