/*
 * Chooses whether a timeline export emits rows per event or per file.
 */
namespace BriteNo.Core.Export;

public enum TimelineProjection
{
    Event,
    RowPerFile,
}
