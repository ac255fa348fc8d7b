namespace BriteNo.App;

/// <summary>
/// Maps between times and fractions of the histogram's width, linearly over the loaded span.
/// Fractions are clamped to [0, 1]; an empty span maps every time to 0.
/// </summary>
public static class TimeAxis
{
    public static DateTime FractionToTime(double fraction, DateTime min, DateTime max) =>
        min.AddTicks((long)((max - min).Ticks * Math.Clamp(fraction, 0d, 1d)));

    public static double TimeToFraction(DateTime time, DateTime min, DateTime max)
    {
        long span = (max - min).Ticks;
        return span <= 0 ? 0d : Math.Clamp((double)(time - min).Ticks / span, 0d, 1d);
    }
}
