using Syvania.Core.Enums;

namespace Syvania.Core.Services;

public static class PlatformWorkspacePolicy
{
    /// <summary>
    /// Only these two roles count as platform administrators. PlatformEmployee is a member but not
    /// an admin.
    /// </summary>
    public static bool IsAdmin(UserRole role) =>
        role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator;

    public static bool IsMember(UserRole role) =>
        IsAdmin(role) || role == UserRole.PlatformEmployee;

    /// <summary>
    /// The platform administrators decide which companies employees may reach, so they hold the
    /// gate; the same two roles as IsAdmin.
    /// </summary>
    public static bool IsGate(UserRole role) => IsAdmin(role);

    /// <summary>
    /// Customer service: a platform employee, who works only in the companies assigned to them.
    /// </summary>
    public static bool IsSupport(UserRole role) => role == UserRole.PlatformEmployee;

    /// <summary>
    /// Undefined enum values are rejected, and only a SuperAdministrator may preview the
    /// SuperAdministrator role.
    /// </summary>
    public static bool MayPreviewRole(UserRole actor, UserRole requested) =>
        IsAdmin(actor)
        && Enum.IsDefined(requested)
        && (actor == UserRole.SuperAdministrator || requested != UserRole.SuperAdministrator);

    /// <summary>
    /// Only the Windows client qualifies, at version 0.9.27 or later. A null or unparsable version
    /// yields false.
    /// </summary>
    public static bool SupportsEmployeeClient(string? platform, string? version) =>
        string.Equals(platform, "windows", StringComparison.OrdinalIgnoreCase)
        && Version.TryParse(version, out var current)
        && current >= new Version(0, 9, 27);

    /// <summary>
    /// Allow-list of server calls for platform employees. Any path and method not matched here is
    /// refused.
    /// </summary>
    public static bool EmployeeMayCall(string path, string method)
    {
        // The comparison ignores case and a trailing slash, so "/API/Auth/Me/" matches
        // "/api/auth/me".
        path = path.TrimEnd('/').ToLowerInvariant();
        method = method.ToUpperInvariant();
        if (path == "/api/resale-drafts" && (method is "GET" or "POST")) return true;
        // The trailing slash in the prefix means the bare "/api/platform-workspace" path is not
        // matched, only paths below it. Any method is allowed there.
        if (path.StartsWith("/api/platform-workspace/", StringComparison.Ordinal)) return true;
        if (method == "GET" && path is "/api/auth/me" or "/api/auth/sessions" or "/api/preferences/theme" or "/api/branding/current") return true;
        if (method == "PUT" && path == "/api/preferences/theme") return true;
        if (method == "POST" && path is "/api/auth/logout" or "/api/auth/sessions/revoke-all") return true;
        // DELETE is allowed only for a single session under /api/auth/sessions/, not for the
        // collection itself.
        return method == "DELETE" && path.StartsWith("/api/auth/sessions/", StringComparison.Ordinal);
    }
}
