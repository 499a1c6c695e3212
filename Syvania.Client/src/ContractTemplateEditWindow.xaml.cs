/*
 * Creates a new contract template record for a company or edits an existing one, including its
 * Word document, country, legal language, status and active flag. The constructor stores the
 * database context and caller identity and fills the fixed option lists. When the window has
 * loaded, it loads the companies filtered by role and then, in edit mode, the template's values.
 * The status and active handlers keep "active" tied to the Approved status. Save validates the
 * input, copies a newly chosen .docx into a per-company folder, writes the fields, deactivates
 * competing templates and commits.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ContractTemplateEditWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly Guid? _templateId;
    /// <summary>
    /// Full path of a file picked in this session; it stays empty until the user picks one, and
    /// Save copies a file only when it is set, so an edited template keeps its stored file
    /// otherwise.
    /// </summary>
    private string _selectedSourcePath = string.Empty;

    /// <summary>
    /// A null templateId means create mode; a value means the window edits that template.
    /// </summary>
    public ContractTemplateEditWindow(ImmobilienDbContext database, Guid companyId, UserRole role, Guid? templateId = null)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _templateId = templateId;
        InitializeComponent();
        Localization.UiTranslator.Apply(this);
        ConfigureOptions();
        // Database loading is deferred to Loaded because it is asynchronous and needs the combo
        // boxes already built.
        Loaded += LoadWindow;
    }

    private void ConfigureOptions()
    {
        // Each country has a code, a translated label for display and an English name that Save
        // writes to CountryName.
        CountryComboBox.ItemsSource = new[]
        {
            new CountryOption("EG", Localization.UiTranslator.Text("Ägypten"), "Egypt"),
            new CountryOption("AE", Localization.UiTranslator.Text("Vereinigte Arabische Emirate"), "United Arab Emirates"),
            new CountryOption("SA", Localization.UiTranslator.Text("Saudi-Arabien"), "Saudi Arabia"),
            new CountryOption("CY", Localization.UiTranslator.Text("Zypern"), "Cyprus")
        };
        CountryComboBox.SelectedIndex = 0;
        LegalLanguageComboBox.ItemsSource = new[]
        {
            new LanguageOption("ar-EG", Localization.UiTranslator.Text("Ägyptisches Arabisch")),
            new LanguageOption("ar", Localization.UiTranslator.Text("Hocharabisch")),
            new LanguageOption("en", "English"),
            new LanguageOption("de", "Deutsch"),
            new LanguageOption("es", "Español"),
            new LanguageOption("ru", "Русский")
        };
        LegalLanguageComboBox.SelectedIndex = 0;
        StatusComboBox.ItemsSource = new[]
        {
            new StatusOption(ContractTemplateStatus.Draft, Localization.UiTranslator.Text("Entwurf")),
            new StatusOption(ContractTemplateStatus.InReview, Localization.UiTranslator.Text("In Prüfung")),
            new StatusOption(ContractTemplateStatus.Approved, Localization.UiTranslator.Text("Freigegeben")),
            new StatusOption(ContractTemplateStatus.Archived, Localization.UiTranslator.Text("Archiviert"))
        };
        StatusComboBox.SelectedIndex = 0;
    }

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        var companies = (await ClientServices.SalesCompaniesAsync(_database)).ToList();
        // Users without one of the two administrator roles see only their own company; if it is
        // not among the sales companies, the list becomes empty.
        if (_role != UserRole.SuperAdministrator && _role != UserRole.PlatformAdministrator)
            companies = companies.Where(company => company.Id == _companyId).ToList();
        CompanyComboBox.ItemsSource = companies;
        // Prefers the caller's own company and otherwise the first entry, which is null for an
        // empty list.
        CompanyComboBox.SelectedItem = companies.FirstOrDefault(company => company.Id == _companyId) ?? companies.FirstOrDefault();
        if (!_templateId.HasValue)
            return;
        // Runs after the company list is filled, because the template's company is selected from
        // those items.
        await LoadTemplateAsync();
    }

    private async Task LoadTemplateAsync()
    {
        var templateId = _templateId.GetValueOrDefault();
        var template = await _database.ContractTemplates.AsNoTracking().SingleOrDefaultAsync(item => item.Id == templateId);
        // A missing template, or another company's template for a non-administrator, closes the
        // window without a message.
        if (template is null || (_role != UserRole.SuperAdministrator && _role != UserRole.PlatformAdministrator && template.CompanyId != _companyId))
        {
            Close();
            return;
        }

        HeadingText.Text = Localization.UiTranslator.Text("Vertragsvorlage bearbeiten");
        // First requires the template's company to be among the loaded companies.
        CompanyComboBox.SelectedItem = CompanyComboBox.Items.Cast<Syvania.Core.Entities.Company>().First(company => company.Id == template.CompanyId);
        NameTextBox.Text = template.Name;
        VersionTextBox.Text = template.VersionLabel;
        // A stored code not in the list falls back to the first option, so an unknown country
        // shows as Egypt.
        CountryComboBox.SelectedItem = CountryComboBox.Items.Cast<CountryOption>().FirstOrDefault(option => option.Code == template.CountryCode)
            ?? CountryComboBox.Items.Cast<CountryOption>().First();
        LegalLanguageComboBox.SelectedItem = LegalLanguageComboBox.Items.Cast<LanguageOption>().FirstOrDefault(option => option.Code == template.LegalLanguageCode)
            ?? LegalLanguageComboBox.Items.Cast<LanguageOption>().First();
        StatusComboBox.SelectedItem = StatusComboBox.Items.Cast<StatusOption>().First(option => option.Status == template.Status);
        ActiveCheckBox.IsChecked = template.IsActive;
        // Only the original file name is shown; _selectedSourcePath stays empty until a new file
        // is picked.
        FilePathTextBox.Text = template.OriginalFileName;
        NotesTextBox.Text = template.Notes;
    }

    private void StatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any status other than Approved, or no selection, clears the active flag.
        if (StatusComboBox.SelectedItem is not StatusOption { Status: ContractTemplateStatus.Approved })
            ActiveCheckBox.IsChecked = false;
    }

    /// <summary>
    /// Checking Active promotes the status to Approved instead of rejecting the check.
    /// </summary>
    private void ActiveCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (StatusComboBox.SelectedItem is StatusOption { Status: ContractTemplateStatus.Approved })
            return;
        var approved = StatusComboBox.Items.Cast<StatusOption>().FirstOrDefault(option => option.Status == ContractTemplateStatus.Approved);
        if (approved is not null)
        {
            StatusComboBox.SelectedItem = approved;
            // The status change raises SelectionChanged first, so the check is set again
            // afterwards.
            ActiveCheckBox.IsChecked = true;
        }
    }

    private void SelectFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Localization.UiTranslator.Text("Word-Vertragsvorlage auswählen"),
            Filter = "Word-Dokument (*.docx)|*.docx",
            Multiselect = false
        };
        // ShowDialog returns null or false on cancel, so both leave the current choice untouched.
        if (dialog.ShowDialog(this) != true)
            return;
        _selectedSourcePath = dialog.FileName;
        FilePathTextBox.Text = Path.GetFileName(dialog.FileName);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // A file is mandatory only when creating; editing can keep the stored one.
        if (CompanyComboBox.SelectedItem is not Syvania.Core.Entities.Company company
            || CountryComboBox.SelectedItem is not CountryOption country
            || LegalLanguageComboBox.SelectedItem is not LanguageOption language
            || StatusComboBox.SelectedItem is not StatusOption status
            || string.IsNullOrWhiteSpace(NameTextBox.Text)
            || string.IsNullOrWhiteSpace(VersionTextBox.Text)
            || (!_templateId.HasValue && string.IsNullOrWhiteSpace(_selectedSourcePath)))
        {
            MessageBox.Show(Localization.UiTranslator.Text("Bitte alle Pflichtfelder und eine Word-Vorlage angeben."), Localization.UiTranslator.Text("Pflichtfelder fehlen"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The edit path loads a tracked entity so SaveChangesAsync persists the changes; CompanyId
        // is set only for new templates, while the storage folder below uses the selected company.
        var template = _templateId.HasValue
            ? await _database.ContractTemplates.SingleAsync(item => item.Id == _templateId.Value)
            : new Syvania.Core.Entities.ContractTemplate { CompanyId = company.Id, CreatedAtUtc = DateTime.UtcNow };
        if (_templateId is null)
            _database.ContractTemplates.Add(template);
        if (!string.IsNullOrWhiteSpace(_selectedSourcePath))
        {
            var folder = Path.Combine(ApplicationPaths.FilesFolder, "ContractTemplates", company.Id.ToString("N"));
            Directory.CreateDirectory(folder);
            var source = new FileInfo(_selectedSourcePath);
            // A random 32-hex-digit name stops uploads with the same name from colliding, which
            // overwrite:false also requires; the user's name is kept in OriginalFileName.
            var target = Path.Combine(folder, $"{Guid.NewGuid():N}.docx");
            File.Copy(source.FullName, target, overwrite: false);
            template.OriginalFileName = source.Name;
            template.StoredFilePath = target;
            template.FileSizeBytes = source.Length;
        }
        template.Name = NameTextBox.Text.Trim();
        template.CountryCode = country.Code;
        template.CountryName = country.StoredName;
        template.LegalLanguageCode = language.Code;
        template.VersionLabel = VersionTextBox.Text.Trim();
        template.Status = status.Status;
        // Active needs both the check and the Approved status.
        template.IsActive = ActiveCheckBox.IsChecked == true && status.Status == ContractTemplateStatus.Approved;
        // Keeps an earlier approval time when re-saving an approved template, stamps the current
        // time on first approval and clears it for any other status; e.g. Approved then Draft
        // gives null, and approving again gives a new time.
        template.ApprovedAtUtc = status.Status == ContractTemplateStatus.Approved ? template.ApprovedAtUtc ?? DateTime.UtcNow : null;
        // The approver is the current session user on every save while Approved, and null when no
        // user is signed in.
        template.ApprovedByUserAccountId = status.Status == ContractTemplateStatus.Approved && AppSession.UserId != Guid.Empty
            ? AppSession.UserId
            : null;
        template.Notes = NotesTextBox.Text.Trim();
        template.UpdatedAtUtc = DateTime.UtcNow;
        if (template.IsActive)
        {
            // Leaves at most one active template per company and country; ExecuteUpdateAsync
            // writes straight to the database before SaveChangesAsync runs.
            await _database.ContractTemplates
                .Where(item => item.Id != template.Id && item.CompanyId == template.CompanyId
                    && item.CountryCode == template.CountryCode && item.IsActive)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(item => item.IsActive, false)
                    .SetProperty(item => item.UpdatedAtUtc, DateTime.UtcNow));
        }
        await _database.SaveChangesAsync();
        // Setting DialogResult closes the window and reports success to the caller.
        DialogResult = true;
    }

    /// <summary>
    /// Item types for the combo boxes; the Label is what the user sees, and the other values are
    /// stored.
    /// </summary>
    private sealed record CountryOption(string Code, string Label, string StoredName);
    private sealed record LanguageOption(string Code, string Label);
    private sealed record StatusOption(ContractTemplateStatus Status, string Label);
}
