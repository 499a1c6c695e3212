/*
 * Drives account features end to end through SyvaniaServerClient. Each test gets signed-in or
 * fresh clients and new accounts from the shared server fixture, makes client calls and checks the
 * answers, reading mailed codes back from the fixture. Three static UserDirectory helpers are
 * bound once as delegates, so the tests apply the same row conversion, visibility rule and error
 * mapping. All tests share one server, so they use random ids and emails and find rows by id
 * rather than by count.
 */
using Syvania.Client.Infrastructure;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Tests.Server;
using Xunit;

namespace Syvania.Tests.Jobs;

/// <summary>
/// Password set-up, password reset, session revoke, the user list, download codes and the audit log,
/// through the calls their windows make on the real SyvaniaServerClient against the stand-in.
/// </summary>
[Collection("Server")]
public class AccountJobsTests(StandInServer server)
{
    // UserDirectory is internal and the client has no InternalsVisibleTo.
    static readonly Type Directory = typeof(SyvaniaServerClient).Assembly.GetType("Syvania.Client.Infrastructure.UserDirectory", true)!;
    /// <summary>
    /// Turns a server user row into a UserAccount.
    /// </summary>
    static readonly Func<SyvaniaServerClient.OnlineUser, UserAccount> Detached = Method<Func<SyvaniaServerClient.OnlineUser, UserAccount>>("Detached");
    /// <summary>
    /// Whether a user is shown to a viewer of the given company and role.
    /// </summary>
    static readonly Func<UserAccount, Guid, UserRole, bool> Visible = Method<Func<UserAccount, Guid, UserRole, bool>>("Visible");
    /// <summary>
    /// Maps a failed request to a short error key; these tests always pass true as the flag.
    /// </summary>
    static readonly Func<Exception, bool, string> ReportFailure = Method<Func<Exception, bool, string>>("ReportFailure");
    /// <summary>
    /// GetMethod without binding flags finds only public methods; a renamed or missing method makes
    /// the static initializers throw, failing every test in the class.
    /// </summary>
    static T Method<T>(string name) where T : Delegate => Directory.GetMethod(name)!.CreateDelegate<T>();

    [Fact]
    public async Task A_new_account_requests_a_code_sets_its_first_password_and_signs_in()
    {
        // Licenses the agent company before a user is added to it.
        await server.LicenseAsync(Account.Agent.CompanyId);
        var (id, email) = (Guid.NewGuid(), $"invited-{Guid.NewGuid():N}@example.test");
        // The final true saves the account as active, with no password set yet.
        Assert.True((await (await server.AdminAsync()).SaveUserAsync(id, Account.Agent.CompanyId, "Invited Agent", email, UserRole.Agent, true)).IsSuccessful);
        var client = server.NewClient();
        // Signing in before a first password exists is refused with password_setup_required, even
        // with the password the user later chooses.
        Assert.Equal("password_setup_required", (await client.AuthenticateAsync(email, "Chosen-Password-2026")).ErrorCode);

        var requested = await client.RequestPasswordCodeAsync(email);
        Assert.True(requested is { IsSuccessful: true, ActiveAccountFound: true }, requested.Detail);
        // The code is read from the fixture's mailbox for this address.
        var set = await client.CompletePasswordRecoveryAsync(email, await server.MailedCodeAsync(email, 2), "Chosen-Password-2026");
        Assert.True(set.IsSuccessful, set.Detail);

        var signedIn = await client.AuthenticateAsync(email, "Chosen-Password-2026");
        Assert.True(signedIn.IsAuthenticated, signedIn.Detail);
        Assert.Equal(id, signedIn.Identity!.UserId);
    }

    [Fact]
    public async Task An_administrator_resets_a_password_and_the_user_signs_in_with_the_new_one_only()
    {
        var account = await server.NewAccountAsync(Account.Agent.CompanyId, UserRole.Agent);
        var reset = await (await server.AdminAsync()).ResetUserPasswordAsync(account.Id);
        Assert.True(reset.IsSuccessful, reset.Detail);
        // The reset reports when its code expires, and that time lies in the future.
        Assert.True(reset.ExpiresAtUtc > DateTimeOffset.UtcNow);

        var client = server.NewClient();
        Assert.True((await client.CompletePasswordRecoveryAsync(account.Email, await server.MailedCodeAsync(account.Email, 2), "Reset-Password-2026")).IsSuccessful);
        // The old password stops working once the mailed code is used.
        Assert.Equal("invalid_credentials", (await client.AuthenticateAsync(account.Email, account.Password)).ErrorCode);
        Assert.True((await client.AuthenticateAsync(account.Email, "Reset-Password-2026")).IsAuthenticated);
    }

    [Fact]
    public async Task Revoking_a_users_sessions_signs_that_user_out_but_not_the_administrator()
    {
        var account = await server.NewAccountAsync(Account.Agent.CompanyId, UserRole.Agent);
        var user = await server.ClientAsync(account);
        var admin = await server.AdminAsync();

        // The client from ClientAsync holds one session, so exactly one is revoked.
        var revoked = await admin.RevokeSessionsAsync(account.Id);
        Assert.True(revoked.IsSuccessful, revoked.Detail);
        Assert.Equal(1, revoked.RevokedCount);
        // The revoked user's next check fails as unauthorized, while the administrator's own
        // session stays valid.
        Assert.Equal("unauthorized", (await user.ValidateSessionAsync()).ErrorCode);
        Assert.True((await admin.ValidateSessionAsync()).IsValid);
    }

