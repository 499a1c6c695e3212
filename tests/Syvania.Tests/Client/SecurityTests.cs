/*
 * Exercises the client's static session state, password hashing and the single-holder
 * reauthentication gate. The session tests sign in first and then push access snapshots through
 * ConfirmAccess, so they depend on the order of those calls. The AppSession members are static and
 * are not reset between tests, so every session test signs in again rather than relying on state
 * left by another. The gate test checks that a released handle cannot release a later holder.
 */
using Syvania.Client.Security;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Xunit;

namespace Syvania.Tests.Client;

public class SecurityTests
{
    /// <summary>
    /// The refresh time is the current time plus the offset, so a negative offset gives a grant
    /// that has already expired.
    /// </summary>
    static AccountAccessSnapshot Grant(TimeSpan fromNow) => new(DateTimeOffset.UtcNow + fromNow, null);

    /// <summary>
    /// Only the user id varies between calls: each call passes a fresh second id and the same name,
    /// address, role and flag, so a test can tell identities apart by user id alone.
    /// </summary>
    static void SignIn(Guid user) => AppSession.SignIn(user, Guid.NewGuid(), "Anna", "anna@example.test", UserRole.Agent, true);

    [Fact]
    public void Access_lasts_until_the_refresh_time_and_ends_with_a_null_grant()
    {
        SignIn(Guid.NewGuid());
        AppSession.ConfirmAccess(Grant(TimeSpan.FromMinutes(5)));
        Assert.True(AppSession.HasCurrentAccess);
        // A grant whose refresh time is one second in the past counts as no access, even though
        // the same user is still signed in.
        AppSession.ConfirmAccess(Grant(TimeSpan.FromSeconds(-1)));
        Assert.False(AppSession.HasCurrentAccess);
        AppSession.ConfirmAccess(Grant(TimeSpan.FromMinutes(5)));
        // A null snapshot ends access outright, however long the previous grant had left.
        AppSession.ConfirmAccess(null);
        Assert.False(AppSession.HasCurrentAccess);
    }

    [Fact]
    public void Signing_in_another_identity_drops_the_grant()
    {
        SignIn(Guid.NewGuid());
        AppSession.ConfirmAccess(Grant(TimeSpan.FromMinutes(5)));
        var other = Guid.NewGuid();
        SignIn(other);
        Assert.Equal(other, AppSession.UserId);
        Assert.False(AppSession.HasCurrentAccess);
    }

    [Fact]
    public void Ending_server_authentication_keeps_the_identity_and_its_running_grant()
    {
        var user = Guid.NewGuid();
        SignIn(user);
        AppSession.ConfirmAccess(Grant(TimeSpan.FromMinutes(5)));
        // Only the server side of the session ends here; the identity and the still-running grant
        // stay, so HasCurrentAccess remains true.
        AppSession.EndServerAuthentication();
        Assert.False(AppSession.IsServerAuthenticated);
        Assert.Equal(user, AppSession.UserId);
        Assert.Equal("anna@example.test", AppSession.Email);
        Assert.True(AppSession.HasCurrentAccess);
    }

    [Fact]
    public void A_created_hash_verifies_its_own_password_and_nothing_else()
    {
        var hash = PasswordSecurity.CreateHash("Geheim-123");
        Assert.True(PasswordSecurity.Verify("Geheim-123", hash.Hash, hash.Salt, hash.Iterations));
        Assert.False(PasswordSecurity.Verify("geheim-123", hash.Hash, hash.Salt, hash.Iterations));
        // An empty stored hash or salt, a zero iteration count or an undecodable hash each make
        // Verify return false instead of throwing. The lower-case variant shows the comparison is
        // case-sensitive.
        Assert.False(PasswordSecurity.Verify("Geheim-123", "", hash.Salt, hash.Iterations));
        Assert.False(PasswordSecurity.Verify("Geheim-123", hash.Hash, "", hash.Iterations));
        Assert.False(PasswordSecurity.Verify("Geheim-123", hash.Hash, hash.Salt, 0));
        Assert.False(PasswordSecurity.Verify("Geheim-123", "not base64!", hash.Salt, hash.Iterations));
    }

    [Fact]
    public void Reauthentication_gate_admits_one_holder_until_it_is_released()
    {
        var first = ServerReauthenticationGate.TryEnter();
        Assert.NotNull(first);
        // While the first handle is held, TryEnter returns null instead of blocking.
        Assert.Null(ServerReauthenticationGate.TryEnter());
        first.Dispose();
        using var second = ServerReauthenticationGate.TryEnter();
        Assert.NotNull(second);
        // A second Dispose of the old handle must not release the new holder.
        first.Dispose();
        Assert.True(ServerReauthenticationGate.IsActive);
        Assert.Null(ServerReauthenticationGate.TryEnter());
    }
}
