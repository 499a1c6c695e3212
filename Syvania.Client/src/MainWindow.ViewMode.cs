/*
 * Switches the main window to a chosen business area. It works out which company and role to
 * present: either the signed-in account's own company, or, for an administrator with test view on,
 * a company and role picked in the test combo boxes. The resolved company id, role and effective
 * company type are stored in fields. License state and branding are then applied asynchronously.
 * Finally, navigation and quick-action buttons are shown or collapsed from role, area and feature
 * flags. A revision counter lets a later call supersede an earlier one that is still awaiting.
 */
using System.Net.Mail;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Syvania.Client.Security;
using Syvania.Core.Common;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data;

namespace Syvania.Client;

public partial class MainWindow : Window
{
    private async Task ApplyViewModeAsync(ViewModeOption option)
    {
        // Each call takes a new revision. For example, if call A gets 5 and call B starts during
        // A's awaits, B makes it 6, so A sees 5 != 6 on resuming and returns without touching the
        // UI.
        var revision = ++_viewModeRevision;
        _nextPreviewLicenseRefresh = DateTimeOffset.UtcNow.AddMinutes(1);
        // Impersonation needs both the test-view flag and an admin session role. Otherwise the
        // account's own company is loaded, and SingleAsync throws if no row matches the session
        // company id.
        var impersonating = _isTestViewEnabled && PlatformWorkspacePolicy.IsAdmin(AppSession.Role);
        var company = impersonating
            ? TestCompanyComboBox.SelectedItem as Company
            : await _database.Companies
                .AsNoTracking()
                .SingleAsync(item => item.Id == AppSession.CompanyId);
        // A null combo-box selection is treated the same as a company that does not support the
        // requested area.
        if (company == null || !CompanyRolePolicy.SupportsArea(company.Type, option.CompanyType))
        {
            // For a real session an unsupported area is an error. Only impersonation falls back to
            // the first active company of the requested type, and FirstAsync throws if none
            // exists.
            if (!impersonating)
            {
                throw new InvalidOperationException("The signed-in account has no access to this business area.");
            }

            company = await _database.Companies
                .AsNoTracking()
                .FirstAsync(item => item.Type == option.CompanyType && item.IsActive);
        }
        _currentCompanyId = company.Id;
        // While impersonating, an empty role selection falls back to the role carried by the
        // option.
        _currentRole = impersonating
            ? (TestRoleComboBox.SelectedItem as TestRoleOption)?.Role ?? option.Role
            : AppSession.Role;
        // The CRM header check below compares this effective type, not company.Type.
        _currentCompanyType = CompanyRolePolicy.EffectiveType(
            company.Type,
            _currentRole);
        await ApplyLicenseStateAsync(company);
        // A later call can overwrite _currentCompanyId or the revision during the await; if either
        // check fails, a newer call owns the window and this one stops.
        if (company.Id != _currentCompanyId || revision != _viewModeRevision)
        {
            return;
        }
        await ApplyCompanyBrandingAsync(company);
        if (company.Id != _currentCompanyId || revision != _viewModeRevision)
        {
            return;
        }
        // Vendor roles never get the create buttons, even when CanManageProjects is true.
        var manage = CanManageProjects && _currentRole is not (UserRole.PlatformAdministrator or UserRole.SuperAdministrator);
        CreateProjectQuickButton.Visibility = manage ? Visibility.Visible : Visibility.Collapsed;
        NewPropertyButton.Visibility = manage ? Visibility.Visible : Visibility.Collapsed;
        var customers = option.CompanyType == CompanyType.Brokerage ? Visibility.Visible : Visibility.Collapsed;
        CustomersNavigationButton.Visibility = customers;
        // The or-pattern applies only to _currentRole, so this button needs customer management, a
        // Brokerage effective type and one of the two brokerage roles.
        CrmHeaderButton.Visibility = _includesCustomerManagement && _currentCompanyType == CompanyType.Brokerage && _currentRole is UserRole.BrokerageAdministrator or UserRole.Agent ? Visibility.Visible : Visibility.Collapsed;
        CreateCustomerQuickButton.Visibility = customers;
        // Reservations are shown in every area except the platform operator's.
        ReservationsNavigationButton.Visibility = option.CompanyType == CompanyType.PlatformOperator ? Visibility.Collapsed : Visibility.Visible;
        TasksNavigationButton.Visibility = Visibility.Visible;
        TasksHeaderButton.Visibility = Visibility.Visible;
        // This runs after the area-based assignments above, so a missing customer-management
        // feature overrides them.
        if (!_includesCustomerManagement)
        {
            CustomersNavigationButton.Visibility = Visibility.Collapsed;
            CreateCustomerQuickButton.Visibility = Visibility.Collapsed;
        }
        var vendorRole = _currentRole is UserRole.PlatformAdministrator or UserRole.SuperAdministrator;
        ProjectsNavigationButton.Visibility = Visibility.Visible;
        PropertiesNavigationButton.Visibility = vendorRole ? Visibility.Collapsed : Visibility.Visible;
        ResaleOffersNavigationButton.Visibility = option.CompanyType == CompanyType.Brokerage && _currentRole is UserRole.BrokerageAdministrator or UserRole.Agent ? Visibility.Visible : Visibility.Collapsed;
        // Search is hidden for vendor roles and whenever advanced search is not included.
        SearchQuickButton.Visibility = vendorRole || !_includesAdvancedSearch ? Visibility.Collapsed : Visibility.Visible;
        ImportNavigationButton.Visibility = vendorRole || !CanManageProjects || !_includesPdfImport ? Visibility.Collapsed : Visibility.Visible;
        // This must follow the line above, because it copies that button's computed visibility.
        ImportQuickButton.Visibility = ImportNavigationButton.Visibility;
        AdminDashboardPanel.Visibility = vendorRole ? Visibility.Visible : Visibility.Collapsed;
        var syvaniaVendor = _currentRole is UserRole.PlatformAdministrator or UserRole.SuperAdministrator;
        CompaniesNavigationButton.Visibility = syvaniaVendor ? Visibility.Visible : Visibility.Collapsed;
        DownloadCodesNavigationButton.Visibility = Visibility.Collapsed;
        ManageDownloadCodesButton.Visibility = Visibility.Collapsed;
        OnboardingNavigationButton.Visibility = syvaniaVendor ? Visibility.Visible : Visibility.Collapsed;
        UsersNavigationButton.Visibility = _currentRole is UserRole.PlatformAdministrator or UserRole.DeveloperAdministrator or UserRole.BrokerageAdministrator or UserRole.SuperAdministrator ? Visibility.Visible : Visibility.Collapsed;
        AuditLogNavigationButton.Visibility = _currentRole is UserRole.PlatformAdministrator or UserRole.DeveloperAdministrator or UserRole.BrokerageAdministrator or UserRole.SuperAdministrator ? Visibility.Visible : Visibility.Collapsed;
        BackupNavigationButton.Visibility = syvaniaVendor ? Visibility.Visible : Visibility.Collapsed;
        ContractTemplatesNavigationButton.Visibility = _currentRole is UserRole.PlatformAdministrator or UserRole.DeveloperAdministrator or UserRole.SuperAdministrator ? Visibility.Visible : Visibility.Collapsed;
        EmployeesNavigationButton.Visibility = option.CompanyType == CompanyType.Brokerage && _currentRole == UserRole.BrokerageAdministrator
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Called only after the company, role and effective type fields are set for this call.
        ApplyRoleSpecificDashboard();
        PlatformWorkspaceNavigationButton.Content = PlatformWorkspaceText.Get("title", CurrentLanguageCode);
        // Uses the signed-in AppSession.Role rather than _currentRole, so an administrator keeps
        // this entry while impersonating another role.
        PlatformWorkspaceNavigationButton.Visibility = PlatformWorkspacePolicy.IsAdmin(AppSession.Role) ? Visibility.Visible : Visibility.Collapsed;
    }
}
