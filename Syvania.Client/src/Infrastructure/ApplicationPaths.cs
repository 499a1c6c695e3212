/*
 * Computes every file and folder location the client uses from one data folder that is resolved
 * lazily on first use. Portable mode, detected by a marker file beside the executable, keeps data
 * in a Data subfolder there. Otherwise data lives under local application data, and a folder left
 * from the legacy name is moved or merged into it during that first resolution. EnsureDataFolder
 * creates the folder and renames a legacy database file, so it has to run before files are
 * written. In portable mode, ResolveStoredFilePath rebases stored absolute paths onto the current
 * Files folder.
 */
namespace Syvania.Client.Infrastructure;

public static class ApplicationPaths
{
    private const string PortableMarkerFileName = "portable.mode";
    private const string DatabaseFileName = "syvania.db";
    private const string LegacyDatabaseFileName = "melvedex-immobilien.db";

    /// <summary>
    /// This is checked on every access rather than cached, so adding or removing the marker changes
    /// it, while DataFolder stays as it was first resolved.
    /// </summary>
    public static bool IsPortable =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, PortableMarkerFileName));

    /// <summary>
    /// Lazy makes the folder choice and the legacy migration in ResolveDataFolder run once per
    /// process, on the first read of DataFolder or of any path built from it.
    /// </summary>
    private static readonly Lazy<string> ResolvedDataFolder = new(ResolveDataFolder);

    public static string DataFolder => ResolvedDataFolder.Value;

    /// <summary>
    /// When set, the media sync state and the Files folder move to this location, while the
    /// database, preferences and log stay in DataFolder.
    /// </summary>
    internal static string? WorkspaceFilesFolder { get; set; }

    public static string DatabasePath =>
        Path.Combine(DataFolder, DatabaseFileName);

    public static string LanguagePreferencePath =>
        Path.Combine(DataFolder, "ui-language.txt");

    public static string ThemePreferencePath =>
        Path.Combine(DataFolder, "ui-theme.json");

    public static string DiagnosticLogPath =>
        Path.Combine(DataFolder, "syvania-client.log");

    public static string ServerConnectionPreferencePath =>
        Path.Combine(DataFolder, "server-address.txt");

    public static string DeviceIdentityPath =>
        Path.Combine(DataFolder, "device-id.txt");

    public static string CatalogMediaSynchronizationStatePath =>
        Path.Combine(WorkspaceFilesFolder ?? DataFolder, "catalog-media-sync.json");

    public static string FilesFolder =>
        Path.Combine(WorkspaceFilesFolder ?? DataFolder, "Files");

    public static string UpdatesFolder =>
        Path.Combine(DataFolder, "Updates");

    public static void EnsureDataFolder()
    {
        Directory.CreateDirectory(DataFolder);
        MigrateLegacyDatabaseFile(DataFolder);
    }

    private static string ResolveDataFolder()
    {
        var syvaniaFolder = IsPortable
            ? Path.Combine(AppContext.BaseDirectory, "Data")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Syvania");

        if (IsPortable)
        {
            return syvaniaFolder;
        }

        // The installation migration keeps the existing data of the legacy
        // folder in the current local data folder.
        var legacyFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelvedexImmobilien");
        if (Directory.Exists(legacyFolder))
        {
            if (!Directory.Exists(syvaniaFolder))
            {
                // The whole folder is moved only when the target does not exist yet, which carries
                // over all files and subfolders in one step.
                Directory.Move(legacyFolder, syvaniaFolder);
            }
            else
            {
                // The target folder already exists: copy only files that are
                // missing there.
                CopyMissingLegacyContent(legacyFolder, syvaniaFolder);
            }
        }

        return syvaniaFolder;
    }

    /// <summary>
    /// Recursive merge that never overwrites: a file present in both places keeps the target's
    /// copy, and the legacy folder is left in place.
    /// </summary>
    private static void CopyMissingLegacyContent(string sourceFolder, string targetFolder)
    {
        Directory.CreateDirectory(targetFolder);

        foreach (var sourceFile in Directory.EnumerateFiles(sourceFolder))
        {
            var targetFile = Path.Combine(targetFolder, Path.GetFileName(sourceFile));
            if (!File.Exists(targetFile))
            {
                File.Copy(sourceFile, targetFile);
            }
        }

        foreach (var sourceSubFolder in Directory.EnumerateDirectories(sourceFolder))
        {
            CopyMissingLegacyContent(
                sourceSubFolder,
                Path.Combine(targetFolder, Path.GetFileName(sourceSubFolder)));
        }
    }

    private static void MigrateLegacyDatabaseFile(string folder)
    {
        var targetPath = Path.Combine(folder, DatabaseFileName);
        var legacyPath = Path.Combine(folder, LegacyDatabaseFileName);
        // The rename happens only when no current database exists, so an existing syvania.db is
        // never replaced by the legacy file.
        if (!File.Exists(targetPath) && File.Exists(legacyPath))
        {
            File.Move(legacyPath, targetPath);
        }
    }

    public static string? ResolveStoredFilePath(string? storedPath)
    {
        // Outside portable mode, and for blank input or paths that still exist, the stored value
        // is returned unchanged.
        if (!IsPortable
            || string.IsNullOrWhiteSpace(storedPath)
            || File.Exists(storedPath))
        {
            return storedPath;
        }

        var normalizedPath = storedPath.Replace(
            Path.AltDirectorySeparatorChar,
            Path.DirectorySeparatorChar);
        var fileMarker = $"{Path.DirectorySeparatorChar}Files{Path.DirectorySeparatorChar}";
        // For example, C:\Old\Data\Files\Docs\a.pdf matches at \Files\ and yields Docs\a.pdf,
        // which is joined onto the current FilesFolder. The match ignores case, and the first
        // occurrence wins if the path contains \Files\ more than once.
        var markerIndex = normalizedPath.IndexOf(fileMarker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return storedPath;
        }

        var relativeFilePath = normalizedPath[(markerIndex + fileMarker.Length)..];
        return Path.Combine(FilesFolder, relativeFilePath);
    }
}
