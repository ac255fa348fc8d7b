/*
 * Opens the DiscUtils test volume through the image and volume providers. It checks that each
 * finds the $MFT and $J streams, runs a full SliceEngine pass on the bare volume, and tests
 * CimDateTime parsing, including malformed strings.
 */
using BriteNo.Core.Mft;
using BriteNo.Core.Sources;
using BriteNo.Core.Vss;

namespace BriteNo.Core.Tests;

public class SourceTests
{
    private static void AssertOpensTestVolume(string image)
    {
        using var provider = new ImageArtifactProvider(image);
        Assert.True(provider.HasUsnJournal);
        using Stream mft = provider.OpenMft();
        Assert.Equal(1024, MftLayout.DetectRecordSize(mft));
        using Stream usn = provider.OpenUsnJ();
        // The journal on the test volume holds the three USN records that TestVolume encodes.
        Assert.Equal(3, new Usn.RawUsnReader(usn).Enumerate().Count());
    }

    [Fact]
    public void ImageProviderFindsNtfsInPartitionedAndBareImages()
    {
        string image = Path.Combine(TestVolume.TempDir(), "disk.img");
        // A raw disk with an MBR partition table, so the provider has to locate the NTFS partition
        // inside it.
        TestVolume.WritePartitionedDisk(image, vhd: false);

        AssertOpensTestVolume(image);
        AssertOpensTestVolume(TestVolume.Shared.VolumePath);
    }

    [Fact]
    public void ImageProviderRejectsAFileWithoutNtfs()
    {
        string image = Path.Combine(TestVolume.TempDir(), "junk.img");
        // One MiB of a repeating byte pattern with no NTFS boot sector.
        File.WriteAllBytes(image, Enumerable.Range(0, 1 << 20).Select(i => (byte)(i * 7)).ToArray());

        Assert.Throws<InvalidDataException>(() => new ImageArtifactProvider(image));
        Assert.Throws<FileNotFoundException>(() => new ImageArtifactProvider(image + ".missing"));
    }

    [Fact]
    public void VolumeProviderSlicesABareVolume()
    {
        using var provider = new VolumeArtifactProvider(TestVolume.Shared.VolumePath);

        SliceResult result = SliceEngine.Slice(provider, TestVolume.Window, TestVolume.TempDir(), sourceKind: "volume");

        Assert.True(result.Verification.Ok, string.Join("; ", result.Verification.Failures));
        Assert.NotNull(result.UsnSlicePath);
        // An extracted $MFT file is not a volume, so the volume provider rejects it.
        Assert.Throws<InvalidDataException>(() => new VolumeArtifactProvider(TestVolume.Shared.MftPath));
    }

    [Fact]
    public void CimDateTimeParsesTheInstantAndRejectsMalformedValues()
    {
        // The value is yyyyMMddHHmmss, then six fractional digits, then a sign and a three-digit
        // offset in minutes. Here +060 means one hour ahead of UTC, so 09:30:05 local is 08:30:05
        // UTC, and .123456 s adds 1,234,560 ticks.
        DateTimeOffset parsed = CimDateTime.Parse("20260714093005.123456+060");

        Assert.Equal(new DateTime(2026, 7, 14, 8, 30, 5, DateTimeKind.Utc).AddTicks(1234560), parsed.UtcDateTime);
        Assert.Equal(TimeSpan.FromHours(1), parsed.Offset);
        // The bad values are: empty, a two-digit offset, a comma as separator, a bad sign, a
        // non-digit in the time, and month 13.
        foreach (string bad in new[] { "", "20260714093005.123456+06", "20260714093005,123456+060",
                     "20260714093005.123456*060", "2026071409300x.123456+060", "20261314093005.123456+060" })
            Assert.Throws<FormatException>(() => CimDateTime.Parse(bad));
    }
}
