/*
 * Holds one USN Journal change as init-only values for the journal table, with display strings
 * derived from them. ViewMode numbers the three views.
 */
using System;

namespace BriteNo.App;

/// <summary>Display row for the USN Journal tab.</summary>
public sealed class UsnRow
{
    public required DateTime Timestamp { get; init; }
    public required string Reason { get; init; }
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public required long EntryNumber { get; init; }
    public required ushort SequenceNumber { get; init; }
    public required bool HasAnomaly { get; init; }

    public string TimestampDisplay => Fmt(Timestamp);
    public string EntrySeqDisplay => $"{EntryNumber} / {SequenceNumber}";

    /// <summary>
    /// An unset timestamp left at DateTime.MinValue shows "—" instead of "0001-01-01 00:00:00".
    /// </summary>
    private static string Fmt(DateTime t) => t == DateTime.MinValue ? "—" : t.ToString("yyyy-MM-dd HH:mm:ss");
}

public enum ViewMode
{
    Mft = 0,
    Usn = 1,
    Enriched = 2,
}
