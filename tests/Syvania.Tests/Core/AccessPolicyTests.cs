/*
 * Checks the core access rules: licence denials, when access snapshots must refresh, which roles
 * each company type allows, and when a CRM contact is due. LicenseAccessPolicy.Denial returns an
 * error code or null, and the first test fixes one fault at a time to show which check wins. The
 * remaining tests feed CompanyRolePolicy and CrmContactPolicy fixed inputs against one constant
 * clock, so every boundary comparison is exact.
 */
using Syvania.Core.Crm;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Xunit;

namespace Syvania.Tests;

public class AccessPolicyTests
{
    /// <summary>
    /// A fixed UTC instant keeps comparisons such as "ends exactly now" deterministic.
    /// </summary>
    static readonly DateTime Now = new(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Licence_denials_are_checked_in_order_and_platform_staff_skip_only_the_licence_checks()
    {
        // The company and licence start out failing every check. Each following step repairs one
        // fault and records the denial that comes next, so the expected list gives the check
        // order.
        var company = new Company { Type = CompanyType.Brokerage, IsActive = false, IsDemoEnvironment = true, DemoExpiresAtUtc = Now };
        var license = new CompanyLicense { Status = LicenseStatus.Suspended, StartsAtUtc = Now.AddSeconds(1), EndsAtUtc = Now, MaximumUsers = 0 };
        string? Denial(UserRole role = UserRole.Agent, bool withLicense = true) => LicenseAccessPolicy.Denial(company, role, withLicense ? license : null, Now);

        List<string?> seen = [Denial(UserRole.ReadOnly)];
        company.IsActive = true;
        seen.Add(Denial(UserRole.ReadOnly));
        // The demo ends exactly at Now, and that already counts as expired.
        seen.Add(Denial());
        company.DemoExpiresAtUtc = null;
        seen.AddRange([Denial(withLicense: false), Denial()]);
        license.CompanyId = company.Id;
        // A licence whose CompanyId does not match the company is reported as missing, the same as
        // passing no licence at all.
        seen.Add(Denial());
        license.Status = LicenseStatus.GracePeriod;
        // GracePeriod passes the status check. A start equal to Now counts as started, an end
        // equal to Now counts as expired, and one tick later passes. A user limit of zero is
        // reported as inactive.
        seen.Add(Denial());
        license.StartsAtUtc = Now;
        seen.Add(Denial());
        license.EndsAtUtc = Now.AddTicks(1);
        seen.Add(Denial());
        license.MaximumUsers = 1;
        seen.Add(Denial());

        Assert.Equal(["account_blocked", "company_role_invalid", "trial_expired", "license_missing", "license_missing", "license_inactive",
            "license_not_started", "license_expired", "license_inactive", null], seen);
        company.Type = CompanyType.PlatformOperator;
        // Platform staff pass without any licence, but the demo expiry is still checked for them,
        // as the next assertion shows.
        Assert.Null(Denial(UserRole.PlatformEmployee, withLicense: false));
        company.DemoExpiresAtUtc = Now;
        Assert.Equal("trial_expired", Denial(UserRole.SuperAdministrator, withLicense: false));
    }

    [Fact]
    public void Snapshot_refreshes_at_the_earliest_of_fifteen_minutes_session_demo_and_licence_end()
    {
        var company = new Company { Type = CompanyType.Brokerage, DemoExpiresAtUtc = Now.AddMinutes(3) };
        var license = new CompanyLicense { CompanyId = company.Id, PlanName = "Pro", EndsAtUtc = Now.AddMinutes(1) };
        DateTime Refresh(CompanyLicense? l = null, int? session = null) =>
            LicenseAccessPolicy.Snapshot(company, l, Now, session is int m ? new DateTimeOffset(Now.AddMinutes(m)) : null).RefreshAtUtc.UtcDateTime;

        // With nothing else ending sooner, the refresh lies 15 minutes ahead. A session ending
        // after 5 minutes pulls it in, and the demo end at 3 minutes is used only once
        // IsDemoEnvironment is true.
        Assert.Equal(Now.AddMinutes(15), Refresh());
        Assert.Equal(Now.AddMinutes(5), Refresh(session: 5));
        company.IsDemoEnvironment = true;
        Assert.Equal(Now.AddMinutes(3), Refresh(session: 5));
        // The licence end 1 minute ahead is the earliest of all limits, so it wins.
        Assert.Equal(Now.AddMinutes(1), Refresh(license));
        Assert.Null(LicenseAccessPolicy.Snapshot(company, null, Now).License);
        Assert.Equal("Pro", LicenseAccessPolicy.Snapshot(company, license, Now).License!.PlanName);
    }

    [Theory]
    [InlineData(CompanyType.PlatformOperator, UserRole.PlatformEmployee, true)]
    [InlineData(CompanyType.Developer, UserRole.ReadOnly, true)]
    [InlineData(CompanyType.Brokerage, UserRole.Agent, true)]
    [InlineData(CompanyType.Brokerage, UserRole.DeveloperEmployee, false)]
    [InlineData(CompanyType.DeveloperAndBrokerage, UserRole.BrokerageAdministrator, true)]
    [InlineData(CompanyType.DeveloperAndBrokerage, UserRole.PlatformAdministrator, false)]
    [InlineData((CompanyType)99, UserRole.SuperAdministrator, false)]
    public void Roles_are_valid_only_in_their_portal(CompanyType type, UserRole role, bool valid) =>
        Assert.Equal(valid, CompanyRolePolicy.IsValidRole(type, role));

    [Fact]
    public void Effective_type_splits_the_combined_company_by_role_and_refuses_invalid_pairs()
    {
        Assert.Equal(CompanyType.Developer, CompanyRolePolicy.EffectiveType(CompanyType.DeveloperAndBrokerage, UserRole.DeveloperEmployee));
        Assert.Equal(CompanyType.Brokerage, CompanyRolePolicy.EffectiveType(CompanyType.DeveloperAndBrokerage, UserRole.Agent));
        Assert.Equal(CompanyType.Developer, CompanyRolePolicy.EffectiveType(CompanyType.Developer, UserRole.ReadOnly));
        // The pair is invalid, so EffectiveType throws instead of returning a fallback type.
        Assert.Throws<InvalidOperationException>(() => CompanyRolePolicy.EffectiveType(CompanyType.Brokerage, UserRole.DeveloperAdministrator));
    }

    [Fact]
    public void Contact_is_due_on_the_agreed_date_then_the_task_then_30_days_after_the_latest_contact_or_resume()
    {
        DateTime created = new(2025, 1, 1), march = new(2025, 3, 1);
        DateTime? Due(DateTime? contact = null, DateTime? resumed = null, DateTime? agreed = null, DateTime? task = null, bool monthly = true, bool active = true, bool blocked = false) =>
            CrmContactPolicy.Due(active, blocked, monthly, created, contact, resumed, agreed, task);

        // Inactive or blocked contacts are never due, even with an agreed date.
        Assert.Null(Due(agreed: march, active: false));
        Assert.Null(Due(agreed: march, blocked: true));
        // An agreed date takes priority over a task date. Without monthly contact and without
        // either date, nothing is due.
        Assert.Equal(march, Due(agreed: march, task: march.AddDays(5), monthly: false));
        Assert.Equal(march.AddDays(5), Due(task: march.AddDays(5), monthly: false));
        Assert.Null(Due(monthly: false));
        // The monthly rule counts 30 days from the latest of creation, last contact and resume. A
        // contact older than creation counts from creation, and a resume nine days after the
        // contact counts from the resume.
        Assert.Equal(new DateTime(2025, 1, 31), Due(contact: new DateTime(2024, 12, 1)));
        Assert.Equal(new DateTime(2025, 3, 31), Due(contact: march, resumed: new DateTime(2025, 2, 1)));
        Assert.Equal(new DateTime(2025, 4, 9), Due(contact: march, resumed: new DateTime(2025, 3, 10)));
    }
}
