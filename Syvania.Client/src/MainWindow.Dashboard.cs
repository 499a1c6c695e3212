/*
 * Fills the dashboard with counts for the signed-in company. Platform and super administrators get
 * platform-wide company and user totals. Other roles get project, unit, customer-request and
 * reservation counts, filtered by role and company. Each local load snapshots the scope, company,
 * company type and role before it starts. It then rechecks a version counter after each query so
 * that an older load returns without writing once a newer refresh has begun or the scope has
 * changed. Companies that can open online take a separate loader instead.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ExcelDataReader;
using System.Windows.Threading;
using UglyToad.PdfPig;
using Syvania.Client;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data;
using Syvania.Data.Import;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Syvania.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Raised by each refresh; a load whose captured value no longer equals this field has been
    /// superseded.
    /// </summary>
    private long _dashboardLoadVersion;

    private async Task RefreshDashboardAsync()
    {
        // Example: load A takes 5, then load B takes 6; when A resumes after a query, 5 != 6 and A
        // returns without touching the controls.
        var dashboardVersion = ++_dashboardLoadVersion;
        var dashboardScope = DashboardScope;
        var dashboardCompanyId = _currentCompanyId;
        var dashboardCompanyType = _currentCompanyType;
        var dashboardRole = _currentRole;
        // Called here before any query, and again once the inventory has been rebuilt.
        RefreshDashboardInsights();
        // The online loader receives the same version, scope and company snapshot, and the local
        // queries below are skipped.
        if (CanOpenCompanyOnline)
        {
            await LoadCompanyOnlineDashboard(dashboardVersion, dashboardScope, dashboardCompanyId);
            return;
        }
        // Demo environments are left out of every total except the trial count, which counts only
        // demo companies.
        if (_currentRole == UserRole.PlatformAdministrator || _currentRole == UserRole.SuperAdministrator)
        {
            AdminCompaniesCountText.Text = (await _database.Companies.AsNoTracking().CountAsync(company => company.Type != CompanyType.PlatformOperator && !company.IsDemoEnvironment && company.IsActive)).ToString();
            // DeveloperAndBrokerage companies are counted both here and in the brokerage total
            // below.
            AdminDevelopersCountText.Text = (await _database.Companies.AsNoTracking().CountAsync(company => (company.Type == CompanyType.Developer || company.Type == CompanyType.DeveloperAndBrokerage) && !company.IsDemoEnvironment && company.IsActive)).ToString();
            AdminBrokeragesCountText.Text = (await _database.Companies.AsNoTracking().CountAsync(company => (company.Type == CompanyType.Brokerage || company.Type == CompanyType.DeveloperAndBrokerage) && !company.IsDemoEnvironment && company.IsActive)).ToString();
            AdminTrialAccessCountText.Text = (await _database.Companies.AsNoTracking().CountAsync(company => company.IsDemoEnvironment)).ToString();
            // Users without a company are excluded, as are users of demo companies.
            AdminUsersCountText.Text = (await _database.UserAccounts.AsNoTracking().CountAsync(user => user.Company != null && !user.Company.IsDemoEnvironment)).ToString();
            return;
        }

        // Units are loaded with their projects because the new-unit count and the inventory read
        // them.
        IQueryable<RealEstateProject> countable = _database.RealEstateProjects.AsNoTracking()
            .Include(project => project.PropertyUnits);
        // Because && binds tighter than ||, ReadOnly users are filtered only when the company type
        // matches. Brokerage roles see their own projects, projects open to all brokerages and
        // projects with an active access grant. Other roles get no filter here.
        if (dashboardRole == UserRole.DeveloperAdministrator || dashboardRole == UserRole.DeveloperEmployee || dashboardRole == UserRole.ReadOnly && dashboardCompanyType == CompanyType.Developer)
            countable = countable.Where(project => project.OwnerCompanyId == dashboardCompanyId);
        else if (dashboardRole == UserRole.BrokerageAdministrator || dashboardRole == UserRole.Agent || dashboardRole == UserRole.ReadOnly && dashboardCompanyType == CompanyType.Brokerage)
            countable = countable.Where(project =>
                project.OwnerCompanyId == dashboardCompanyId ||
                project.IsVisibleToAllBrokerages ||
                _database.ProjectBrokerAccesses.Any(access =>
                    access.RealEstateProjectId == project.Id &&
                    access.BrokerageCompanyId == dashboardCompanyId &&
                    access.IsActive));
        // Narrowed further with the same snapshot values, so a role change mid-load cannot mix
        // filters.
        countable = CompanyCatalogQuery.Apply(countable, _database, dashboardCompanyId, dashboardCompanyType, dashboardRole);
        var projects = await countable.OrderByDescending(project => project.UpdatedAtUtc).ToListAsync();
        var blockedProjectIds = new HashSet<Guid>();
        // Only pure Brokerage companies collect blocked projects; for every other type the set
        // stays empty.
        if (dashboardCompanyType == CompanyType.Brokerage)
            blockedProjectIds = (await _database.ProjectBrokerAccesses.AsNoTracking()
                .Where(access => access.BrokerageCompanyId == dashboardCompanyId && access.IsBlockedByBrokerage)
                .Select(access => access.RealEstateProjectId)
                .ToListAsync()).ToHashSet();
        // Drops the result if a newer refresh started or the scope changed while the queries ran.
        if (dashboardVersion != _dashboardLoadVersion || dashboardScope != DashboardScope)
            return;

        // Records which scope the inventory below belongs to.
        _dashboardDataScope = dashboardScope;
        _dashboardInventory = DashboardInventory.FromVisibleProjects(projects, blockedProjectIds);
        // Every project that is not cancelled counts as active.
        ActiveProjectsCountText.Text = projects.Count(project => project.Status != ProjectStatus.Cancelled).ToString();
        var projectsUnderConstruction = projects.Count(project => project.Status == ProjectStatus.UnderConstruction);
        ProjectsUnderConstructionText.Text = $"{projectsUnderConstruction} {(projectsUnderConstruction == 1 ? "Projekt" : "Projekte")} im Bau";
        var units = projects.SelectMany(project => project.PropertyUnits).ToList();
        // Single throws unless the inventory holds exactly one bucket keyed "available".
        AvailablePropertiesCountText.Text = _dashboardInventory.Buckets.Single(bucket => bucket.Key == "available").Count.ToString();
        // A rolling seven-day window in UTC, compared against CreatedAtUtc.
        var oneWeekAgo = DateTime.UtcNow.AddDays(-7);
        NewPropertiesThisWeekText.Text = NewUnitsText(units.Count(unit => unit.CreatedAtUtc >= oneWeekAgo));
        ShowProjects(projects);
        // This second call sees the inventory just rebuilt.
        RefreshDashboardInsights();
        ProjectsUnderConstructionText.Text = UnderConstructionText(projectsUnderConstruction);
        TranslateDashboardVisuals(_languageCode);

        // Only brokerage administrators and agents query active customer profiles; every other
        // role shows 0 without a query.
        var unreadRequests = dashboardRole == UserRole.BrokerageAdministrator || dashboardRole == UserRole.Agent
            ? await _database.CustomerProfiles.AsNoTracking().CountAsync(customer => customer.CompanyId == dashboardCompanyId && customer.IsActive)
            : 0;
        if (dashboardVersion != _dashboardLoadVersion || dashboardScope != DashboardScope)
            return;
        CustomerRequestsCountText.Text = unreadRequests.ToString();
        CustomerRequestsInfoText.Text = CustomerRequestsText(unreadRequests);

        // Counts only reservations that have not expired and are Requested or Confirmed.
        var reservationsQuery = _database.PropertyReservations.AsNoTracking()
            .Where(reservation => reservation.ExpiresAtUtc > DateTime.UtcNow && (reservation.Status == ReservationStatus.Confirmed || reservation.Status == ReservationStatus.Requested));
        // The same role split as the project filter; developers reach their reservations through
        // the unit's project owner, skipping null navigations.
        if (dashboardRole == UserRole.BrokerageAdministrator || dashboardRole == UserRole.Agent || dashboardRole == UserRole.ReadOnly && dashboardCompanyType == CompanyType.Brokerage)
            reservationsQuery = reservationsQuery.Where(reservation => reservation.BrokerageCompanyId == dashboardCompanyId);
        else if (dashboardRole == UserRole.DeveloperAdministrator || dashboardRole == UserRole.DeveloperEmployee || dashboardRole == UserRole.ReadOnly && dashboardCompanyType == CompanyType.Developer)
            reservationsQuery = reservationsQuery.Where(reservation => reservation.PropertyUnit != null && reservation.PropertyUnit.RealEstateProject != null && reservation.PropertyUnit.RealEstateProject.OwnerCompanyId == dashboardCompanyId);
        var reservationCount = await reservationsQuery.CountAsync();
        if (dashboardVersion != _dashboardLoadVersion || dashboardScope != DashboardScope)
            return;
        ReservationsCountText.Text = reservationCount.ToString();
        ReservationsInfoText.Text = ReservationsText(reservationCount);
        // Reached only after the last staleness check has passed.
        await LoadTaskSummaryAsync();
    }
}
