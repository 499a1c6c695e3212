/*
 * Holds the outcome of saving a user on the server, including whether an invitation was sent.
 */
namespace Syvania.Client.Infrastructure;

public sealed record ServerUserSaveResult(
    bool IsSuccessful,
    bool InvitationSent,
    string ErrorCode,
    string Detail)
{
    public static ServerUserSaveResult Succeeded(bool invitationSent) =>
        new(true, invitationSent, string.Empty, string.Empty);

    /// <summary>
    /// A failed save always reports that no invitation was sent.
    /// </summary>
    public static ServerUserSaveResult Failed(string errorCode, string detail) =>
        new(false, false, errorCode, detail);
}
