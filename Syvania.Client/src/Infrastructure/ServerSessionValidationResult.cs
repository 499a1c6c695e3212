/*
 * Describes a session check in three shapes: valid with an identity, rejected by the server with
 * its error code, or unavailable when the server was not reached.
 */
namespace Syvania.Client.Infrastructure;

public sealed record ServerSessionValidationResult(
    bool IsValid,
    bool ServerReached,
    string ErrorCode,
    string Detail,
    ServerIdentity? Identity)
{
    public static ServerSessionValidationResult Valid(ServerIdentity identity) =>
        new(true, true, string.Empty, string.Empty, identity);

    public static ServerSessionValidationResult Invalid(string errorCode, string detail) =>
        new(false, true, errorCode, detail, null);

    /// <summary>
    /// The fixed code "server_unavailable" separates this case from a server rejection.
    /// </summary>
    public static ServerSessionValidationResult Unavailable(string detail) =>
        new(false, false, "server_unavailable", detail, null);
}
