/*
 * Runs the library end to end over one shared test volume. It covers slicing extracted $MFT and $J
 * files in both layouts, slicing a VHD image, narrowing by extension, path and name, the three CSV
 * writers and journal-to-MFT correlation. Written slices are checked by parsing them back into an
 * index and resolving their paths. Each slicing test writes into its own temporary directory.
 */
using BriteNo.Core.Correlate;
using BriteNo.Core.Export;
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;
using BriteNo.Core.Sources;
using BriteNo.Core.Usn;

namespace BriteNo.Core.Tests;

/// <summary>The library's jobs C1–C8, joined as the example joins them.</summary>
public class JobTests
{
    private static readonly TestVolume Vol = TestVolume.Shared;

    private static ExtractedFilesProvider Extracted() => new(Vol.MftPath, Vol.UsnPath);

    /// <summary>
    /// Builds the index the same way the example does: detect the record size, rewind, then read
    /// every record.
    /// </summary>
    private static MftIndex ReadIndex(string mftPath)
    {
        using var mft = File.OpenRead(mftPath);
        int size = MftLayout.DetectRecordSize(mft);
        mft.Position = 0;
        return MftIndex.Build(new RawMftReader(mft, size));
    }

    /// <summary>
    /// Lists the resolved primary path of each record a slice holds, which is how the tests check
    /// what a slice kept.
    /// </summary>
    private static List<string> SlicePaths(string mftSlicePath)
    {
        var idx = ReadIndex(mftSlicePath);
        var resolver = new PathResolver(idx);
        return idx.Records.Select(r => resolver.ResolvePrimary(r).Path).ToList();
    }

    [Fact]
    public void C1_SlicesExtractedMftAndJournalByWindow()
    {
        string outDir = TestVolume.TempDir();
        // No layout is given here, so the slice is position-preserving, as the offset check below
        // relies on.
        SliceResult result = SliceEngine.Slice(Extracted(), TestVolume.Window, outDir, sourceLabel: Vol.MftPath);

        Assert.True(result.Verification.Ok, string.Join("; ", result.Verification.Failures));
        Assert.True(File.Exists(result.ManifestPath));
        // No sourceKind is passed, yet the manifest must name the extracted-files kind.
        Assert.Contains("\"kind\": \"extracted-files\"", File.ReadAllText(result.ManifestPath!));
        List<string> paths = SlicePaths(result.MftSlicePath);
        Assert.Contains(TestVolume.Report, paths);
        Assert.Contains(TestVolume.TempFile, paths);
        Assert.DoesNotContain(TestVolume.Notes, paths);
        // Position-preserving: the report's record sits at its own offset.
        long offset = Vol.ReportId.Entry * 1024;
        Assert.Equal(File.ReadAllBytes(Vol.MftPath).AsSpan((int)offset, 1024),
            File.ReadAllBytes(result.MftSlicePath).AsSpan((int)offset, 1024));
        using var usn = File.OpenRead(result.UsnSlicePath!);
        // The journal slice holds the events for both the live report and the deleted old report.
        // Sorting makes the check independent of record order.
        Assert.Equal(new[] { "old_report.docx", "report.docx" },
            new RawUsnReader(usn).Enumerate().Select(e => e.Record.FileName).Order());
    }

    [Fact]
    public void C2_CompactLayoutPacksRetainedRecords()
    {
        string outDir = TestVolume.TempDir();
        SliceResult result = SliceEngine.Slice(Extracted(), TestVolume.Window, outDir, layout: SliceLayout.Compact);

        Assert.True(result.Verification.Ok, string.Join("; ", result.Verification.Failures));
        // A compact slice has no gaps, so 12 records present would give exactly 12288 logical
        // bytes.
        Assert.Equal(result.Verification.RecordsPresent * 1024L, result.SliceMftLogicalBytes);
        // Entry numbers in a compact slice are slot positions, so the report is found by name
        // rather than by its source entry.
        Assert.Contains("report.docx", ReadIndex(result.MftSlicePath).Records
            .SelectMany(r => r.FileNames).Select(n => n.Name));
    }

    [Fact]
    public void C3_SlicesVhdDiskImage()
    {
        string dir = TestVolume.TempDir();
        string image = Path.Combine(dir, "disk.vhd");
        // The disk is written into a VHD container and read through the image provider, with
        // sourceKind "image".
        TestVolume.WritePartitionedDisk(image, vhd: true);
        using var provider = new ImageArtifactProvider(image);

        SliceResult result = SliceEngine.Slice(provider, TestVolume.Window, Path.Combine(dir, "out"), sourceKind: "image");

        Assert.True(result.Verification.Ok, string.Join("; ", result.Verification.Failures));
        Assert.Contains(TestVolume.Budget, SlicePaths(result.MftSlicePath));
        // The journal is sliced from the image as well.
        Assert.NotNull(result.UsnSlicePath);
    }

