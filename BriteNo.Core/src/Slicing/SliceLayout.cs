/*
 * The two slicing layouts offered: position-preserving or compact.
 */
namespace BriteNo.Core.Slicing;

public enum SliceLayout
{
    PositionPreserving,
    Compact,
}
