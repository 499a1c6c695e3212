using Syvania.Core.Enums;
using Syvania.Core.Synchronization;

namespace Syvania.Client.Security;

/// <summary>
/// The signed-in identity and the server's access grant. Guid.Empty means nobody is signed in. The
/// grant lapses by itself when its refresh time passes; windows poll HasCurrentAccess.
/// </summary>
public static class AppSession
{
    private static readonly object Sync = new();
    private static Guid _userId;
    private static Guid _companyId;
    private static string _displayName = string.Empty;
    private static string _email = string.Empty;
    private static UserRole _role;
    private static bool _isServerAuthenticated;
    private static AccountAccessSnapshot? _access;

    public static Guid UserId { get { lock (Sync) return _userId; } }
    public static Guid CompanyId { get { lock (Sync) return _companyId; } }
    public static string DisplayName { get { lock (Sync) return _displayName; } }
    public static string Email { get { lock (Sync) return _email; } }
    public static UserRole Role { get { lock (Sync) return _role; } }
    public static bool IsServerAuthenticated { get { lock (Sync) return _isServerAuthenticated; } }
    public static AccountAccessSnapshot? Access { get { lock (Sync) return _access; } }

    public static bool HasCurrentAccess
    {
        get { lock (Sync) return _userId != Guid.Empty && _access is { } access && DateTimeOffset.UtcNow < access.RefreshAtUtc; }
    }

    /// <summary>Replaces the whole identity; the grant of an earlier identity does not carry over.</summary>
    public static void SignIn(Guid userId, Guid companyId, string displayName, string email, UserRole role, bool serverAuthenticated)
    {
        lock (Sync)
        {
            _userId = userId;
            _companyId = companyId;
            _displayName = displayName;
            _email = email;
            _role = role;
            _isServerAuthenticated = serverAuthenticated;
            _access = null;
        }
    }

    /// <summary>Stores the server's grant; null means no access.</summary>
    public static void ConfirmAccess(AccountAccessSnapshot? access)
    {
        lock (Sync) _access = access;
    }

    /// <summary>Nobody is signed in afterwards: identity and grant are gone.</summary>
    public static void SignOut()
    {
        lock (Sync)
        {
            _userId = Guid.Empty;
            _companyId = Guid.Empty;
            _displayName = string.Empty;
            _email = string.Empty;
            _role = default;
            _isServerAuthenticated = false;
            _access = null;
        }
    }

    /// <summary>The server rejected the session; the identity stays, the grant runs out on its own.</summary>
    public static void EndServerAuthentication()
    {
        lock (Sync) _isServerAuthenticated = false;
    }
}
