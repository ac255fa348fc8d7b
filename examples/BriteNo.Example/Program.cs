// Slices a $MFT (and $J) or a disk image by a UTC window, writes the CSVs and prints the
// journal events correlated with the MFT.
// Usage: <outDir> <fromUtc> <toUtc> <source> [<$J>] [--compact] [--ext docx,xlsx]
//        [--exclude-path \Windows] [--name report]
using System.Globalization;
using BriteNo.Core;
using BriteNo.Core.Correlate;
using BriteNo.Core.Export;
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;
using BriteNo.Core.Sources;
using BriteNo.Core.Usn;

// Any argument that is not one of the four flags lands in positional. That includes a flag given
// last with no value, such as a trailing "--ext", so it counts toward the four-or-five check
// below.
var positional = new List<string>();
bool compact = false;
HashSet<string>? extensions = null;
List<string>? excludePaths = null;
string? nameContains = null;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--compact": compact = true; break;
        case "--ext" when i + 1 < args.Length:
            // "--ext docx,.XLSX" gives {"docx","xlsx"}: empty pieces are dropped, then each is
            // trimmed, stripped of leading dots and lower-cased. A second --ext replaces the
            // earlier set.
            extensions = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim().TrimStart('.').ToLowerInvariant()).ToHashSet();
            break;
        // Each --exclude-path adds one prefix. The list is created on first use, so it stays null
        // when the flag is never given.
        case "--exclude-path" when i + 1 < args.Length: (excludePaths ??= new()).Add(args[++i]); break;
        case "--name" when i + 1 < args.Length: nameContains = args[++i]; break;
        default: positional.Add(args[i]); break;
    }
}

// Positional order is outDir, fromUtc, toUtc, source and an optional $J path. Every usage or input
// error exits with 2.
if (positional.Count is < 4 or > 5)
{
    Console.Error.WriteLine("usage: <outDir> <fromUtc> <toUtc> <source> [<$J>] [--compact] [--ext docx,xlsx] [--exclude-path \\Windows] [--name report]");
    return 2;
}

string outDir = positional[0];
string source = positional[3];
string? usnPath = positional.Count == 5 ? positional[4] : null;
if (!TryParseUtc(positional[1], out DateTime fromUtc) || !TryParseUtc(positional[2], out DateTime toUtc))
{
    Console.Error.WriteLine("A time is not a valid UTC date and time, e.g. 2026-03-14T13:00:00.");
    return 2;
}

// The source kind is chosen by extension alone: "disk.VHD" gives ".vhd" and is read as an image,
// while "$MFT" has no extension and is read as an extracted file with usnPath as its journal.
string[] imageExtensions = [".img", ".dd", ".raw", ".vhd", ".vhdx", ".vmdk"];
bool isImage = imageExtensions.Contains(Path.GetExtension(source).ToLowerInvariant());
// Only these three exception types become a message and exit code 2; any other exception
// propagates.
try
{
    return Run(outDir, source, usnPath, isImage, compact,
        new ExportFilter(new TimeWindow(fromUtc, toUtc),
            IncludeExtensions: extensions, ExcludePathPrefixes: excludePaths, FilenameContains: nameContains));
}
catch (Exception ex) when (ex is FileNotFoundException or InvalidDataException or UnauthorizedAccessException)
{
    // A missing file, a file that holds no MFT or an image with no NTFS volume.
    Console.Error.WriteLine(ex.Message);
    return 2;
}

static int Run(string outDir, string source, string? usnPath, bool isImage, bool compact, ExportFilter filter)
{
    // For an image a given $J path is not opened; it only labels the journal rows and events below
    // through usnPath ?? source.
    IArtifactProvider provider = isImage ? new ImageArtifactProvider(source) : new ExtractedFilesProvider(source, usnPath);
    // The as-cast yields null for a provider that is not disposable, and using on null does
    // nothing. The provider stays open until Run returns, so the MFT and journal can be reopened
    // after slicing.
    using var disposable = provider as IDisposable;
    SliceResult result = SliceEngine.Slice(provider, filter, outDir, sourceLabel: source,
        sourceKind: isImage ? "image" : "extracted-files",
        layout: compact ? SliceLayout.Compact : SliceLayout.PositionPreserving);

    // The index is built the way SliceEngine builds it, so the CSVs see the same records.
    MftIndex idx;
    using (Stream mft = provider.OpenMft())
    {
        int recordSize = MftLayout.DetectRecordSize(mft);
        // Detection reads from the stream, so it is rewound before the index reads records from
        // the start.
        mft.Position = 0;
        idx = MftIndex.Build(new RawMftReader(mft, recordSize));
    }
    var resolver = new PathResolver(idx);

    // Each writer gets its own using scope, so its file is flushed and closed before the next one
    // is opened.
    using (var w = new StreamWriter(Path.Combine(outDir, "mft.csv")))
        MftCsvWriter.Write(idx, resolver, filter, w, source);
    if (provider.HasUsnJournal)
    {
        using Stream usn = provider.OpenUsnJ();
        using var w = new StreamWriter(Path.Combine(outDir, "usn.csv"));
        UsnCsvWriter.Write(usn, idx, resolver, filter, w, usnPath ?? source);
    }
    using (var w = new StreamWriter(Path.Combine(outDir, "timeline.csv")))
        L2tCsvWriter.Write(idx, resolver, filter, w, source);

    Console.WriteLine($"retained {result.RetainedCount} of {result.SourceRecordCount} records");
    Console.WriteLine($"verification ok: {result.Verification.Ok}");
    foreach (string failure in result.Verification.Failures)
        Console.WriteLine($"  failure: {failure}");
    Console.WriteLine($"orphan paths: {result.Verification.OrphanPaths}");
    Console.WriteLine($"manifest: {result.ManifestPath}");
    Console.WriteLine($"MFT slice: {result.SliceMftLogicalBytes} bytes logical, {result.SliceMftOnDiskBytes} bytes on disk");

    // The journal is opened afresh here, so enumeration starts from its beginning again after the
    // CSV pass.
    if (provider.HasUsnJournal)
    {
        using Stream usn = provider.OpenUsnJ();
        foreach (RawUsnEntry entry in new RawUsnReader(usn).Enumerate())
        {
            // Only the time window narrows the printed events. The extension, path and name
            // conditions of the filter are not applied here, unlike in the CSV writers, which get
            // the whole filter.
            if (!filter.Window.Contains(entry.Record.TimeStamp))
                continue;
            EnrichedEvent ev = Enricher.Enrich(entry.Record, idx, resolver, usnPath ?? source);
            // Invariant culture keeps the seven-digit tick timestamp and the text independent of
            // the machine's locale.
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{ev.Timestamp:yyyy-MM-dd HH:mm:ss.fffffff}  {UsnReason.Decode(ev.Reason)}  {ev.FullPath}  {(ev.SeqMatch ? "seq match" : "seq mismatch")}"));
        }
    }
    return 0;
}

// AssumeUniversal reads a time with no zone as UTC, and AdjustToUniversal converts one with an
// offset: "2026-03-14T15:00:00+02:00" becomes 13:00 UTC.
static bool TryParseUtc(string text, out DateTime utc) =>
    DateTime.TryParse(text, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
