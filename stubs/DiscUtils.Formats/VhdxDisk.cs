// Stand-in: DiscUtils.Vhdx is not served here. This plain class only lets ImageArtifactProvider
// compile and register the namespace's assembly; it holds no disk format, so VHDX containers are
// not recognised.
namespace DiscUtils.Vhdx;

public sealed class Disk
{
}
