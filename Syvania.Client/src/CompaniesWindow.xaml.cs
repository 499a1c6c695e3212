/*
 * Lists the companies a platform administrator may manage, filtered by company type, with their
 * status, user count and creation date, and lets the user create, edit or lock and unlock a
 * company. Every load and status change goes through LoadCompaniesAsync or ToggleStatus_Click,
 * which share one context and one gate that serializes them. Each entry point first checks the
 * role, and a dialog that returns true or a status change triggers a reload.
 */
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;
using Syvania.Client.Localization;
using System.Windows;
using Microsoft.EntityFrameworkCore;

namespace Syvania.Client;

public partial class CompaniesWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly UserRole _currentRole;
    /// <summary>
    /// Lets one load or status change at a time use the shared context; one asked for meanwhile
    /// waits for it.
    /// </summary>
    private readonly SemaphoreSlim _databaseGate = new(1, 1);

    public CompaniesWindow(ImmobilienDbContext database, UserRole currentRole)
    {
        _database = database;
        _currentRole = currentRole;

        InitializeComponent();
        UiTranslator.Apply(this);
        TypeFilterComboBox.ItemsSource = new[]
        {
            new TypeFilterOption(null, UiTranslator.Text("Alle Unternehmen")),
            new TypeFilterOption(CompanyType.Developer, UiTranslator.Text("Bauträger")),
            new TypeFilterOption(CompanyType.Brokerage, UiTranslator.Text("Maklerbüros"))
        };
        TypeFilterComboBox.SelectedIndex = 0;

        // The first load waits until the window is loaded, so the grid and the filter selection
        // exist when the query reads them.
        Loaded += async (_, _) => await LoadCompaniesAsync();
    }

    private async Task LoadCompaniesAsync()
    {
        // The role is checked before waiting on the gate, so a refused caller never holds it.
        EnsurePlatformAdministrator();

        await _databaseGate.WaitAsync();
        try
        {
            // The "all companies" option carries a null Type, so it adds no type condition.
            var selectedType = (TypeFilterComboBox.SelectedItem as TypeFilterOption)?.Type;
            var query = _database.Companies
                .AsNoTracking()
                .Where(company => company.Type != CompanyType.PlatformOperator && !company.IsDemoEnvironment);

            if (selectedType is not null)
            {
                // A combined developer-and-brokerage company matches both single-type filters;
                // with the Developer filter, both Developer and DeveloperAndBrokerage rows appear.
                query = query.Where(company =>
                    (CompanyType?)company.Type == selectedType ||
                    company.Type == CompanyType.DeveloperAndBrokerage);
            }

            // The user count is a correlated subquery per company, and any type other than the two
            // tested falls through to the brokerage label.
            var companies = await query
                .OrderBy(company => company.Name)
                .Select(company => new CompanyListItem(
                    company.Id,
                    company.Name,
                    company.Type == CompanyType.DeveloperAndBrokerage
                        ? UiTranslator.Text("Bauträger und Maklerbüro")
                        : company.Type == CompanyType.Developer
                            ? UiTranslator.Text("Bauträger")
                            : UiTranslator.Text("Maklerbüro"),
                    company.IsActive ? UiTranslator.Text("Aktiv") : UiTranslator.Text("Gesperrt"),
                    company.IsActive,
                    _database.UserAccounts.Count(user => user.CompanyId == company.Id),
                    company.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy")))
                .ToListAsync();

            CompaniesGrid.ItemsSource = companies;
            // An unrecognized language code falls back to the German summary.
            SummaryText.Text = MainWindow.CurrentLanguageCode switch
            {
                "en" => $"{companies.Count} companies",
                "es" => $"{companies.Count} empresas",
                "ru" => $"{companies.Count} компаний",
                "ar" or "ar-EG" => $"{companies.Count} شركات",
                _ => $"{companies.Count} Unternehmen"
            };
        }
        finally
        {
            _databaseGate.Release();
        }
    }

    private async void TypeFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Setting SelectedIndex in the constructor can raise this event before the window is
        // loaded, and the Loaded handler already does that first load.
        if (IsLoaded)
        {
            await LoadCompaniesAsync();
        }
    }

    private async void CreateCompany_Click(object sender, RoutedEventArgs e)
    {
        EnsurePlatformAdministrator();

        var dialog = new CompanyEditWindow(_database, null)
        {
            Owner = this
        };

        // Only a dialog confirmed with true reloads; cancelling keeps the current grid.
        if (dialog.ShowDialog() == true)
        {
            await LoadCompaniesAsync();
        }
    }

    private async void EditCompany_Click(object sender, RoutedEventArgs e)
    {
        await EditSelectedCompanyAsync();
    }

    private async void CompaniesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        await EditSelectedCompanyAsync();
    }

    private async Task EditSelectedCompanyAsync()
    {
        EnsurePlatformAdministrator();

        // Handles a click with nothing selected by showing a hint instead of opening an empty
        // editor.
        if (CompaniesGrid.SelectedItem is not CompanyListItem selected)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst ein Unternehmen auswählen."), UiTranslator.Text("Unternehmen"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new CompanyEditWindow(_database, selected.Id)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            await LoadCompaniesAsync();
        }
    }

    private async void ToggleStatus_Click(object sender, RoutedEventArgs e)
    {
        EnsurePlatformAdministrator();

        if (CompaniesGrid.SelectedItem is not CompanyListItem selected)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst ein Unternehmen auswählen."), UiTranslator.Text("Unternehmen"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await _databaseGate.WaitAsync();
        try
        {
            // The entity is loaded with tracking, unlike the list query, so SaveChangesAsync can
            // write the flipped IsActive and new timestamp.
            var company = await _database.Companies.SingleAsync(item => item.Id == selected.Id);
            company.IsActive = !company.IsActive;
            company.UpdatedAtUtc = DateTime.UtcNow;
            await _database.SaveChangesAsync();
        }
        finally
        {
            _databaseGate.Release();
        }
        // The reload runs after the gate is released, because LoadCompaniesAsync waits on the same
        // gate, which allows only one holder, and calling it inside the try would wait forever.
        await LoadCompaniesAsync();
    }

    private void EnsurePlatformAdministrator()
    {
        // Any role other than the two platform administrator roles throws
        // UnauthorizedAccessException, which stops the calling handler before any database or
        // dialog work.
        if (_currentRole is not (UserRole.SuperAdministrator or UserRole.PlatformAdministrator))
        {
            throw new UnauthorizedAccessException("Für die Firmenverwaltung ist eine Plattform-Administratorrolle erforderlich.");
        }
    }

    private sealed record TypeFilterOption(CompanyType? Type, string Label);
    /// <summary>
    /// IsActive is kept beside the translated StatusText so the raw flag stays available alongside
    /// the display text.
    /// </summary>
    private sealed record CompanyListItem(Guid Id, string Name, string TypeText, string StatusText, bool IsActive, int UserCount, string CreatedText);
}
