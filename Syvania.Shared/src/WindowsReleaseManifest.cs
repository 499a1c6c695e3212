/*
 * Immutable record describing one published Windows installer release: product, channel, version,
 * publish time, installer file details, download path and notes.
 */
namespace Syvania.Shared.Updates;

/// <summary>
/// Trailing parameters have defaults, so callers may omit the mandatory flag, minimum supported
/// version and manual-package fields.
/// </summary>
public sealed record WindowsReleaseManifest(
    string Product,
    string Channel,
    string Version,
    DateTimeOffset PublishedAtUtc,
    string InstallerFileName,
    long InstallerSizeBytes,
    string Sha256,
    string DownloadPath,
    IReadOnlyList<string> ReleaseNotes,
    bool IsMandatory = false,
    string MinimumSupportedVersion = "0.0.0",
    string ManualPackageFileName = "",
    long ManualPackageSizeBytes = 0,
    string ManualPackageSha256 = "");
