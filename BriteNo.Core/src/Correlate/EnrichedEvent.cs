/*
 * One correlated timeline row: a USN journal change joined with the MFT data for the same file,
 * tagged with the file it came from.
 */
namespace BriteNo.Core.Correlate;

using BriteNo.Core.Mft;

public sealed record EnrichedEvent(
    DateTime Timestamp, uint Reason,
    string FullPath, string FileName, string Extension,
    long EntryNumber, ushort SequenceNumber, long ParentEntry, ushort ParentSequence,
    ulong FileReference,
    bool InMft, bool InUse, bool SeqMatch, bool IsDirectory, long FileSize,
    MacbTimes Si, MacbTimes Fn,
    bool SiLtFn, bool USecZeros,
    string SourceFile);
