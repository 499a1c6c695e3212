/*
 * Immutable records carry the outcome of signing in against a server and of theme preference
 * calls. Their static factories fix the flag combinations: success always holds a payload with
 * empty detail text, and failure holds detail with a null payload.
 */
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// OrganizationType and Access are optional trailing members that default to null.
/// </summary>
public sealed record ServerIdentity(
    Guid UserId,
    Guid CompanyId,
    string DisplayName,
    string Email,
    UserRole Role,
    string CompanyName,
    CompanyType CompanyType,
    bool IsDemoEnvironment,
    DateTime? DemoExpiresAtUtc,
    string? PreferredThemeId,
    string? CompanyThemeId,
    string? EffectiveThemeId,
    bool IsCompanyThemeEnforced,
    CompanyType? OrganizationType = null,
    AccountAccessSnapshot? Access = null);

public sealed record ServerThemePreference(
    string? PreferredThemeId,
    string? CompanyThemeId,
    string? EffectiveThemeId,
    bool IsCompanyThemeEnforced);

public sealed record ServerThemePreferenceResult(
    bool IsSuccessful,
    string Detail,
    ServerThemePreference? Preference)
{
    public static ServerThemePreferenceResult Succeeded(ServerThemePreference preference) =>
        new(true, string.Empty, preference);

    public static ServerThemePreferenceResult Failed(string detail) =>
        new(false, detail, null);
}

public sealed record ServerAuthenticationResult(
    bool IsAuthenticated,
    bool ServerReached,
    string ErrorCode,
    string Detail,
    ServerIdentity? Identity)
{
    public static ServerAuthenticationResult Authenticated(ServerIdentity identity) =>
        new(true, true, string.Empty, string.Empty, identity);

    /// <summary>
    /// A rejection still sets ServerReached to true, so callers can tell a refused sign-in from an
    /// outage.
    /// </summary>
    public static ServerAuthenticationResult Rejected(string errorCode, string detail) =>
        new(false, true, errorCode, detail, null);

    /// <summary>
    /// An unreachable server gets the fixed code "server_unavailable" with ServerReached false.
    /// </summary>
    public static ServerAuthenticationResult Unavailable(string detail) =>
        new(false, false, "server_unavailable", detail, null);
}
