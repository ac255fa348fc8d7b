namespace BriteNo.Core.Mft;

/// <summary>
/// One parsed FILE record. <see cref="EntryNumber"/> is the record's slot in the $MFT array,
/// never the header's own record-number field.
/// </summary>
public sealed class MftRecord
{
    public required long EntryNumber { get; init; }
    public required ushort SequenceNumber { get; init; }
    public required bool InUse { get; init; }
    public required bool IsDirectory { get; init; }

    /// <summary>The base record an extension record belongs to; 0 for a base record.</summary>
    public required long BaseRecordEntry { get; init; }

    /// <summary>Real size of the unnamed $DATA attribute; 0 when there is none.</summary>
    public required long FileSize { get; init; }

    /// <summary>$STANDARD_INFORMATION times; <see cref="MacbTimes.Empty"/> when the attribute is absent.</summary>
    public required MacbTimes Si { get; init; }

    /// <summary>Every $FILE_NAME attribute, in attribute order.</summary>
    public required IReadOnlyList<FileName> FileNames { get; init; }

    /// <summary>
    /// The name a path is built from: Win32 (1) or Win32&amp;DOS (3) first, then POSIX (0), then
    /// DOS (2); null when the record has no name.
    /// </summary>
    public FileName? PrimaryName()
    {
        FileName? best = null;
        int bestRank = int.MaxValue;
        foreach (FileName name in FileNames)
        {
            int rank = name.Namespace switch { 1 or 3 => 0, 0 => 1, 2 => 2, _ => 3 };
            // Strictly lower only, so among equal namespaces the first in attribute order wins.
            if (rank < bestRank)
            {
                best = name;
                bestRank = rank;
            }
        }
        return best;
    }
}

/// <summary>One $FILE_NAME attribute: the name, its parent reference, namespace and own times.</summary>
public readonly record struct FileName(
    string Name,
    long ParentEntry,
    ushort ParentSequence,
    byte Namespace,
    MacbTimes Fn);

/// <summary>
/// The four NTFS times. An absent time (FILETIME 0) is <see cref="UtcMinValue"/>, which equals
/// <see cref="DateTime.MinValue"/>.
/// </summary>
public readonly record struct MacbTimes(
    DateTime Created,
    DateTime Modified,
    DateTime MftChanged,
    DateTime Accessed)
{
    public static readonly DateTime UtcMinValue = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

    public static MacbTimes Empty { get; } = new(UtcMinValue, UtcMinValue, UtcMinValue, UtcMinValue);

    /// <summary>A FILETIME of 0, a negative one or one past DateTime's range reads as absent.</summary>
    internal static DateTime FromFileTime(long filetime)
    {
        if (filetime <= 0 || filetime > DateTime.MaxValue.ToFileTimeUtc())
            return UtcMinValue;
        return DateTime.FromFileTimeUtc(filetime);
    }
}
