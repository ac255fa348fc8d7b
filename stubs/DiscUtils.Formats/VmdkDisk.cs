// Stand-in: DiscUtils.Vmdk is not served here. This plain class only lets ImageArtifactProvider
// compile and register the namespace's assembly; it holds no disk format, so VMDK containers are
// not recognised.
namespace DiscUtils.Vmdk;

public sealed class Disk
{
}
