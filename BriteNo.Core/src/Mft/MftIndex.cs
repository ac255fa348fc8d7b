using System.Diagnostics.CodeAnalysis;

namespace BriteNo.Core.Mft;

/// <summary>The parsed records of one $MFT, looked up by entry number.</summary>
public sealed class MftIndex
{
    private readonly List<MftRecord> _records;
    private readonly Dictionary<long, MftRecord> _byEntry;
    private readonly Dictionary<long, List<long>> _extensions;

    /// <summary>The reader yields records in ascending entry order, which Records keeps.</summary>
    private MftIndex(List<MftRecord> records)
    {
        _records = records;
        _byEntry = new Dictionary<long, MftRecord>(records.Count);
        _extensions = new Dictionary<long, List<long>>();
        foreach (MftRecord record in records)
        {
            _byEntry[record.EntryNumber] = record;
            if (record.BaseRecordEntry != 0)
            {
                if (!_extensions.TryGetValue(record.BaseRecordEntry, out List<long>? list))
                    _extensions[record.BaseRecordEntry] = list = new List<long>();
                list.Add(record.EntryNumber);
            }
        }
    }

    public static MftIndex Build(RawMftReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        return new MftIndex(reader.Enumerate().ToList());
    }

    /// <summary>Every record, in ascending entry order.</summary>
    public IReadOnlyList<MftRecord> Records => _records;

    public int Count => _records.Count;

    public bool TryGet(long entry, [MaybeNullWhen(false)] out MftRecord record) =>
        _byEntry.TryGetValue(entry, out record);

    /// <summary>The extension records whose base record is <paramref name="baseEntry"/>.</summary>
    public IReadOnlyList<long> ExtensionsOf(long baseEntry) =>
        _extensions.TryGetValue(baseEntry, out List<long>? list) ? list : Array.Empty<long>();
}
