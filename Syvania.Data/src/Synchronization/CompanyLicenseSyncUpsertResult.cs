/*
 * Reports the outcome of a company-license sync upsert: a success flag, error code and detail,
 * counts, and optional id lists.
 */
namespace Syvania.Data.Synchronization;

public sealed record CompanyLicenseSyncUpsertResult(
    bool IsSuccessful,
    string ErrorCode,
    string Detail,
    int AcceptedCount,
    int CreatedCount,
    int UpdatedCount,
    IReadOnlyList<Guid>? MissingCompanyIds = null,
    IReadOnlyList<Guid>? IncludedLicenseIds = null)
{
    public static CompanyLicenseSyncUpsertResult Succeeded(int accepted, int created, int updated) =>
        new(true, string.Empty, string.Empty, accepted, created, updated);

    /// <summary>
    /// A failure always carries zero counts and no included license ids.
    /// </summary>
    public static CompanyLicenseSyncUpsertResult Failed(string errorCode, string detail, IReadOnlyList<Guid>? MissingCompanyIds = null) =>
        new(false, errorCode, detail, 0, 0, 0, MissingCompanyIds);
}
