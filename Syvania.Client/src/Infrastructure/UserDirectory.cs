/*
 * Converts server user rows into local account entities, decides which accounts a viewer's role
 * and company may see, and turns user-directory read failures into short status codes after
 * logging them. The three methods share no state and need no call order.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Syvania.Core.Enums;

namespace Syvania.Client.Infrastructure;

internal static class UserDirectory
{
    /// <summary>
    /// Copies only the listed fields into a new entity; any other UserAccount member keeps its
    /// default value.
    /// </summary>
    public static Syvania.Core.Entities.UserAccount Detached(SyvaniaServerClient.OnlineUser row) => new()
    {Id = row.Id, CompanyId = row.CompanyId, DisplayName = row.DisplayName, Email = row.Email, Role = row.Role, IsActive = row.IsActive, MustSetPassword = row.MustSetPassword, EmailConfirmed = row.EmailConfirmed};

    /// <summary>
    /// Super and platform administrators see every account in every company; developer and
    /// brokerage administrators see only their own company, limited to the listed roles; every
    /// other role sees none.
    /// </summary>
    public static bool Visible(Syvania.Core.Entities.UserAccount user, Guid companyId, UserRole role) => role switch
    {
        UserRole.SuperAdministrator or UserRole.PlatformAdministrator => true,
        UserRole.DeveloperAdministrator when user.CompanyId == companyId && user.Role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee or UserRole.ReadOnly => true,
        UserRole.BrokerageAdministrator when user.CompanyId == companyId && user.Role is UserRole.BrokerageAdministrator or UserRole.Agent or UserRole.ReadOnly => true,
        _ => false
    };

    public static string ReportFailure(Exception exception, bool serverRead)
    {
        // The HTTP segment is blank unless the exception is an HttpRequestException carrying a
        // status code.
        ApplicationDiagnostics.Log($"User directory {(serverRead ? "server read" : "local read")} failed: {exception.GetType().Name}; inner={exception.InnerException?.GetType().Name}; " +
            $"HTTP={(exception as HttpRequestException)?.StatusCode}; {exception.StackTrace}");
        if (!serverRead) return "local-error";
        // A 401 HttpRequestException gives "session-error" and a 403 gives "permission-error". A
        // JsonException or InvalidOperationException gives "response-error". Anything else,
        // including an HttpRequestException with another status, gives "server-error".
        return exception as HttpRequestException is { StatusCode: HttpStatusCode.Unauthorized } ? "session-error"
            : exception as HttpRequestException is { StatusCode: HttpStatusCode.Forbidden } ? "permission-error"
            : exception is JsonException or InvalidOperationException ? "response-error" : "server-error";
    }
}
