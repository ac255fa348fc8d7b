using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Raw;
using DiscUtils.Setup;
using DiscUtils.Streams;
using DiscUtils.Vhd;
using DiscUtils.Vhdx;
using DiscUtils.Vmdk;

namespace BriteNo.Core.Sources;

/// <summary>
/// Provider over a disk image. Opens a raw (<c>dd</c>) disk image, VHD, VHDX, or VMDK through
/// DiscUtils and reads artifacts from the first NTFS volume inside it through managed streams.
/// </summary>
public sealed class ImageArtifactProvider : IArtifactProvider, IDisposable
{
    /// <summary>
    /// Named-stream path within the volume; the journal's data lives in the $J stream of $UsnJrnl.
    /// </summary>
    internal const string UsnJournalPath = @"$Extend\$UsnJrnl:$J";
    internal const string MftDataPath = @"$MFT::$DATA";

    private static readonly object RegistrationGate = new();
    /// <summary>
    /// Volatile so the unlocked fast-path read sees a registration completed on another thread.
    /// </summary>
    private static volatile bool _formatsRegistered;

    private readonly DiscUtils.VirtualDisk _disk;
    private readonly SparseStream? _partitionStream;
    private readonly NtfsFileSystem _ntfs;
    private readonly bool _hasUsnJournal;
    private bool _disposed;

    /// <summary>Opens <paramref name="imagePath"/> and locates the first NTFS volume inside it.</summary>
    /// <exception cref="ArgumentException"><paramref name="imagePath"/> is null, empty, or whitespace.</exception>
    /// <exception cref="FileNotFoundException">The image does not exist.</exception>
    /// <exception cref="InvalidDataException">
    /// The file is not a recognized image format, or holds no NTFS volume.
    /// </exception>
    public ImageArtifactProvider(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
            throw new ArgumentException("Image path must be provided.", nameof(imagePath));
        if (!File.Exists(imagePath))
            throw new FileNotFoundException("Disk image not found", imagePath);

        // Format assemblies must be registered before OpenDisk, or VHD, VHDX and VMDK files would
        // not be detected.
        EnsureFormatsRegistered();

        DiscUtils.VirtualDisk disk = OpenDisk(imagePath);
        try
        {
            (NtfsFileSystem ntfs, SparseStream? partition) = OpenFirstNtfsVolume(disk, imagePath);
            _ntfs = ntfs;
            _partitionStream = partition;
            _disk = disk;
            // Journal presence is probed once here; OpenUsnJ relies on this cached answer.
            _hasUsnJournal = _ntfs.Exists(UsnJournalPath);
        }
        catch
        {
            // Whatever was opened before the failure is released, filesystem first, disk last.
            _ntfs?.Dispose();
            _partitionStream?.Dispose();
            disk.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public bool HasUsnJournal => _hasUsnJournal;

    /// <inheritdoc />
    public Stream OpenMft()
    {
        ThrowIfDisposed();
        return _ntfs.OpenFile(MftDataPath, FileMode.Open, FileAccess.Read);
    }

    /// <inheritdoc />
    public Stream OpenUsnJ()
    {
        ThrowIfDisposed();
        if (!_hasUsnJournal)
            throw new InvalidOperationException("Source has no USN journal");
        return _ntfs.OpenFile(UsnJournalPath, FileMode.Open, FileAccess.Read);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Disposed in reverse order of opening: filesystem, then the partition stream it reads,
        // then the disk under both.
        _ntfs.Dispose();
        _partitionStream?.Dispose();
        _disk.Dispose();
    }

    /// <summary>
    /// Opens a container through DiscUtils format auto-detection, falling back to a
    /// <see cref="DiscUtils.Raw.Disk"/> over the file for a headerless raw (<c>dd</c>) image. The raw
    /// disk is created with <see cref="Ownership.Dispose"/> so it releases the underlying file.
    /// </summary>
    private static DiscUtils.VirtualDisk OpenDisk(string imagePath)
    {
        DiscUtils.VirtualDisk? container;
        try
        {
            // A null return means no container format matched, which is what sends a dd image to
            // the raw fallback below.
            container = VirtualDisk.OpenDisk(imagePath, FileAccess.Read);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException(
                $"'{imagePath}' is a recognized disk-image container but could not be opened (it may be truncated or corrupt).",
                ex);
        }

        if (container is not null)
            return container;

        // A dd capture carries no container header to detect, so open it as a raw disk.
        var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Ownership.Dispose transfers ownership of the stream to the disk, which disposes the
            // underlying file handle on Dispose.
            return new DiscUtils.Raw.Disk(stream, Ownership.Dispose);
        }
        catch (Exception ex)
        {
            stream.Dispose();
            throw new InvalidDataException(
                $"'{imagePath}' is not a recognized disk image (raw/dd, VHD, VHDX, or VMDK).",
                ex);
        }
    }

    /// <summary>
    /// Tries each detected partition in turn; when the disk has no partitions, treats its whole
    /// content as a bare volume.
    /// </summary>
    private static (NtfsFileSystem, SparseStream?) OpenFirstNtfsVolume(DiscUtils.VirtualDisk disk, string imagePath)
    {
        global::DiscUtils.Partitions.PartitionTable? partitions = disk.Partitions;
        if (partitions is not null && partitions.Count > 0)
        {
            foreach (global::DiscUtils.Partitions.PartitionInfo partition in partitions.Partitions)
            {
                // Every partition that is not NTFS has its stream closed before the next one is
                // tried; the matching stream is returned so Dispose can close it.
                SparseStream volume = partition.Open();
                NtfsFileSystem? ntfs = TryOpenNtfs(volume);
                if (ntfs is not null)
                    return (ntfs, volume);
                volume.Dispose();
            }
        }
        else
        {
            // Disk content is owned by the disk, so no separate stream is returned to dispose.
            NtfsFileSystem? ntfs = TryOpenNtfs(disk.Content);
            if (ntfs is not null)
                return (ntfs, null);
        }

        throw new InvalidDataException(
            $"No NTFS volume was found in '{imagePath}'. The image must contain an NTFS partition or be a bare NTFS volume.");
    }

    /// <summary>
    /// Returns null when the stream does not hold a readable NTFS volume. The stream is rewound
    /// before detection and again before opening.
    /// </summary>
    private static NtfsFileSystem? TryOpenNtfs(System.IO.Stream volume)
    {
        try
        {
            // Rewinding matters because Detect reads from the current position and moves it.
            volume.Position = 0;
            if (!NtfsFileSystem.Detect(volume))
                return null;

            volume.Position = 0;
            return new NtfsFileSystem(volume);
        }
        catch
        {
            return null;
        }
    }

    private static void EnsureFormatsRegistered()
    {
        if (_formatsRegistered)
            return;

        lock (RegistrationGate)
        {
            // Checked again under the lock so two threads racing past the first check register
            // only once.
            if (_formatsRegistered)
                return;

            SetupHelper.RegisterAssembly(typeof(global::DiscUtils.Vhdx.Disk).Assembly);
            SetupHelper.RegisterAssembly(typeof(global::DiscUtils.Vhd.Disk).Assembly);
            SetupHelper.RegisterAssembly(typeof(global::DiscUtils.Vmdk.Disk).Assembly);
            _formatsRegistered = true;
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
