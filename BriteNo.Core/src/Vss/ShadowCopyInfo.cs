using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;

namespace BriteNo.Core.Vss;

/// <summary>
/// One Volume Shadow Copy as Win32_ShadowCopy describes it — the snapshot identity and the
/// producer-confirmed tamper evidence the "restore the original" ladder reads from a manifest.
/// A plain record; no handles, no OS calls.
/// </summary>
public sealed record ShadowCopyInfo(
    /// <summary>The shadow-copy id in WMI's braced form, e.g. <c>{8e4b...}</c>.</summary>
    string Id,

    /// <summary>The snapshot's object path — the device root the snapshot is read from.</summary>
    string DeviceObject,

    /// <summary>The live volume the snapshot was taken from, captured verbatim (e.g. <c>\\?\Volume{...}\</c>).</summary>
    string OriginalVolume,

    /// <summary>
    /// The snapshot tick as a UTC instant — the tamper-evidence anchor a manifest records when
    /// the original volume itself has been overwritten; <see cref="System.DateTimeOffset.MinValue"/>
    /// when the producer's value was unparseable.
    /// </summary>
    DateTimeOffset CreatedUtc)
{
    /// <summary>
    /// A picker label — the snapshot instant as the producer reported it (in its own offset),
    /// formatted invariantly, plus the source volume, e.g. <c>2026-07-14 09:30 · \\?\Volume{…}\</c>.
    /// The full instant — and the original offset — stay on <see cref="CreatedUtc"/>.
    /// </summary>
    public string Display =>
        CreatedUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
        + " · " + OriginalVolume;
}

/// <summary>
/// Enumerates the host's live Volume Shadow Copies through the <c>root\cimv2</c>
/// <c>Win32_ShadowCopy</c> WMI class — Windows-only, no PowerShell dependency, and no write API
/// anywhere in it (enumeration only reads).
/// Binding-tier code on the live path: it needs real Windows + an administrator token + the
/// Volume Shadow Copy service to exercise, so it stays thin by design.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WmiShadowCopyEnumerator : IShadowCopyEnumerator
{
    // The three producer fields the ladder needs, plus the canonical id. Win32_ShadowCopy is the
    // fixed root\cimv2 inventory of OS shadow copies — every Windows host has one (optionally none).
    private const string Query = "SELECT ID, DeviceObject, VolumeName, InstallDate FROM Win32_ShadowCopy";

    /// <inheritdoc />
    /// <exception cref="UnauthorizedAccessException">
    /// The Management API reports elevation is required — enumerating shadow copies needs an
    /// administrator token.
    /// </exception>
    /// <exception cref="IOException">The WMI query or the Volume Shadow Copy service failed.</exception>
    public IReadOnlyList<ShadowCopyInfo> Enumerate()
    {
        try
        {
            var snapshots = new List<ShadowCopyInfo>();
            using var searcher = new System.Management.ManagementObjectSearcher(Query);
            using var results = searcher.Get();

            foreach (System.Management.ManagementBaseObject snapshot in results)
            {
                // Each WMI row holds a COM object, so it is disposed as soon as it is mapped
                // instead of waiting for finalization.
                using (snapshot)
                {
                    var mapped = TryMap(snapshot);
                    if (mapped is not null) snapshots.Add(mapped);
                }
            }

            // Most recent first — by the producer's InstallDate.
            snapshots.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
            return snapshots;
        }
        catch (System.Management.ManagementException ex) when (IsElevationFailure(ex))
        {
            throw AccessDenied(ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw AccessDenied(ex);
        }
        catch (System.Management.ManagementException ex)
        {
            throw new IOException(
                "Enumerating Volume Shadow Copies via WMI (Win32_ShadowCopy) failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// WMI's codes <c>AccessDenied</c>, <c>InvalidNamespace</c> and <c>ProviderLoadFailure</c>,
    /// or an "Initialization failure" message, are treated as what a non-elevated caller sees on this class.
    /// </summary>
    private static bool IsElevationFailure(System.Management.ManagementException ex)
    {
        var code = ex.ErrorCode;
        // A non-elevated caller does not always get AccessDenied. These other codes and the
        // message text are mapped to the same elevation error.
        return code is System.Management.ManagementStatus.AccessDenied
                   or System.Management.ManagementStatus.InvalidNamespace
                   or System.Management.ManagementStatus.ProviderLoadFailure
               || (ex.Message?.Contains("Initialization failure", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// Maps one <c>Win32_ShadowCopy</c> row, or null when the required <c>DeviceObject</c> is
    /// absent — a snapshot with no readable device object cannot back a volume, and the list
    /// must not carry entries the ladder can never select. A missing or unparseable
    /// InstallDate degrades to <see cref="DateTimeOffset.MinValue"/> rather than failing the
    /// enumeration.
    /// </summary>
    private static ShadowCopyInfo? TryMap(System.Management.ManagementBaseObject mo)
    {
        var deviceObject = mo["DeviceObject"]?.ToString();
        // Both null and empty count as absent, so a row whose DeviceObject is an empty string is
        // dropped too.
        if (string.IsNullOrEmpty(deviceObject)) return null;

        // A missing ID or VolumeName becomes an empty string rather than dropping the row; only
        // DeviceObject is required.
        var id = mo["ID"]?.ToString() ?? string.Empty;
        var volume = mo["VolumeName"]?.ToString() ?? string.Empty;

        var created = DateTimeOffset.MinValue;
        var installDate = mo["InstallDate"]?.ToString();
        // A null or empty InstallDate skips parsing and leaves MinValue, the same result as a
        // malformed one.
        if (!string.IsNullOrEmpty(installDate))
        {
            try
            {
                created = CimDateTime.Parse(installDate);
            }
            catch (FormatException)
            {
                created = DateTimeOffset.MinValue;
            }
        }

        return new ShadowCopyInfo(id, deviceObject, volume, created);
    }

    private static UnauthorizedAccessException AccessDenied(Exception inner) =>
        new("Enumerating shadow copies requires Administrator — run elevated.", inner);
}
