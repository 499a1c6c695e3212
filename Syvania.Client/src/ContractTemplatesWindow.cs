/*
 * Shows one company's contract templates in a grid and lets the user create or edit them in a
 * dialog, open the stored Word file, and switch a template between active and inactive. When the
 * window loads, it first sets up the company filter and then loads the templates. Platform and
 * super administrators pick the company in a combo box, while other roles always see the company
 * passed to the constructor. Each successful dialog or activation change reloads the grid from the
 * database, and the selected row sets the activation button's label.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ContractTemplatesWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    /// <summary>
    /// Fixed in the constructor. It decides whether the filter panel is shown and whether
    /// SelectedCompanyId reads the combo box or _companyId.
    /// </summary>
    private readonly bool _canManageAllCompanies;
    /// <summary>
    /// Stays false while ConfigureCompanyFilterAsync sets the initial SelectedIndex, so that the
    /// SelectionChanged it raises does not start a second load alongside the one in LoadWindow.
    /// </summary>
    private bool _filterInitialized;

    public ContractTemplatesWindow(ImmobilienDbContext database, Guid companyId, UserRole role)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _canManageAllCompanies = role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator;
        InitializeComponent();
        UiTranslator.Apply(this);
        Loaded += LoadWindow;
    }

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        // The order matters because the filter must be filled before LoadTemplatesAsync reads
        // SelectedCompanyId; otherwise an administrator's first load would see no selected company
        // and show an empty grid.
        await ConfigureCompanyFilterAsync();
        await LoadTemplatesAsync();
    }

    private async Task ConfigureCompanyFilterAsync()
    {
        if (!_canManageAllCompanies)
        {
            CompanyFilterPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Only companies of the two developer types are offered, sorted by name.
        List<Company> companies = await _database.Companies
            .AsNoTracking()
            .Where(company => company.Type == CompanyType.Developer || company.Type == CompanyType.DeveloperAndBrokerage)
            .OrderBy(company => company.Name)
            .ToListAsync();
        CompanyFilterComboBox.ItemsSource = companies;
        // Preselecting the first company gives the first load something to show; with no companies
        // the index is -1 and SelectedCompanyId becomes null.
        CompanyFilterComboBox.SelectedIndex = companies.Count > 0 ? 0 : -1;
        _filterInitialized = true;
    }

    /// <summary>
    /// Can be null only for administrators, when no company is selected.
    /// </summary>
    private Guid? SelectedCompanyId => _canManageAllCompanies
        ? (CompanyFilterComboBox.SelectedItem as Company)?.Id
        : _companyId;

    private async Task LoadTemplatesAsync()
    {
        Guid? companyId = SelectedCompanyId;
        if (companyId == null)
        {
            TemplatesGrid.ItemsSource = Array.Empty<TemplateListItem>();
            SummaryText.Text = UiTranslator.Text("Keine Vertragsvorlagen vorhanden");
            return;
        }

        // Sorts by country, puts active templates first within each country, and puts the newest
        // first after that. The rows are fetched before Select because the labels, translations
        // and path resolution run in client code.
        List<TemplateListItem> items = (await _database.ContractTemplates
            .AsNoTracking()
            .Include(template => template.Company)
            .Where(template => template.CompanyId == companyId.Value)
            .OrderBy(template => template.CountryName)
            .ThenByDescending(template => template.IsActive)
            .ThenByDescending(template => template.UpdatedAtUtc)
            .ToListAsync())
            .Select(template => new TemplateListItem(
                template.Id,
                template.Name,
                template.Company?.Name ?? "–",
                template.CountryName,
                LanguageLabel(template.LegalLanguageCode),
                template.VersionLabel,
                StatusLabel(template.Status),
                template.IsActive ? UiTranslator.Text("Aktive Vorlage") : UiTranslator.Text("Nicht aktiv"),
                template.OriginalFileName,
                template.IsActive,
                template.Status,
                ApplicationPaths.ResolveStoredFilePath(template.StoredFilePath)))
            .ToList();

        TemplatesGrid.ItemsSource = items;
        // For example, 3 rows give "3" plus the translated plural, 1 row gives the singular text,
        // and 0 rows give "0" plus the plural.
        SummaryText.Text = items.Count == 1
            ? UiTranslator.Text("1 Vertragsvorlage")
            : $"{items.Count} {UiTranslator.Text("Vertragsvorlagen")}";
        // The grid's items were just replaced, so the button label is refreshed from whatever row
        // is selected now.
        UpdateActivationButton();
    }

    private async void CompanyFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filterInitialized)
        {
            await LoadTemplatesAsync();
        }
    }

    private async void NewTemplate_Click(object sender, RoutedEventArgs e)
    {
        Guid? companyId = SelectedCompanyId;
        // With no company selected, the click does nothing and shows no message.
        if (companyId == null)
        {
            return;
        }

        ContractTemplateEditWindow owner = new ContractTemplateEditWindow(
            _database,
            companyId.Value,
            _role)
        {
            Owner = this
        };
        // The grid is reloaded only when the dialog reports success with true.
        if (owner.ShowDialog() == true)
        {
            await LoadTemplatesAsync();
        }
    }

    private async void EditTemplate_Click(object sender, RoutedEventArgs e)
    {
        await EditSelectedAsync();
    }

    private async void TemplatesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        await EditSelectedAsync();
    }

    private void TemplatesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateActivationButton();
    }

    private async Task EditSelectedAsync()
    {
        if (TemplatesGrid.SelectedItem is not TemplateListItem item)
        {
            ShowSelectTemplateMessage();
            return;
        }

        ContractTemplateEditWindow owner = new ContractTemplateEditWindow(
            _database,
            SelectedCompanyId!.Value,
            _role,
            item.Id)
        {
            Owner = this
        };
        if (owner.ShowDialog() == true)
        {
            await LoadTemplatesAsync();
        }
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        if (TemplatesGrid.SelectedItem is not TemplateListItem item)
        {
            ShowSelectTemplateMessage();
            return;
        }

        // StoredFilePath was already resolved by ApplicationPaths when the rows were loaded.
        if (!File.Exists(item.StoredFilePath))
        {
            MessageBox.Show(
                UiTranslator.Text("Die gespeicherte Word-Datei wurde nicht gefunden."),
                UiTranslator.Text("Datei fehlt"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // UseShellExecute makes the shell open the document in the application registered for its
        // file type.
        Process.Start(new ProcessStartInfo(item.StoredFilePath) { UseShellExecute = true });
    }

    private async void ToggleActivation_Click(object sender, RoutedEventArgs e)
    {
        if (TemplatesGrid.SelectedItem is not TemplateListItem selected)
        {
            ShowSelectTemplateMessage();
            return;
        }

        // Activating requires Approved status, but deactivating is allowed from any status. For
        // example, an inactive Draft only shows this message, while an active Archived template
        // can still be deactivated.
        if (!selected.IsActive && selected.Status != ContractTemplateStatus.Approved)
        {
            MessageBox.Show(
                UiTranslator.Text("Nur eine freigegebene Vorlage kann aktiviert werden."),
                UiTranslator.Text("Vertragsvorlagen"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Loaded with tracking, unlike the list queries, so the changes below are written by
        // SaveChangesAsync. SingleAsync throws if the row no longer exists.
        ContractTemplate template = await _database.ContractTemplates
            .SingleAsync(item => item.Id == selected.Id);
        if (!template.IsActive)
        {
            // This runs as a direct database update and bypasses the change tracker. It clears
            // every active template of the same company and country before the selected one is
            // switched on, so this window leaves one active template per company and country. The
            // selected template is inactive here, so the bulk update does not touch it.
            await _database.ContractTemplates
                .Where(item => item.CompanyId == template.CompanyId
                    && item.CountryCode == template.CountryCode
                    && item.IsActive)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(item => item.IsActive, false)
                    .SetProperty(item => item.UpdatedAtUtc, DateTime.UtcNow));
        }

        // For a template that was active, this only deactivates it and leaves the other templates
        // unchanged.
        template.IsActive = !template.IsActive;
        template.UpdatedAtUtc = DateTime.UtcNow;
        await _database.SaveChangesAsync();
        // The grid is reloaded so that templates cleared by the bulk update also show as inactive.
        await LoadTemplatesAsync();
    }

    private void UpdateActivationButton()
    {
        // With no selection, the button keeps its previous label.
        if (TemplatesGrid.SelectedItem is TemplateListItem item)
        {
            ActivationButton.Content = item.IsActive
                ? UiTranslator.Text("Deaktivieren")
                : UiTranslator.Text("Aktivieren");
        }
    }

    private void ShowSelectTemplateMessage()
    {
        MessageBox.Show(
            UiTranslator.Text("Bitte zuerst eine Vertragsvorlage auswählen."),
            UiTranslator.Text("Vertragsvorlagen"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private static string StatusLabel(ContractTemplateStatus status)
    {
        // Any status not listed falls back to its enum name, which is still passed through the
        // translator.
        string key = status switch
        {
            ContractTemplateStatus.Draft => "Entwurf",
            ContractTemplateStatus.InReview => "In Prüfung",
            ContractTemplateStatus.Approved => "Freigegeben",
            ContractTemplateStatus.Archived => "Archiviert",
            _ => status.ToString()
        };

        return UiTranslator.Text(key);
    }

    private static string LanguageLabel(string code)
    {
        // Only the two Arabic labels are translated; the other languages are shown by their own
        // names, and any other code, including one not listed, shows English.
        return code switch
        {
            "ar-EG" => UiTranslator.Text("Ägyptisches Arabisch"),
            "ar" => UiTranslator.Text("Hocharabisch"),
            "de" => "Deutsch",
            "es" => "Español",
            "ru" => "Русский",
            _ => "English"
        };
    }

    /// <summary>
    /// One grid row. Besides the display texts, it carries the raw IsActive and Status used by the
    /// activation checks and the already resolved file path used by OpenFile_Click.
    /// </summary>
    private sealed record TemplateListItem(
        Guid Id,
        string Name,
        string CompanyName,
        string CountryName,
        string LegalLanguage,
        string VersionLabel,
        string StatusText,
        string ActiveText,
        string FileName,
        bool IsActive,
        ContractTemplateStatus Status,
        string StoredFilePath);
}
