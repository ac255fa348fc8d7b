using System;
using System.Collections.Generic;
using BriteNo.Core.Mft;

namespace BriteNo.Core.Slicing;

/// <summary>
/// Computes the set of $MFT entries to retain: the hits the
/// <see cref="FilterPredicate"/> selected, plus a closure so the retained records
/// still resolve to paths.
///
/// <para><b>Why the closure exists.</b> A shadow MFT carries records <i>native</i>,
/// not just hits. <c>PathResolver.ResolvePrimary</c> walks a file's parent chain via
/// <c>idx.TryGet</c>, so a kept hit whose ancestors aren't also kept cannot resolve
/// its path.</para>
///
/// <para><b>Closure rules</b>: keep the selection; always keep the given system
/// entries plus entries 0–15; for each kept record add its <c>BaseRecordEntry</c>
/// (extension→base) and the entries indexed under it (base→extensions); and for
/// each kept record add the <c>ParentEntry</c> of every FILE_NAME, recursively to
/// a fixpoint.</para>
///
/// <para>Computed from a materialized <see cref="MftIndex"/> via its public
/// <see cref="MftIndex.Records"/> / <see cref="MftIndex.ExtensionsOf"/> surface.</para>
/// </summary>
public sealed class RetentionSet
{
    /// <summary>
    /// Builds the retention set for a slice: every record the predicate keeps, closed
    /// by the extension↔base and parent-directory rules so retained records still
    /// resolve to paths.
    /// </summary>
    public static HashSet<long> Compute(
        MftIndex idx,
        FilterPredicate pred,
        IReadOnlySet<long> systemEntries)
    {
        // The selection pass reads every record once. All path and closure work is left to
        // ComputeFromSelection.
        ArgumentNullException.ThrowIfNull(idx);
        ArgumentNullException.ThrowIfNull(pred);
        ArgumentNullException.ThrowIfNull(systemEntries);

        // --- Selection: every record the predicate keeps. ---
        var selection = new HashSet<long>();
        foreach (MftRecord record in idx.Records)
        {
            if (pred.Keeps(record))
                selection.Add(record.EntryNumber);
        }

        // Both entry points share one closure step, so time-only and narrowed selections expand in
        // the same way.
        return ComputeFromSelection(idx, selection, systemEntries);
    }

    /// <summary>
    /// Closes a precomputed primary selection into the full retention set: adds the
    /// <paramref name="systemEntries"/> plus 0–15, the base entry (extension→base) for
    /// each kept record, every entry indexed under it (base→extensions), and — the
    /// closure — every parent-directory chain a kept record's FILE_NAMEs depend on, to
    /// a fixpoint. The work-queue loop terminates because the retention set only ever
    /// grows over a finite universe.
    /// </summary>
    public static HashSet<long> ComputeFromSelection(
        MftIndex idx,
        IReadOnlySet<long> primarySelection,
        IReadOnlySet<long> systemEntries)
    {
        ArgumentNullException.ThrowIfNull(idx);
        ArgumentNullException.ThrowIfNull(primarySelection);
        ArgumentNullException.ThrowIfNull(systemEntries);

        // --- Closure. `keep` is the retention set; `work` holds newly-added
        // entries whose own dependencies (extension↔base, parents) still need
        // processing. ---
        var keep = new HashSet<long>(systemEntries);

        // Always keep the canonical system entries 0–15.
        for (long sys = 0; sys <= 15; sys++)
            keep.Add(sys);

        // Entries in the selection are added even when they are absent from the index. They stay
        // in the set but contribute no dependencies.
        foreach (long entry in primarySelection)
            keep.Add(entry);

        // The queue is seeded with every initial member, including system entries, so their own
        // bases, extensions and parents are retained too.
        var work = new Queue<long>(keep);
        while (work.Count > 0)
        {
            long entry = work.Dequeue();
            // Entries absent from the index stay in keep but add nothing. The writer later drops
            // any entry it cannot find through TryGet.
            if (!idx.TryGet(entry, out MftRecord? record))
                continue; // entry absent from the array — add nothing further.

            // Extension ↔ base: a kept record keeps its base (if any) and every
            // extension chained to it.
            if (record.BaseRecordEntry != 0L)
                Enqueue(record.BaseRecordEntry, keep, work);
            // This is the base→extension direction. Without it, a kept base record would lose
            // attributes that live in its extension records.
            foreach (long extension in idx.ExtensionsOf(entry))
                Enqueue(extension, keep, work);

            // Parent-directory chain: every FILE_NAME contributes its parent, so a
            // retained hit's whole path walks up to a retained ancestor. An entry that
            // resolves to nothing is left alone above.
            foreach (FileName fileName in record.FileNames)
                Enqueue(fileName.ParentEntry, keep, work);
        }

        return keep;
    }

    /// <summary>
    /// Public parameterless constructor. The instance has no state, so all work goes through the
    /// static methods.
    /// </summary>
    public RetentionSet()
    {
    }

    // Add an entry to the retention set and schedule it for processing only when it
    // is newly added and non-negative. This is what guarantees termination: the set
    // is finite and an already-present entry triggers no further work.
    private static void Enqueue(long entry, HashSet<long> keep, Queue<long> work)
    {
        // A parent or base of 0 is not skipped here. Entry 0 is already in keep, so it adds no
        // work.
        if (entry < 0)
            return; // defensive: a negative id is never a valid reference.
        // HashSet.Add returns false for duplicates. That stops an entry from being queued twice
        // and makes parent cycles end.
        if (keep.Add(entry))
            work.Enqueue(entry);
    }
}
