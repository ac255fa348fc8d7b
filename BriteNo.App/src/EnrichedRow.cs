/*
 * Turns a correlated USN event into a display row. FromEvent copies the flags and decodes the
 * numeric reason into text, and computed properties derive the grid strings and anomaly flags.
 */
using BriteNo.Core.Correlate;
using BriteNo.Core.Usn;

namespace BriteNo.App;

public sealed class EnrichedRow
{
    public required DateTime Timestamp { get; init; }
    public required string Reason { get; init; }
    public required string FullPath { get; init; }
    public required bool SeqMatch { get; init; }
    public required bool InUse { get; init; }
    public required bool SiLtFn { get; init; }
    public required bool USecZeros { get; init; }

    public string TimestampDisplay => Fmt(Timestamp);
    /// <summary>
    /// A sequence mismatch means the record slot was reused.
    /// </summary>
    public bool IsSlotReused => !SeqMatch;
    /// <summary>
    /// True if any one of the three checks fails.
    /// </summary>
    public bool HasAnomaly => IsSlotReused || SiLtFn || USecZeros;
    public string SeqMatchDisplay => SeqMatch ? "match" : "REUSED";
    public string InUseDisplay => InUse ? "yes" : "no";

    /// <summary>
    /// DateTime.MinValue is shown as a dash instead of a date.
    /// </summary>
    private static string Fmt(DateTime t) => t == DateTime.MinValue ? "—" : t.ToString("yyyy-MM-dd HH:mm:ss");

    public static EnrichedRow FromEvent(EnrichedEvent ev) => new EnrichedRow
    {
        Timestamp = ev.Timestamp,
        Reason = UsnReason.Decode(ev.Reason),
        FullPath = ev.FullPath,
        SeqMatch = ev.SeqMatch,
        InUse = ev.InUse,
        SiLtFn = ev.SiLtFn,
        USecZeros = ev.USecZeros
    };
}
