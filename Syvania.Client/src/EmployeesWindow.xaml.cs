/*
 * Lists a brokerage's employees with each person's signed sales and commission totals, plus four
 * summary counters. Users are read through the server client when one was passed in, otherwise
 * from the local database; signed reservations are always read from the local database. LoadAsync
 * runs when the window loads, on refresh, and after the commission or user-management dialog
 * closes. On failure the grid and counters are blanked and a message is chosen from the exception
 * and whether the server read was under way.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class EmployeesWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _brokerageCompanyId;
    private readonly SyvaniaServerClient? _serverClient;
    /// <summary>
    /// True while LoadAsync runs, so a second call arriving during a load returns at once instead
    /// of running a parallel load.
    /// </summary>
    private bool _loading;

    public EmployeesWindow(ImmobilienDbContext database, Guid brokerageCompanyId, SyvaniaServerClient? serverClient = null)
    {
        _database = database;
        _brokerageCompanyId = brokerageCompanyId;
        _serverClient = serverClient;
        InitializeComponent();
        UiTranslator.Apply(this);
        Loaded += LoadWindow;
    }

    private async void LoadWindow(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        RefreshEmployeesButton.IsEnabled = false;
        EmployeesGrid.ItemsSource = null;
        ActiveEmployeesText.Text = ActiveAgentsText.Text = TotalSalesText.Text = OutstandingCommissionText.Text = "—";
        // The message key differs between local and server mode, both while loading here and when
        // done below.
        SummaryText.Text = UserDirectoryText.Get(_serverClient is null ? "local-loading" : "loading", MainWindow.CurrentLanguageCode);
        var serverMode = _serverClient is not null;
        try
        {
            List<UserAccount> users;
            if (_serverClient is not null)
                users = (await _serverClient.ReadCompanyUsersAsync()).Select(UserDirectory.Detached).ToList();
            else
                users = await _database.UserAccounts.AsNoTracking().Where(u => u.CompanyId == _brokerageCompanyId).ToListAsync();
            // From here on, errors are reported as non-server failures, because the server read
            // has already succeeded.
            serverMode = false;
            // Administrators sort first because true orders above false in a descending sort; ties
            // are then ordered by display name.
            var employees = users.Where(u => UserDirectory.Visible(u, _brokerageCompanyId, UserRole.BrokerageAdministrator)).OrderByDescending(u => u.Role == UserRole.BrokerageAdministrator).ThenBy(u => u.DisplayName).ToList();
            // Only reservations with a signed contract count as sales, and only the four fields
            // used below are fetched.
            var reservations = await _database.PropertyReservations.AsNoTracking().Where(item => item.BrokerageCompanyId == _brokerageCompanyId && item.ContractSignedAtUtc != null).Select(item => new { item.RequestedByUserAccountId, item.AgentCommissionEgp, item.BrokerageCommissionReceivedAtUtc, item.AgentCommissionPaidAtUtc }).ToListAsync();
            var items = employees.Select(employee =>
            {
                var own = reservations.Where(item => item.RequestedByUserAccountId == employee.Id).ToList();
                var earned = own.Sum(item => item.AgentCommissionEgp);
                // Payable means the brokerage has received its commission but the agent is not yet
                // paid. Example: own reservations of 10,000 (received, unpaid), 5,000 (not
                // received) and 8,000 (paid) give earned 23,000, payable 10,000 and paid 8,000.
                var payable = own.Where(item => item.BrokerageCommissionReceivedAtUtc is not null && item.AgentCommissionPaidAtUtc is null).Sum(item => item.AgentCommissionEgp);
                var paid = own.Where(item => item.AgentCommissionPaidAtUtc is not null).Sum(item => item.AgentCommissionEgp);
                return new EmployeeListItem(employee.DisplayName, employee.Email, RoleText(employee.Role), UiTranslator.Text(employee.IsActive ? "Aktiv" : "Gesperrt"), own.Count, $"{earned:N0} EGP", $"{payable:N0} EGP", $"{paid:N0} EGP");
            }).ToList();
            EmployeesGrid.ItemsSource = items;
            ActiveEmployeesText.Text = employees.Count(u => u.IsActive).ToString("N0");
            ActiveAgentsText.Text = employees.Count(u => u.IsActive && u.Role == UserRole.Agent).ToString("N0");
            // These two totals use every signed reservation of the company, including ones
            // requested by users not shown in the grid.
            TotalSalesText.Text = reservations.Count.ToString("N0");
            OutstandingCommissionText.Text = $"{reservations.Where(item => item.BrokerageCommissionReceivedAtUtc is not null && item.AgentCommissionPaidAtUtc is null).Sum(item => item.AgentCommissionEgp):N0} EGP";
            SummaryText.Text = string.Format(UserDirectoryText.Get(_serverClient is null ? "local-ready" : "ready", MainWindow.CurrentLanguageCode), items.Count);
        }
        catch (Exception exception)
        {
            EmployeesGrid.ItemsSource = null;
            ActiveEmployeesText.Text = ActiveAgentsText.Text = TotalSalesText.Text = OutstandingCommissionText.Text = "—";
            SummaryText.Text = UserDirectoryText.Get(UserDirectory.ReportFailure(exception, serverMode), MainWindow.CurrentLanguageCode);
        }
        finally { _loading = false; RefreshEmployeesButton.IsEnabled = true; }
    }

    private async void RefreshEmployees_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private void UserHelp_Click(object sender, RoutedEventArgs e) => HelpCenterWindow.ShowFor(this, "user-directory", false);

    private void OpenCommissionOverview_Click(object sender, RoutedEventArgs e)
    {
        new CommissionOverviewWindow(_database, _brokerageCompanyId) { Owner = this }.ShowDialog();
        // The reload is not awaited; it starts once the modal dialog has closed, so changes made
        // there appear in the list.
        _ = LoadAsync();
    }

    private void ManageUsers_Click(object sender, RoutedEventArgs e)
    {
        new UsersWindow(_database, _brokerageCompanyId, UserRole.BrokerageAdministrator, _serverClient) { Owner = this }.ShowDialog();
        _ = LoadAsync();
    }

    /// <summary>
    /// Known roles map to translatable source texts; any other role falls back to its enum name.
    /// </summary>
    private static string RoleText(UserRole role) => UiTranslator.Text(role switch { UserRole.BrokerageAdministrator => "Maklerbüro-Administrator", UserRole.Agent => "Agent", UserRole.ReadOnly => "Nur Lesen", _ => role.ToString() });
    /// <summary>
    /// Amounts arrive as preformatted strings with the currency suffix, so the grid shows them as
    /// text.
    /// </summary>
    private sealed record EmployeeListItem(string Name, string Email, string Role, string Status, int Sales, string Earned, string Payable, string Paid);
}
