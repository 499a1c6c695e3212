/*
 * Edits one real-estate project and saves it to the database. The constructor fills the pick
 * lists. LoadWindow runs on Loaded, reads the owner company and, when a project id is given, the
 * project, and copies its values into the controls. Save_Click validates the input, loads the
 * project again or adds a new one, copies the control values onto it, adds audit entries and
 * saves. LoadWindow sets three fields that Save_Click relies on: demo mode, whether progress comes
 * from a plan, and the stored content string used for the private-project check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Syvania.Client.Infrastructure;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using L = Syvania.Client.Localization.UiTranslator;

namespace Syvania.Client;

/// <summary>Create or edit one real-estate project and persist it to the database.</summary>
public partial class ProjectEditWindow : Window
{
    /// <summary>
    /// The context is supplied by the caller and shared with it. A private edit may detach tracked
    /// copies of the project from it before saving.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _ownerCompanyId;
    /// <summary>
    /// Null means Save_Click adds a new project; otherwise it is the id that LoadWindow and
    /// Save_Click both look up.
    /// </summary>
    private readonly Guid? _projectId;
    /// <summary>
    /// For a new project this picks the origin, sync mode and IsPrivate. For an existing one it
    /// turns on the unchanged-content check in Save_Click.
    /// </summary>
    private readonly bool _isBrokeragePrivate;
    private string _ownerCompanyName = string.Empty;
    /// <summary>
    /// When true, Save_Click forces IsPrivate on and disables synchronization, for new and edited
    /// projects alike.
    /// </summary>
    private bool _isDemoEnvironment;
    private bool _progressIsPlanManaged;
    /// <summary>
    /// Non-null only after LoadWindow loads an existing project in private mode. Save_Click
    /// compares it with a fresh read and opens a transaction only when it is set.
    /// </summary>
    private string? _loadedPrivateData;

    public ProjectEditWindow(ImmobilienDbContext database, Guid ownerCompanyId, Guid? projectId = null, bool isBrokeragePrivate = false)
    {
        // InitializeComponent creates the named controls, so it must run before the combo boxes
        // below are filled.
        _database = database; _ownerCompanyId = ownerCompanyId; _projectId = projectId; _isBrokeragePrivate = isBrokeragePrivate; InitializeComponent();
        SourceInitialized += (_, _) => { if (Owner is { } owner) WindowViewport.FitToOwnerMonitor(this, owner); };

        StatusComboBox.ItemsSource = new List<StatusOption>
        {
            new(ProjectStatus.Planning, L.Text("Planung")),
            new(ProjectStatus.UnderConstruction, L.Text("Im Bau")),
            new(ProjectStatus.Available, L.Text("Aktiv")),
            new(ProjectStatus.Completed, L.Text("Fertiggestellt")),
            new(ProjectStatus.Paused, L.Text("Pausiert")),
            new(ProjectStatus.Cancelled, L.Text("Abgebrochen"))
        };
        // Index 0 is Planning, which is the status a new project starts with.
        StatusComboBox.SelectedIndex = 0;

        // LoadWindow casts ItemsSource back to string[], so this must stay an array.
        CurrencyComboBox.ItemsSource = new[] { "EGP", "AED", "EUR", "USD", "GBP", "CHF", "RUB", "SAR", "QAR" };
        CurrencyComboBox.SelectedItem = "EGP";

        // Every defined enum value gets an option, because SelectOption finds the stored frequency
        // with First, which throws when nothing matches.
        MaintenanceFrequencyComboBox.ItemsSource = Enum.GetValues<RecurringChargeFrequency>()
            .Select(value => new Option<RecurringChargeFrequency>(value, MaintenanceFrequencyText(value))).ToList();
        MaintenanceFrequencyComboBox.SelectedIndex = 0;

        // Both LoadWindow and Save_Click work with the month number through SelectedValue.
        CompletionMonthComboBox.ItemsSource = new[]
        {
            new MonthOption(1, MonthName(1)), new MonthOption(2, MonthName(2)), new MonthOption(3, MonthName(3)),
            new MonthOption(4, MonthName(4)), new MonthOption(5, MonthName(5)), new MonthOption(6, MonthName(6)),
            new MonthOption(7, MonthName(7)), new MonthOption(8, MonthName(8)), new MonthOption(9, MonthName(9)),
            new MonthOption(10, MonthName(10)), new MonthOption(11, MonthName(11)), new MonthOption(12, MonthName(12))
        };
        // This offers 31 years, from the current year through 30 years ahead. LoadWindow widens
        // the range when a stored completion year lies outside it.
        CompletionYearComboBox.ItemsSource = Enumerable.Range(DateTime.Today.Year, 31);

        // Database reads happen once the window has loaded, not in the constructor.
        Loaded += LoadWindow;
    }

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        // SingleAsync throws if no company has this id, so the owner company must exist.
        var owner = await _database.Companies.SingleAsync(entity => entity.Id == _ownerCompanyId);
        _ownerCompanyName = owner.Name;
        // Demo mode comes from the owner company.
        _isDemoEnvironment = owner.IsDemoEnvironment;

        if (_projectId.HasValue)
        {
            var project = await _database.RealEstateProjects.SingleAsync(item => item.Id == _projectId.Value);
            // Units are emptied so the saved string covers only the project's own fields.
            // Save_Click builds its comparison string the same way.
            _loadedPrivateData = _isBrokeragePrivate
                ? PrivateInventoryRules.Content(PrivateProjectData.From(project) with { Units = [] })
                : null;
            // Progress counts as plan-managed while the project has a construction progress plan.
            // In that case the slider is read-only and Save_Click never writes
            // progress.
            _progressIsPlanManaged = await _database.ProjectProgressPlanItems.AnyAsync(item => item.RealEstateProjectId == project.Id);
            HeadingText.Text = L.Text("Projekt bearbeiten");
            NameTextBox.Text = project.Name;
            DeveloperTextBox.Text = project.DeveloperName;
            CountryTextBox.Text = project.Country;
            var currencies = (string[])CurrencyComboBox.ItemsSource;
            // A stored code missing from the list is appended, so SelectedItem can show it. For
            // example, a project in JPY gets a tenth entry.
            if (!string.IsNullOrEmpty(project.CurrencyCode) && !currencies.Contains(project.CurrencyCode)) CurrencyComboBox.ItemsSource = currencies.Append(project.CurrencyCode).ToArray();
            CurrencyComboBox.SelectedItem = project.CurrencyCode;
            CityTextBox.Text = project.City;
            DistrictTextBox.Text = project.District;
            // First throws when the stored status is not one of the six options built in the
            // constructor.
            StatusComboBox.SelectedItem = StatusComboBox.Items.Cast<StatusOption>().First(option => option.Value == project.Status);
            if (project.ExpectedCompletionDate is { } completion)
            {
                // Example: a completion year five years in the past gives a range from that year
                // to 30 years ahead, which is 36 entries.
                var firstYear = Math.Min(completion.Year, DateTime.Today.Year);
                var lastYear = Math.Max(completion.Year, DateTime.Today.Year + 30);
                CompletionYearComboBox.ItemsSource = Enumerable.Range(firstYear, lastYear - firstYear + 1);
                CompletionMonthComboBox.SelectedValue = completion.Month;
                CompletionYearComboBox.SelectedItem = completion.Year;
            }
            // The stored value is shown even when the slider is locked.
            ProgressSlider.Value = (double)project.ConstructionProgressPercent;
            if (_progressIsPlanManaged)
            {
                ProgressSlider.IsEnabled = false;
                // The label is set with the same format as ProgressSlider_ValueChanged, so a
                // locked slider still shows the stored percentage.
                ProgressValueText.Text = string.Format(CultureInfo.CurrentCulture, "{0:0} %", project.ConstructionProgressPercent);
                ProgressPlanHintText.Visibility = Visibility.Visible;
            }
            DescriptionTextBox.Text = project.Description;
            MaintenancePercentTextBox.Text = FormatOptionalDecimal(project.MaintenanceFeePercent);
            SelectOption(MaintenanceFrequencyComboBox, project.MaintenanceFeeFrequency);
            ElectricityMeterCostTextBox.Text = FormatOptionalDecimal(project.ElectricityMeterInstallationCost);
            WaterMeterCostTextBox.Text = FormatOptionalDecimal(project.WaterMeterInstallationCost);
        }
        else
        {
            _progressIsPlanManaged = false;
            // A new project keeps the EGP default; the company carries no currency or city.
        }
    }

    private void ProgressSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers ValueChanged firing while the XAML is still loading, before
        // ProgressValueText has been created.
        if (ProgressValueText is not null) ProgressValueText.Text = string.Format(CultureInfo.CurrentCulture, "{0:0} %", e.NewValue);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var projectName = NameTextBox.Text.Trim();
        var projectCity = CityTextBox.Text.Trim();
        // Name and city are the only required fields. Both are checked after trimming.
        if (string.IsNullOrWhiteSpace(projectName) || string.IsNullOrWhiteSpace(projectCity))
        {
            MessageBox.Show("Bitte Projektname und Stadt eintragen.", "Pflichtfelder fehlen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Blank fields parse to null and pass, because a null decimal? matches none of the range
        // patterns. For example, "150" fails the percent check and "" passes.
        if (!TryParseOptionalDecimal(MaintenancePercentTextBox.Text, out var maintenancePercent)
            || maintenancePercent is < 0 or > 100
            || !TryParseOptionalDecimal(ElectricityMeterCostTextBox.Text, out var electricityMeterCost)
            || electricityMeterCost is < 0
            || !TryParseOptionalDecimal(WaterMeterCostTextBox.Text, out var waterMeterCost)
            || waterMeterCost is < 0)
        {
            MessageBox.Show(L.Text("Bitte gültige Nebenkosten eintragen. Der Instandhaltungssatz muss zwischen 0 und 100 Prozent liegen."), L.Text("Eingabe prüfen"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The gate is disposed when Save_Click returns, so it stays held through the check, the
        // save and the commit.
        using var localGate = await PrivateInventoryLocalGate.EnterAsync();
        // Only private edits run inside a transaction. Otherwise editExclusive stays null and the
        // await using does nothing.
        IDbContextTransaction? editExclusive = _loadedPrivateData is null
            ? null
            : await _database.Database.BeginTransactionAsync();
        await using var _ = editExclusive;
        if (_loadedPrivateData is not null && _projectId is { } expectedProjectId)
        {
            // AsNoTracking makes this read the database row instead of any tracked copy, so
            // changes saved elsewhere show up in the comparison.
            var current = await _database.RealEstateProjects.AsNoTracking().SingleOrDefaultAsync(project => project.Id == expectedProjectId);
            // If the row was deleted or its content differs from what LoadWindow saw, nothing is
            // saved. The transaction is disposed without a commit.
            if (current is null || _loadedPrivateData != PrivateInventoryRules.Content(PrivateProjectData.From(current) with { Units = [] }))
            {
                MessageBox.Show(this, PrivateInventoryText.Get("private_inventory_changed", MainWindow.CurrentLanguageCode), PrivateInventoryText.Get("title", MainWindow.CurrentLanguageCode));
                return;
            }
            // A stale context can still contain the editable graph even without an attached row.
            var privateGraph = _database.ChangeTracker.Entries<RealEstateProject>().Where(entry => entry.Entity.Id == expectedProjectId).ToArray();
            if (privateGraph.Any(entry => entry.State != EntityState.Unchanged))
            {
                MessageBox.Show(this, PrivateInventoryText.Get("private_inventory_changed", MainWindow.CurrentLanguageCode), PrivateInventoryText.Get("title", MainWindow.CurrentLanguageCode));
                return;
            }
            // Detaching makes the SingleAsync below build a fresh instance from the database
            // instead of returning the old tracked one.
            foreach (var entry in privateGraph) entry.State = EntityState.Detached;
        }
        RealEstateProject project;
        ProjectAuditSnapshot? before = null;
        if (_projectId.HasValue)
        {
            project = await _database.RealEstateProjects.SingleAsync(item => item.Id == _projectId.Value);
            // The snapshot is taken before any field is overwritten, so the audit compares the
            // stored values with the new ones.
            before = ProjectAuditSnapshot.From(project);
        }
        else
        {
            project = new RealEstateProject
            {
                OwnerCompanyId = _ownerCompanyId,
                Origin = _isBrokeragePrivate ? ProjectOrigin.BrokeragePrivate : ProjectOrigin.DeveloperManaged,
                SynchronizationMode = _isBrokeragePrivate ? SynchronizationMode.PrivateLocal : SynchronizationMode.Shared,
                IsPrivate = _isBrokeragePrivate,
                CreatedAtUtc = DateTime.UtcNow
            };
            // The new project is only tracked here. It is written by the SaveChangesAsync at the
            // end, together with its audit entry.
            _database.RealEstateProjects.Add(project);
        }

        project.Name = projectName;
        project.DeveloperName = DeveloperTextBox.Text.Trim();
        project.Country = CountryTextBox.Text.Trim();
        // Falls back to EGP if nothing is selected.
        project.CurrencyCode = CurrencyComboBox.SelectedItem?.ToString() ?? "EGP";
        project.City = projectCity;
        project.District = DistrictTextBox.Text.Trim();
        project.Status = ((StatusOption)StatusComboBox.SelectedItem).Value;
        // The completion date is set only when both month and year are selected, and always on the
        // first of the month. Otherwise it is cleared.
        project.ExpectedCompletionDate = CompletionMonthComboBox.SelectedValue is int month && CompletionYearComboBox.SelectedItem is int year
            ? new DateTime(year, month, 1)
            : null;
        // Progress is left alone when a progress plan controls it.
        if (!_progressIsPlanManaged) project.ConstructionProgressPercent = (decimal)ProgressSlider.Value;
        // This must run before Description is overwritten, because it archives the current
        // description text.
        if (ProjectReview.IsLegacyImportText(project)) ProjectReview.ArchiveImportText(_database, project, project.OwnerCompanyId ?? _ownerCompanyId, project.Description);
        project.Description = DescriptionTextBox.Text.Trim();
        project.MaintenanceFeePercent = maintenancePercent;
        project.MaintenanceFeeFrequency = ((Option<RecurringChargeFrequency>)MaintenanceFrequencyComboBox.SelectedItem).Value;
        project.ElectricityMeterInstallationCost = electricityMeterCost;
        project.WaterMeterInstallationCost = waterMeterCost;
        project.UpdatedAtUtc = DateTime.UtcNow;
        // These values replace the IsPrivate and SynchronizationMode chosen above.
        if (_isDemoEnvironment)
        {
            project.IsPrivate = true;
            project.SynchronizationMode = SynchronizationMode.Disabled;
        }

        // before is null only for a new project, so each save adds either a creation entry or
        // change entries.
        if (before is null)
        {
            AuditLogWriter.AddCreated(_database, _ownerCompanyId, "Project", project.Id, project.Name);
        }
        else
        {
            AuditProjectChanges(project, before);
        }

        // Project and audit entries are saved in one call. If it throws, the private-edit
        // transaction is never committed.
        await _database.SaveChangesAsync();
        if (editExclusive is not null) await editExclusive.CommitAsync();
        // When the window was opened with ShowDialog, setting DialogResult closes it and reports
        // success to the caller.
        DialogResult = true;
    }

    /// <summary>
    /// Adds one change entry per listed field, with old and new values as text. Developer,
    /// description and the cost fields are not passed to the audit.
    /// </summary>
    private void AuditProjectChanges(RealEstateProject project, ProjectAuditSnapshot before)
    {
        AuditLogWriter.AddChange(_database, _ownerCompanyId, "Project", project.Id, project.Name, "Name", before.Name, project.Name);
        AuditLogWriter.AddChange(_database, _ownerCompanyId, "Project", project.Id, project.Name, "Country", before.Country, project.Country);
        AuditLogWriter.AddChange(_database, _ownerCompanyId, "Project", project.Id, project.Name, "Currency", before.CurrencyCode, project.CurrencyCode);
        AuditLogWriter.AddChange(_database, _ownerCompanyId, "Project", project.Id, project.Name, "City", before.City, project.City);
        AuditLogWriter.AddChange(_database, _ownerCompanyId, "Project", project.Id, project.Name, "District", before.District, project.District);
        AuditLogWriter.AddChange(_database, _ownerCompanyId, "Project", project.Id, project.Name, "Status", before.Status.ToString(), project.Status.ToString());
        AuditLogWriter.AddChange(_database, _ownerCompanyId, "Project", project.Id, project.Name, "Completion", DateValue(before.ExpectedCompletionDate), DateValue(project.ExpectedCompletionDate));
        // The "0.#" format keeps at most one decimal in the current culture, for example 40
        // becomes "40" and 37.5 becomes "37.5".
        AuditLogWriter.AddChange(_database, _ownerCompanyId, "Project", project.Id, project.Name, "ConstructionProgress", before.Progress.ToString("0.#"), project.ConstructionProgressPercent.ToString("0.#"));
    }

    private sealed record StatusOption(ProjectStatus Value, string Label);
    private sealed record MonthOption(int Value, string Label);
    private sealed record Option<T>(T Value, string Label);
    /// <summary>
    /// Holds only the fields that AuditProjectChanges compares.
    /// </summary>
    private sealed record ProjectAuditSnapshot(string Name, string Country, string CurrencyCode, string City, string District, ProjectStatus Status, DateTime? ExpectedCompletionDate, decimal Progress)
    {
        public static ProjectAuditSnapshot From(RealEstateProject project) => new(project.Name, project.Country, project.CurrencyCode, project.City, project.District, project.Status, project.ExpectedCompletionDate, project.ConstructionProgressPercent);
    }
    /// <summary>
    /// Writes the month as two digits, then a dot and the four-digit year. A missing date is
    /// written as a dash.
    /// </summary>
    private static string DateValue(DateTime? value) => value?.ToString("MM.yyyy") ?? "–";

    /// <summary>
    /// Month names follow the translator's culture, not necessarily the system culture.
    /// </summary>
    private static string MonthName(int month) => L.Culture.DateTimeFormat.GetMonthName(month);
    /// <summary>
    /// Any value not listed falls back to the "none / unknown" label.
    /// </summary>
    private static string MaintenanceFrequencyText(RecurringChargeFrequency value) => L.Text(value switch
    {
        RecurringChargeFrequency.OneTime => "Einmalig",
        RecurringChargeFrequency.Monthly => "Monatlich",
        RecurringChargeFrequency.Quarterly => "Vierteljährlich",
        RecurringChargeFrequency.Yearly => "Jährlich",
        RecurringChargeFrequency.EveryFiveYears => "Alle 5 Jahre",
        _ => "Keine / unbekannt"
    });

    /// <summary>
    /// The combo box must hold Option&lt;T&gt; items. First throws when no item matches.
    /// </summary>
    private static void SelectOption<T>(System.Windows.Controls.ComboBox comboBox, T value)
        => comboBox.SelectedItem = comboBox.Items.Cast<Option<T>>().First(option => EqualityComparer<T>.Default.Equals(option.Value, value));

    /// <summary>
    /// Shows at most two decimals, for example 2.456 shows as 2.46. Saving the form unchanged then
    /// stores the rounded value.
    /// </summary>
    private static string FormatOptionalDecimal(decimal? value) => value?.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// Under a German culture, "1.234" fails the first attempt (grouping not allowed) and passes
    /// the invariant one as 1.234. "1.234,5" fails the first two attempts and parses on the third
    /// as 1234.5.
    /// </summary>
    private static bool TryParseOptionalDecimal(string text, out decimal? value)
    {
        // Blank or whitespace input counts as valid and means no value.
        if (string.IsNullOrWhiteSpace(text)) { value = null; return true; }
        // The current culture without group separators is tried first. If that fails, commas are
        // replaced with dots and the text is parsed invariantly, so "12,5" can still be read as
        // 12.5; values with the current culture's group separators are accepted last.
        if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var parsed) || decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed)) { value = parsed; return true; }
        // Text that none of the three attempts can read is rejected, and Save_Click shows the
        // input message.
        value = null; return false;
    }
}
