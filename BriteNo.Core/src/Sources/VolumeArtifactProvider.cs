using DiscUtils.Ntfs;

namespace BriteNo.Core.Sources;

/// <summary>
/// Provider over an NTFS volume read as a whole: a live volume's device path (<c>\\.\C:</c>, which
/// needs Administrator) or a bare volume image file. The volume is read through DiscUtils and is
/// never written.
/// </summary>
public sealed class VolumeArtifactProvider : IArtifactProvider, IDisposable
{
    private readonly FileStream _volume;
    private readonly NtfsFileSystem _ntfs;
    private readonly bool _hasUsnJournal;
    private bool _disposed;

    /// <exception cref="FileNotFoundException">The path does not exist.</exception>
    /// <exception cref="UnauthorizedAccessException">A live volume was opened without Administrator.</exception>
    /// <exception cref="InvalidDataException">The volume holds no NTFS file system.</exception>
    public VolumeArtifactProvider(string volumePath)
    {
        // FileShare.ReadWrite, because a mounted volume stays open for writing by the system.
        _volume = new FileStream(volumePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            if (!NtfsFileSystem.Detect(_volume))
                throw new InvalidDataException($"'{volumePath}' holds no NTFS volume.");
            _volume.Position = 0;
            _ntfs = new NtfsFileSystem(_volume);
            _hasUsnJournal = _ntfs.Exists(ImageArtifactProvider.UsnJournalPath);
        }
        catch
        {
            _volume.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public bool HasUsnJournal => _hasUsnJournal;

    /// <inheritdoc />
    public Stream OpenMft()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _ntfs.OpenFile(ImageArtifactProvider.MftDataPath, FileMode.Open, FileAccess.Read);
    }

    /// <inheritdoc />
    public Stream OpenUsnJ()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_hasUsnJournal)
            throw new InvalidOperationException("Source has no USN journal");
        return _ntfs.OpenFile(ImageArtifactProvider.UsnJournalPath, FileMode.Open, FileAccess.Read);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _ntfs.Dispose();
        _volume.Dispose();
    }
}
