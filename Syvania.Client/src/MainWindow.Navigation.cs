/*
 * Wires the main window's navigation buttons, reservations card and test-view selectors to the
 * windows they open. Each click handler checks the current role, company type or a license flag,
 * then shows a warning, returns silently, or opens a modal window owned by this one; many then
 * await RefreshDashboardAsync after the dialog closes. The view-mode, test-company and test-role
 * combo boxes form a chain: a view-mode change reloads companies, then roles filtered by the
 * selected company, then applies the view. The _testCompanyInitialized and _testRoleInitialized
 * flags stop the selection changes made by code from re-entering the handlers partway through.
 */
using Syvania.Data.Persistence;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Microsoft.Win32;
using System.IO.Compression;
using System.Net.Http;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation.Peers;

namespace Syvania.Client;

public partial class MainWindow : Window
{
    private void OpenDownloadCodes_Click(object sender, RoutedEventArgs e)
    {
        // Only platform and super administrators get past this check; every other role sees a
        // warning and nothing opens.
        if (_currentRole != UserRole.PlatformAdministrator && _currentRole != UserRole.SuperAdministrator)
        {
            MessageBox.Show(UiTranslator.Text("Downloadcodes können nur durch Plattform- oder Super-Administratoren verwaltet werden."), UiTranslator.Text("Keine Berechtigung"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The role check alone is not enough, because the codes window works through _serverClient
        // and needs an active server session.
        if (!_serverClient.HasServerSession)
        {
            MessageBox.Show(UiTranslator.Text("Für die Verwaltung der Downloadcodes ist eine Serveranmeldung erforderlich."), UiTranslator.Text("Downloadcodes"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        new DownloadAccessCodesWindow(_serverClient) { Owner = this }.ShowDialog();
    }

    private async void OpenOnboarding_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRole != UserRole.PlatformAdministrator && _currentRole != UserRole.SuperAdministrator)
        {
            MessageBox.Show(UiTranslator.Text("Für die Onboarding-Verwaltung ist eine Plattform-Administratorrolle erforderlich."), UiTranslator.Text("Keine Berechtigung"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // ShowDialog blocks until the window closes, so the refresh below runs only after the user
        // has finished with the onboarding jobs.
        new OnboardingJobsWindow(_database, _currentRole)
        {
            Owner = this
        }.ShowDialog();

        await RefreshDashboardAsync();
    }

    private async void OpenEmployees_Click(object sender, RoutedEventArgs e)
    {
        // Both conditions must hold: a brokerage administrator role viewed under a non-brokerage
        // company type is still refused.
        if (_currentCompanyType != CompanyType.Brokerage || _currentRole != UserRole.BrokerageAdministrator)
        {
            MessageBox.Show(UiTranslator.Text("Die Mitarbeiterverwaltung steht nur Maklerbüro-Administratoren zur Verfügung."), UiTranslator.Text("Keine Berechtigung"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        new EmployeesWindow(_database, _currentCompanyId, _serverClient)
        {
            Owner = this
        }.ShowDialog();

        await RefreshDashboardAsync();
    }

    private void OpenAuditLog_Click(object sender, RoutedEventArgs e)
    {
        // The audit log accepts four administrator roles, one more than the contract templates
        // check further down, which leaves out BrokerageAdministrator.
        if (_currentRole is not UserRole.PlatformAdministrator and not UserRole.SuperAdministrator and not UserRole.DeveloperAdministrator and not UserRole.BrokerageAdministrator)
        {
            MessageBox.Show(UiTranslator.Text("Für das Änderungsprotokoll ist eine Administratorrolle erforderlich."), UiTranslator.Text("Keine Berechtigung"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The window receives the role and company id, so any narrowing of the entries by company
        // or role happens inside AuditLogWindow.
        new AuditLogWindow(_database, _currentCompanyId, _currentRole, _serverClient)
        {
            Owner = this
        }.ShowDialog();
    }

    private void OpenBackup_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRole != UserRole.PlatformAdministrator && _currentRole != UserRole.SuperAdministrator)
        {
            MessageBox.Show(UiTranslator.Text("Datensicherungen können nur durch Plattform-Administratoren verwaltet werden."), UiTranslator.Text("Keine Berechtigung"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        new BackupWindow(_database) { Owner = this }.ShowDialog();
    }

    private void OpenContractTemplates_Click(object sender, RoutedEventArgs e)
    {
        // DeveloperAdministrator is allowed here as well as the platform and super administrator
        // roles.
        if (_currentRole is not UserRole.PlatformAdministrator and not UserRole.SuperAdministrator and not UserRole.DeveloperAdministrator)
        {
            MessageBox.Show(
                UiTranslator.Text("Vertragsvorlagen können nur durch Bauträger-Administratoren oder Plattform-Administratoren verwaltet werden."),
                UiTranslator.Text("Keine Berechtigung"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        new ContractTemplatesWindow(_database, _currentCompanyId, _currentRole) { Owner = this }.ShowDialog();
    }

    private async void OpenTrialAccesses_Click(object sender, RoutedEventArgs e)
    {
        // This check reads AppSession.Role rather than _currentRole. A non-matching role returns
        // without showing any message.
        if (AppSession.Role is not UserRole.PlatformAdministrator and not UserRole.SuperAdministrator)
            return;

        new TrialAccessesWindow(_database) { Owner = this }.ShowDialog();
        await RefreshDashboardAsync();
    }

    private void OpenLicenses_Click(object sender, RoutedEventArgs e)
    {
        // A non-matching role returns without showing any message, unlike the warning given for
        // downloads and backups.
        if (_currentRole != UserRole.PlatformAdministrator && _currentRole != UserRole.SuperAdministrator)
            return;

        new LicensesWindow(_database, _currentRole, _serverClient) { Owner = this }.ShowDialog();
    }

    private async void CreateProject_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageProjects)
            return;

        // A null third argument opens the editor for a new project. Only a true dialog result
        // triggers the refresh, so a cancelled dialog leaves the dashboard as it is.
        if (new ProjectEditWindow(_database, _currentCompanyId, null, _currentRole == UserRole.BrokerageAdministrator) { Owner = this }.ShowDialog() == true)
            await RefreshDashboardAsync();
    }

    private async void OpenProperties_Click(object sender, RoutedEventArgs e)
    {
        // When CanOpenCompanyOnline is true, the local properties window is skipped entirely and
        // the method returns without refreshing the dashboard.
        if (CanOpenCompanyOnline)
        {
            OpenCompanyOnline();
            return;
        }

        new PropertiesWindow(_database, _currentCompanyId, _currentRole, _licenseAllowsChanges, _includesForeignCurrencyPrices,
            _includesAdvancedSearch, _serverClient)
        { Owner = this }.ShowDialog();
        await RefreshDashboardAsync();
    }

    private void OpenResaleOffers_Click(object sender, RoutedEventArgs e)
    {
        // Resale offers need a brokerage company type plus either the brokerage administrator or
        // the agent role; both parts must match.
        if (_currentCompanyType != CompanyType.Brokerage || _currentRole is not (UserRole.BrokerageAdministrator or UserRole.Agent))
        {
            MessageBox.Show(UiTranslator.Text("Weiterverkäufe stehen nur Maklerbüros zur Verfügung."), UiTranslator.Text("Keine Berechtigung"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        new ResaleOffersWindow(_database, _currentCompanyId, _currentRole, _serverClient, _isTestViewEnabled)
        {
            Owner = this
        }.ShowDialog();
    }

    private void OpenSearch_Click(object sender, RoutedEventArgs e)
    {
        // The advanced search license flag is checked before anything else, so an unlicensed user
        // gets the feature message whatever their role.
        if (!_includesAdvancedSearch)
        {
            ShowFeatureNotLicensedMessage("Erweiterte Suche");
            return;
        }

        new PropertySearchWindow(_database, _currentCompanyId, _currentRole) { Owner = this }.ShowDialog();
    }

    private async void OpenCustomers_Click(object sender, RoutedEventArgs e)
    {
        // The license flag is checked before the role, so an unlicensed administrator sees the
        // license message rather than the permission warning.
        if (!_includesCustomerManagement)
        {
            ShowFeatureNotLicensedMessage("Kundenverwaltung");
            return;
        }

        if (_currentRole is not (UserRole.BrokerageAdministrator or UserRole.Agent))
        {
            MessageBox.Show("Die Kundenverwaltung steht ausschließlich Maklerbüros zur Verfügung.", "Keine Berechtigung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // CustomersWindow gets two callbacks that open the task center and the reservations window
        // as modal dialogs owned by whatever window it passes in, so those windows stack above the
        // customers window instead of this one.
        new CustomersWindow(_database, _currentCompanyId, _currentRole, _serverClient, owner => new TaskCenterWindow(_synchronizationDatabaseOptions, _currentCompanyId, _currentRole, _currentCompanyType, _serverClient) { Owner = owner }.ShowDialog(), owner => new ReservationsWindow(_database, _currentCompanyId, _currentRole, _serverClient, _licenseAllowsChanges, _currentCompanyType) { Owner = owner }.ShowDialog()) { Owner = this }.ShowDialog();
        // Synchronization is forced and awaited before the refresh, so the dashboard is rebuilt
        // from the catalog as it stands after the sync.
        await TryAutomaticCatalogSynchronizationAsync(force: true);
        await RefreshDashboardAsync();
    }

    private async void OpenReservations_Click(object sender, RoutedEventArgs e)
    {
        // Platform and super administrators get the ownership conflicts window here instead of the
        // reservations list, and the method returns before the reservations window can open.
        if (_currentRole is UserRole.PlatformAdministrator or UserRole.SuperAdministrator)
        {
            new OwnershipConflictsWindow(_database, _serverClient) { Owner = this }.ShowDialog();
            await RefreshDashboardAsync();
            return;
        }

        new ReservationsWindow(_database, _currentCompanyId, _currentRole, _serverClient, _licenseAllowsChanges, _currentCompanyType)
        {
            Owner = this
        }.ShowDialog();
        await RefreshDashboardAsync();
    }

    private async void OpenTasks_Click(object sender, RoutedEventArgs e)
    {
        new TaskCenterWindow(_synchronizationDatabaseOptions, _currentCompanyId, _currentRole, _currentCompanyType, _serverClient) { Owner = this }.ShowDialog();
        await RefreshDashboardAsync();
    }

    /// <summary>
    /// Clicking the reservations card runs the same role branching and refresh as the reservations
    /// button.
    /// </summary>
    private void ReservationsCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => OpenReservations_Click(sender, e);

    private async void CreateProperty_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageProjects)
            return;

        // The null argument makes the editor start a new property; the dashboard refreshes only
        // when the dialog reports true.
        if (new PropertyEditWindow(_database, _currentCompanyId, null, false, _serverClient) { Owner = this }.ShowDialog() == true)
            await RefreshDashboardAsync();
    }

    private async void ImportPdf_Click(object sender, RoutedEventArgs e)
    {
        // The license flag is checked first; CanManageProjects is checked second and, when false,
        // shows the read-only message.
        if (!_includesPdfImport)
        {
            ShowFeatureNotLicensedMessage("Dokumentimport");
            return;
        }

        if (!CanManageProjects)
        {
            ShowLicenseReadOnlyMessage();
            return;
        }
        var importWindow = new PdfImportWindow(_database, _currentCompanyId, _currentRole, _currentRole == UserRole.BrokerageAdministrator)
        {
            Owner = this
        };
        var result = importWindow.ShowDialog();
        if (result == true)
        {
            // The imported project is shown only after a successful import and before the
            // dashboard refresh, with this window passed in as owner.
            await importWindow.ShowImportedProjectAsync(this, _currentCompanyId, _licenseAllowsChanges);
            await RefreshDashboardAsync();
        }
    }

    /// <summary>
    /// The `or` pattern binds to the `is` test, so the role must be one of the five listed, and the
    /// license must also allow changes, and the company must not be opened online. For example, a
    /// BrokerageAdministrator with _licenseAllowsChanges false yields false.
    /// </summary>
    private bool CanManageProjects => _licenseAllowsChanges && !CanOpenCompanyOnline && _currentRole is UserRole.SuperAdministrator or UserRole.PlatformAdministrator or UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee or UserRole.BrokerageAdministrator;

    private async void ViewModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes that fire before _viewModeInitialized is set, or with no
        // ViewModeOption selected, are ignored.
        if (!_viewModeInitialized || ViewModeComboBox.SelectedItem is not ViewModeOption option)
            return;

        // Both flags are cleared so the SelectionChanged events raised while company and role
        // lists are rebuilt are ignored by their own handlers. Apply and refresh then run once,
        // below.
        _testRoleInitialized = false;
        _testCompanyInitialized = false;
        // Companies are loaded before roles because ConfigureTestRoles filters roles by the
        // company that ends up selected.
        await ConfigureTestCompaniesAsync(option);
        ConfigureTestRoles(option);
        _testRoleInitialized = true;
        _testCompanyInitialized = true;
        await ApplyViewModeAsync(option);
        await RefreshDashboardAsync();
    }

    private async void TestModeToggleButton_Click(object sender, RoutedEventArgs e)
    {
        await ChangeRoleWorkspaceAsync();
    }

    private async void TestCompanyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the role list makes TestRoleComboBox raise its own SelectionChanged event, so
        // the role flag is lowered here to suppress that handler.
        if (!_testCompanyInitialized || ViewModeComboBox.SelectedItem is not ViewModeOption option || TestCompanyComboBox.SelectedItem is not Company)
            return;

        _testRoleInitialized = false;
        try
        {
            ConfigureTestRoles(option);
        }
        finally
        {
            // The finally block restores the flag even if ConfigureTestRoles throws; without it,
            // every later role selection would be ignored.
            _testRoleInitialized = true;
        }

        await ApplyViewModeAsync(option);
        await RefreshDashboardAsync();
    }

    private async Task ConfigureTestCompaniesAsync(ViewModeOption option)
    {
        // The previous company id is kept so the same company stays selected if it is still in the
        // new list.
        var previousCompanyId = (TestCompanyComboBox.SelectedItem as Company)?.Id;
        // Matches the option's company type, plus DeveloperAndBrokerage companies for any option
        // other than PlatformOperator; inactive companies are dropped. Sessions that are not super
        // or platform administrators see only their own company. For example, a Developer option
        // lists Developer and DeveloperAndBrokerage companies ordered by name.
        var companies = await _database.Companies
            .AsNoTracking()
            .Where(company => (company.Type == option.CompanyType || (company.Type == CompanyType.DeveloperAndBrokerage && option.CompanyType != CompanyType.PlatformOperator)) &&
                company.IsActive && (AppSession.Role == UserRole.SuperAdministrator || AppSession.Role == UserRole.PlatformAdministrator || company.Id == AppSession.CompanyId))
            .OrderBy(company => company.Name)
            .ToListAsync();
        TestCompanyComboBox.ItemsSource = companies;
        // Falls back to the first company when the previous one is gone; with an empty list the
        // selection becomes null.
        TestCompanyComboBox.SelectedItem = companies.FirstOrDefault(company => company.Id == previousCompanyId) ?? companies.FirstOrDefault();
    }

    private async void TestRoleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_testRoleInitialized || ViewModeComboBox.SelectedItem is not ViewModeOption option)
            return;

        await ApplyViewModeAsync(option);
        await RefreshDashboardAsync();
    }

    private void ConfigureTestRoles(ViewModeOption option)
    {
        // When IsAdmin returns false, the list holds only the session's own role, so the test view
        // cannot switch to another role.
        if (!PlatformWorkspacePolicy.IsAdmin(AppSession.Role))
        {
            TestRoleComboBox.ItemsSource = new[] { new TestRoleOption(AppSession.Role, RoleLabel(AppSession.Role)) };
            TestRoleComboBox.SelectedIndex = 0;
            return;
        }

        // The previous role is kept so a matching role stays selected after the list is rebuilt.
        var previousRole = (TestRoleComboBox.SelectedItem as TestRoleOption)?.Role;
        // For PlatformOperator, SuperAdministrator is listed first and only when the session
        // itself is a super administrator; PlatformAdministrator is always listed. Any company
        // type other than the three named gives an empty list.
        var availableRoles = option.CompanyType switch
        {
            CompanyType.PlatformOperator => (AppSession.Role == UserRole.SuperAdministrator
                ? new[] { new TestRoleOption(UserRole.SuperAdministrator, RoleLabel(UserRole.SuperAdministrator)) }
                : Array.Empty<TestRoleOption>())
                .Concat(new[] { new TestRoleOption(UserRole.PlatformAdministrator, RoleLabel(UserRole.PlatformAdministrator)) })
                .ToArray(),
            CompanyType.Developer => new[]
            {
                new TestRoleOption(UserRole.DeveloperAdministrator, RoleLabel(UserRole.DeveloperAdministrator)),
                new TestRoleOption(UserRole.DeveloperEmployee, RoleLabel(UserRole.DeveloperEmployee)),
                new TestRoleOption(UserRole.ReadOnly, RoleLabel(UserRole.ReadOnly))
            },
            CompanyType.Brokerage => new[]
            {
                new TestRoleOption(UserRole.BrokerageAdministrator, RoleLabel(UserRole.BrokerageAdministrator)),
                new TestRoleOption(UserRole.Agent, RoleLabel(UserRole.Agent)),
                new TestRoleOption(UserRole.ReadOnly, RoleLabel(UserRole.ReadOnly))
            },
            _ => Array.Empty<TestRoleOption>()
        };

        // Roles the selected company's type does not accept, according to
        // CompanyRolePolicy.IsValidRole, are removed; with no company selected the unfiltered list
        // is used.
        if (TestCompanyComboBox.SelectedItem is Company selectedCompany)
            availableRoles = availableRoles.Where(item => CompanyRolePolicy.IsValidRole(selectedCompany.Type, item.Role)).ToArray();

        TestRoleComboBox.ItemsSource = availableRoles;

        // Selection order is the previous role, then the option's default role, then the first
        // entry. For example, switching from Developer with DeveloperEmployee selected to
        // Brokerage: DeveloperEmployee is not listed, so option.Role is tried, then
        // BrokerageAdministrator. An empty list leaves the selection null.
        TestRoleComboBox.SelectedItem = availableRoles.FirstOrDefault(role => role.Role == previousRole) ?? availableRoles.FirstOrDefault(role => role.Role == option.Role) ?? availableRoles.FirstOrDefault();
    }

    /// <summary>
    /// Labels are picked by _languageCode: English, Spanish, Russian, and Arabic for both "ar" and
    /// "ar-EG". Any other code gets the German labels. A role that none of the inner switches lists
    /// falls back to its enum name.
    /// </summary>
    private string RoleLabel(UserRole role) => _languageCode switch
    {
        "en" => role switch
        {
            UserRole.SuperAdministrator => "Super administrator",
            UserRole.PlatformAdministrator => "Platform administrator",
            UserRole.DeveloperAdministrator => "Developer administrator",
            UserRole.DeveloperEmployee => "Developer employee",
            UserRole.BrokerageAdministrator => "Brokerage administrator",
            UserRole.Agent => "Agent",
            UserRole.ReadOnly => "Read only",
            _ => role.ToString()
        },
        "es" => role switch
        {
            UserRole.SuperAdministrator => "Superadministrador",
            UserRole.PlatformAdministrator => "Administrador de la plataforma",
            UserRole.DeveloperAdministrator => "Administrador del promotor",
            UserRole.DeveloperEmployee => "Empleado del promotor",
            UserRole.BrokerageAdministrator => "Administrador de la agencia",
            UserRole.Agent => "Agente",
            UserRole.ReadOnly => "Solo lectura",
            _ => role.ToString()
        },
        "ru" => role switch
        {
            UserRole.SuperAdministrator => "Суперадминистратор",
            UserRole.PlatformAdministrator => "Администратор платформы",
            UserRole.DeveloperAdministrator => "Администратор застройщика",
            UserRole.DeveloperEmployee => "Сотрудник застройщика",
            UserRole.BrokerageAdministrator => "Администратор агентства",
            UserRole.Agent => "Агент",
            UserRole.ReadOnly => "Только чтение",
            _ => role.ToString()
        },
        "ar" or "ar-EG" => role switch
        {
            UserRole.SuperAdministrator => "المسؤول الأعلى",
            UserRole.PlatformAdministrator => "مسؤول المنصة",
            UserRole.DeveloperAdministrator => "مسؤول المطور",
            UserRole.DeveloperEmployee => "موظف المطور",
            UserRole.BrokerageAdministrator => "مسؤول الوساطة",
            UserRole.Agent => "وكيل",
            UserRole.ReadOnly => "قراءة فقط",
            _ => role.ToString()
        },
        _ => role switch
        {
            UserRole.SuperAdministrator => "Super-Administrator",
            UserRole.PlatformAdministrator => "Plattform-Administrator",
            UserRole.DeveloperAdministrator => "Bauträger-Administrator",
            UserRole.DeveloperEmployee => "Bauträger-Mitarbeiter",
            UserRole.BrokerageAdministrator => "Maklerbüro-Administrator",
            UserRole.Agent => "Agent",
            UserRole.ReadOnly => "Nur Lesen",
            _ => role.ToString()
        }
    };
}
