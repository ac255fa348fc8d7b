using System.Runtime.Versioning;
using DiscUtils.Ntfs;
using DiscUtils.Streams;

namespace BriteNo.App;

/// <summary>
/// Synthesises a small NTFS volume for the bundled sample dataset, then extracts
/// its $MFT to a temp file so it is read through the same MFT-import path a real
/// $MFT would use. Formatting with DiscUtils keeps the record layout faithful
/// instead of hand-built.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SampleVolume
{
    // 16 MiB: room for the seed files plus headroom.
    private const long VolumeBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Builds the sample volume and extracts its $MFT to a temp file. Returns that
    /// temp path; the caller owns its lifetime.
    /// </summary>
    public static string CreateSampleMft()
    {
        // Fixed dates rather than DateTime.UtcNow, so every run yields the same sample.
        DateTime narrativeStart = new(2026, 3, 14, 0, 0, 0, DateTimeKind.Utc);

        // Each seed gives a path, a byte size, a created time and a written time. Several seeds
        // share a folder.
        Seed[] seeds =
        [
            new(@"\Users\bob\Documents\report.docx", 253_952,  narrativeStart.AddHours(13).AddMinutes(1),   narrativeStart.AddHours(13).AddMinutes(7)),
            new(@"\Users\bob\Documents\budget.xlsx", 98_304,   narrativeStart.AddHours(14).AddMinutes(3),   narrativeStart.AddHours(15).AddMinutes(22)),
            new(@"\Users\bob\Downloads\installer.exe", 1_443_840, narrativeStart.AddHours(14).AddMinutes(5),   narrativeStart.AddHours(14).AddMinutes(6)),
            new(@"\Users\bob\Downloads\invoice_2026.pdf", 319_488,  narrativeStart.AddHours(9).AddMinutes(41),   narrativeStart.AddHours(9).AddMinutes(41)),
            new(@"\Users\bob\Pictures\holiday.jpg", 2_097_152, narrativeStart.AddDays(1).AddHours(11),  narrativeStart.AddDays(1).AddHours(11).AddMinutes(2)),
            new(@"\Users\bob\AppData\Local\Temp\~DF8a2.tmp", 524_288, narrativeStart.AddHours(14).AddMinutes(22),  narrativeStart.AddHours(14).AddMinutes(22)),
            new(@"\Users\bob\AppData\Local\Temp\svhost.exe", 1_513_472, narrativeStart.AddHours(14).AddMinutes(40),  narrativeStart.AddHours(14).AddMinutes(41)),
            new(@"\Windows\Temp\x.tmp",      65_536,    narrativeStart.AddDays(2).AddHours(3),    narrativeStart.AddDays(2).AddHours(3)),
            new(@"\Windows\System32\drivers\etc\hosts", 2048,       narrativeStart.AddHours(14).AddMinutes(31),  narrativeStart.AddHours(14).AddMinutes(31)),
            new(@"\Windows\Tasks\updater.job",    3072,     narrativeStart.AddHours(14).AddMinutes(5),  narrativeStart.AddHours(14).AddMinutes(5)),
            new(@"\ProgramData\Microsoft\wsqmcons.dat",    65_536,     narrativeStart.AddHours(14).AddMinutes(14),  narrativeStart.AddDays(3).AddHours(2)),
            new(@"\Users\alice\Documents\notes.txt", 4096, narrativeStart.AddDays(1).AddHours(8),  narrativeStart.AddDays(1).AddHours(9)),
            new(@"\Users\alice\Desktop\todo.md",     1024, narrativeStart.AddDays(2).AddHours(20), narrativeStart.AddDays(2).AddHours(21)),
            new(@"\Logs\app\service.log", 18_432, narrativeStart.AddHours(10), narrativeStart.AddDays(3).AddHours(23)),
            new(@"\Logs\app\error.log",   6_144,  narrativeStart.AddHours(10), narrativeStart.AddDays(3).AddHours(23)),
        ];

        using var image = new MemoryStream();
        DiscUtils.Geometry geometry = DiscUtils.Geometry.FromCapacity(VolumeBytes);

        // Formats the whole geometry, starting at sector 0 and covering TotalSectorsLong sectors.
        using (NtfsFileSystem fs = NtfsFileSystem.Format(
                   image,
                   "SCALPEL-SAMPLE",
                   geometry,
                   0,
                   geometry.TotalSectorsLong))
        {
            foreach (Seed seed in seeds)
            {
                string? dir = Path.GetDirectoryName(seed.Path);
                // Checking for the folder first lets later seeds in the same folder skip creating
                // it again.
                if (!string.IsNullOrEmpty(dir) && !fs.DirectoryExists(dir))
                    fs.CreateDirectory(dir);

                // FileMode.Create truncates. The stream is disposed before the times below are
                // set, so the filler write happens before they are stored.
                using (SparseStream f = fs.OpenFile(seed.Path, FileMode.Create, FileAccess.ReadWrite))
                    WriteFiller(f, seed.SizeBytes);

                // Explicit $STANDARD_INFORMATION times per seed, so the sample shows
                // distinct created and written times instead of the format time.
                fs.SetLastAccessTimeUtc(seed.Path, seed.WrittenUtc);
                // The written time is what SampleUsnJournal later reads as Si.Modified and anchors
                // its create and close changes to.
                fs.SetLastWriteTimeUtc(seed.Path, seed.WrittenUtc);
                fs.SetCreationTimeUtc(seed.Path, seed.CreatedUtc);
            }

            // The GUID keeps concurrent runs from colliding on the temp name.
            string mftPath = Path.Combine(Path.GetTempPath(), $"scalpel-sample-{Guid.NewGuid():N}.mft");
            // Opens the unnamed $DATA stream of $MFT read-only. The copy is the raw record table.
            using (SparseStream mft = fs.OpenFile(
                       @"$MFT::$DATA",
                       FileMode.Open,
                       FileAccess.Read))
            using (var target = new FileStream(mftPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                mft.CopyTo(target);
            }

            // The target stream has already been disposed here, so the file on disk is complete
            // before the volume is torn down.
            return mftPath;
        }
    }

    private static void WriteFiller(Stream target, int sizeBytes)
    {
        Span<byte> buffer = stackalloc byte[4096];
        // A repeating 0..255 pattern rather than zeros, so the file data is not all zero.
        for (int i = 0; i < buffer.Length; i++) buffer[i] = (byte)(i & 0xFF);
        int remaining = sizeBytes;
        // A size of 0 or less writes nothing. 253_952 bytes is exactly 62 full 4096-byte chunks,
        // and 2048 is one partial chunk.
        while (remaining > 0)
        {
            int chunk = Math.Min(remaining, buffer.Length);
            target.Write(buffer[..chunk]);
            remaining -= chunk;
        }
    }

    private sealed record Seed(string Path, int SizeBytes, DateTime CreatedUtc, DateTime WrittenUtc);
}
