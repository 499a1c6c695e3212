/*
 * Holds the outcome of a password recovery request. The factories fix the flag combinations:
 * Succeeded, Failed after the server replied, and Unavailable when the server was not reached.
 */
namespace Syvania.Client.Infrastructure;

public sealed record PasswordRecoveryResult(
    bool IsSuccessful,
    bool ServerReached,
    bool EmailDeliveryAvailable,
    bool? ActiveAccountFound,
    string ErrorCode,
    string Detail,
    DateTimeOffset? ExpiresAtUtc)
{
    public static PasswordRecoveryResult Succeeded(
        bool emailDeliveryAvailable,
        bool? activeAccountFound,
        DateTimeOffset? expiresAtUtc) =>
        new(true, true, emailDeliveryAvailable, activeAccountFound, string.Empty, string.Empty, expiresAtUtc);

    /// <summary>
    /// The server was reached, but the account-found flag and the expiry stay unknown.
    /// </summary>
    public static PasswordRecoveryResult Failed(string errorCode, string detail) =>
        new(false, true, false, null, errorCode, detail, null);

    /// <summary>
    /// ServerReached is false, and the error code is fixed to "server_unavailable".
    /// </summary>
    public static PasswordRecoveryResult Unavailable(string detail) =>
        new(false, false, false, null, "server_unavailable", detail, null);
}
