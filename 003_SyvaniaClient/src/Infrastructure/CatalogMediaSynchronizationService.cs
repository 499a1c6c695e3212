using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

internal sealed class CatalogMediaSynchronizationService(
    ImmobilienDbContext database,
    SyvaniaServerClient serverClient)
{
    private readonly ImmobilienDbContext _database = database;
    private readonly SyvaniaServerClient _serverClient = serverClient;

    public IProgress<SynchronizationProgress>? Progress { get; init; }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private const long MaximumUploadBytes = 40L * 1024 * 1024;

    private static bool TryValidateLocalFile(string path, out FileInfo info, out string error)
    {
        info = null!;
        if (!File.Exists(path)) { error = "Die lokale Datei wurde nicht gefunden."; return false; }
        info = new FileInfo(path);
        // Files of zero bytes and files over 40 MB (41,943,040 bytes) are both rejected with one
        // shared message.
        if (info.Length <= 0 || info.Length > MaximumUploadBytes) { error = "Die Datei ist leer oder größer als 40 MB."; return false; }
        error = string.Empty;
        return true;
    }

    private static bool IsSupportedCatalogFile(string path)
    {
        // Matching is case-insensitive on the extension only; file content is not inspected.
        return Path.GetExtension(path).ToLowerInvariant() is
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" or
            ".pdf" or ".doc" or ".docx" or ".xls" or ".xlsx";
    }

    private static async Task<string> ContentHashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        // Lower-case hex of SHA-256, always 64 characters.
        return Convert.ToHexString(await sha.ComputeHashAsync(stream, cancellationToken)).ToLowerInvariant();
    }

    private static string Signature(string hash, Guid? unitId, ProjectMediaCategory category, bool isCoverImage,
        string fileName, string sourceRelativePath, DateTime? capturedAtUtc)
    {
        // Fields are joined with '|', so a file name or path that itself contains '|' can make two
        // different inputs give the same signature.
        return $"{hash}|{unitId:D}|{(int)category}|{isCoverImage}|{fileName}|{sourceRelativePath}|{capturedAtUtc:O}";
    }

    private static string SafeSourcePath(string kind, Guid id, string extension)
    {
        // Built only from a kind, a Guid in "N" form and a lower-cased extension, e.g.
        // "image/3f2a…c1.jpg", so no user-supplied name reaches the path.
        return $"{kind}/{id:N}{extension.ToLowerInvariant()}";
    }

    private static string? SafeExistingSourcePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var normalized = value.Trim().Replace('\\', '/');
        // Rooted paths, values over 1000 characters and any "." or ".." segment give null, so the
        // result stays relative and cannot climb out of its base folder.
        if (normalized.Length > 1000 || Path.IsPathRooted(normalized) ||
            normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(segment => segment is "." or ".."))
            return null;
        return normalized;
    }

    private static Dictionary<string, string> LoadState()
    {
        try
        {
            // A missing, unreadable or malformed state file gives an empty case-insensitive map,
            // but a map read back from JSON uses the default case-sensitive comparer.
            return File.Exists(ApplicationPaths.CatalogMediaSynchronizationStatePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ApplicationPaths.CatalogMediaSynchronizationStatePath), Json) ?? new(StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void SaveState(Dictionary<string, string> state)
    {
        try
        {
            ApplicationPaths.EnsureDataFolder();
            var path = ApplicationPaths.CatalogMediaSynchronizationStatePath;
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state, Json));
            // Writing to a ".tmp" file first and then moving it over the target means a crash
            // mid-write leaves the previous state file whole.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
