/*
 * Creates NTFS volumes with DiscUtils for the tests. It writes four files with fixed times and
 * sizes, then replaces $J with USN_RECORD_V2 records encoded here. The constructor formats a bare
 * 16 MiB image, fills it through Builder, and copies $MFT and $J out beside it.
 * WritePartitionedDisk builds the same content inside an MBR partition. Shared is built at most
 * once, through Lazy.
 */
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using BriteNo.Core.Mft;
using BriteNo.Core.Slicing;

namespace BriteNo.Core.Tests;

/// <summary>
/// NTFS volumes made by DiscUtils for the tests: a few files with set times, and a $J holding
/// USN_RECORD_V2 events the test encodes. Shared is a bare volume image with its $MFT and $J
/// extracted beside it.
/// </summary>
internal sealed class TestVolume
{
    public static readonly DateTime T0 = new(2026, 3, 14, 13, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The six-hour window contains Report (+1 h), Budget (+2 h) and TempFile (+3 h); Notes is ten
    /// days earlier and falls outside.
    /// </summary>
    public static readonly TimeWindow Window = new(T0, T0.AddHours(6));
    public const string Report = @"\Users\bob\Documents\report.docx";
    public const string Budget = @"\Users\bob\Documents\budget.xlsx";
    public const string TempFile = @"\Windows\Temp\x.tmp";
    public const string Notes = @"\Users\alice\notes.txt";
    private const long Capacity = 16L * 1024 * 1024;

    /// <summary>
    /// Every test that uses Shared reads the same volume and files, so tests must not modify them.
    /// </summary>
    private static readonly Lazy<TestVolume> s_shared = new(() => new TestVolume());
    public static TestVolume Shared => s_shared.Value;

    public string VolumePath { get; }
    public string MftPath { get; }
    public string UsnPath { get; }
    /// <summary>
    /// The entry and sequence that the encoded journal records refer to, so tests can match events
    /// to MFT records.
    /// </summary>
    public (long Entry, ushort Seq) ReportId { get; private set; }
    public (long Entry, ushort Seq) DocumentsId { get; private set; }

    private TestVolume()
    {
        string dir = TempDir();
        VolumePath = Path.Combine(dir, "volume.img");
        MftPath = Path.Combine(dir, "$MFT");
        UsnPath = Path.Combine(dir, "$J");
        using var image = File.Create(VolumePath);
        using NtfsFileSystem fs = NtfsFileSystem.Format(image, "TEST", Geometry.FromCapacity(Capacity), 0, Capacity / 512);
        // The volume is populated before extraction, so the copied $MFT and $J include the test
        // files and journal.
        Populate(fs);
        Extract(fs, @"$MFT::$DATA", MftPath);
        Extract(fs, @"$Extend\$UsnJrnl:$J", UsnPath);
    }

    public static string TempDir()
    {
        // Each call gives a new directory, so tests never share output paths.
        string dir = Path.Combine(Path.GetTempPath(), "britenotest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes a disk holding one MBR partition with the test volume; a VHD when asked.</summary>
    public static void WritePartitionedDisk(string path, bool vhd)
    {
        using var file = File.Create(path);
        using VirtualDisk disk = vhd
            ? DiscUtils.Vhd.Disk.InitializeDynamic(file, Ownership.None, Capacity)
            : DiscUtils.Raw.Disk.Initialize(file, Ownership.None, Capacity);
        // Writes an MBR with one NTFS-typed partition; the first logical volume below is that
        // partition.
        BiosPartitionTable.Initialize(disk, WellKnownPartitionType.WindowsNtfs);
        using NtfsFileSystem fs = NtfsFileSystem.Format(new VolumeManager(disk).GetLogicalVolumes()[0], "TEST");
        // The file ids are not kept here; only the shared volume records them.
        new Builder(fs).Populate();
    }

    private void Populate(NtfsFileSystem fs)
    {
        var builder = new Builder(fs);
        builder.Populate();
        ReportId = builder.ReportId;
        DocumentsId = builder.DocumentsId;
    }

    private static void Extract(NtfsFileSystem fs, string stream, string path)
    {
        using SparseStream source = fs.OpenFile(stream, FileMode.Open, FileAccess.Read);
        using var target = File.Create(path);
        source.CopyTo(target);
    }

    private sealed class Builder(NtfsFileSystem fs)
    {
        public (long Entry, ushort Seq) ReportId { get; private set; }
        public (long Entry, ushort Seq) DocumentsId { get; private set; }

        public void Populate()
        {
            AddFile(Report, T0.AddHours(1), 5000);
            AddFile(Budget, T0.AddHours(2), 300);
            AddFile(TempFile, T0.AddHours(3), 100);
            AddFile(Notes, T0.AddDays(-10), 10);
            // GetFileId returns the 64-bit file reference, which Frn.Split divides into entry and
            // sequence.
            ReportId = Frn.Split((ulong)fs.GetFileId(Report));
            DocumentsId = Frn.Split((ulong)fs.GetFileId(@"\Users\bob\Documents"));
            (long notesEntry, ushort notesSeq) = Frn.Split((ulong)fs.GetFileId(Notes));
            (long aliceEntry, ushort aliceSeq) = Frn.Split((ulong)fs.GetFileId(@"\Users\alice"));

            using var journal = new MemoryStream();
            // This record matches the file's live entry and sequence.
            journal.Write(UsnV2(ReportId.Entry, ReportId.Seq, DocumentsId.Entry, DocumentsId.Seq,
                "report.docx", T0.AddHours(1), 0x8000_0100));
            // The slot's earlier occupant: same entry, an older sequence.
            journal.Write(UsnV2(ReportId.Entry, (ushort)(ReportId.Seq + 1), DocumentsId.Entry, DocumentsId.Seq,
                "old_report.docx", T0.AddMinutes(30), 0x8000_0200));
            journal.Write(UsnV2(notesEntry, notesSeq, aliceEntry, aliceSeq, "notes.txt", T0.AddDays(-10), 0x2));
            using SparseStream j = fs.OpenFile(@"$Extend\$UsnJrnl:$J", FileMode.Create, FileAccess.ReadWrite);
            journal.WriteTo(j);
        }

        private void AddFile(string path, DateTime time, int size)
        {
            // Path.GetDirectoryName would not split at a backslash off Windows.
            string dir = path[..path.LastIndexOf('\\')];
            if (!fs.DirectoryExists(dir))
                fs.CreateDirectory(dir);
            using (SparseStream f = fs.OpenFile(path, FileMode.Create, FileAccess.ReadWrite))
                f.Write(new byte[size]);
            // All four $STANDARD_INFORMATION times are set to the given instant, so a file is
            // either fully inside or fully outside a window.
            fs.SetFileStandardInformation(path, new WindowsFileInformation
            {
                CreationTime = time, LastWriteTime = time, ChangeTime = time, LastAccessTime = time,
                FileAttributes = FileAttributes.Archive,
            });
        }
    }

    /// <summary>One USN_RECORD_V2, padded to 8 bytes.</summary>
    public static byte[] UsnV2(long entry, ushort seq, long parent, ushort parentSeq, string name, DateTime time, uint reason)
    {
        byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(name);
        // The fixed part is 60 bytes and the name is rounded up to 8. For example, "report.docx"
        // is 22 bytes, 60 + 22 = 82, rounded to 88.
        var rec = new byte[(60 + nameBytes.Length + 7) & ~7];
        BitConverter.TryWriteBytes(rec.AsSpan(0), rec.Length);
        BitConverter.TryWriteBytes(rec.AsSpan(4), (ushort)2);
        // The header fields are: length, major version 2, file reference at 8, parent reference at
        // 16, USN at 24 left zero, timestamp at 32, and reason at 40.
        BitConverter.TryWriteBytes(rec.AsSpan(8), Frn.Pack(entry, seq));
        BitConverter.TryWriteBytes(rec.AsSpan(16), Frn.Pack(parent, parentSeq));
        BitConverter.TryWriteBytes(rec.AsSpan(32), time.ToFileTimeUtc());
        BitConverter.TryWriteBytes(rec.AsSpan(40), reason);
        // 0x20 is the archive attribute; name length and offset come next.
        BitConverter.TryWriteBytes(rec.AsSpan(52), 0x20u);
        BitConverter.TryWriteBytes(rec.AsSpan(56), (ushort)nameBytes.Length);
        BitConverter.TryWriteBytes(rec.AsSpan(58), (ushort)60);
        nameBytes.CopyTo(rec, 60);
        return rec;
    }
}
