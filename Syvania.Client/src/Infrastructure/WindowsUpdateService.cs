/*
 * Checks the server for the latest Windows release, remembers what the check found in a small
 * state file, downloads the installer with size and SHA-256 checks, and starts it. The expected
 * order is CheckAsync, which yields a manifest, then DownloadAsync with that manifest, which
 * returns the installer path, then StartInstaller. IsValid gates the manifest both when it is
 * fetched and when it is downloaded. One HttpClient based on the server address serves check and
 * download. Internal release notes go through the session-bound server client instead.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Syvania.Shared.Updates;

namespace Syvania.Client.Infrastructure;

public sealed class WindowsUpdateService : IDisposable
{
    /// <summary>
    /// 750 MiB, 786,432,000 bytes; the limit applies both to the manifest size and to the response
    /// Content-Length.
    /// </summary>
    private const long MaximumInstallerSizeBytes = 750L * 1024 * 1024;

    private readonly HttpClient _httpClient;
    private readonly SyvaniaServerClient _serverClient;

    public WindowsUpdateService(SyvaniaServerClient serverClient)
    {
        _serverClient = serverClient;
        _httpClient = new HttpClient
        {
            BaseAddress = serverClient.ServerAddress,
            Timeout = TimeSpan.FromMinutes(15)
        };
    }

    /// <summary>
    /// Network errors, timeouts and invalid responses come back as a Failed result with a message.
    /// A cancellation the caller requested is not caught and propagates.
    /// </summary>
    public async Task<WindowsUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/updates/windows/latest");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            var release = await response.Content.ReadFromJsonAsync<WindowsReleaseManifest>(cancellationToken);
            if (release is null || !IsValid(release))
                return WindowsUpdateCheckResult.Failed("Der Server hat keine gültigen Update-Informationen geliefert.");

            // A version is newer only by numeric comparison of its part before any '-', so
            // "1.10.0" beats "1.9.0". "1.2" compares lower than "1.2.0", because a missing build
            // part counts below 0.
            var installedVersion = ParseVersion(ProductVersion.Current);
            var availableVersion = ParseVersion(release.Version);
            var isNewer = availableVersion > installedVersion;
            // Written only after a valid manifest arrived; AvailableVersion stays null when the
            // release is not newer.
            await SaveStateAsync(new WindowsUpdateState(DateTimeOffset.UtcNow, isNewer ? release.Version : null), cancellationToken);
            return new WindowsUpdateCheckResult(true, isNewer, release, string.Empty);
        }
        catch (HttpRequestException exception)
        {
            return WindowsUpdateCheckResult.Failed(exception.Message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return WindowsUpdateCheckResult.Failed("Die Update-Prüfung hat zu lange gedauert.");
        }
        catch (NotSupportedException exception)
        {
            return WindowsUpdateCheckResult.Failed(exception.Message);
        }
        catch (InvalidOperationException exception)
        {
            return WindowsUpdateCheckResult.Failed(exception.Message);
        }
    }

    /// <summary>
    /// The state of the last successful check; Empty when none was stored or the file is unreadable.
    /// </summary>
    public async Task<WindowsUpdateState> LoadStateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(StatePath)) return WindowsUpdateState.Empty;
            await using var stream = File.OpenRead(StatePath);
            // A file holding the JSON literal null also yields Empty.
            return await JsonSerializer.DeserializeAsync<WindowsUpdateState>(stream, StateJson, cancellationToken) ?? WindowsUpdateState.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return WindowsUpdateState.Empty;
        }
    }

    /// <summary>
    /// Internal release notes need the signed-in session, so they are read through the server
    /// client rather than this service's anonymous HttpClient. Failures throw.
    /// </summary>
    public Task<InternalReleaseNotesPage> GetInternalReleaseNotesAsync(
        int page,
        int pageSize,
        string releaseChannel,
        CancellationToken cancellationToken = default) =>
        _serverClient.GetInternalReleaseNotesAsync(page, Math.Clamp(pageSize, 1, InternalReleaseNotesPage.MaximumPageSize), releaseChannel, cancellationToken);

    private static string StatePath => Path.Combine(ApplicationPaths.UpdatesFolder, "update-state.json");

    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A state that cannot be written is not an error of the check itself, so it is only skipped.
    /// </summary>
    private static async Task SaveStateAsync(WindowsUpdateState state, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(ApplicationPaths.UpdatesFolder);
            // Writing to a side file and then moving it over the real one keeps the previous state
            // file intact if writing fails midway.
            var temporaryPath = StatePath + ".tmp";
            await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(state, StateJson), cancellationToken);
            File.Move(temporaryPath, StatePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public async Task<string> DownloadAsync(
        WindowsReleaseManifest release,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsValid(release))
            throw new InvalidDataException("Die Update-Informationen sind ungültig.");

        // DownloadPath starts with '/', so it replaces any path of the base address and keeps only
        // its scheme and host. Plain http is accepted only for loopback addresses.
        var downloadUri = new Uri(_httpClient.BaseAddress!, release.DownloadPath);
        if (!string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !downloadUri.IsLoopback)
            throw new InvalidOperationException("Updates dürfen ausschließlich verschlüsselt geladen werden.");

        var destinationFolder = Path.Combine(ApplicationPaths.UpdatesFolder, release.Version);
        Directory.CreateDirectory(destinationFolder);
        // IsValid allows only a bare file name, so the installer stays inside its per-version
        // folder.
        var installerPath = Path.Combine(destinationFolder, release.InstallerFileName);
        var temporaryPath = installerPath + ".part";

        // An installer already present with the expected hash is reused without touching the
        // network.
        if (File.Exists(installerPath) && await HasExpectedHashAsync(installerPath, release.Sha256, cancellationToken))
        {
            progress?.Report(100);
            return installerPath;
        }

        // A leftover partial file would make FileMode.CreateNew below fail.
        if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        using var request = new HttpRequestMessage(HttpMethod.Get, release.DownloadPath);
        // Reading only the headers first lets the body be streamed to disk instead of buffered in
        // memory.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length the manifest size is used, so either way the expected length
        // must equal the published size.
        var expectedLength = response.Content.Headers.ContentLength ?? release.InstallerSizeBytes;
        if (expectedLength <= 0 || expectedLength > MaximumInstallerSizeBytes || expectedLength != release.InstallerSizeBytes)
            throw new InvalidDataException("Die Größe des Update-Pakets stimmt nicht mit der Freigabe überein.");

        try
        {
            long bytesReceived = 0;
            string actualHash;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1024 * 1024];
                // Hashing while writing avoids a second pass over the file. Progress is capped at
                // 99, for example 100,000,000 of 200,000,000 bytes reports 50; 100 is reported
                // only after verification.
                while (await source.ReadAsync(buffer, cancellationToken) is { } read and > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    bytesReceived += read;
                    progress?.Report((int)Math.Clamp(bytesReceived * 100 / expectedLength, 0, 99));
                }

                await destination.FlushAsync(cancellationToken);
                actualHash = Convert.ToHexString(hash.GetHashAndReset());
            }

            // Both checks run after the streams are closed, so the complete file is on disk before
            // it is judged.
            if (bytesReceived != release.InstallerSizeBytes)
                throw new InvalidDataException("Das Update-Paket wurde nicht vollständig übertragen.");
            if (!string.Equals(actualHash, release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("Die Sicherheitsprüfung des Update-Pakets ist fehlgeschlagen.");

            // Only a verified file receives the final installer name.
            File.Move(temporaryPath, installerPath, overwrite: true);
            progress?.Report(100);
            return installerPath;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and rethrows the
            // original exception.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            throw;
        }
    }

    public static void StartInstaller(string installerPath)
    {
        if (!File.Exists(installerPath))
            throw new FileNotFoundException("Das Update-Paket wurde nicht gefunden.", installerPath);

        // The installer is launched through the shell with fixed switches and is not awaited.
        Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/SP- /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
            UseShellExecute = true
        });
    }

    private static bool IsValid(WindowsReleaseManifest release)
    {
        // Requires product "Syvania", the stable channel, a parseable version and a file name
        // without directory parts, such as rejecting "..\x.exe". The size must be within the limit
        // and the SHA-256 exactly 64 hex characters. The path must lie under /downloads/windows/.
        return string.Equals(release.Product, "Syvania", StringComparison.Ordinal)
            && string.Equals(release.Channel, "stable", StringComparison.OrdinalIgnoreCase)
            && Version.TryParse(release.Version, out _)
            && release.InstallerFileName == Path.GetFileName(release.InstallerFileName)
            && release.InstallerSizeBytes is > 0 and <= MaximumInstallerSizeBytes
            && release.Sha256.Length == 64
            && release.Sha256.All(Uri.IsHexDigit)
            && release.DownloadPath.StartsWith("/downloads/windows/", StringComparison.Ordinal);
    }

    private static Version ParseVersion(string value)
    {
        // Anything after the first '-' is dropped, e.g. "2.1.0-rc1" becomes 2.1.0; unparseable
        // text becomes 0.0.
        return Version.TryParse(value.Split('-', 2)[0], out var version)
            ? version
            : new Version(0, 0);
    }

    private static async Task<bool> HasExpectedHashAsync(string path, string expectedHash, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // Compared case-insensitively because ToHexString produces upper case, while the manifest
        // may use lower case.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        return string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the client this service created is disposed; the server client is left to its owner.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}

/// <summary>
/// Release is set and Error empty only when the check succeeded.
/// </summary>
public sealed record WindowsUpdateCheckResult(
    bool IsSuccessful,
    bool IsUpdateAvailable,
    WindowsReleaseManifest? Release,
    string Error)
{
    public static WindowsUpdateCheckResult Failed(string error) => new(false, false, null, error);
}

/// <summary>
/// What the last successful update check found; AvailableVersion is null when no newer release
/// was offered.
/// </summary>
public sealed record WindowsUpdateState(
    DateTimeOffset? LastCheckedUtc,
    string? AvailableVersion)
{
    public static WindowsUpdateState Empty { get; } = new(null, null);
}
