using System;
using BriteNo.Core.Mft;
using BriteNo.Core.Usn;

namespace BriteNo.Core.Slicing;

/// <summary>
/// The "selection definition": which records fall inside the time window, and
/// therefore are the hits to retain.
///
/// <para><b>MFT-side, the default is SI-only.</b> The window is checked against the
/// record's $STANDARD_INFORMATION MACB times. Also anchoring on the $FILE_NAME
/// attribute is opt-in (<see cref="SiAndFn"/>), not the default.</para>
///
/// <para><b>USN-side</b> is a single declared strategy: the record's own change
/// timestamp.</para>
/// </summary>
public sealed class FilterPredicate
{
    /// <summary>
    /// The window and mode are fixed at construction. Use the factory methods SiOnly and SiAndFn,
    /// since the constructor is private.
    /// </summary>
    private readonly TimeWindow _window;
    private readonly FilterMode _mode;

    private FilterPredicate(TimeWindow window, FilterMode mode)
    {
        _window = window;
        _mode = mode;
    }

    /// <summary>
    /// The default MFT selection definition: keep the record if <i>any populated</i>
    /// STANDARD_INFORMATION MACB timestamp falls inside the window. Samples that were
    /// absent on disk (<see cref="DateTime.MinValue"/>) are ignored, and a record with
    /// no populated SI timestamp at all is never kept.
    /// </summary>
    public static FilterPredicate SiOnly(TimeWindow window) =>
        new(window, FilterMode.SiOnly);

    /// <summary>
    /// The opt-in move: on top of <see cref="SiOnly"/>, also keep the record if any
    /// of its FILE_NAME timestamps falls inside the window.
    /// </summary>
    public static FilterPredicate SiAndFn(TimeWindow window) =>
        new(window, FilterMode.SiAndFn);

    /// <summary>Applies the predicate to an MFT record. See the type docs.</summary>
    public bool Keeps(MftRecord record)
    {
        // Any single SI timestamp in the window is enough to count as a hit. The four are OR'd, so
        // a record touched once in the window is kept even if its other times fall outside it.
        var si = record.Si;
        bool siHit =
            InWindow(si.Created) ||
            InWindow(si.Modified) ||
            InWindow(si.MftChanged) ||
            InWindow(si.Accessed);

        if (siHit)
            return true;
        // In SiOnly mode the FILE_NAME timestamps are never consulted. A record whose only
        // in-window time is an FN time is dropped.
        if (_mode == FilterMode.SiOnly)
            return false;

        // SiAndFn: also admit a record whose $FILE_NAME timestamps land in the window.
        foreach (FileName name in record.FileNames)
        {
            // Every FILE_NAME is checked, not just the primary one. A hard link or short-name
            // entry with an in-window time admits the whole record.
            var fn = name.Fn;
            if (InWindow(fn.Created) || InWindow(fn.Modified) ||
                InWindow(fn.MftChanged) || InWindow(fn.Accessed))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Applies the predicate to a USN record — its single change timestamp.</summary>
    public bool Keeps(UsnRecord record) => InWindow(record.TimeStamp);

    /// <summary>
    /// DateTime.MinValue marks a timestamp absent on disk. It is rejected before Contains, so a
    /// window that starts at MinValue still never matches a missing time.
    /// </summary>
    private bool InWindow(DateTime dt) =>
        dt != DateTime.MinValue && _window.Contains(dt);

    private enum FilterMode
    {
        SiOnly,
        SiAndFn,
    }
}
