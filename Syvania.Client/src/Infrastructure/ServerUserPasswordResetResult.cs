/*
 * Immutable outcome of a password reset, built through two factories so that each instance is
 * either a success or a failure.
 */
namespace Syvania.Client.Infrastructure;

public sealed record ServerUserPasswordResetResult(
    bool IsSuccessful,
    string ErrorCode,
    string Detail,
    DateTimeOffset? ExpiresAtUtc)
{
    /// <summary>
    /// The error fields become empty strings, not null.
    /// </summary>
    public static ServerUserPasswordResetResult Succeeded(DateTimeOffset expiresAtUtc)
    {
        return new ServerUserPasswordResetResult(true, string.Empty, string.Empty, expiresAtUtc);
    }

    /// <summary>
    /// ExpiresAtUtc stays null on failure.
    /// </summary>
    public static ServerUserPasswordResetResult Failed(string errorCode, string detail)
    {
        return new ServerUserPasswordResetResult(false, errorCode, detail, null);
    }
}
