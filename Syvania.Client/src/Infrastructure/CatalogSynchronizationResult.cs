/*
 * Holds the outcome of a catalog synchronization: on success, the counts of projects and units
 * sent and received plus the server's clock; on failure, a detail message.
 */
namespace Syvania.Client.Infrastructure;

public sealed record CatalogSynchronizationResult(
    bool IsSuccessful,
    string Detail,
    int UploadedProjects,
    int UploadedUnits,
    int DownloadedProjects,
    int DownloadedUnits,
    DateTimeOffset ServerTimeUtc)
{
    public static CatalogSynchronizationResult Succeeded(
        int uploadedProjects,
        int uploadedUnits,
        int downloadedProjects,
        int downloadedUnits,
        DateTimeOffset serverTimeUtc)
        => new(
            true,
            string.Empty,
            uploadedProjects,
            uploadedUnits,
            downloadedProjects,
            downloadedUnits,
            serverTimeUtc);

    /// <summary>
    /// Counts are zero and ServerTimeUtc is default(DateTimeOffset), so callers must check
    /// IsSuccessful before reading them.
    /// </summary>
    public static CatalogSynchronizationResult Failed(string detail)
        => new(false, detail, 0, 0, 0, 0, default);
}
