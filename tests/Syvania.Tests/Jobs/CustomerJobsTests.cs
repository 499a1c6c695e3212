/*
 * Exercises the customer side of the CRM at three levels: pure checks on one profile (search
 * matching and request validation), the session-bound rule for customer import, and a round trip
 * through the shared StandInServer that uploads customers, sets contact preferences and reads the
 * due follow-ups. The static AppSession is signed in by the access test, and Dispose signs it out
 * after every test so later tests in the server collection start without a session.
 */
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Crm;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Tests.Server;
using Xunit;
using static Syvania.Core.Enums.UserRole;

namespace Syvania.Tests.Jobs;

/// <summary>
/// Joins the xUnit collection that shares one StandInServer fixture, so these tests never run in
/// parallel with others in it and may see data those tests left on the server.
/// </summary>
[Collection("Server")]
public class CustomerJobsTests(StandInServer server) : IDisposable
{
    static readonly Guid Company = Guid.NewGuid();
    /// <summary>
    /// A fresh profile for each test instance; the phone's digits are 201001234567, which contain
    /// 1001234567 but no 9.
    /// </summary>
    readonly CustomerProfile customer = new()
    {
        CompanyId = Company, FullName = "Jörg Müller", Email = "jorg@example.com", Phone = "+20 (100) 123-4567",
        PreferredLocation = "El Gouna", Notes = "Sea view, ground floor", CurrencyCode = "EGP"
    };

    public void Dispose() => AppSession.SignOut();

    [Fact]
    public void Customer_list_search_needs_every_term_and_matches_phone_digits_in_any_format()
    {
        Assert.True(CrmCustomerSearch.Matches(customer, "  müller   gouna "));
        Assert.True(CrmCustomerSearch.Matches(customer, "1001234567"));
        // Arabic-Indic digits for 100 still find the phone, so digits are compared whatever script
        // they are written in.
        Assert.True(CrmCustomerSearch.Matches(customer, "١٠٠"));
        Assert.False(CrmCustomerSearch.Matches(customer, "müller hurghada"));
        Assert.False(CrmCustomerSearch.Matches(customer, "9"));
    }

    [Fact]
    public void Customer_request_is_refused_with_a_blank_name_bad_currency_or_inconsistent_criteria()
    {
        var data = CustomerData.From(customer);
        Assert.True(data.IsValid());
        Assert.False((data with { FullName = "  " }).IsValid());
        // A lowercase currency code is refused, and so is a budget with three decimal places two
        // lines below.
        Assert.False((data with { CurrencyCode = "egp" }).IsValid());
        Assert.False((data with { MinimumFloor = 5, MaximumFloor = 2 }).IsValid());
        Assert.False((data with { MaximumBudget = 10.005m }).IsValid());
        Assert.False((data with { Notes = "bell\u0007" }).IsValid());
        // 201 characters is over the accepted email length.
        Assert.False((data with { Email = new string('a', 201) }).IsValid());
    }

    [Fact]
    public void Customer_management_is_open_only_to_the_signed_in_admin_under_a_licence_that_includes_it()
    {
        var now = DateTime.UtcNow;
        var licence = new CompanyLicenseSyncItem(Guid.NewGuid(), Company, "Pro", LicenseStatus.Trial, now.AddDays(-1), null, 3,
            false, true, false, false, CompanyBrandingMode.Syvania, now, now);
        void Session(UserRole role, CompanyLicenseSyncItem grant)
        {
            AppSession.SignIn(Guid.NewGuid(), Company, "Admin", "admin@example.com", role, true);
            AppSession.ConfirmAccess(new AccountAccessSnapshot(DateTimeOffset.UtcNow.AddMinutes(5), grant));
        }

        Session(BrokerageAdministrator, licence);
        Assert.True(CustomerImportAccess.CanImport(Company, BrokerageAdministrator));
        // Both the session's company and the role argument are checked: another company, or a role
        // other than the brokerage administrator, is refused.
        Assert.False(CustomerImportAccess.CanImport(Guid.NewGuid(), BrokerageAdministrator));
        Assert.False(CustomerImportAccess.CanImport(Company, DeveloperAdministrator));
        Session(Agent, licence);
        Assert.False(CustomerImportAccess.CanImport(Company, Agent));
        Session(BrokerageAdministrator, licence with { IncludesCustomerManagement = false });
        Assert.False(CustomerImportAccess.CanImport(Company, BrokerageAdministrator));
        // A licence whose start is tomorrow is not yet in force.
        Session(BrokerageAdministrator, licence with { StartsAtUtc = now.AddDays(1) });
        Assert.False(CustomerImportAccess.CanImport(Company, BrokerageAdministrator));
    }

    [Fact]
    public async Task Due_contacts_are_the_customers_whose_follow_up_falls_due_today_and_who_may_be_contacted()
    {
        var (client, _) = await server.SignInAsync(await server.NewAccountAsync(Account.Agent.CompanyId, BrokerageAdministrator));
        Guid[] ids = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
        // All three customers are uploaded with the same profile, and the preference commands
        // below expect each of them to be at revision 1 after this upload.
        await client.UploadCustomersAsync(new CustomerPushRequest(ids.Select(id => new CustomerChange(id, "", CustomerData.From(customer))).ToList()), default);
        // The first has a contact agreed for now, the second too but wants no contact, the third falls due in a month.
        foreach (var (id, blocked) in new[] { (ids[0], false), (ids[1], true) })
            await client.SaveCrmCommandAsync(new CrmCommand(Guid.NewGuid(), CrmCommandKind.SetContactPreferences, id)
                { ExpectedRevision = 1, DoNotContact = blocked, NextContactAtUtc = DateTime.UtcNow });

        // The CRM work window reads its due tab through the transport.
        var due = await ((ICrmWorkTransport)client).GetCrmDueFollowUpsAsync(0);
        // The server is shared with other tests, so the due list is narrowed to this test's ids
        // before it is compared.
        Assert.Equal([ids[0]], due.Items.Select(row => row.Id).Intersect(ids));
    }
}
