/*
 * Writes and restores backup archives, which are zip files holding a SQLite snapshot, a copy of
 * the Files folder and a JSON manifest. CreateAsync saves pending changes, assembles everything in
 * a temporary staging folder and zips it under a temporary name before moving it into place.
 * RestoreAsync extracts an archive, checks the database's integrity and makes a safety backup of
 * the current state through CreateAsync. It then releases the open connection and copies the
 * database and files over the live ones. Both methods delete their staging folder whether they
 * succeed or fail.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

public sealed class BackupService
{
    public const string FileExtension = ".syvania-backup";
    private const string DatabaseFileName = "syvania.db";
    private const string LegacyDatabaseFileName = "melvedex-immobilien.db";
    private const string FilesFolderName = "Files";
    private const string ManifestFileName = "backup.json";

    private readonly ImmobilienDbContext _database;

    public BackupService(ImmobilienDbContext database)
    {
        _database = database;
    }

    public async Task CreateAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        var stagingFolder = CreateStagingFolder();
        // The random suffix keeps the archive off the destination path until it is complete, so a
        // failed run leaves nothing half-written under the final name.
        var temporaryArchivePath = destinationPath + $".tmp-{Guid.NewGuid():N}";

        try
        {
            // Pending tracked changes are saved first so that the snapshot contains them.
            await _database.SaveChangesAsync(cancellationToken);
            await CreateDatabaseSnapshotAsync(Path.Combine(stagingFolder, DatabaseFileName), cancellationToken);

            if (Directory.Exists(ApplicationPaths.FilesFolder))
            {
                CopyDirectory(ApplicationPaths.FilesFolder, Path.Combine(stagingFolder, FilesFolderName));
            }

            var manifest = new BackupManifest(
                FormatVersion: 1,
                CreatedAtUtc: DateTime.UtcNow,
                Product: "Syvania",
                DatabaseFile: DatabaseFileName,
                FilesFolder: FilesFolderName);
            await File.WriteAllTextAsync(
                Path.Combine(stagingFolder, ManifestFileName),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }),
                cancellationToken);

            var destinationFolder = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }

            // With includeBaseDirectory set to false, syvania.db, Files and backup.json sit at the
            // archive root, which is where RestoreAsync looks for them.
            ZipFile.CreateFromDirectory(
                stagingFolder,
                temporaryArchivePath,
                CompressionLevel.Optimal,
                includeBaseDirectory: false);
            File.Move(temporaryArchivePath, destinationPath, overwrite: true);
        }
        finally
        {
            DeleteTemporaryFolder(stagingFolder);
            if (File.Exists(temporaryArchivePath))
            {
                File.Delete(temporaryArchivePath);
            }
        }
    }

    public async Task<string> RestoreAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        var stagingFolder = CreateStagingFolder();

        try
        {
            ZipFile.ExtractToDirectory(backupPath, stagingFolder, overwriteFiles: true);
            var restoredDatabase = Path.Combine(stagingFolder, DatabaseFileName);
            // Archives that carry the legacy database name are accepted as a fallback.
            if (!File.Exists(restoredDatabase))
            {
                restoredDatabase = Path.Combine(stagingFolder, LegacyDatabaseFileName);
            }

            if (!File.Exists(restoredDatabase))
            {
                throw new InvalidDataException("Die Sicherung enthält keine Syvania-Datenbank.");
            }

            // Validation runs before anything live is touched, so a damaged archive fails without
            // changing the current data.
            await ValidateDatabaseAsync(restoredDatabase, cancellationToken);

            var safetyFolder = Path.Combine(ApplicationPaths.DataFolder, "Backups");
            Directory.CreateDirectory(safetyFolder);
            var safetyPath = Path.Combine(
                safetyFolder,
                $"Syvania-vor-Wiederherstellung-{DateTime.Now:yyyyMMdd-HHmmss}{FileExtension}");
            // The safety archive is written before anything is overwritten, and its path is
            // returned to the caller.
            await CreateAsync(safetyPath, cancellationToken);

            // Clearing tracked entities, closing the context's connection and clearing the SQLite
            // pools release handles on the live database file so that File.Copy can replace it.
            _database.ChangeTracker.Clear();
            await _database.Database.CloseConnectionAsync();
            SqliteConnection.ClearAllPools();
            File.Copy(restoredDatabase, ApplicationPaths.DatabasePath, overwrite: true);

            var restoredFiles = Path.Combine(stagingFolder, FilesFolderName);
            if (Directory.Exists(restoredFiles))
            {
                // Restored files are merged over the current folder: files with the same relative
                // path are replaced, and files absent from the backup remain.
                CopyDirectory(restoredFiles, ApplicationPaths.FilesFolder);
            }

            return safetyPath;
        }
        finally
        {
            DeleteTemporaryFolder(stagingFolder);
        }
    }

    private static async Task CreateDatabaseSnapshotAsync(string destinationPath, CancellationToken cancellationToken)
    {
        // BackupDatabase uses SQLite's online backup, which copies a consistent state even while
        // the file is open elsewhere; pooling is off so that neither file stays held after
        // disposal.
        await using var source = new SqliteConnection($"Data Source={ApplicationPaths.DatabasePath};Mode=ReadOnly;Pooling=False");
        await using var destination = new SqliteConnection($"Data Source={destinationPath};Pooling=False");
        await source.OpenAsync(cancellationToken);
        await destination.OpenAsync(cancellationToken);
        source.BackupDatabase(destination);
    }

    private static async Task ValidateDatabaseAsync(string databasePath, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly;Pooling=False");
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns the single value "ok" for a sound database; any other first
        // value, or null, fails.
        var result = (await command.ExecuteScalarAsync(cancellationToken))?.ToString();
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Die ausgewählte Sicherung enthält keine intakte Datenbank.");
        }
    }

    private static void CopyDirectory(string sourceFolder, string destinationFolder)
    {
        Directory.CreateDirectory(destinationFolder);
        foreach (var sourcePath in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceFolder, sourcePath);
            var destinationPath = Path.Combine(destinationFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Copy(sourcePath, destinationPath, overwrite: true);
        }
    }

    private static string CreateStagingFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), $"Syvania-Backup-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static void DeleteTemporaryFolder(string path)
    {
        // The name-prefix check limits the recursive delete to folders created by
        // CreateStagingFolder.
        if (Directory.Exists(path) && Path.GetFileName(path).StartsWith("Syvania-Backup-", StringComparison.Ordinal))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    private sealed record BackupManifest(
        int FormatVersion,
        DateTime CreatedAtUtc,
        string Product,
        string DatabaseFile,
        string FilesFolder);
}
