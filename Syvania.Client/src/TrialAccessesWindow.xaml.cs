/*
 * A WPF window where platform administrators list demo-environment companies and manage them. Each
 * row shows the company's earliest-created user, a derived status and the days left. From the list
 * an administrator can extend a trial by 30 days, toggle the company's active flag, force a
 * password reset, or open the company's projects. The constructor checks the session role, then
 * loads the list on Loaded. Each changing handler loads the entity through the shared context,
 * saves, and reloads the grid so the rows match the database.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;
using Syvania.Client.Security;

namespace Syvania.Client;

public partial class TrialAccessesWindow : Window
{
    /// <summary>
    /// Shared with the child windows opened here, so their changes go through the same context.
    /// </summary>
    private readonly ImmobilienDbContext _database;


    public TrialAccessesWindow(ImmobilienDbContext database)
    {
        _database = database;
        // Runs before InitializeComponent, so a caller without the role gets the exception from
        // the constructor and no UI is built.
        EnsureAuthorized();
        InitializeComponent();
        // Loading waits for Loaded so the grid exists before ItemsSource is set.
        Loaded += async (_, _) => await LoadTrialAccessesAsync();
    }

    private async Task LoadTrialAccessesAsync()
    {
        var now = DateTime.UtcNow;

        // One projection query. The user fields come from three separate subqueries, each ordered
        // by CreatedAtUtc and taking the first row. LicenseEnd takes one license end of the
        // company without ordering.
        var accesses = (await _database.Companies.AsNoTracking()
            .Where(company => company.IsDemoEnvironment)
            .OrderBy(company => company.Name)
            .Select(company => new
            {
                company.Id,
                company.Name,
                company.Type,
                company.IsActive,
                DemoExpiresAtUtc = company.DemoExpiresAtUtc,
                LicenseEnd = _database.CompanyLicenses
                    .Where(license => license.CompanyId == company.Id)
                    .Select(license => license.EndsAtUtc)
                    .FirstOrDefault(),
                UserId = _database.UserAccounts
                    .Where(user => user.CompanyId == company.Id && company.IsDemoEnvironment)
                    .OrderBy(user => user.CreatedAtUtc)
                    .Select(user => (Guid?)user.Id)
                    .FirstOrDefault(),
                UserName = _database.UserAccounts
                    .Where(user => user.CompanyId == company.Id && company.IsDemoEnvironment)
                    .OrderBy(user => user.CreatedAtUtc)
                    .Select(user => user.DisplayName)
                    .FirstOrDefault(),
                Email = _database.UserAccounts
                    .Where(user => user.CompanyId == company.Id && company.IsDemoEnvironment)
                    .OrderBy(user => user.CreatedAtUtc)
                    .Select(user => user.Email)
                    .FirstOrDefault()
            })
            .ToListAsync())
            .Select(item =>
            {
                // The demo expiry takes precedence over the license end; if neither is set, the
                // access counts as unlimited.
                var expires = item.DemoExpiresAtUtc ?? item.LicenseEnd;
                // An expiry exactly equal to now already counts as expired.
                var expired = expires.HasValue && expires.Value <= now;
                // An inactive company shows as blocked even when it has not expired.
                var status = !item.IsActive ? "Gesperrt" : expired ? "Abgelaufen" : "Aktiv";
                // Compares calendar dates rather than times. For example, now at 23:00 and an
                // expiry three dates later at 01:00 gives "3 Tage" although only about two days
                // remain. A past expiry clamps to 0.
                var remaining = expires.HasValue
                    ? $"{Math.Max(0, (int)Math.Ceiling((expires.Value.Date - now.Date).TotalDays))} Tage"
                    : "Unbegrenzt";
                return new TrialAccessListItem(
                    item.Id,
                    item.UserId,
                    item.Name,
                    item.UserName ?? "–",
                    item.Email ?? "–",
                    item.Type == CompanyType.Brokerage ? "Makler-Demo" : "Bauträger-Demo",
                    item.Type,
                    status,
                    expires?.ToLocalTime().ToString("dd.MM.yyyy") ?? UiTranslator.Text("Unbegrenzt"),
                    remaining);
            })
            .ToList();

        TrialAccessesGrid.ItemsSource = accesses;
        // The default branch is German, with singular and plural forms.
        SummaryText.Text = MainWindow.CurrentLanguageCode switch
        {
            "en" => $"{accesses.Count} trial accesses",
            "es" => $"{accesses.Count} accesos de prueba",
            "ru" => $"{accesses.Count} тестовых доступов",
            "ar" or "ar-EG" => $"{accesses.Count} حسابات تجريبية",
            _ => $"{accesses.Count} {(accesses.Count == 1 ? "Testzugang" : "Testzugänge")}"
        };
    }

    private async void CreateTrialAccess_Click(object sender, RoutedEventArgs e)
    {
        var window = new TrialAccessWindow(_database) { Owner = this };
        // Reloads only when the dialog reports success.
        if (window.ShowDialog() == true) await LoadTrialAccessesAsync();
    }

    private async void ExtendTrial_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelected(out var selected)) return;
        var now = DateTime.UtcNow;
        var company = await _database.Companies.SingleAsync(item => item.Id == selected.CompanyId);
        var activeLicense = await _database.CompanyLicenses.SingleOrDefaultAsync(item => item.CompanyId == selected.CompanyId);
        // Extends from the later still-running end: an unexpired demo expiry first, otherwise an
        // unexpired license end, otherwise now. For example, an expired demo with a license ending
        // in 10 days gives a new end 40 days from now.
        var currentEnd = company.DemoExpiresAtUtc is { } demo && demo > now
            ? demo
            : activeLicense?.EndsAtUtc is { } license && license > now ? license : now;
        var newEnd = currentEnd.AddDays(30);
        company.DemoExpiresAtUtc = newEnd;
        // Extending also reactivates a blocked company.
        company.IsActive = true;
        company.UpdatedAtUtc = now;
        // The license, when present, gets the same end date so both sources agree.
        if (activeLicense is not null)
        {
            activeLicense.EndsAtUtc = newEnd;
            activeLicense.Status = LicenseStatus.Active;
            activeLicense.UpdatedAtUtc = now;
        }
        await _database.SaveChangesAsync();
        await LoadTrialAccessesAsync();
    }

    private async void ToggleStatus_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelected(out var selected)) return;
        var company = await _database.Companies.SingleAsync(item => item.Id == selected.CompanyId);
        // Flips the flag; after the reload the row shows blocked, or its status recomputed from
        // the expiry.
        company.IsActive = !company.IsActive;
        company.UpdatedAtUtc = DateTime.UtcNow;
        await _database.SaveChangesAsync();
        await LoadTrialAccessesAsync();
    }

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        // Rows without a user have nothing to reset.
        if (!TryGetSelected(out var selected) || selected.UserId is null) return;
        if (MessageBox.Show($"Beim nächsten Anmelden muss {selected.Email} ein neues Passwort festlegen.", "Passwort zurücksetzen", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        var user = await _database.UserAccounts.SingleAsync(item => item.Id == selected.UserId.Value);
        // Clears the stored credentials and sets MustSetPassword, as the confirmation message
        // describes.
        user.PasswordHash = string.Empty;
        user.PasswordSalt = string.Empty;
        user.PasswordIterations = 0;
        user.MustSetPassword = true;
        user.UpdatedAtUtc = DateTime.UtcNow;
        await _database.SaveChangesAsync();
        MessageBox.Show("Die Passwort-Neueinrichtung wurde aktiviert.", "Testzugang", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenTrialData_Click(object sender, RoutedEventArgs e) => OpenSelectedTrialData();
    private void TrialAccessesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenSelectedTrialData();
    private void OpenSelectedTrialData()
    {
        if (!TryGetSelected(out var selected)) return;
        // The role passed on depends on the company type.
        var roleType = selected.CompanyType == CompanyType.Brokerage ? UserRole.BrokerageAdministrator : UserRole.DeveloperAdministrator;
        // The last argument is true only for rows whose status is Aktiv, meaning active and
        // unexpired.
        new ProjectsWindow(_database, selected.CompanyId, roleType, selected.StatusText == "Aktiv") { Owner = this }.ShowDialog();
    }

    private bool TryGetSelected(out TrialAccessListItem selected)
    {
        // The as-cast yields null when nothing is selected.
        selected = TrialAccessesGrid.SelectedItem as TrialAccessListItem;
        if (selected is not null) return true;
        MessageBox.Show("Bitte zuerst einen Testzugang auswählen.", "Testzugänge", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private static void EnsureAuthorized()
    {
        // Only these two roles pass.
        if (AppSession.Role is not (UserRole.PlatformAdministrator or UserRole.SuperAdministrator))
            throw new UnauthorizedAccessException("Für die Testzugangsverwaltung ist eine Plattform-Administratorrolle erforderlich.");
    }

    /// <summary>
    /// A grid row: the text fields are preformatted for display, and the IDs and CompanyType are
    /// kept for the handlers.
    /// </summary>
    private sealed record TrialAccessListItem(
        Guid CompanyId,
        Guid? UserId,
        string CompanyName,
        string UserName,
        string Email,
        string TypeText,
        CompanyType CompanyType,
        string StatusText,
        string ExpiresText,
        string RemainingText);
}
