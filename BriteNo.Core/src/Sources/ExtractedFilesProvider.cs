namespace BriteNo.Core.Sources;

/// <summary>
/// Provider over artifact files already extracted to disk. Each <see cref="OpenMft"/>/<see cref="OpenUsnJ"/>
/// call opens a new read-only stream that the caller owns.
/// </summary>
public sealed class ExtractedFilesProvider : IArtifactProvider
{
    private readonly string _mftPath;
    private readonly string? _usnPath;

    /// <summary>Throws <see cref="FileNotFoundException"/> if the MFT is missing; USN path is optional.</summary>
    public ExtractedFilesProvider(string mftPath, string? usnPath)
    {
        // Both paths are checked now so a missing file fails at construction rather than at the
        // first Open call.
        if (!File.Exists(mftPath))
            throw new FileNotFoundException("MFT not found", mftPath);
        if (usnPath is not null && !File.Exists(usnPath))
            throw new FileNotFoundException("USN journal not found", usnPath);

        _mftPath = mftPath;
        _usnPath = usnPath;
    }

    public bool HasUsnJournal => _usnPath is not null;

    /// <summary>
    /// FileShare.Read lets several streams from this provider be open on the same file at once.
    /// </summary>
    public Stream OpenMft() => new FileStream(_mftPath, FileMode.Open, FileAccess.Read, FileShare.Read);

    public Stream OpenUsnJ()
        => _usnPath is not null
            ? new FileStream(_usnPath, FileMode.Open, FileAccess.Read, FileShare.Read)
            : throw new InvalidOperationException("Source has no USN journal");
}
