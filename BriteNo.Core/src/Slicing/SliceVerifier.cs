namespace BriteNo.Core.Slicing;
using BriteNo.Core.Mft;

public sealed record VerificationReport(
    bool Ok,
    int RecordsPresent,
    int OrphanPaths,
    IReadOnlyList<string> Failures);

/// <summary>Re-reads a sliced MFT file and checks that it holds the expected entries.</summary>
public static class SliceVerifier
{
    /// <summary>
    /// Compares the entries present in the slice with <paramref name="expectedPresent"/>
    /// and counts records that resolve to an orphan path.
    /// </summary>
    public static VerificationReport Verify(string slicedMftPath, IReadOnlySet<long> expectedPresent)
    {
        ArgumentNullException.ThrowIfNull(slicedMftPath);
        ArgumentNullException.ThrowIfNull(expectedPresent);

        var failures = new List<string>();
        MftIndex index;
        try
        {
            using var fs = File.OpenRead(slicedMftPath);
            // Record size is detected from the start of the file, so the stream must be rewound
            // before the reader consumes it.
            int size = MftLayout.DetectRecordSize(fs);
            fs.Position = 0;
            var reader = new RawMftReader(fs, size);
            index = MftIndex.Build(reader);
        }
        catch (Exception ex)
        {
            // Any parse failure is reported as a failed verification with zero counts instead of
            // being thrown to the caller.
            failures.Add("slice failed to parse: " + ex.Message);
            return new VerificationReport(false, 0, 0, failures);
        }

        var present = new HashSet<long>(index.Records.Select(r => r.EntryNumber));

        // The slice contains exactly the expected live set, no more, no less.
        foreach (long extra in present.OrderBy(x => x))
            if (!expectedPresent.Contains(extra))
                failures.Add($"unexpected entry {extra} present in slice (out-of-window leak)");
        // Entries are reported in ascending order so repeated runs give the same failure list.
        foreach (long missing in expectedPresent.OrderBy(x => x))
            if (!present.Contains(missing))
                failures.Add($"expected entry {missing} missing from slice");

        // Count the records that resolve to an orphan path.
        var resolver = new PathResolver(index);
        // A record counts once even if several of its resolved paths are orphans.
        int orphans = 0;
        foreach (var rec in index.Records)
        {
            var paths = resolver.ResolveAll(rec);
            if (paths.Any(p => p.IsOrphan)) orphans++;
        }

        // Orphans are reported but do not by themselves make the result fail.
        return new VerificationReport(failures.Count == 0, present.Count, orphans, failures);
    }
}