    [Fact]
    public async Task The_user_list_shows_a_previewed_developer_administrator_only_the_developer_staff()
    {
        var employee = await server.NewAccountAsync(Account.Developer.CompanyId, UserRole.DeveloperEmployee);
        var agent = await server.NewAccountAsync(Account.Agent.CompanyId, UserRole.Agent);
        var directory = (await (await server.AdminAsync()).ReadCompanyUsersAsync()).Select(Detached).ToList();
        // A platform administrator sees every row.
        Assert.All(directory, user => Assert.True(Visible(user, Account.Developer.CompanyId, UserRole.PlatformAdministrator)));

        // Viewed as a developer administrator of the developer company, only that company's rows
        // remain.
        var shown = directory.Where(user => Visible(user, Account.Developer.CompanyId, UserRole.DeveloperAdministrator)).ToList();
        // The employee account comes back with its password already set.
        Assert.Contains(shown, user => user.Id == employee.Id && !user.MustSetPassword);
        Assert.DoesNotContain(shown, user => user.Id == agent.Id || user.CompanyId != Account.Developer.CompanyId);
    }

    [Fact]
    public async Task An_administrator_edits_the_user_loaded_from_the_list_by_its_id()
    {
        var account = await server.NewAccountAsync(Account.Agent.CompanyId, UserRole.Agent);
        var admin = await server.AdminAsync();
        // UserEditWindow takes the edited user from the server list by its id, checks it as the list does and saves it under that id.
        var edited = Detached(Assert.Single(await admin.ReadCompanyUsersAsync(), row => row.Id == account.Id));
        Assert.True(Visible(edited, Account.Admin.CompanyId, UserRole.PlatformAdministrator));
        // Saved under the id from the list with a new name and false for the active flag.
        var saved = await admin.SaveUserAsync(edited.Id, edited.CompanyId, "Renamed Agent", edited.Email, edited.Role, false);
        Assert.True(saved.IsSuccessful, saved.Detail);

        var listed = Assert.Single(await admin.ReadCompanyUsersAsync(), row => row.Id == account.Id);
        // The list shows the rename and the deactivation, and the role stays Agent.
        Assert.Equal(("Renamed Agent", UserRole.Agent, false), (listed.DisplayName, listed.Role, listed.IsActive));
    }

    [Fact]
    public async Task A_user_list_refused_for_the_role_or_the_session_is_reported_as_such()
    {
        var agent = await server.NewAccountAsync(Account.Agent.CompanyId, UserRole.Agent);
        // An agent may not read the user list; the refusal surfaces as HttpRequestException.
        var forbidden = await Assert.ThrowsAsync<HttpRequestException>(async () => await (await server.ClientAsync(agent)).ReadCompanyUsersAsync());
        Assert.Equal("permission-error", ReportFailure(forbidden, true));

        // A client that never signed in is refused too, but maps to the session key.
        var signedOut = await Assert.ThrowsAsync<HttpRequestException>(async () => await server.NewClient().ReadCompanyUsersAsync());
        Assert.Equal("session-error", ReportFailure(signedOut, true));
    }

    [Fact]
    public async Task A_download_code_is_created_listed_as_usable_and_revoked()
    {
        var admin = await server.AdminAsync();
        // The 3 comes back in the listing as the maximum download count.
        var created = await admin.CreateDownloadAccessCodeAsync("Tester One", "tester@example.test", 14, 3);
        Assert.True(created.IsSuccessful, created.Detail);

        var listed = Assert.Single((await admin.GetDownloadAccessCodesAsync()).Payload!, code => code.Id == created.Payload!.Id);
        Assert.True(listed is { IsUsable: true, MaximumDownloads: 3, RecipientEmail: "tester@example.test" });
        Assert.True((await admin.RevokeDownloadAccessCodeAsync(listed.Id)).IsSuccessful);
        var revoked = Assert.Single((await admin.GetDownloadAccessCodesAsync()).Payload!, code => code.Id == listed.Id);
        // After revoking, the code is inactive, no longer usable and carries a revocation time.
        Assert.True(revoked is { IsUsable: false, IsActive: false, RevokedAtUtc: not null });
    }

    [Fact]
    public async Task The_audit_log_lists_who_created_a_user_in_which_company()
    {
        await server.LicenseAsync(Account.Agent.CompanyId);
        var admin = await server.AdminAsync();
        var name = $"Audited Agent {Guid.NewGuid():N}";
        Assert.True((await admin.SaveUserAsync(Guid.NewGuid(), Account.Agent.CompanyId, name, $"{Guid.NewGuid():N}@example.test", UserRole.Agent, true)).IsSuccessful);

        // The random name finds this test's entry among the entries of other tests on the shared
        // server.
        var created = Assert.Single(await admin.ReadAuditAsync(), entry => entry.EntityName == name);
        // The entry names the agent's company and the platform administrator role of the account
        // that acted.
        Assert.Equal(("Red Sea Brokerage", UserRole.PlatformAdministrator), (created.CompanyName, created.ActingRole));
    }
}
