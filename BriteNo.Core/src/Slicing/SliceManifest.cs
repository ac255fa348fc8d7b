/*
 * Assembles a provenance record for one slice export from a SliceResult and an ExportFilter: tool
 * name and version, generation time, source, time window, record size, MFT counts with
 * verification, the optional USN slice and the filters. Timestamps become round-trip "o" strings,
 * and extension lists are sorted ordinally so equal filters always produce equal manifests.
 */
using System.Globalization;
using System.Reflection;

namespace BriteNo.Core.Slicing;

/// <summary>
/// Documents a produced slice. Consumers do not need this to read the
/// slice (it is self-describing), but carry it for provenance and integrity audit.
/// </summary>
public sealed record SliceManifest(
    string Tool,
    string ToolVersion,
    string GeneratedUtc,
    SliceManifest.SourceInfo Source,
    SliceManifest.WindowInfo Window,
    int RecordSize,
    SliceManifest.MftInfo Mft,
    SliceManifest.UsnInfo? Usn,
    SliceManifest.FiltersInfo Filters)
{
    /// <summary>Resolves the running tool version from assembly metadata.</summary>
    public static string ResolveToolVersion()
    {
        // GetEntryAssembly can return null, for example when called from unmanaged code, so the
        // executing assembly is the fallback.
        Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        string? info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The informational version is preferred, then the file version, then the literal
        // "unknown", so the result is never null or blank.
        if (!string.IsNullOrWhiteSpace(info)) return info;
        string? file = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        if (!string.IsNullOrWhiteSpace(file)) return file;
        return "unknown";
    }

    public static SliceManifest Build(
        SliceResult result,
        int recordSize,
        string sourceLabel,
        string sourceKind,
        ExportFilter filter,
        DateTime generatedUtc)
    {
        var window = new WindowInfo(filter.Window.FromUtc.ToString("o"), filter.Window.ToUtc.ToString("o"));
        var verification = new VerificationInfo(result.Verification.Ok, result.Verification.Failures);
        var mft = new MftInfo(result.MftSlicePath, result.SourceRecordCount, result.RetainedCount, verification);
        // The USN section is null whenever no USN slice path was produced.
        UsnInfo? usn = result.UsnSlicePath is null ? null : new UsnInfo(result.UsnSlicePath);

        string mode;
        IReadOnlyList<string> extensions;
        // Include takes precedence: with include {".txt"} and exclude {".log"}, the mode is
        // "include" and only [".txt"] is recorded. Null and empty lists both fall through.
        if (filter.IncludeExtensions is { Count: > 0 })
        {
            mode = "include";
            // Ordinal order is case-sensitive, so {".zip", ".Doc"} becomes [".Doc", ".zip"].
            extensions = filter.IncludeExtensions.OrderBy(e => e, StringComparer.Ordinal).ToList();
        }
        else if (filter.ExcludeExtensions is { Count: > 0 })
        {
            mode = "exclude";
            extensions = filter.ExcludeExtensions.OrderBy(e => e, StringComparer.Ordinal).ToList();
        }
        else
        {
            mode = "none";
            extensions = Array.Empty<string>();
        }

        // Path prefixes are copied in their given order, without sorting; a null or empty list
        // yields an empty array.
        IReadOnlyList<string> excluded = filter.ExcludePathPrefixes is { Count: > 0 }
            ? filter.ExcludePathPrefixes.ToList()
            : Array.Empty<string>();

        var filters = new FiltersInfo(mode, extensions, excluded);

        return new SliceManifest(
            "BriteNo",
            ResolveToolVersion(),
            generatedUtc.ToString("o", CultureInfo.InvariantCulture),
            new SourceInfo(sourceLabel, sourceKind),
            window,
            recordSize,
            mft,
            usn,
            filters);
    }

    public sealed record SourceInfo(string Label, string Kind);

    public sealed record WindowInfo(string FromUtc, string ToUtc);

    public sealed record MftInfo(string SlicePath, int SourceRecordCount, int RetainedCount, VerificationInfo Verification);

    public sealed record UsnInfo(string SlicePath);

    public sealed record VerificationInfo(bool Ok, IReadOnlyList<string> Failures);

    public sealed record FiltersInfo(string ExtensionMode, IReadOnlyList<string> Extensions, IReadOnlyList<string> ExcludedPaths);
}
