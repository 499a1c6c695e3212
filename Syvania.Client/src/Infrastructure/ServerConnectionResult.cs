/*
 * Holds the result of one server connection check and the time it was taken.
 */
namespace Syvania.Client.Infrastructure;

public sealed record ServerConnectionResult(
    bool IsConnected,
    string ApiVersion,
    string DatabaseState,
    string Detail,
    DateTimeOffset CheckedAtUtc)
{
    /// <summary>
    /// The check time is taken from the current UTC clock.
    /// </summary>
    public static ServerConnectionResult Unavailable(string detail) =>
        new(false, string.Empty, "unavailable", detail, DateTimeOffset.UtcNow);
}
