/*
 * Tests what sign-in and sign-out leave behind: how a licence pushed by the administrator becomes
 * the access grant AppSession holds, and how logout ends the server session for the token and for
 * transports created from the client.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Communication;
using Syvania.Core.Enums;
using Syvania.Tests.Server;
using Xunit;

namespace Syvania.Tests.Jobs;

/// <summary>
/// What lies under the start: the access grant behind MainWindow's licence flags, and sign-out.
/// </summary>
[Collection("Server")]
public class StartJobsTests(StandInServer server)
{
    [Fact]
    public async Task A_company_user_gets_a_current_grant_of_the_licence_the_administrator_pushed_and_none_before()
    {
        // Its own stand-in: the shared one has licences from other tests.
        using var fresh = await StandInServer.StartAsync();
        // Clears AppSession state left by other tests, because the test later asserts that no
        // current access exists.
        AppSession.SignOut();
        var developer = fresh.NewClient();
        // Before any licence exists, authentication fails with license_missing and leaves the
        // client without a session.
        Assert.Equal("license_missing", (await developer.AuthenticateAsync(Account.Developer.Email, Account.Developer.Password)).ErrorCode);
        Assert.False(developer.HasServerSession);

        // Only the PDF import flag is switched off. The other flags stay at LicenseAsync's
        // defaults, which the assertions below expect to be true.
        var pushed = await fresh.LicenseAsync(Account.Developer.CompanyId, pdfImport: false);
        var identity = (await developer.AuthenticateAsync(Account.Developer.Email, Account.Developer.Password)).Identity!;
        // SignIn alone does not grant access. HasCurrentAccess becomes true only after
        // ConfirmAccess receives the grant returned by authentication.
        AppSession.SignIn(identity.UserId, identity.CompanyId, identity.DisplayName, identity.Email, identity.Role, true);
        Assert.False(AppSession.HasCurrentAccess);
        AppSession.ConfirmAccess(identity.Access);

        Assert.True(AppSession.HasCurrentAccess);
        var license = AppSession.Access!.License!;
        Assert.Equal((pushed.Id, Account.Developer.CompanyId, LicenseStatus.Active), (license.Id, license.CompanyId, license.Status));
        Assert.Equal((false, true, true, true), (license.IncludesPdfImport, license.IncludesCustomerManagement, license.IncludesAdvancedSearch, license.IncludesForeignCurrencyPrices));
        // Both bounds are read when the assertion runs, after the grant was set, so RefreshAtUtc
        // must still lie in the future and at most 15 minutes ahead.
        Assert.InRange(AppSession.Access.RefreshAtUtc, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(15));
        // The sign-out is not in a finally block, so a failed assertion above skips it. The next
        // test of this kind signs out first.
        AppSession.SignOut();
    }

    [Fact]
    public async Task Signing_out_ends_the_server_session_and_stops_open_transports()
    {
        var client = await server.AdminAsync();
        // The private bearer token is read by reflection so it can be replayed directly against
        // the server after logout.
        var token = (string)typeof(SyvaniaServerClient).GetField("_token", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(client)!;
        // The transport is created while the session is still valid, so the test can show that
        // logout also stops it.
        var transport = client.CreateCommunicationTransport();

        await client.LogoutAsync();

        Assert.False(client.HasServerSession);
        using var http = new HttpClient { BaseAddress = server.Address };
        using var me = new HttpRequestMessage(HttpMethod.Get, "api/auth/me") { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
        // A 401 for the old token shows the session ended on the server, not only in the client.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(me)).StatusCode);
        // The transport opened earlier now fails with the "denied" message.
        Assert.Equal("denied", (await Assert.ThrowsAsync<CommunicationException>(() => transport.GetCommunicationOverviewAsync())).Message);
    }
}
