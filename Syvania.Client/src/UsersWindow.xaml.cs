/*
 * Shows an administration list of user accounts and lets the operator create, edit, lock or unlock
 * them, reset passwords and sign them out. Accounts come from the server client when one is given
 * and from the local database otherwise. Company names always come from the local database. When
 * the window loads, it fills the company filter and then calls LoadUsersAsync. Creating, editing
 * and status changes reload the list through that method, which a flag keeps from running twice at
 * once. Password reset and session revocation only work through the server client; without one
 * they return early.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class UsersWindow
{
    /// <summary>
    /// Holds the company list and the company names at all times. When no server client is given,
    /// it also holds the user accounts that are read and updated.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    /// <summary>
    /// The signed-in user's company. Users who are not platform administrators may only act on
    /// users of this company.
    /// </summary>
    private readonly Guid _currentCompanyId;
    /// <summary>
    /// The signed-in user's role. It decides which users are visible, whether the company filter
    /// applies and who may reset passwords.
    /// </summary>
    private readonly UserRole _currentRole;
    /// <summary>
    /// When this is non-null, user reads and writes go to the server. When it is null, the window
    /// works on the local database only.
    /// </summary>
    private readonly Infrastructure.SyvaniaServerClient? _serverClient;
    /// <summary>
    /// Set while LoadUsersAsync runs, so that a second call in that time returns at once and is not
    /// queued.
    /// </summary>
    private bool _usersLoading;

    /// <summary>
    /// Looks up a user-directory text by key in the current language code; the result may be a
    /// format string, as on success.
    /// </summary>
    private static string DirectoryText(string key) => Core.Services.UserDirectoryText.Get(key, MainWindow.CurrentLanguageCode);

    public UsersWindow(
        ImmobilienDbContext database,
        Guid currentCompanyId,
        UserRole currentRole,
        Infrastructure.SyvaniaServerClient? serverClient = null)
    {
        _database = database;
        _currentCompanyId = currentCompanyId;
        _currentRole = currentRole;
        _serverClient = serverClient;
        InitializeComponent();
        // Loading waits for the Loaded event because a constructor cannot await the database
        // queries.
        Localization.UiTranslator.Apply(this);
        Loaded += LoadWindow;
    }

    /// <summary>
    /// Both roles count as platform administrators here. They may act on users of any company, and
    /// only they get the company filter applied.
    /// </summary>
    private bool IsPlatformAdministrator => _currentRole is UserRole.PlatformAdministrator or UserRole.SuperAdministrator;

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        // Builds the company filter items, sorted by name. No item is selected at first, so the
        // first load is not filtered by company.
        var companies = await _database.Companies
            .AsNoTracking()
            .OrderBy(company => company.Name)
            .Select(company => new CompanyFilterItem(company.Id, company.Name))
            .ToListAsync();

        CompanyFilterComboBox.ItemsSource = companies;

        await LoadUsersAsync();
    }

    private async void CreateTrialAccess_Click(object sender, RoutedEventArgs e)
    {
        // This check reads the session role, not the role passed to this window.
        if (AppSession.Role is not (UserRole.PlatformAdministrator or UserRole.SuperAdministrator))
        {
            MessageBox.Show("Nur Plattform- oder Super-Administratoren dürfen Testzugänge anlegen.", "Berechtigung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new TrialAccessWindow(_database) { Owner = this };
        // The list is reloaded only when the dialog closes with a true result.
        if (window.ShowDialog() == true)
            await LoadUsersAsync();
    }

    private async Task LoadUsersAsync()
    {
        // A filter change or refresh made during a load is dropped, not run afterwards.
        if (_usersLoading)
            return;
        _usersLoading = true;
        RefreshUsersButton.IsEnabled = false;
        UsersGrid.IsEnabled = false;
        UserActionsPanel.IsEnabled = false;
        // The old rows are cleared first, so the finally block can tell a failed load (ItemsSource
        // still null) from a successful one, even an empty one.
        UsersGrid.ItemsSource = null;
        SummaryText.Text = DirectoryText(_serverClient is null ? "local-loading" : "loading");
        // Records whether a failure happened while reading users from the server or later during
        // local reads; ReportFailure gets this flag.
        var readingServer = _serverClient is not null;
        try
        {
            List<Core.Entities.UserAccount> directory;
            if (_serverClient is not null)
            {
                var onlineUsers = await _serverClient.ReadCompanyUsersAsync();
                // Server rows are turned into detached UserAccount objects, so both sources pass
                // through the same filtering below.
                directory = [.. onlineUsers.Select(Infrastructure.UserDirectory.Detached)];
            }
            else
            {
                directory = await _database.UserAccounts.AsNoTracking().ToListAsync();
            }
            // From here on, any exception comes from the local company lookup or the projection,
            // not from the server.
            readingServer = false;
            var companies = await _database.Companies
                .AsNoTracking()
                .ToDictionaryAsync(c => c.Id, c => c.Name);
            var selectedCompanyId = (CompanyFilterComboBox.SelectedItem as CompanyFilterItem)?.Id;
            // The visibility rule applies to everyone. The company filter applies only to platform
            // administrators; a brokerage administrator's rows ignore the combo box. A user whose
            // company id is missing from the local dictionary is shown with the unknown-company
            // text.
            var users = directory
                .Where(user => Infrastructure.UserDirectory.Visible(user, _currentCompanyId, _currentRole))
                .Where(user => !IsPlatformAdministrator || !selectedCompanyId.HasValue || user.CompanyId == selectedCompanyId)
                .OrderBy(user => user.DisplayName)
                .Select(user => new UserListItem(
                    user.Id,
                    user.CompanyId,
                    user.DisplayName,
                    user.Email,
                    companies.GetValueOrDefault(user.CompanyId, DirectoryText("unknown-company")),
                    user.Role,
                    RoleText(user.Role),
                    user.IsActive ? Localization.UiTranslator.Text("Aktiv") : Localization.UiTranslator.Text("Gesperrt"),
                    user.IsActive))
                .ToList();
            UsersGrid.ItemsSource = users;
            // The ready text is a format string that receives the number of rows shown.
            SummaryText.Text = string.Format(DirectoryText(_serverClient is null ? "local-ready" : "ready"), users.Count);
        }
        catch (Exception ex)
        {
            UsersGrid.ItemsSource = null;
            // ReportFailure picks a text key from the exception and from where it happened; that
            // key is then localized for the summary.
            SummaryText.Text = DirectoryText(Infrastructure.UserDirectory.ReportFailure(ex, readingServer));
        }
        finally
        {
            _usersLoading = false;
            RefreshUsersButton.IsEnabled = true;
            UsersGrid.IsEnabled = true;
            // After a failure the action panel stays disabled, because ItemsSource was left null.
            UserActionsPanel.IsEnabled = UsersGrid.ItemsSource is not null;
        }
    }

    private async void RefreshUsers_Click(object sender, RoutedEventArgs e) => await LoadUsersAsync();
    private void UserHelp_Click(object sender, RoutedEventArgs e) => HelpCenterWindow.ShowFor(this, "user-directory");

    private async void CompanyFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The IsLoaded guard skips selection changes that happen before the window has loaded.
        if (IsLoaded)
            await LoadUsersAsync();
    }

    private async void CreateUser_Click(object sender, RoutedEventArgs e)
    {
        // Opens the edit dialog without a user id, so it creates a new user.
        var window = new UserEditWindow(_database, _currentCompanyId, _currentRole, serverClient: _serverClient) { Owner = this };
        if (window.ShowDialog() == true)
            await LoadUsersAsync();
    }

    private async void EditUser_Click(object sender, RoutedEventArgs e) => await EditSelectedUserAsync();

    private async void UsersGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => await EditSelectedUserAsync();

    private async Task EditSelectedUserAsync()
    {
        if (UsersGrid.SelectedItem is not UserListItem selected)
        {
            MessageBox.Show(Localization.UiTranslator.Text("Bitte zuerst einen Benutzer auswählen."), Localization.UiTranslator.Text("Benutzer"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A user who is not a platform administrator cannot open another company's user; this
        // returns without a message.
        if (!IsPlatformAdministrator && selected.CompanyId != _currentCompanyId)
            return;

        var window = new UserEditWindow(_database, _currentCompanyId, _currentRole, selected.Id, _serverClient) { Owner = this };
        if (window.ShowDialog() == true)
            await LoadUsersAsync();
    }

    private async void ToggleStatus_Click(object sender, RoutedEventArgs e)
    {
        if (UsersGrid.SelectedItem is not UserListItem selected)
        {
            MessageBox.Show(Localization.UiTranslator.Text("Bitte zuerst einen Benutzer auswählen."), Localization.UiTranslator.Text("Benutzer"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Only a super administrator may lock or unlock platform or super administrators. The `or`
        // pattern applies only to selected.Role, and this check uses the session role.
        if (AppSession.Role is not UserRole.SuperAdministrator &&
            selected.Role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator)
        {
            MessageBox.Show("Nur ein Super-Administrator darf Plattform- oder Super-Administratoren sperren oder aktivieren.", "Berechtigung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!IsPlatformAdministrator && selected.CompanyId != _currentCompanyId)
            return;

        var newState = !selected.IsActive;
        if (_serverClient is not null)
        {
            // The server save sends the user's current list values unchanged, with only the active
            // flag flipped.
            var result = await _serverClient.SaveUserAsync(selected.Id, selected.CompanyId, selected.DisplayName, selected.Email, selected.Role, newState);
            if (!result.IsSuccessful)
            {
                MessageBox.Show("Der Benutzerstatus konnte nicht auf dem Server geändert werden. " + result.Detail, "Benutzer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            // The account is loaded with tracking, so setting IsActive and UpdatedAtUtc is saved
            // by SaveChangesAsync.
            var user = await _database.UserAccounts.SingleAsync(item => item.Id == selected.Id);
            user.IsActive = newState;
            user.UpdatedAtUtc = DateTime.UtcNow;
            await _database.SaveChangesAsync();
        }
        // When an account is locked through the server, its sessions are revoked as well. The
        // revocation result is not shown, and the list is reloaded either way.
        if (!newState && _serverClient is not null)
            await _serverClient.RevokeSessionsAsync(selected.Id);
        await LoadUsersAsync();
    }

    private void UsersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While the reset button is hidden, its state is not updated.
        if (ResetPasswordButton.Visibility != Visibility.Visible)
            return;
        var selected = UsersGrid.SelectedItem as UserListItem;
        // Example: a platform administrator selecting an Agent gets the button enabled, but
        // selecting a super administrator gets it disabled. A super administrator can reset any
        // selected user.
        ResetPasswordButton.IsEnabled =
            selected is not null &&
            (_currentRole is UserRole.SuperAdministrator ||
             selected.Role is not UserRole.PlatformAdministrator and not UserRole.SuperAdministrator);
        ResetPasswordButton.ToolTip = ResetPasswordButton.IsEnabled
            ? Localization.UiTranslator.Text("Der Benutzer legt sein neues Passwort selbst fest.")
            : Localization.UiTranslator.Text("Nur ein Super-Administrator darf Syvania- oder Super-Administratoren zurücksetzen.");
    }

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        // Without a server client or a selection, the click does nothing.
        if (_serverClient is null || UsersGrid.SelectedItem is not UserListItem selected)
            return;
        // The same rule as the button state is checked again here, since the click handler acts on
        // its own.
        if (_currentRole is not UserRole.SuperAdministrator &&
            selected.Role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator)
        {
            MessageBox.Show(
                Localization.UiTranslator.Text("Nur ein Super-Administrator darf Syvania- oder Super-Administratoren zurücksetzen."),
                Localization.UiTranslator.Text("Berechtigung"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show(
                string.Format(Localization.UiTranslator.Text("Das bisherige Passwort wird ungültig, alle Geräte werden abgemeldet und {0} erhält einen Sicherheitscode. Fortfahren?"), selected.Email),
                Localization.UiTranslator.Text("Passwort zurücksetzen"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The button is disabled during the request and re-evaluated afterwards through
        // UsersGrid_SelectionChanged instead of simply being enabled again, so the role rule still
        // holds.
        ResetPasswordButton.IsEnabled = false;
        var result = await _serverClient.ResetUserPasswordAsync(selected.Id);
        if (!result.IsSuccessful)
        {
            // Known server error codes get their own messages. Any other failure shows a general
            // text followed by the server's detail.
            var message = result.ErrorCode switch
            {
                "protected_administrator" => Localization.UiTranslator.Text("Nur ein Super-Administrator darf Syvania- oder Super-Administratoren zurücksetzen."),
                "account_inactive" => Localization.UiTranslator.Text("Der Benutzer oder sein Unternehmen ist nicht aktiv. Bitte zuerst aktivieren."),
                "too_many_attempts" => Localization.UiTranslator.Text("Zu viele Anforderungen. Bitte kurz warten und erneut versuchen."),
                _ => Localization.UiTranslator.Text("Das Passwort konnte nicht zurückgesetzt werden.") + " " + result.Detail
            };
            MessageBox.Show(message, Localization.UiTranslator.Text("Passwort zurücksetzen"), MessageBoxButton.OK, MessageBoxImage.Warning);
            UsersGrid_SelectionChanged(UsersGrid, null);
            return;
        }

        // The local copy of the account may not exist, so SingleOrDefaultAsync is used. When it
        // exists, its hash and salt are cleared, the iteration count is set to a fixed value and
        // MustSetPassword is set.
        var localUser = await _database.UserAccounts.SingleOrDefaultAsync(user => user.Id == selected.Id);
        if (localUser is not null)
        {
            localUser.PasswordHash = string.Empty;
            localUser.PasswordSalt = string.Empty;
            localUser.PasswordIterations = 210_000;
            localUser.MustSetPassword = true;
            localUser.UpdatedAtUtc = DateTime.UtcNow;
            await _database.SaveChangesAsync();
        }
        MessageBox.Show(
            Localization.UiTranslator.Text("Der Sicherheitscode wurde versendet. Der Benutzer legt sein neues Passwort selbst fest."),
            Localization.UiTranslator.Text("Passwort zurücksetzen"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        UsersGrid_SelectionChanged(UsersGrid, null);
    }

    private async void RevokeSessions_Click(object sender, RoutedEventArgs e)
    {
        if (_serverClient is null ||
            UsersGrid.SelectedItem is not UserListItem selected)
        {
            MessageBox.Show(Localization.UiTranslator.Text("Bitte zuerst einen Benutzer auswählen."), Localization.UiTranslator.Text("Benutzer"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!IsPlatformAdministrator && selected.CompanyId != _currentCompanyId)
            return;
        // The confirmation text is chosen from the language code directly: English, Arabic, or
        // German for any other code.
        var confirmation = MainWindow.CurrentLanguageCode switch
        {
            "en" => "Sign out " + selected.DisplayName + " on all Windows and Android devices?",
            "ar" or "ar-EG" => "تسجيل خروج " + selected.DisplayName + " من كل أجهزة Windows وAndroid؟",
            _ => selected.DisplayName + " auf allen Windows- und Android-Geräten abmelden?"
        };
        if (MessageBox.Show(confirmation, Localization.UiTranslator.Text("Benutzer"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        RevokeSessionsButton.IsEnabled = false;
        var result = await _serverClient.RevokeSessionsAsync(selected.Id);
        RevokeSessionsButton.IsEnabled = true;
        // On success this shows how many sessions were revoked; on failure it shows the server's
        // detail text.
        MessageBox.Show(
            result.IsSuccessful ? $"{result.RevokedCount} Sitzung(en) wurden widerrufen." : result.Detail,
            Localization.UiTranslator.Text("Benutzer"),
            MessageBoxButton.OK,
            result.IsSuccessful ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    /// <summary>
    /// Maps each role to a German label before translation. An unlisted enum value falls back to
    /// its name, which is also passed through the translator.
    /// </summary>
    internal static string RoleText(UserRole role) => Localization.UiTranslator.Text(role switch
    {
        UserRole.SuperAdministrator => "Super-Administrator",
        UserRole.PlatformAdministrator => "Plattform-Administrator",
        UserRole.PlatformEmployee => "Syvania-Mitarbeiter",
        UserRole.DeveloperAdministrator => "Bauträger-Administrator",
        UserRole.DeveloperEmployee => "Bauträger-Mitarbeiter",
        UserRole.BrokerageAdministrator => "Maklerbüro-Administrator",
        UserRole.Agent => "Agent",
        UserRole.ReadOnly => "Nur Lesen",
        _ => role.ToString()
    });

    /// <summary>
    /// A company filter entry. A null Id, or no selection at all, means no company filter.
    /// </summary>
    private sealed record CompanyFilterItem(Guid? Id, string Name);

    /// <summary>
    /// One grid row. RoleText and StatusText are ready-made display strings, while Role, CompanyId
    /// and IsActive are kept for the permission checks and the status toggle.
    /// </summary>
    private sealed record UserListItem(
        Guid Id,
        Guid CompanyId,
        string DisplayName,
        string Email,
        string CompanyName,
        UserRole Role,
        string RoleText,
        string StatusText,
        bool IsActive);
}
