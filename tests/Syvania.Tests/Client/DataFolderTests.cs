/*
 * Covers the client's data folder in portable mode: path layout and rerooting of stored file
 * paths, the saved UI language, and BackupService creating and restoring backups, including
 * rejection of incomplete archives. The backup tests share the real database file at
 * ApplicationPaths.DatabasePath, and two of them also share the live files folder, which is why
 * they sit in one class.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Core.Entities;
using Syvania.Data.Initialization;
using Syvania.Data.Persistence;
using Xunit;

namespace Syvania.Tests.Client;

// Everything here uses the one process-wide data folder (portable: bin/.../Data), so it stays in
// one class and runs in sequence.
public class DataFolderTests
{
    /// <summary>
    /// Opens a context on the live SQLite file instead of a test database, so changes written
    /// through one context are visible to the next one opened.
    /// </summary>
    static ImmobilienDbContext OpenLive() => new(new DbContextOptionsBuilder<ImmobilienDbContext>()
        .UseSqlite($"Data Source={ApplicationPaths.DatabasePath}").Options);

    [Fact]
    public void Portable_mode_keeps_data_beside_the_executable_and_reroots_missing_stored_files()
    {
        // The module initializer's portable.mode marker is what makes the data folder sit beside
        // the test binaries.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Data"), ApplicationPaths.DataFolder);
        // A stored path with a "files" segment is rerooted: the part after it, Projects/a.pdf, is
        // joined onto the current FilesFolder.
        Assert.Equal(Path.Combine(ApplicationPaths.FilesFolder, "Projects", "a.pdf"),
            ApplicationPaths.ResolveStoredFilePath("/old/machine/files/Projects/a.pdf"));
        // Without that segment the path cannot be mapped, so it comes back unchanged.
        Assert.Equal("/old/machine/a.pdf", ApplicationPaths.ResolveStoredFilePath("/old/machine/a.pdf"));
    }

    [Fact]
    public void A_saved_language_is_the_default_and_unknown_codes_are_not_saved()
    {
        // The code is saved in normalized casing, "ar-eg" becoming "ar-EG".
        UiLanguagePreferences.Save("ar-eg");
        Assert.Equal("ar-EG", UiLanguagePreferences.GetSystemDefault());
        // "fr" is not a supported code, so saving it must neither throw nor overwrite the earlier
        // choice.
        UiLanguagePreferences.Save("fr");
        Assert.Equal("ar-EG", UiLanguagePreferences.GetSystemDefault());
        // The preference file holds just the bare code.
        Assert.Equal("ar-EG", File.ReadAllText(ApplicationPaths.LanguagePreferencePath));
    }

    [Fact]
    public async Task Restoring_a_backup_brings_back_database_and_files_and_keeps_a_safety_copy()
    {
        ApplicationPaths.EnsureDataFolder();
        var work = Directory.CreateTempSubdirectory("syvania-backup-test-").FullName;
        try
        {
            var plan = Path.Combine(ApplicationPaths.FilesFolder, "Projects", "plan.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(plan)!);
            File.WriteAllText(plan, "v1");
            var backup = Path.Combine(work, "b" + BackupService.FileExtension);
            string safety;
            List<string> atBackup;
            await using (var db = OpenLive())
            {
                await DatabaseInitializer.InitializeAsync(db);
                // This company is only pending; finding it in the list taken after CreateAsync
                // shows the backup saves pending changes first.
                db.Companies.Add(new Company { Name = "Kept" }); // pending: CreateAsync saves it first
                var service = new BackupService(db);
                await service.CreateAsync(backup);
                // The names at backup time are the state the restore must bring back exactly.
                atBackup = await db.Companies.Select(c => c.Name).ToListAsync();
                Assert.Contains("Kept", atBackup);

                // Each change after the backup differs in a way the restore must treat
                // differently: a new row, a changed file and a new file.
                db.Companies.Add(new Company { Name = "Later" });
                await db.SaveChangesAsync();
                File.WriteAllText(plan, "v2");
                File.WriteAllText(Path.Combine(ApplicationPaths.FilesFolder, "extra.txt"), "new");
                // RestoreAsync returns the path of the safety copy it makes of the current data
                // before replacing it.
                safety = await service.RestoreAsync(backup);
            }
            // A fresh context is opened after the first one is disposed, so the names are read
            // from the restored file.
            await using (var db = OpenLive())
                Assert.Equal(atBackup, await db.Companies.Select(c => c.Name).ToListAsync());
            // Files contained in the backup are overwritten with their backed-up content.
            Assert.Equal("v1", File.ReadAllText(plan));
            // Files absent from the backup survive, so a restore does not clear the files folder
            // first.
            Assert.True(File.Exists(Path.Combine(ApplicationPaths.FilesFolder, "extra.txt")));
            Assert.StartsWith(Path.Combine(ApplicationPaths.DataFolder, "Backups"), safety);
            Assert.True(File.Exists(safety));
        }
        finally
        {
            // Pooled SQLite connections keep the database file open, so they are released before
            // the temp folder is deleted and before the next test touches the file.
            SqliteConnection.ClearAllPools();
            Directory.Delete(work, true);
        }
    }

    [Theory]
    [InlineData("backup.json")]
    [InlineData("syvania.db")]
    public async Task A_backup_without_an_intact_database_is_rejected_before_anything_is_replaced(string onlyEntry)
    {
        ApplicationPaths.EnsureDataFolder();
        // Each archive holds one entry of 4096 'x' characters: either metadata without a database,
        // or a syvania.db that is not a valid SQLite file.
        var archive = Path.Combine(Path.GetTempPath(), $"syvania-{Guid.NewGuid():N}{BackupService.FileExtension}");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(onlyEntry).Open())) writer.Write(new string('x', 4096));
        var safetyFolder = Path.Combine(ApplicationPaths.DataFolder, "Backups");
        // The safety-copy count taken before the attempt shows later whether the restore got as
        // far as making a copy.
        var before = Directory.Exists(safetyFolder) ? Directory.GetFiles(safetyFolder).Length : 0;
        try
        {
            await using var db = OpenLive();
            await DatabaseInitializer.InitializeAsync(db);
            // The marker row is what must still exist if the rejection happens before the live
            // database is replaced.
            var marker = new Company { Name = $"Live {onlyEntry}" };
            db.Companies.Add(marker);
            await db.SaveChangesAsync();

            // Any exception type is accepted; only the fact of refusal is tested.
            await Assert.ThrowsAnyAsync<Exception>(() => new BackupService(db).RestoreAsync(archive));

            // An unchanged safety-copy count shows the archive was checked before any backup or
            // replacement step ran.
            Assert.Equal(before, Directory.Exists(safetyFolder) ? Directory.GetFiles(safetyFolder).Length : 0);
            await using var reopened = OpenLive();
            Assert.True(await reopened.Companies.AnyAsync(c => c.Id == marker.Id));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            File.Delete(archive);
        }
    }
}