    [Fact]
    public void C4_NarrowsByExtensionPathAndName()
    {
        // All conditions apply together. The report passes "REP" although its name is lower case,
        // so the name match ignores case.
        var filter = new ExportFilter(TestVolume.Window,
            IncludeExtensions: new HashSet<string> { "docx", "tmp" },
            ExcludePathPrefixes: new[] { @"\windows" },
            FilenameContains: "REP");
        SliceResult result = SliceEngine.Slice(Extracted(), filter, TestVolume.TempDir());

        List<string> paths = SlicePaths(result.MftSlicePath);
        Assert.Contains(TestVolume.Report, paths);
        Assert.DoesNotContain(TestVolume.Budget, paths);
        Assert.DoesNotContain(TestVolume.TempFile, paths);
        // The report's parent directories come along so its path still resolves.
        Assert.Contains(@"\Users\bob\Documents", paths);
    }

    [Fact]
    public void C5_WritesMftCsv()
    {
        var idx = ReadIndex(Vol.MftPath);
        var w = new StringWriter();
        // The window alone decides which rows appear, which is why notes.txt is absent.
        MftCsvWriter.Write(idx, new PathResolver(idx), new ExportFilter(TestVolume.Window), w, "$MFT");

        string[] lines = w.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("EntryNumber,SequenceNumber,InUse,", lines[0]);
        string report = Assert.Single(lines, l => l.Contains(",report.docx,"));
        string[] cols = report.Split(',');
        // Splitting on commas is sound only because this row has no quoted field with a comma in
        // it.
        Assert.Equal(34, cols.Length);
        Assert.Equal(@"\Users\bob\Documents", cols[5]);
        Assert.Equal("docx", cols[7]);
        Assert.Equal("5000", cols[8]);
        Assert.Equal("2026-03-14 14:00:00.0000000", cols[19]);
        Assert.DoesNotContain(lines, l => l.Contains("notes.txt"));
    }

    [Fact]
    public void C6_WritesUsnCsvWithParentPaths()
    {
        var idx = ReadIndex(Vol.MftPath);
        var w = new StringWriter();
        using (var usn = File.OpenRead(Vol.UsnPath))
            UsnCsvWriter.Write(usn, idx, new PathResolver(idx), new ExportFilter(TestVolume.Window), w, "$J");

        string[] lines = w.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // One header line and two event rows: the report's creation and the old report's deletion.
        Assert.Equal(3, lines.Length);
        string[] report = lines.Single(l => l.StartsWith("report.docx,")).Split(',');
        Assert.Equal(@"\Users\bob\Documents", report[6]);
        // Reason flags are written as names joined by '|'.
        Assert.Equal("FileCreate|Close", report[9]);
    }

    [Fact]
    public void C7_WritesL2tTimeline()
    {
        var idx = ReadIndex(Vol.MftPath);
        var w = new StringWriter();
        L2tCsvWriter.Write(idx, new PathResolver(idx), new ExportFilter(TestVolume.Window), w);

        string row = Assert.Single(w.ToString().Split("\r\n"), l => l.Contains(TestVolume.Report));
        // The report's equal M, A and B times collapse into one MA.B row.
        Assert.StartsWith("03/14/2026,14:00:00,UTC,MA.B,FILE,NTFS $MFT,$SI [MA.B]", row);
    }

    [Fact]
    public void C8_CorrelatesJournalEventsWithMft()
    {
        var idx = ReadIndex(Vol.MftPath);
        var resolver = new PathResolver(idx);
        using var usn = File.OpenRead(Vol.UsnPath);
        // Every journal event is enriched here, with no window applied.
        var events = new RawUsnReader(usn).Enumerate()
            .Select(e => Enricher.Enrich(e.Record, idx, resolver, "$J")).ToList();

        EnrichedEvent created = events.Single(e => e.FileName == "report.docx");
        Assert.True(created.SeqMatch);
        Assert.Equal(TestVolume.Report, created.FullPath);
        Assert.Equal(5000, created.FileSize);
        Assert.Equal("FileCreate|Close", UsnReason.Decode(created.Reason));
        EnrichedEvent deleted = events.Single(e => e.FileName == "old_report.docx");
        // The deleted file's event no longer matches the MFT by sequence, yet its full path still
        // resolves through its parent directory.
        Assert.False(deleted.SeqMatch);
        Assert.Equal(@"\Users\bob\Documents\old_report.docx", deleted.FullPath);
    }
}
