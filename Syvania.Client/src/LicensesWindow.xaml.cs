/*
 * Shows every active company in a grid with its license plan, status, active-user count against
 * the user limit, end date and remaining time, and opens an editor for the selected company's
 * license. Loading runs three no-tracking queries (companies, their licenses, their active users)
 * and joins the results in memory into display records. The action button's text and enabled state
 * follow the grid selection. When the editor dialog returns true, the list reloads and the
 * previous selection is restored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Core.Enums;
using Syvania.Core.Entities;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class LicensesWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly UserRole _role;
    private readonly SyvaniaServerClient _serverClient;

    public LicensesWindow(
        ImmobilienDbContext database,
        UserRole role,
        SyvaniaServerClient serverClient)
    {
        _database = database;
        _role = role;
        _serverClient = serverClient;
        InitializeComponent();
        // Loading waits for the Loaded event, so the grid and summary controls exist before they
        // are filled.
        Loaded += async (_, _) => await LoadLicensesAsync();
    }

    private async Task LoadLicensesAsync()
    {
        var companies = await _database.Companies
            .AsNoTracking()
            .Where(company => company.IsActive)
            .OrderBy(company => company.Name)
            .ToListAsync();
        var companyIds = companies.Select(company => company.Id).ToArray();
        // Keyed by company id, so each company may have at most one license row; a second row for
        // the same company would make ToDictionaryAsync throw.
        var licensesByCompany = await _database.CompanyLicenses
            .AsNoTracking()
            .Where(license => companyIds.Contains(license.CompanyId))
            .ToDictionaryAsync(license => license.CompanyId);
        var activeUserCompanyIds = await _database.UserAccounts
            .AsNoTracking()
            .Where(user => user.IsActive && companyIds.Contains(user.CompanyId))
            .Select(user => user.CompanyId)
            .ToListAsync();
        // The per-company count is done in memory; companies with no active users are missing here
        // and get 0 from GetValueOrDefault below.
        var userCounts = activeUserCompanyIds
            .GroupBy(companyId => companyId)
            .ToDictionary(group => group.Key, group => group.Count());
        // The selection is read before ItemsSource is replaced. It is restored afterwards; if that
        // company is no longer listed, the selection becomes null.
        var previouslySelectedCompanyId = (LicensesGrid.SelectedItem as LicenseListItem)?.CompanyId;
        var items = companies.Select(company =>
        {
            licensesByCompany.TryGetValue(company.Id, out var license);
            var usageCount = userCounts.GetValueOrDefault(company.Id);
            if (license is null)
            {
                // A company without a license gets a null LicenseId, which turns the button into
                // "assign". Usage shows only the count, e.g. "3 / –".
                return new LicenseListItem(
                    company.Id,
                    null,
                    company.Name,
                    CompanyTypeText(company.Type),
                    "–",
                    NotAssignedText(),
                    $"{usageCount} / –",
                    "–",
                    NotAssignedText());
            }

            // An Active license whose end date was yesterday (UTC) is shown as expired even though
            // the stored status still says Active.
            var status = EffectiveStatus(license.Status, license.EndsAtUtc);
            return new LicenseListItem(
                company.Id,
                license.Id,
                company.Name,
                CompanyTypeText(company.Type),
                license.PlanName,
                StatusText(status),
                $"{usageCount} / {license.MaximumUsers}",
                license.EndsAtUtc?.ToLocalTime().ToString("dd.MM.yyyy") ?? "Unbegrenzt",
                RemainingText(status, license.EndsAtUtc));
        }).ToList();
        // Counts rows that carry a license against all listed rows, e.g. "4 von 6 aktiven
        // Unternehmen mit Lizenz".
        SummaryText.Text = $"{items.Count(item => item.LicenseId is not null)} von {items.Count} aktiven Unternehmen mit Lizenz";
        LicensesGrid.ItemsSource = items;
        LicensesGrid.SelectedItem = items.FirstOrDefault(item => item.CompanyId == previouslySelectedCompanyId);
        UpdateLicenseAction();
    }

    private async void EditLicense_Click(object sender, RoutedEventArgs e)
    {
        await EditSelectedAsync();
    }

    private async void LicensesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await EditSelectedAsync();
    }

    private void LicensesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateLicenseAction();
    }

    private void UpdateLicenseAction()
    {
        // This can run from SelectionChanged while the XAML is still loading, before the button
        // field is assigned.
        if (AssignOrEditLicenseButton is null)
            return;

        AssignOrEditLicenseButton.IsEnabled = LicensesGrid.SelectedItem is LicenseListItem;
        // Both no selection and a selected row without a license show the assign text; only a row
        // with a LicenseId shows the edit text.
        AssignOrEditLicenseButton.Content = LicensesGrid.SelectedItem is not LicenseListItem { LicenseId: not null }
            ? AssignLicenseText()
            : EditLicenseText();
    }

    private async Task EditSelectedAsync()
    {
        if (LicensesGrid.SelectedItem is not LicenseListItem item)
        {
            MessageBox.Show("Bitte zuerst ein Unternehmen auswählen.", "Lizenzen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new LicenseEditWindow(_database, item.CompanyId, item.LicenseId, _serverClient)
        {
            Owner = this
        };
        // ShowDialog returns a nullable bool; only an explicit true triggers the reload.
        if (window.ShowDialog() == true)
            await LoadLicensesAsync();
    }

    /// <summary>
    /// Unmapped status values fall back to the enum name, which is then passed through the
    /// translator.
    /// </summary>
    internal static string StatusText(LicenseStatus status) => Syvania.Client.Localization.UiTranslator.Text(status switch
    {
        LicenseStatus.Trial => "Testphase",
        LicenseStatus.Active => "Aktiv",
        LicenseStatus.GracePeriod => "Übergangsfrist",
        LicenseStatus.Expired => "Abgelaufen",
        LicenseStatus.Suspended => "Gesperrt",
        LicenseStatus.Cancelled => "Gekündigt",
        _ => status.ToString()
    });

    /// <summary>
    /// Any type other than the two named ones is shown as a brokerage.
    /// </summary>
    private static string CompanyTypeText(CompanyType type) => Syvania.Client.Localization.UiTranslator.Text(type switch
    {
        CompanyType.DeveloperAndBrokerage => "Bauträger und Maklerbüro",
        CompanyType.Developer => "Bauträger",
        _ => "Maklerbüro"
    });

    /// <summary>
    /// Language codes not listed here fall back to the German text.
    /// </summary>
    private static string NotAssignedText() => MainWindow.CurrentLanguageCode switch
    {
        "en" => "Not assigned",
        "es" => "Sin asignar",
        "ru" => "Не назначена",
        "ar" or "ar-EG" => "غير معيّن",
        _ => "Nicht zugewiesen"
    };

    private static string AssignLicenseText() => MainWindow.CurrentLanguageCode switch
    {
        "en" => "Assign license",
        "es" => "Asignar licencia",
        "ru" => "Назначить лицензию",
        "ar" or "ar-EG" => "تعيين ترخيص",
        _ => "Lizenz zuweisen"
    };

    private static string EditLicenseText() => MainWindow.CurrentLanguageCode switch
    {
        "en" => "Edit license",
        "es" => "Editar licencia",
        "ru" => "Изменить лицензию",
        "ar" or "ar-EG" => "تعديل الترخيص",
        _ => "Lizenz bearbeiten"
    };

    private static LicenseStatus EffectiveStatus(LicenseStatus status, DateTime? endsAtUtc)
    {
        // Only calendar dates in UTC are compared: a license ending today is not yet expired. Only
        // Trial and Active are overridden; Suspended or Cancelled keep their stored status.
        var isExpiredByDate = endsAtUtc.HasValue && endsAtUtc.Value.Date < DateTime.UtcNow.Date;
        return isExpiredByDate && status is LicenseStatus.Trial or LicenseStatus.Active
            ? LicenseStatus.Expired
            : status;
    }

    private static string RemainingText(LicenseStatus status, DateTime? endsAtUtc)
    {
        if (endsAtUtc is null)
            return "Unbegrenzt";
        // Whole UTC days between the dates: an end three days ahead gives "3 Tage", the same day
        // gives "Endet heute", and a past date or an Expired status gives "Abgelaufen".
        var days = (endsAtUtc.Value.Date - DateTime.UtcNow.Date).Days;
        return status == LicenseStatus.Expired || days < 0
            ? "Abgelaufen"
            : days == 0
                ? "Endet heute"
                : $"{days} Tage";
    }

    /// <summary>
    /// One grid row. Every field except the two ids is display text that was already formatted when
    /// the row was built.
    /// </summary>
    private sealed record LicenseListItem(
        Guid CompanyId,
        Guid? LicenseId,
        string CompanyName,
        string CompanyType,
        string PlanName,
        string StatusText,
        string UserUsage,
        string EndsText,
        string RemainingText);
}
