using System.Globalization;

namespace BriteNo.Core.Usn;

/// <summary>
/// Decodes the 32-bit USN <c>Reason</c> bitmask into a <c>|</c>-joined name list,
/// e.g. <c>"DataExtend|FileCreate|Close"</c>. Unknown bits render as
/// <c>0x########</c>, ordered low-to-high for determinism.
/// </summary>
public static class UsnReason
{
    /// <summary>Named bits in ascending bit order.</summary>
    private static readonly (uint Bit, string Name)[] s_flags =
    [
        (0x0000_0001, "DataOverwrite"),
        (0x0000_0002, "DataExtend"),
        (0x0000_0004, "DataTruncation"),
        (0x0000_0010, "NamedDataOverwrite"),
        (0x0000_0020, "NamedDataExtend"),
        (0x0000_0040, "NamedDataTruncation"),
        (0x0000_0100, "FileCreate"),
        (0x0000_0200, "FileDelete"),
        (0x0000_0400, "EaChange"),
        (0x0000_0800, "SecurityChange"),
        (0x0000_1000, "RenameOldName"),
        (0x0000_2000, "RenameNewName"),
        (0x0000_4000, "IndexableChange"),
        (0x0000_8000, "BasicInfoChange"),
        (0x0001_0000, "HardLinkChange"),
        (0x0002_0000, "CompressionChange"),
        (0x0004_0000, "EncryptionChange"),
        (0x0008_0000, "ObjectIdChange"),
        (0x0010_0000, "ReparsePointChange"),
        (0x0020_0000, "StreamChange"),
        (0x0040_0000, "TransactedChange"),
        (0x8000_0000, "Close"),
    ];

    /// <summary>Joins every set bit with <c>|</c>; empty string when <paramref name="reason"/> is 0.</summary>
    public static string Decode(uint reason)
    {
        if (reason == 0)
            return string.Empty;

        var parts = new List<string>();
        uint remaining = reason;
        // Walking the table in ascending bit order keeps output order stable; each matched bit is
        // cleared so only unnamed bits remain afterwards.
        foreach ((uint bit, string name) in s_flags)
        {
            if ((remaining & bit) != 0)
            {
                parts.Add(name);
                remaining &= ~bit;
            }
        }

        if (remaining != 0)
        {
            // Leftover bits are emitted one per bit, e.g. reason 0x0000_0108 gives
            // "0x00000008|FileCreate" is not produced; it gives "FileCreate|0x00000008", named
            // bits first.
            for (int i = 0; i < 32; i++)
            {
                uint bit = 1u << i;
                if ((remaining & bit) != 0)
                    parts.Add("0x" + bit.ToString("X8", CultureInfo.InvariantCulture));
            }
        }

        return string.Join('|', parts);
    }
}

/// <summary>
/// Normalised USN record. TimeStamp is UTC. V3 128-bit file IDs are reduced to their low 64 bits and
/// split into a 48-bit entry number and a 16-bit sequence number.
/// </summary>
public readonly record struct UsnRecord(
    ushort MajorVersion,
    long Usn,
    DateTime TimeStamp,
    uint Reason,
    uint FileAttributes,
    long FileReferenceEntry,
    ushort FileReferenceSequence,
    long ParentReferenceEntry,
    ushort ParentReferenceSequence,
    string FileName);

/// <summary>An <see cref="UsnRecord"/> plus its raw-stream provenance for recovery and debugging.</summary>
public readonly record struct RawUsnEntry(
    long Offset,
    int Length,
    UsnRecord Record);
