/*
 * Builds small MFTs with Records.Index, then checks the paths PathResolver gives.
 * ResolvesPathsFromTheRoot covers the root, a file with several names and a record with no names.
 * BrokenChainsResolveAsOrphans covers parent chains that end in a missing entry, a stale sequence
 * or a loop. In each case the path becomes an orphan path that keeps whatever names were
 * collected.
 */
using BriteNo.Core.Mft;

namespace BriteNo.Core.Tests;

public class PathResolverTests
{
    [Fact]
    public void ResolvesPathsFromTheRoot()
    {
        MftIndex idx = Records.Index(
            Records.Root(),
            (30, Records.Directory(2, Records.Name("Users", 5, 5))),
            (40, Records.File(1, null,
                Records.Name("REPORT~1.DOC", 30, 2, 2),
                Records.Name("report.docx", 30, 2, 1),
                Records.Name("link.docx", 5, 5, 0))),
            (41, Records.File(1, null)));
        var resolver = new PathResolver(idx);
        idx.TryGet(5, out MftRecord? root);
        idx.TryGet(40, out MftRecord? file);
        idx.TryGet(41, out MftRecord? nameless);

        // The root's own name "." is not expected in the result; the root resolves to a single
        // backslash.
        Assert.Equal(new ResolvedPath("\\", false), resolver.ResolvePrimary(root!));
        // Each of the other names resolves, in record order: one name under \Users and one hard
        // link directly under the root.
        Assert.Equal(
            new[] { new ResolvedPath(@"\Users\report.docx", false), new ResolvedPath(@"\link.docx", false) },
            resolver.ResolveAll(file!));
        // A record with no $FILE_NAME still gets a primary path built from its entry number, but
        // ResolveAll gives nothing for it.
        Assert.Equal(new ResolvedPath(@"\$NoName\41", false), resolver.ResolvePrimary(nameless!));
        Assert.Empty(resolver.ResolveAll(nameless!));
    }

    [Fact]
    public void BrokenChainsResolveAsOrphans()
    {
        MftIndex idx = Records.Index(
            Records.Root(),
            (30, Records.Directory(2, Records.Name("docs", 31, 1))),
            (31, Records.Directory(1, Records.Name("gone", 99, 1))),
            (32, Records.Directory(1, Records.Name("loopA", 33, 1))),
            (33, Records.Directory(1, Records.Name("loopB", 32, 1))),
            (40, Records.File(1, null, Records.Name("missing.txt", 77))),
            (41, Records.File(1, null, Records.Name("reused.txt", 30, 1))),
            (42, Records.File(1, null, Records.Name("deep.txt", 30, 2))),
            (43, Records.File(1, null, Records.Name("loop.txt", 32, 1))));
        var resolver = new PathResolver(idx);

        // Names gathered before the break stay in the path. For example, 42 gives deep.txt, docs,
        // gone, and then 99 is missing, so the result is \$Orphan\gone\docs\deep.txt.
        string[] expected =
        [
            @"\$Orphan\missing.txt",
            @"\$Orphan\reused.txt",
            @"\$Orphan\gone\docs\deep.txt",
            @"\$Orphan\loopB\loopA\loop.txt",
        ];
        Assert.Equal(expected, new long[] { 40, 41, 42, 43 }.Select(e =>
        {
            idx.TryGet(e, out MftRecord? r);
            ResolvedPath p = resolver.ResolvePrimary(r!);
            Assert.True(p.IsOrphan);
            return p.Path;
        }));
    }
}
