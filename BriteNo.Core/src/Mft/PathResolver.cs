namespace BriteNo.Core.Mft;

/// <summary>A full path from the volume root, and whether its parent chain broke on the way up.</summary>
public readonly record struct ResolvedPath(string Path, bool IsOrphan);

/// <summary>
/// Builds full paths ("\Users\bob\report.docx") by walking each name's parent chain up to the root
/// directory, entry 5. A chain breaks when a parent is not in the index, carries another sequence
/// number than the name refers to, or loops; the path is then "\$Orphan\" followed by the names
/// below the break.
/// </summary>
public sealed class PathResolver
{
    private const long RootEntry = 5;
    private const byte DosNamespace = 2;

    private readonly MftIndex _idx;

    public PathResolver(MftIndex idx)
    {
        ArgumentNullException.ThrowIfNull(idx);
        _idx = idx;
    }

    /// <summary>The path of the record's primary name; "\$NoName\&lt;entry&gt;" when it has none.</summary>
    public ResolvedPath ResolvePrimary(MftRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        FileName? primary = record.PrimaryName();
        return primary is { } name
            ? Resolve(record, name)
            : new ResolvedPath($"\\$NoName\\{record.EntryNumber}", false);
    }

    /// <summary>
    /// One path per name, the primary first; DOS-only short names are left out. Empty when the
    /// record has no name.
    /// </summary>
    public IReadOnlyList<ResolvedPath> ResolveAll(MftRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var paths = new List<ResolvedPath>();
        if (record.PrimaryName() is not { } primary)
            return paths;
        paths.Add(Resolve(record, primary));
        bool primarySkipped = false;
        foreach (FileName name in record.FileNames)
        {
            // The primary's own attribute is passed over once; an identical hard link after it
            // still counts.
            if (!primarySkipped && name == primary)
            {
                primarySkipped = true;
                continue;
            }
            if (name.Namespace != DosNamespace)
                paths.Add(Resolve(record, name));
        }
        return paths;
    }

    private ResolvedPath Resolve(MftRecord record, FileName name)
    {
        if (record.EntryNumber == RootEntry)
            return new ResolvedPath("\\", false);

        var parts = new List<string> { name.Name };
        var visited = new HashSet<long> { record.EntryNumber };
        long parent = name.ParentEntry;
        ushort parentSeq = name.ParentSequence;
        while (true)
        {
            if (!visited.Add(parent)
                || !_idx.TryGet(parent, out MftRecord? dir)
                || dir.SequenceNumber != parentSeq)
                return Join("\\$Orphan\\", parts, true);
            if (parent == RootEntry)
                return Join("\\", parts, false);
            // A directory without a name cannot carry the chain further up.
            if (dir.PrimaryName() is not { } dirName)
                return Join("\\$Orphan\\", parts, true);
            parts.Add(dirName.Name);
            parent = dirName.ParentEntry;
            parentSeq = dirName.ParentSequence;
        }
    }

    private static ResolvedPath Join(string prefix, List<string> leafFirst, bool orphan)
    {
        leafFirst.Reverse();
        return new ResolvedPath(prefix + string.Join('\\', leafFirst), orphan);
    }
}
