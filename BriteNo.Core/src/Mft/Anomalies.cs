namespace BriteNo.Core.Mft;

/// <summary>
/// Timestamp anomalies that hint at manipulated times: an $STANDARD_INFORMATION creation time
/// earlier than the $FILE_NAME one (SiLtFn), and SI times with no sub-second part (USecZeros).
/// </summary>
public readonly record struct Anomalies(bool SiLtFn, bool USecZeros)
{
    public static Anomalies For(MftRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        MacbTimes si = record.Si;
        DateTime fnCreated = record.PrimaryName()?.Fn.Created ?? DateTime.MinValue;
        bool siLtFn = si.Created != DateTime.MinValue && fnCreated != DateTime.MinValue
                      && si.Created < fnCreated;
        bool uSecZeros = WholeSecond(si.Created) || WholeSecond(si.Modified) || WholeSecond(si.MftChanged);
        return new Anomalies(siLtFn, uSecZeros);
    }

    private static bool WholeSecond(DateTime t) =>
        t != DateTime.MinValue && t.Ticks % TimeSpan.TicksPerSecond == 0;
}
