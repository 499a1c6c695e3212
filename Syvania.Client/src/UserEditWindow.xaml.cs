/*
 * A dialog that creates or edits one user account, either directly in the local EF Core database
 * or through a server client when one is passed in. Loading fills the company list (all active
 * companies for platform roles, otherwise only the caller's own company), then either prefills an
 * existing user or picks a default company. It derives the role list from the chosen company's
 * type, filtered by CompanyRolePolicy for the caller's role. Saving repeats the permission checks,
 * validates name and e-mail, then either posts to the server or checks e-mail uniqueness and the
 * license limit before writing the entity.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class UserEditWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _currentCompanyId;
    private readonly UserRole _currentRole;
    private readonly Guid? _userId;
    /// <summary>
    /// Generated once per window, so repeated server save attempts for a new user all send the same
    /// id.
    /// </summary>
    private readonly Guid _newUserId = Guid.NewGuid();
    private readonly SyvaniaServerClient? _serverClient;
    /// <summary>
    /// Set only when an existing user is loaded from the server; SaveOnlineAsync checks its
    /// permissions against this copy.
    /// </summary>
    private UserAccount? _onlineUser;
    /// <summary>
    /// Becomes true only at the end of a successful load, so Save_Click ignores clicks on a dialog
    /// that failed its checks and is closing.
    /// </summary>
    private bool _loaded;
    private bool _saving;

    public UserEditWindow(
        ImmobilienDbContext database,
        Guid currentCompanyId,
        UserRole currentRole,
        Guid? userId = null,
        SyvaniaServerClient? serverClient = null)
    {
        _database = database;
        _currentCompanyId = currentCompanyId;
        _currentRole = currentRole;
        _userId = userId;
        _serverClient = serverClient;
        InitializeComponent();
        UiTranslator.Apply(this);
        // Data loading waits for the Loaded event because it awaits database or server calls.
        Loaded += LoadWindow;
    }

    /// <summary>
    /// Both platform roles may choose any active company and move users between companies.
    /// </summary>
    private bool IsPlatformAdministrator =>
        _currentRole is UserRole.PlatformAdministrator or UserRole.SuperAdministrator;

    /// <summary>
    /// Reads the session role, not the role passed to the constructor, so elevated accounts can
    /// only be edited when the logged-in session itself is a super administrator.
    /// </summary>
    private static bool IsAuthenticatedSuperAdministrator =>
        AppSession.Role == UserRole.SuperAdministrator;

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        var query = _database.Companies
            .AsNoTracking()
            .Where(company => company.IsActive);
        if (!IsPlatformAdministrator)
            query = query.Where(company => company.Id == _currentCompanyId);
        var availableCompanies = await query
            .OrderBy(company => company.Name)
            .ToListAsync();
        CompanyComboBox.ItemsSource = availableCompanies;
        CompanyComboBox.SelectedValuePath = nameof(Company.Id);
        if (_userId.HasValue)
        {
            // In server mode the user is looked up in the server's list by id, converted with
            // UserDirectory.Detached and also kept in _onlineUser; locally it is read untracked by
            // id.
            var user = _serverClient is null
                ? await _database.UserAccounts.AsNoTracking().SingleOrDefaultAsync(item => item.Id == _userId)
                : _onlineUser = (await _serverClient.ReadCompanyUsersAsync()).Where(IsEditedUser).Select(UserDirectory.Detached).FirstOrDefault();
            // A user outside the caller's visible scope is treated the same as a missing one.
            if (user is null || !UserDirectory.Visible(user, _currentCompanyId, _currentRole))
            {
                MessageBox.Show("Der Benutzer wurde nicht gefunden oder darf nicht bearbeitet werden.",
                    "Benutzer", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }
            if (!IsAuthenticatedSuperAdministrator &&
                user.Role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator)
            {
                MessageBox.Show("Nur ein Super-Administrator darf Plattform- oder Super-Administratoren bearbeiten.",
                    "Berechtigung", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }
            HeadingText.Text = UiTranslator.Text("Benutzer bearbeiten");
            // If the user's company is not in the list (for example inactive), nothing is
            // selected, SetAvailableRoles clears the roles and saving then stops at the
            // required-fields message.
            var selectedCompany = availableCompanies.FirstOrDefault(company => company.Id == user.CompanyId);
            CompanyComboBox.SelectedItem = selectedCompany;
            // Only platform roles may move an existing user to another company.
            CompanyComboBox.IsEnabled = IsPlatformAdministrator;
            NameTextBox.Text = user.DisplayName;
            EmailTextBox.Text = user.Email;
            ActiveCheckBox.IsChecked = user.IsActive;
            SetAvailableRoles();
            // SetAvailableRoles has already selected the first role; this replaces it with the
            // user's current role, and if the caller may not assign that role the lookup yields
            // null and the role box is left without a selection.
            var selectedRole = RoleComboBox.Items.Cast<RoleOption>().FirstOrDefault(option => option.Role == user.Role);
            RoleComboBox.SelectedItem = selectedRole;
        }
        else
        {
            // For a new user, platform roles default to the first active non-operator company by
            // name; other roles get their own company.
            var firstCompany = IsPlatformAdministrator
                ? availableCompanies.FirstOrDefault(company => company.Type != CompanyType.PlatformOperator)
                : availableCompanies.FirstOrDefault(company => company.Id == _currentCompanyId);
            CompanyComboBox.SelectedItem = firstCompany;
            CompanyComboBox.IsEnabled = IsPlatformAdministrator;
            if (!IsPlatformAdministrator)
                CompanyComboBox.IsEnabled = false;
            SetAvailableRoles();
        }
        _loaded = true;
    }

    /// <summary>
    /// Uses the window's IsLoaded, not _loaded, so the list is rebuilt on every company change
    /// after Loaded, including the selection made by LoadDataAsync; each rebuild resets the role to
    /// the first option.
    /// </summary>
    private void Company_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
            SetAvailableRoles();
    }

    private void SetAvailableRoles()
    {
        if (CompanyComboBox.SelectedItem is not Company company)
        {
            RoleComboBox.ItemsSource = null;
            return;
        }
        // Candidate roles depend only on the company type; an unrecognised type yields no roles.
        RoleOption[] roles = company.Type switch
        {
            CompanyType.PlatformOperator =>
            [
                new(UserRole.PlatformEmployee, UiTranslator.Text("Syvania-Mitarbeiter")),
                new(UserRole.PlatformAdministrator, UiTranslator.Text("Plattform-Administrator")),
                new(UserRole.SuperAdministrator, UiTranslator.Text("Super-Administrator"))
            ],
            CompanyType.DeveloperAndBrokerage => [
                new(UserRole.DeveloperAdministrator, UiTranslator.Text("Bauträger-Administrator")),
                new(UserRole.DeveloperEmployee, UiTranslator.Text("Bauträger-Mitarbeiter")),
                new(UserRole.BrokerageAdministrator, UiTranslator.Text("Maklerbüro-Administrator")),
                new(UserRole.Agent, UiTranslator.Text("Agent"))
            ],
            CompanyType.Developer => [
                new(UserRole.DeveloperAdministrator, UiTranslator.Text("Bauträger-Administrator")),
                new(UserRole.DeveloperEmployee, UiTranslator.Text("Bauträger-Mitarbeiter")),
                new(UserRole.ReadOnly, UiTranslator.Text("Nur Lesen"))
            ],
            CompanyType.Brokerage => [
                new(UserRole.BrokerageAdministrator, UiTranslator.Text("Maklerbüro-Administrator")),
                new(UserRole.Agent, UiTranslator.Text("Agent")),
                new(UserRole.ReadOnly, UiTranslator.Text("Nur Lesen"))
            ],
            _ => []
        };
        // Example: if the policy rejects every candidate for the caller's role, the role box stays
        // empty and saving asks for a role.
        var available = roles.Where(option =>
            CompanyRolePolicy.CanManageEmployee(company.Type, _currentRole, option.Role)).ToArray();
        RoleComboBox.ItemsSource = available;
        if (available.Length > 0) RoleComboBox.SelectedIndex = 0;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Drops clicks before loading finished or while a save is still awaiting; the finally
        // block clears the flag even if saving throws.
        if (!_loaded || _saving) return;
        _saving = true;
        try { await SaveAsync(); }
        finally { _saving = false; }
    }
    private async Task SaveAsync()
    {
        if (CompanyComboBox.SelectedItem is not Company company ||
            RoleComboBox.SelectedItem is not RoleOption role)
        {
            MessageBox.Show("Bitte Unternehmen und Rolle auswählen.", "Pflichtfelder fehlen",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A non-platform caller choosing another company is rejected without a message.
        if (!IsPlatformAdministrator && company.Id != _currentCompanyId) return;
        if (role.Role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator &&
            !IsAuthenticatedSuperAdministrator)
        {
            MessageBox.Show("Nur ein Super-Administrator darf diese Rolle vergeben.", "Berechtigung",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var name = NameTextBox.Text.Trim();
        if (!CompanyRolePolicy.CanManageEmployee(company.Type, _currentRole, role.Role)) return;
        var email = EmailTextBox.Text.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(name) || !IsValidEmail(email))
        {
            MessageBox.Show("Bitte einen Namen und eine gültige E-Mail-Adresse eingeben.",
                "Eingabe prüfen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The server path skips the local duplicate and license checks; the server reports
        // problems through ErrorCode and Detail instead.
        if (_serverClient is not null)
        {
            var saved = await SaveOnlineAsync(company, name, email, role.Role,
                ActiveCheckBox.IsChecked == true);
            if (!saved.IsSuccessful)
            {
                MessageBox.Show(saved.ErrorCode == "license_user_limit_reached"
                    ? "Das gebuchte Benutzerlimit ist erreicht. Bitte zuerst zusätzliche Benutzerplätze buchen."
                    : "Der Benutzer konnte nicht auf dem Server gespeichert werden. " + saved.Detail,
                    UiTranslator.Text("Benutzer"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Only for newly created users: explains how to send the setup code when the server
            // sent no invitation.
            if (!_userId.HasValue && !saved.InvitationSent)
            {
                MessageBox.Show(
                    "Der Benutzer wurde angelegt. Der automatische E-Mail-Versand ist noch nicht eingerichtet; über ‚Passwort vergessen / erstmals festlegen‘ kann der Code versendet werden, sobald das Mailkonto am Server hinterlegt ist.",
                    "Benutzer angelegt", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // Setting DialogResult closes the dialog and reports success to its caller.
            DialogResult = true;
            return;
        }
        // Compares against lower-cased stored addresses. For a new user _userId is null, so every
        // existing account is checked.
        if (await _database.UserAccounts.AnyAsync(user =>
            user.Id != _userId && user.Email.ToLower() == email))
        {
            MessageBox.Show("Diese E-Mail-Adresse wird bereits verwendet.", "Benutzer",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The limit applies only to creation and counts every account of the company, active or
        // not. For example, MaximumUsers 5 with 5 accounts blocks a sixth; a company without a
        // license row has no limit.
        if (!_userId.HasValue)
        {
            var license = await _database.CompanyLicenses.AsNoTracking()
                .SingleOrDefaultAsync(item => item.CompanyId == company.Id);
            var userCount = await _database.UserAccounts.CountAsync(user => user.CompanyId == company.Id);
            if (license is not null && userCount >= license.MaximumUsers)
            {
                MessageBox.Show($"Das Benutzerlimit des Tarifs „{license.PlanName}“ " +
                    $"({license.MaximumUsers}) ist erreicht.",
                    "Lizenzlimit", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        UserAccount userAccount;
        if (_userId.HasValue)
        {
            // Loads a tracked entity so the assignments below are written by SaveChangesAsync. The
            // checks use the stored company and role, not the form values, so the caller cannot
            // take over a user whose current role they may not manage.
            userAccount = await _database.UserAccounts.SingleAsync(item => item.Id == _userId.Value);
            if ((!IsPlatformAdministrator && userAccount.CompanyId != _currentCompanyId) ||
                !CompanyRolePolicy.CanManageEmployee(company.Type, _currentRole, userAccount.Role))
                return;
            if (!IsAuthenticatedSuperAdministrator &&
                userAccount.Role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator)
            {
                MessageBox.Show("Dieser Benutzer darf nur von einem Super-Administrator geändert werden.",
                    "Berechtigung", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            // New local accounts get their own id rather than _newUserId and must set a password
            // before use.
            userAccount = new UserAccount
            {
                Id = Guid.NewGuid(),
                CreatedAtUtc = DateTime.UtcNow,
                MustSetPassword = true
            };
            _database.UserAccounts.Add(userAccount);
        }
        // The same assignments serve insert and update; a single SaveChangesAsync persists either.
        userAccount.CompanyId = company.Id;
        userAccount.DisplayName = name;
        userAccount.Email = email;
        userAccount.Role = role.Role;
        userAccount.IsActive = ActiveCheckBox.IsChecked == true;
        userAccount.UpdatedAtUtc = DateTime.UtcNow;
        await _database.SaveChangesAsync();
        DialogResult = true;
    }

    /// <summary>
    /// Repeats every permission rule before the network call and, when editing, also checks the
    /// loaded server copy. Any failure returns a "user_forbidden" result without contacting the
    /// server.
    /// </summary>
    private Task<ServerUserSaveResult> SaveOnlineAsync(Company company, string name, string email,
        UserRole role, bool active)
    {
        if (!_loaded || _serverClient is null || (!IsPlatformAdministrator && company.Id != _currentCompanyId) ||
            !CompanyRolePolicy.CanManageEmployee(company.Type, _currentRole, role) ||
            (role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator && !IsAuthenticatedSuperAdministrator) ||
            (_userId.HasValue && (_onlineUser is null || !UserDirectory.Visible(_onlineUser, _currentCompanyId, _currentRole) ||
                !CompanyRolePolicy.CanManageEmployee(company.Type, _currentRole, _onlineUser.Role) ||
                (_onlineUser.Role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator && !IsAuthenticatedSuperAdministrator))))
        {
            return Task.FromResult(ServerUserSaveResult.Failed("user_forbidden",
                "User change not allowed."));
        }
        // Existing users keep their id; new users send the per-window id.
        return _serverClient.SaveUserAsync(
            _userId ?? _newUserId, company.Id, name, email, role, active);
    }

    private static bool IsValidEmail(string value)
    {
        try { return new System.Net.Mail.MailAddress(value).Address == value; }
        catch { return false; }
    }

    /// <summary>
    /// Always false when creating, so no server row matches.
    /// </summary>
    private bool IsEditedUser(SyvaniaServerClient.OnlineUser row) =>
        _userId.HasValue && row.Id == _userId.Value;

    /// <summary>
    /// Pairs a role with its translated label for the role box.
    /// </summary>
    private sealed record RoleOption(UserRole Role, string Label);
}
