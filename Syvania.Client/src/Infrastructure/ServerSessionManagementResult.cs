/*
 * Reports a session revocation: success carries the revoked count, and failure carries a detail
 * message with a count of 0.
 */
namespace Syvania.Client.Infrastructure;

public sealed record ServerSessionManagementResult(
    bool IsSuccessful,
    int RevokedCount,
    string Detail)
{
    public static ServerSessionManagementResult Succeeded(int revokedCount) =>
        new(true, revokedCount, string.Empty);

    public static ServerSessionManagementResult Failed(string detail) =>
        new(false, 0, detail);
}
