using BriteNo.Core.Mft;

namespace BriteNo.App;

/// <summary>
/// One surviving MFT record, shaped for the grid: a primary path, the in-use flag, the four
/// $STANDARD_INFORMATION times, and the two anomaly flags — all pre-formatted for display.
/// </summary>
public sealed class MftRow
{
    /// <summary>
    /// Values are fixed at construction; the display properties are derived from them on each read.
    /// </summary>
    public required long EntryNumber { get; init; }
    public required ushort SequenceNumber { get; init; }
    public required bool InUse { get; init; }
    public required bool IsDirectory { get; init; }
    public required string FullPath { get; init; }
    public required bool IsOrphan { get; init; }

    public required DateTime SiCreated { get; init; }
    public required DateTime SiModified { get; init; }
    public required DateTime SiMftChanged { get; init; }
    public required DateTime SiAccessed { get; init; }

    /// <summary>The two per-record anomaly flags.</summary>
    public required bool SiLtFn { get; init; }
    public required bool USecZeros { get; init; }
    /// <summary>
    /// True when either anomaly tag applies; Warn lists both when both are set.
    /// </summary>
    public bool HasAnomaly => SiLtFn || USecZeros;

    public string TimestampDisplay => Fmt(SiModified);
    public string InUseDisplay => InUse ? "yes" : "no";
    public string SizeOrFlags => IsDirectory ? (IsOrphan ? "<DIR> · orphan" : "<DIR>")
                                             : (IsOrphan ? "orphan" : "file");

    /// <summary>"SLOT REUSED" for an orphaned record that is no longer in use.</summary>
    public string Flag => IsOrphan && !InUse ? "SLOT REUSED" : string.Empty;
    /// <summary>
    /// Derived from Flag so the two can never disagree.
    /// </summary>
    public bool HasFlag => Flag.Length > 0;

    /// <summary>The anomaly tags as a column-displayable string ("SI<FN · µsec=0" / "SI<FN" / "µsec=0"), or empty.</summary>
    public string Warn => SiLtFn && USecZeros ? "SI<FN · µsec=0" : SiLtFn ? "SI<FN" : USecZeros ? "µsec=0" : string.Empty;
    public bool HasWarn => Warn.Length > 0;

    public string CreatedDisplay => Fmt(SiCreated);
    public string ModifiedDisplay => Fmt(SiModified);
    public string MftChangedDisplay => Fmt(SiMftChanged);
    public string AccessedDisplay => Fmt(SiAccessed);

    /// <summary>"entry-number / sequence" rendered as a single string, e.g. "10 / 1".</summary>
    public string EntrySeqDisplay => $"{EntryNumber} / {SequenceNumber}";
    /// <summary>"Directory" for directories, "File" otherwise.</summary>
    public string KindDisplay => IsDirectory ? "Directory" : "File";
    /// <summary>Lower-cased extension of the leaf name (e.g. "dll" from "calc.dll"), or empty for files without one and for directories.</summary>
    public string Extension
    {
        get
        {
            if (IsDirectory) return string.Empty;
            var path = FullPath;
            var slash = path.LastIndexOf('\\');
            // A trailing backslash leaves the whole path in place, so a dot earlier in it can
            // still be picked up.
            if (slash >= 0 && slash < path.Length - 1) path = path[(slash + 1)..];
            var dot = path.LastIndexOf('.');
            // No dot, or a name that ends in a dot, such as "file.", gives an empty extension.
            if (dot < 0 || dot == path.Length - 1) return string.Empty;
            return path[(dot + 1)..].ToLowerInvariant();
        }
    }

    /// <summary>
    /// True if this record has at least one non-zero $STANDARD_INFORMATION timestamp inside
    /// the inclusive <c>[fromUtc, toUtc]</c> range. Used by the time-window filter.
    /// </summary>
    public bool InWindow(DateTime fromUtc, DateTime toUtc) =>
        Hit(SiCreated, fromUtc, toUtc) ||
        Hit(SiModified, fromUtc, toUtc) ||
        Hit(SiMftChanged, fromUtc, toUtc) ||
        Hit(SiAccessed, fromUtc, toUtc);

    /// <summary>
    /// DateTime.MinValue marks an absent time and never counts as a hit, even when the window
    /// starts at MinValue.
    /// </summary>
    private static bool Hit(DateTime t, DateTime from, DateTime to) =>
        t != DateTime.MinValue && t >= from && t <= to;

    /// <summary>
    /// An absent time is shown as a dash instead of year 0001.
    /// </summary>
    private static string Fmt(DateTime t) => t == DateTime.MinValue ? "—" : t.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// The anomaly flags are worked out once here, so later reads of the row do not recompute them.
    /// </summary>
    public static MftRow FromRecord(MftRecord rec, ResolvedPath primary)
    {
        var anomalies = Anomalies.For(rec);
        return new MftRow
        {
            EntryNumber = rec.EntryNumber,
            SequenceNumber = rec.SequenceNumber,
            InUse = rec.InUse,
            IsDirectory = rec.IsDirectory,
            FullPath = primary.Path,
            IsOrphan = primary.IsOrphan,
            SiCreated = rec.Si.Created,
            SiModified = rec.Si.Modified,
            SiMftChanged = rec.Si.MftChanged,
            SiAccessed = rec.Si.Accessed,
            SiLtFn = anomalies.SiLtFn,
            USecZeros = anomalies.USecZeros,
        };
    }
}
