namespace Syvania.Client.Infrastructure;

internal sealed record CatalogMediaSynchronizationResult(
    bool IsSuccessful,
    int UploadedCount,
    int SkippedCount,
    int FailedCount,
    string Detail)
{
    public static CatalogMediaSynchronizationResult Succeeded(int uploaded, int skipped) =>
        new(true, uploaded, skipped, 0, string.Empty);

    public static CatalogMediaSynchronizationResult Failed(int uploaded, int skipped, int failed, string detail) =>
        new(false, uploaded, skipped, failed, detail);
}
