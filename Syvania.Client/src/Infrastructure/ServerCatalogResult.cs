/*
 * Carries the outcome of a server call: a payload on success, or detail text, an optional error
 * code, a status code and whether the server was reached on failure. It also defines an HTTP
 * exception with a string code.
 */
namespace Syvania.Client.Infrastructure;

public sealed record ServerCatalogResult<T>(
    bool IsSuccessful,
    bool ServerReached,
    string Detail,
    T? Payload,
    string ErrorCode = "",
    int StatusCode = 0)
{
    /// <summary>
    /// A success always counts as the server being reached, with empty detail and code and a status
    /// code of 0.
    /// </summary>
    public static ServerCatalogResult<T> Succeeded(T payload) => new(true, true, string.Empty, payload);

    public static ServerCatalogResult<T> Failed(
        bool serverReached,
        string detail,
        string errorCode = "",
        int statusCode = 0) => new(false, serverReached, detail, default, errorCode, statusCode);
}

public sealed class ResaleSharingException(
    string message,
    string code) : HttpRequestException(message)
{
    public string Code { get; } = code;
}
