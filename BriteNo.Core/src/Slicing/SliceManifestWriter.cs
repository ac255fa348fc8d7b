/*
 * Serializes a SliceManifest to JSON, either into a file it creates or overwrites or into a
 * caller's stream, with one shared set of options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace BriteNo.Core.Slicing;

public static class SliceManifestWriter
{
    /// <summary>
    /// Output is indented camelCase, and null properties are left out.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static void Write(SliceManifest manifest, string path)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(path);
        // FileMode.Create truncates an existing file, and FileShare.None blocks other opens until
        // writing ends.
        using var fs = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None);
        Write(manifest, fs);
    }

    public static void Write(SliceManifest manifest, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(stream);
        JsonSerializer.Serialize(stream, manifest, Options);
    }
}
