/*
 * Supplies raw artifact streams: the MFT, and the USN journal when present.
 */
namespace BriteNo.Core.Sources;

public interface IArtifactProvider
{
    Stream OpenMft();

    Stream OpenUsnJ();

    bool HasUsnJournal { get; }
}
