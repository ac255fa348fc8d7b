/*
 * Lists the available shadow copies as ShadowCopyInfo entries.
 */
namespace BriteNo.Core.Vss;

public interface IShadowCopyEnumerator
{
    IReadOnlyList<ShadowCopyInfo> Enumerate();
}
