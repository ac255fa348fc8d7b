using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using BriteNo.Core.Io;
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;
using BriteNo.Core.Sources;

namespace BriteNo.Core;

/// <summary>
/// The output of a slice operation: the written MFT slice file, the optional UsnJrnl slice file, and
/// their verification report with the counts (<c>RetainedCount</c> records kept out of the
/// <c>SourceRecordCount</c> records in the source MFT).
/// </summary>
public sealed record SliceResult(
    string MftSlicePath,
    string? UsnSlicePath,
    VerificationReport Verification,
    int RetainedCount,
    int SourceRecordCount,

    /// <summary>
    /// The path of the slice-manifest file written alongside the slice artifacts, or
    /// <see langword="null"/> when manifest generation was skipped (its failure is non-fatal).
    /// </summary>
    string? ManifestPath = null,

    /// <summary>The byte length of the source MFT.</summary>
    long SourceMftBytes = 0,

    /// <summary>The slice file's logical byte length.</summary>
    long SliceMftLogicalBytes = 0,

    /// <summary>The slice file's <em>physically allocated</em> disk bytes — the honest sparse measure.</summary>
    long SliceMftOnDiskBytes = 0);

/// <summary>
/// The slice pipeline facade: open the source → build the MFT index → select the primary entries →
/// expand them into the retention closure → write the MFT slice → run its <see cref="SliceVerifier"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SliceEngine
{
    /// <summary>
    /// Slice <paramref name="source"/>'s volume by the forensic time window alone — no further
    /// filter axes are applied.
    /// </summary>
    /// <param name="source">The acquisition source — live volume or forensic image.</param>
    /// <param name="window">The forensic time window.</param>
    /// <param name="outDir">The directory where the slice files and their manifest are written.</param>
    /// <param name="systemEntries">MFT entries always kept, besides entries 0–15; empty by default.</param>
    /// <param name="sourceLabel">The human-readable name of the slice's origin, recorded in the manifest.</param>
    /// <param name="sourceKind">The provenance of the bytes, recorded in the manifest. Defaults to <c>"extracted-files"</c>.</param>
    /// <param name="layout">The slice file layout.</param>
    /// <returns>The slice result — output paths, verification report, and counts.</returns>
    public static SliceResult Slice(
        IArtifactProvider source,
        TimeWindow window,
        string outDir,
        IReadOnlySet<long>? systemEntries = null,
        string sourceLabel = "unknown",
        string sourceKind = "extracted-files",
        SliceLayout layout = SliceLayout.PositionPreserving)
        => Slice(source, new ExportFilter(window, null, null, null, null, null), outDir,
            systemEntries, sourceLabel, sourceKind, layout);

    /// <summary>
    /// Slice <paramref name="source"/>'s volume down to the files/directories matching <paramref name="filter"/>.
    /// Retained: every MFT entry of the matched primary entries — their ancestor
    /// directories, additional hard links and parent branches are deliberately <em>not</em> filtered out.
    /// Every successful slice also gets its manifest (<see cref="SliceManifest"/>); manifest-generation failure
    /// is non-fatal and leaves <see cref="SliceResult.ManifestPath"/> <see langword="null"/>. An empty
    /// match set still produces a valid empty slice and manifest.
    /// </summary>
    /// <param name="source">The acquisition source — live volume or forensic image.</param>
    /// <param name="filter">
    /// The forensic filter — the complete export spec; build it with
    /// <see cref="ExportFilter.Compile"/> (the per-axis semantics are documented there).
    /// </param>
    /// <param name="outDir">The directory where the slice files and their manifest are written.</param>
    /// <param name="systemEntries">MFT entries always kept, besides entries 0–15; empty by default.</param>
    /// <param name="sourceLabel">The human-readable name of the slice's origin, recorded in the manifest.</param>
    /// <param name="sourceKind">The provenance of the bytes, recorded in the manifest. Defaults to <c>"extracted-files"</c>.</param>
    /// <param name="layout">The slice file layout.</param>
    /// <returns>The slice result — output paths, verification report, and counts (and the manifest path, when written).</returns>
    public static SliceResult Slice(
        IArtifactProvider source,
        ExportFilter filter,
        string outDir,
        IReadOnlySet<long>? systemEntries = null,
        string sourceLabel = "unknown",
        string sourceKind = "extracted-files",
        SliceLayout layout = SliceLayout.PositionPreserving)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(outDir);

        int recordSize;
        long sourceMftBytes;
        MftIndex idx;
        // The MFT is opened twice: this first pass only builds the index and is disposed before
        // selection, and the writers below get a fresh stream of their own.
        using (var mft = source.OpenMft())
        {
            recordSize = MftLayout.DetectRecordSize(mft);
            sourceMftBytes = mft.Length;
            // The record-size probe leaves the stream position wherever it stopped, so the reader
            // must start again from offset zero or every record boundary would be misaligned.
            mft.Position = 0;
            var reader = new RawMftReader(mft, recordSize);
            idx = MftIndex.Build(reader);
        }

        var paths = new PathResolver(idx);
        var primary = SelectionBuilder.PrimaryEntries(idx, paths, filter);
        // A null set of system entries becomes an empty set, so the retention closure then comes
        // from the filter matches alone.
        var retained = RetentionSet.ComputeFromSelection(idx, primary, systemEntries ?? new HashSet<long>());

        // The directory is created only after selection succeeds, so a failure in indexing or
        // filtering leaves no output folder behind.
        Directory.CreateDirectory(outDir);
        var mftSlicePath = Path.Combine(outDir, "MFT.slice");
        HashSet<long> retainedRecords;
        using (var mft = source.OpenMft())
        {
            if (layout == SliceLayout.Compact)
            {
                var composition = CompactMftSliceWriter.Write(mft, idx, retained, recordSize, mftSlicePath);
                // In the compact layout the verifier must check the record numbers the writer
                // actually placed, which are the composition's values rather than the retained
                // entry ids.
                retainedRecords = new HashSet<long>(composition.Values);
            }
            else
            {
                MftSliceWriter.Write(mft, idx, retained, recordSize, mftSlicePath);
                // Retained ids with no index entry are dropped here, so the verifier is not asked
                // to find records the writer could not have copied.
                retainedRecords = new HashSet<long>(retained.Where(e => idx.TryGet(e, out _)));
            }
        }

        string? usnSlicePath = null;
        // Without a change journal, usnSlicePath stays null and the result reports no USN slice.
        if (source.HasUsnJournal)
        {
            using var usnStream = source.OpenUsnJ();
            usnSlicePath = Path.Combine(outDir, "UsnJrnl.slice");
            // The USN slice prunes by the window only.
            UsnSliceWriter.Write(usnStream, FilterPredicate.SiOnly(filter.Window), usnSlicePath, false);
        }

        // Verification runs on the written file, after the journal slice, so it checks the bytes
        // as they landed on disk.
        var verification = SliceVerifier.Verify(mftSlicePath, retainedRecords);
        var logical = new FileInfo(mftSlicePath).Length;
        // The logical length counts sparse holes, while this allocated size does not; on a
        // position-preserving slice the two can differ widely.
        var onDisk = SparseFile.GetAllocatedSize(mftSlicePath);
        var baseResult = new SliceResult(
            mftSlicePath,
            usnSlicePath,
            verification,
            retained.Count,
            idx.Count,
            SourceMftBytes: sourceMftBytes,
            SliceMftLogicalBytes: logical,
            SliceMftOnDiskBytes: onDisk);

        // The creation time is taken once here, so the manifest records one timestamp for the
        // whole slice.
        var createdUtc = DateTime.UtcNow;
        string? manifestPath = null;
        try
        {
            var manifest = SliceManifest.Build(baseResult, recordSize, sourceLabel, sourceKind, filter, createdUtc);
            manifestPath = Path.Combine(outDir, "slice.manifest.json");
            SliceManifestWriter.Write(manifest, manifestPath);
        }
        catch
        {
            // Non-fatal: the slice artifacts are intact.
            manifestPath = null;
        }

        // The counts and paths are fixed before the manifest is built, so the manifest describes a
        // result without its own path.
        return baseResult with { ManifestPath = manifestPath };
    }
}
