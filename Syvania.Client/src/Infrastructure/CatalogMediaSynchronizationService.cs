/*
 * Uploads a company's confirmed media files for shared projects to the server catalog, one project
 * at a time. UploadAsync loads the files from the database, fetches each project's media list from
 * the server, and runs each file through checks before sending it with metadata: extension, size,
 * content hash against the hash recorded at import, and a map of signatures. That signature map is
 * read from a JSON file at the start and written back through Finish on every exit path, so
 * confirmed uploads are remembered between runs. When Progress is set, it receives file-count
 * reports throughout the run.
 */
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

internal sealed class CatalogMediaSynchronizationService(
    ImmobilienDbContext database,
    SyvaniaServerClient serverClient)
{
    private readonly ImmobilienDbContext _database = database;
    private readonly SyvaniaServerClient _serverClient = serverClient;

    /// <summary>
    /// Set only at construction through init; every report is skipped while it is null.
    /// </summary>
    public IProgress<SynchronizationProgress>? Progress { get; init; }

    /// <summary>
    /// Web defaults plus indentation shape the JSON that LoadState reads and SaveState writes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// 40 × 1024 × 1024 = 41,943,040 bytes; a file of exactly this length still passes
    /// TryValidateLocalFile.
    /// </summary>
    private const long MaximumUploadBytes = 40L * 1024 * 1024;

    /// <summary>
    /// Sends the confirmed media files of the shared projects this company owns that the server
    /// does not list yet. One failed file does not stop the others; an unreachable server ends the
    /// run, and every file not yet handled then counts as failed.
    /// </summary>
    public async Task<CatalogMediaSynchronizationResult> UploadAsync(
        Guid companyId,
        CompanyType companyType,
        UserRole role,
        CancellationToken cancellationToken = default)
    {
        // Only the owner of record uploads, under the rule of the catalog push: a developer scope
        // and never a platform administrator. Read-only accounts send nothing either. For anyone
        // else there is nothing to send, which is not a failure.
        if (companyId == Guid.Empty
            || role is UserRole.PlatformAdministrator or UserRole.ReadOnly
            || !CompanyRolePolicy.IsValidRole(companyType, role)
            || !CompanyRolePolicy.IsDeveloper(CompanyRolePolicy.EffectiveType(companyType, role)))
            return CatalogMediaSynchronizationResult.Succeeded(0, 0);

        // Only shared projects: private inventory media have their own synchronization and never
        // reach the catalog. Unconfirmed assignments are only suggestions and stay local.
        var files = await _database.ProjectMediaFiles
            .AsNoTracking()
            .Where(file => file.IsAssignmentConfirmed
                && file.RealEstateProject.OwnerCompanyId == companyId
                && file.RealEstateProject.SynchronizationMode == SynchronizationMode.Shared)
            .OrderBy(file => file.RealEstateProjectId)
            .ThenBy(file => file.OriginalFileName)
            .ToListAsync(cancellationToken);

        // Signature of a confirmed upload -> the server's media id. It recognises a file the server
        // stored under another id, for example because it already held the same content.
        var state = new Dictionary<string, string>(LoadState(), StringComparer.OrdinalIgnoreCase);
        // processed counts the files whose check has begun and drives progress; uploaded, skipped
        // and failed are the outcome counters.
        int uploaded = 0, skipped = 0, failed = 0, processed = 0;
        string? firstError = null;

        // Saves the signature map before every return. On a stop, each file not yet uploaded or
        // skipped counts as failed, whatever failed held: with 10 files, 3 uploaded and 2 skipped,
        // the result reports 5 failed.
        CatalogMediaSynchronizationResult Finish(string? stopDetail = null)
        {
            SaveState(state);
            if (stopDetail is not null)
                return CatalogMediaSynchronizationResult.Failed(uploaded, skipped, files.Count - uploaded - skipped, stopDetail);
            // One failure reports its own message; several report the count followed by the first
            // message.
            return failed == 0
                ? CatalogMediaSynchronizationResult.Succeeded(uploaded, skipped)
                : CatalogMediaSynchronizationResult.Failed(uploaded, skipped, failed,
                    failed == 1 ? firstError! : $"{failed} Dateien konnten nicht übertragen werden. {firstError}");
        }

        void Fail(ProjectMediaFile file, string error)
        {
            failed++;
            // Only the first error text is kept; later failures only raise the count.
            firstError ??= $"{file.OriginalFileName}: {error}";
        }

        // The query sorted by project id, so each group holds exactly one project's files and its
        // server list is fetched once.
        foreach (var project in files.GroupBy(file => file.RealEstateProjectId))
        {
            Progress?.Report(new SynchronizationProgress(SynchronizationStage.CatalogMediaCheck, processed, files.Count, SynchronizationProgressUnit.Files));
            var listed = await _serverClient.GetCatalogMediaAsync(project.Key, null, cancellationToken);
            if (!listed.ServerReached)
                return Finish(listed.Detail);
            if (!listed.IsSuccessful || listed.Payload is null)
            {
                // Without the server's list nothing of this project can be compared, so all its
                // files stay pending.
                foreach (var file in project)
                    Fail(file, listed.Detail);
                // The whole group still advances processed, so the progress position keeps pace
                // with files.Count.
                processed += project.Count();
                continue;
            }

            // Local ids are sent as client media ids, so this set matches both local ids and the
            // server ids recorded in the signature map.
            var serverIds = listed.Payload.Items.Select(item => item.Id).ToHashSet();
            foreach (var file in project)
            {
                // processed++ reports the position before this file and then advances, which is
                // why the upload report below uses processed - 1.
                Progress?.Report(new SynchronizationProgress(SynchronizationStage.CatalogMediaCheck, processed++, files.Count, SynchronizationProgressUnit.Files));
                // The local id is sent as the client media id, so a server entry with that id is
                // this file.
                if (serverIds.Contains(file.Id) || !IsSupportedCatalogFile(file.OriginalFileName))
                {
                    skipped++;
                    continue;
                }

                // An unresolvable stored path becomes an empty string, which File.Exists rejects,
                // so the file fails as not found.
                var path = ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath) ?? string.Empty;
                if (!TryValidateLocalFile(path, out _, out var error))
                {
                    Fail(file, error);
                    continue;
                }

                string hash;
                try
                {
                    hash = await ContentHashAsync(path, cancellationToken);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    Fail(file, exception.Message);
                    continue;
                }

                // A stored file that no longer matches the hash recorded at import is not sent, so
                // the catalog never receives content nobody confirmed.
                if (file.ContentHash.Length > 0 && !file.ContentHash.Equals(hash, StringComparison.OrdinalIgnoreCase))
                {
                    Fail(file, "Die lokale Datei wurde nach der Erfassung verändert.");
                    continue;
                }

                // A recorded source path is reused only when it is relative and free of . and ..
                // segments; otherwise one is built from kind and id, e.g. image/<id>.jpg for a
                // .JPG file.
                var sourcePath = SafeExistingSourcePath(file.SourceRelativePath)
                    ?? SafeSourcePath(IsImageFile(file.OriginalFileName) ? "image" : "document", file.Id, Path.GetExtension(file.OriginalFileName));
                // A change to any of these attributes changes the signature, so an edited
                // category, unit or cover flag sends an already uploaded file again.
                var signature = Signature(hash, file.PropertyUnitId, file.Category, file.IsCoverImage,
                    file.OriginalFileName, sourcePath, file.CapturedAtUtc);
                // A known signature skips the file only while the server still lists its recorded
                // id; if that id is gone, the file is uploaded again and the entry below is
                // overwritten.
                if (state.TryGetValue(signature, out var knownId) && Guid.TryParse(knownId, out var knownMediaId) && serverIds.Contains(knownMediaId))
                {
                    skipped++;
                    continue;
                }

                Progress?.Report(new SynchronizationProgress(SynchronizationStage.CatalogMediaUpload, processed - 1, files.Count, SynchronizationProgressUnit.Files));
                // Blank recognition fields are sent as null rather than as empty or whitespace
                // text.
                var metadata = new CatalogMediaUploadMetadata(
                    file.Id,
                    file.PropertyUnitId,
                    file.Category,
                    null,
                    file.IsCoverImage,
                    file.CapturedAtUtc,
                    sourcePath,
                    hash,
                    string.IsNullOrWhiteSpace(file.RecognitionSummary) ? null : file.RecognitionSummary,
                    string.IsNullOrWhiteSpace(file.RecognizedDataJson) ? null : file.RecognizedDataJson);
                var result = await _serverClient.UploadCatalogMediaAsync(project.Key, metadata, path, file.OriginalFileName, cancellationToken);
                if (!result.ServerReached)
                    return Finish(result.Detail);
                if (!result.IsSuccessful || result.Payload is null)
                {
                    Fail(file, result.Detail);
                    continue;
                }

                // Only an answer about this very content, project and unit confirms the upload.
                var response = result.Payload;
                if (response.MediaId == Guid.Empty || response.ProjectId != project.Key
                    || response.PropertyUnitId != file.PropertyUnitId
                    || !string.Equals(response.ContentHash, hash, StringComparison.OrdinalIgnoreCase))
                {
                    Fail(file, "Die Serverantwort passt nicht zur hochgeladenen Datei.");
                    continue;
                }

                // The D format is what Guid.TryParse reads back on the next run.
                state[signature] = response.MediaId.ToString("D");
                // Later files of this project whose signature maps to the same id are then
                // skipped.
                serverIds.Add(response.MediaId);
                uploaded++;
            }
        }

        // A final report after all groups, at the position reached by processed.
        Progress?.Report(new SynchronizationProgress(SynchronizationStage.CatalogMediaCheck, processed, files.Count, SynchronizationProgressUnit.Files));
        return Finish();
    }

    /// <summary>
    /// Chooses only the "image" or "document" prefix of a generated source path; these extensions
    /// are a subset of the supported ones.
    /// </summary>
    private static bool IsImageFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp";

    /// <summary>
    /// info is assigned only once the file exists; the caller discards it.
    /// </summary>
    private static bool TryValidateLocalFile(string path, out FileInfo info, out string error)
    {
        info = null!;
        if (!File.Exists(path)) { error = "Die lokale Datei wurde nicht gefunden."; return false; }
        info = new FileInfo(path);
        // Empty files are rejected as well as files above the upload limit.
        if (info.Length <= 0 || info.Length > MaximumUploadBytes) { error = "Die Datei ist leer oder größer als 40 MB."; return false; }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// A file with any other extension counts as skipped, not as failed.
    /// </summary>
    private static bool IsSupportedCatalogFile(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() is
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" or
            ".pdf" or ".doc" or ".docx" or ".xls" or ".xlsx";
    }

    private static async Task<string> ContentHashAsync(string path, CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers keep the file open during hashing; sequential scan
        // matches the single forward pass.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        // 64 lower-case hex characters; the comparisons with the stored and returned hashes ignore
        // case anyway.
        return Convert.ToHexString(await sha.ComputeHashAsync(stream, cancellationToken)).ToLowerInvariant();
    }

    private static string Signature(string hash, Guid? unitId, ProjectMediaCategory category, bool isCoverImage,
        string fileName, string sourceRelativePath, DateTime? capturedAtUtc)
    {
        // Pipe-joined; a null unit id or capture time becomes empty text, a bool becomes True or
        // False, and O gives the round-trip timestamp form.
        return $"{hash}|{unitId:D}|{(int)category}|{isCoverImage}|{fileName}|{sourceRelativePath}|{capturedAtUtc:O}";
    }

    private static string SafeSourcePath(string kind, Guid id, string extension)
    {
        // N gives 32 hex digits without hyphens, and the extension is lower-cased, so a .PDF file
        // becomes document/<id>.pdf.
        return $"{kind}/{id:N}{extension.ToLowerInvariant()}";
    }

    private static string? SafeExistingSourcePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Backslashes become slashes before the checks, so a..\b is caught through its .. segment.
        var normalized = value.Trim().Replace('\\', '/');
        // Paths over 1000 characters, rooted paths and paths with . or .. segments yield null, and
        // the caller then builds a path instead.
        if (normalized.Length > 1000 || Path.IsPathRooted(normalized) ||
            normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(segment => segment is "." or ".."))
            return null;
        return normalized;
    }

    private static Dictionary<string, string> LoadState()
    {
        try
        {
            // A missing, unreadable or malformed state file yields an empty map, leaving only the
            // server ids to decide skips; the caller copies the result into a case-insensitive
            // map.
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
            // Write failures are swallowed; the next run then lacks this run's new signatures but
            // still skips files whose local id the server lists.
            ApplicationPaths.EnsureDataFolder();
            var path = ApplicationPaths.CatalogMediaSynchronizationStatePath;
            // Writing to a temporary file and moving it over the target keeps the previous state
            // file whole if writing fails.
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state, Json));
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
