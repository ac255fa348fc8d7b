namespace BriteNo.Core.Slicing;

/// <summary>A UTC time window, inclusive at both ends.</summary>
public readonly record struct TimeWindow(DateTime FromUtc, DateTime ToUtc)
{
    public bool Contains(DateTime t) => t >= FromUtc && t <= ToUtc;
}
