using System.Collections.Generic;

namespace BriteNo.Core.Slicing;

/// <summary>
/// The filter a Slice Export is narrowed by — the time window plus the optional
/// narrowing dimensions. <see cref="Window"/> is the only required part; every
/// other dimension is opt-in ("all" by default).
/// </summary>
public sealed record ExportFilter
{
    /// <summary>
    /// The positional record constructor is written out by hand. Parameter names match the property
    /// names so named arguments and the Deconstruct shape stay in step. Only Window has no default.
    /// </summary>
    public ExportFilter(
        TimeWindow Window,
        IReadOnlySet<string>? IncludeExtensions = null,
        IReadOnlySet<string>? ExcludeExtensions = null,
        IReadOnlyList<string>? ExcludePathPrefixes = null,
        IReadOnlyList<string>? IncludePathPrefixes = null,
        string? FilenameContains = null)
    {
        // Sets are stored as given, not copied. A caller that later mutates a backing collection
        // changes the filter.
        this.Window = Window;
        this.IncludeExtensions = IncludeExtensions;
        this.ExcludeExtensions = ExcludeExtensions;
        this.ExcludePathPrefixes = ExcludePathPrefixes;
        this.IncludePathPrefixes = IncludePathPrefixes;
        this.FilenameContains = FilenameContains;
    }

    /// <summary>The time window. The only required dimension.</summary>
    public TimeWindow Window { get; init; }

    /// <summary>Keep only records with one of these extensions — or null for all.</summary>
    public IReadOnlySet<string>? IncludeExtensions { get; init; }

    /// <summary>Drop records with one of these extensions — or null for none dropped.</summary>
    public IReadOnlySet<string>? ExcludeExtensions { get; init; }

    /// <summary>Drop records whose resolved path starts with one of these — or null for none.</summary>
    public IReadOnlyList<string>? ExcludePathPrefixes { get; init; }

    /// <summary>When set, keep only records whose path starts with one of these — or null for all.</summary>
    public IReadOnlyList<string>? IncludePathPrefixes { get; init; }

    /// <summary>Case-insensitive substring match on each record's <i>primary</i> filename — or null for no filter.</summary>
    public string? FilenameContains { get; init; }

    /// <summary>
    /// Out-parameter order mirrors the constructor order. Positional deconstruction depends on it,
    /// so reorder both together or neither.
    /// </summary>
    public void Deconstruct(
        out TimeWindow Window,
        out IReadOnlySet<string>? IncludeExtensions,
        out IReadOnlySet<string>? ExcludeExtensions,
        out IReadOnlyList<string>? ExcludePathPrefixes,
        out IReadOnlyList<string>? IncludePathPrefixes,
        out string? FilenameContains)
    {
        Window = this.Window;
        IncludeExtensions = this.IncludeExtensions;
        ExcludeExtensions = this.ExcludeExtensions;
        ExcludePathPrefixes = this.ExcludePathPrefixes;
        IncludePathPrefixes = this.IncludePathPrefixes;
        FilenameContains = this.FilenameContains;
    }
}
