/*
 * Checks property units for missing or implausible data and shows the findings in a filterable
 * grid. LoadIssuesAsync loads units with their project, payment plans and files, runs
 * AddUnitIssues on each unit, fills the three counters and then calls ApplyFilter. The complete
 * result is kept in _issues, so changing the severity filter narrows that list without querying
 * again. Opening a finding shows PropertyEditWindow as a modal dialog and reloads the findings
 * when it closes.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class DataQualityWindow : Window
{
    /// <summary>
    /// The same context is passed on to PropertyEditWindow.
    /// </summary>
    private readonly ImmobilienDbContext _database;

    private readonly Guid _companyId;
    private readonly UserRole _role;
    /// <summary>
    /// Holds the unfiltered findings of the last load. LoadIssuesAsync replaces it and ApplyFilter
    /// reads it.
    /// </summary>
    private List<DataQualityIssue> _issues = [];

    public DataQualityWindow(ImmobilienDbContext database, Guid companyId, UserRole role)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        InitializeComponent();
        UiTranslator.Apply(this);

        FilterComboBox.ItemsSource = new[]
        {
            new FilterOption(null, UiTranslator.Text("Alle Hinweise")),
            new FilterOption(IssueSeverity.Critical, UiTranslator.Text("Kritisch")),
            new FilterOption(IssueSeverity.Warning, UiTranslator.Text("Warnung"))
        };
        // Index 0 is the option with a null severity, so the first view lists every finding.
        FilterComboBox.SelectedIndex = 0;
        // Loading waits for the Loaded event, and Filter_SelectionChanged does nothing until
        // IsLoaded is true.
        Loaded += LoadWindow;
    }

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        await LoadIssuesAsync();
    }

    private async Task LoadIssuesAsync()
    {
        // The includes are needed because AddUnitIssues reads the project's name and maintenance
        // rate, counts payment plans and checks file categories. The entities are only read here,
        // so change tracking is switched off.
        var query = _database.PropertyUnits
            .AsNoTracking()
            .Include(unit => unit.RealEstateProject)
            .Include(unit => unit.PaymentPlans)
            .Include(unit => unit.Files)
            .AsQueryable();

        // Company users only see units of projects owned by their own company. The platform roles
        // get every unit.
        if (_role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee or UserRole.BrokerageAdministrator or UserRole.Agent or UserRole.ReadOnly)
        {
            query = query.Where(unit => unit.RealEstateProject.OwnerCompanyId == _companyId);
        }

        // Findings are appended in unit order, so this sort groups the grid rows by project and
        // then by unit number.
        var units = await query
            .OrderBy(unit => unit.RealEstateProject.Name)
            .ThenBy(unit => unit.UnitNumber)
            .ToListAsync();

        var issues = new List<DataQualityIssue>();
        foreach (var unit in units)
        {
            AddUnitIssues(unit, issues);
        }

        _issues = issues;
        // Counts units, not findings. A unit with three critical findings adds one. A unit with
        // both kinds of finding is counted in both totals.
        var critical = issues
            .Where(issue => issue.Severity == IssueSeverity.Critical)
            .Select(issue => issue.PropertyUnitId)
            .Distinct()
            .Count();
        var warnings = issues
            .Where(issue => issue.Severity == IssueSeverity.Warning)
            .Select(issue => issue.PropertyUnitId)
            .Distinct()
            .Count();
        // Any unit with at least one finding counts as incomplete. For example, 10 units of which
        // 4 have findings show 6 as complete.
        var unitsWithIssues = issues.Select(issue => issue.PropertyUnitId).Distinct().Count();
        CriticalCountText.Text = critical.ToString();
        WarningCountText.Text = warnings.ToString();
        CompleteCountText.Text = Math.Max(0, units.Count - unitsWithIssues).ToString();
        // Re-applies the current filter choice to the fresh findings.
        ApplyFilter();
    }

    private void AddUnitIssues(PropertyUnit unit, ICollection<DataQualityIssue> issues)
    {
        // Land and town houses are exempt from the bathroom and bedroom checks. Every other type,
        // including commercial units, is treated as apartment-like.
        var isApartmentLike = unit.PropertyType is not (PropertyType.Land or PropertyType.Townhouse);
        // Only these types get the floor check. Townhouse is included here although it is excluded
        // from the apartment-like checks.
        var isBuildingType = unit.PropertyType is PropertyType.Studio or PropertyType.Apartment or PropertyType.CommercialUnit or PropertyType.Townhouse;

        if (string.IsNullOrWhiteSpace(unit.UnitNumber))
        {
            Add(unit, issues, IssueSeverity.Critical, "Einheitsnummer", "Keine Einheitsnummer vorhanden.", "Eine eindeutige Einheitsnummer eintragen.");
        }

        if (string.IsNullOrWhiteSpace(unit.ProjectPhase))
        {
            Add(unit, issues, IssueSeverity.Warning, "Bauphase", "Die Bauphase ist nicht angegeben.", "Bauphase der Einheit ergänzen.");
        }

        if (unit.Price <= 0)
        {
            Add(unit, issues, IssueSeverity.Critical, "Listenpreis", "Der Listenpreis fehlt oder ist null.", "Einen gültigen Grundpreis in EGP eintragen.");
        }

        // Land is exempt. When a gross area is recorded the missing living area is only a warning.
        // For example, living area 0 with gross area 120 gives Warning, while 0 and 0 gives
        // Critical.
        if (unit.PropertyType != PropertyType.Land && unit.LivingAreaSquareMeters <= 0)
        {
            Add(unit, issues, unit.GrossAreaSquareMeters > 0 ? IssueSeverity.Warning : IssueSeverity.Critical, "Wohnfläche", "Die Wohnfläche fehlt oder ist null.", "Die Fläche in Quadratmetern ergänzen.");
        }

        if (isApartmentLike && unit.Bathrooms <= 0)
        {
            Add(unit, issues, IssueSeverity.Critical, "Badezimmer", "Es ist kein Badezimmer erfasst.", "Die Anzahl der Badezimmer prüfen.");
        }

        // Studios skip the bedroom check but still get the bathroom check.
        if (isApartmentLike && unit.PropertyType != PropertyType.Studio && unit.Bedrooms <= 0)
        {
            Add(unit, issues, IssueSeverity.Warning, "Schlafzimmer", "Es ist kein Schlafzimmer erfasst.", "Die Anzahl der Schlafzimmer prüfen.");
        }

        // Only a null floor is reported, so a floor of 0 counts as given.
        if (isBuildingType && unit.Floor is null)
        {
            Add(unit, issues, IssueSeverity.Warning, "Stockwerk", "Das Stockwerk ist nicht angegeben.", "Stockwerk oder Erdgeschoss ergänzen.");
        }

        if (unit.HandoverDate is null)
        {
            Add(unit, issues, IssueSeverity.Warning, "Übergabe", "Der Übergabemonat fehlt.", "Monat und Jahr der Übergabe ergänzen.");
        }

        if (unit.PaymentPlans.Count == 0)
        {
            Add(unit, issues, IssueSeverity.Warning, "Zahlungsplan", "Es ist kein Zahlungsplan hinterlegt.", "Mindestens einen Zahlungsplan erfassen.");
        }

        // This is a project-wide value, so every unit of a project without it gets this warning.
        if (unit.RealEstateProject.MaintenanceFeePercent is null)
        {
            Add(unit, issues, IssueSeverity.Warning, "Instandhaltung", "Der projektweite Instandhaltungssatz ist nicht angegeben.", "Prozentsatz und Zahlungsrhythmus im Projekt ergänzen.");
        }

        // Files of other categories do not satisfy the photo check. The floor plan check below
        // works the same way.
        if (!unit.Files.Any(file => file.Category == PropertyFileCategory.Photo))
        {
            Add(unit, issues, IssueSeverity.Warning, "Fotos", "Es wurde noch kein Foto hinterlegt.", "Mindestens ein freigegebenes Foto hinzufügen.");
        }

        if (!unit.Files.Any(file => file.Category == PropertyFileCategory.FloorPlan))
        {
            Add(unit, issues, IssueSeverity.Warning, "Grundriss", "Es wurde noch kein Grundriss hinterlegt.", "Einen Grundriss oder Bauplan hinzufügen.");
        }
    }

    /// <summary>
    /// Builds one finding with the texts already translated and the colours already set, so the
    /// grid can bind to it directly. Critical findings get a light red background with dark red
    /// text. Warnings get a light amber background with dark amber text.
    /// </summary>
    private void Add(
        PropertyUnit unit,
        ICollection<DataQualityIssue> issues,
        IssueSeverity severity,
        string field,
        string problem,
        string recommendation)
    {
        var critical = severity == IssueSeverity.Critical;
        issues.Add(new DataQualityIssue(
            unit.Id,
            unit.RealEstateProject?.OwnerCompanyId,
            unit.RealEstateProject?.Name ?? string.Empty,
            unit.UnitNumber,
            severity,
            UiTranslator.Text(critical ? "Kritisch" : "Warnung"),
            new SolidColorBrush(critical ? Color.FromRgb(254, 226, 226) : Color.FromRgb(254, 243, 199)),
            new SolidColorBrush(critical ? Color.FromRgb(185, 28, 28) : Color.FromRgb(180, 83, 9)),
            UiTranslator.Text(field),
            UiTranslator.Text(problem),
            UiTranslator.Text(recommendation)));
    }

    /// <summary>
    /// A null severity shows all findings. The summary counts findings, not units. For example, 7
    /// findings of which 2 are critical show 2 when the critical filter is chosen.
    /// </summary>
    private void ApplyFilter()
    {
        var severity = (FilterComboBox.SelectedItem as FilterOption)?.Severity;
        var visible = _issues.Where(issue => severity is null || issue.Severity == severity).ToList();
        IssuesGrid.ItemsSource = visible;
        VisibleSummaryText.Text = string.Format(UiTranslator.Text("{0} Hinweise angezeigt"), visible.Count);
    }

    /// <summary>
    /// Before the window is loaded there is nothing to filter, and LoadIssuesAsync calls
    /// ApplyFilter itself once the data has arrived.
    /// </summary>
    private void Filter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            ApplyFilter();
        }
    }

    /// <summary>
    /// Runs the full query again, so the counters and the grid both reflect the current database
    /// state.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadIssuesAsync();
    }

    private void IssuesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenSelectedProperty();
    }

    private void OpenProperty_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedProperty();
    }

    /// <summary>
    /// Shared by the grid double-click and the open button.
    /// </summary>
    private void OpenSelectedProperty()
    {
        if (IssuesGrid.SelectedItem is not DataQualityIssue issue)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst einen Hinweis auswählen."));
            return;
        }

        // Platform and super administrators may edit any unit. Other roles may edit only units
        // whose project belongs to their own company, and they get the window with !canEdit passed
        // as its last argument.
        var canEdit = _role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator || issue.OwnerCompanyId == _companyId;
        new PropertyEditWindow(_database, _companyId, issue.PropertyUnitId, !canEdit)
        {
            Owner = this
        }.ShowDialog();
        // The dialog has closed by this point. The reload is started without waiting for it, so
        // the grid and counters pick up any edits made in the dialog.
        _ = LoadIssuesAsync();
    }

    /// <summary>
    /// One row per failed check. PropertyUnitId is the key that the counters use to count distinct
    /// units.
    /// </summary>
    private sealed record DataQualityIssue(
        Guid PropertyUnitId,
        Guid? OwnerCompanyId,
        string ProjectName,
        string UnitNumber,
        IssueSeverity Severity,
        string SeverityLabel,
        Brush SeverityBackground,
        Brush SeverityForeground,
        string FieldLabel,
        string Problem,
        string Recommendation);

    /// <summary>
    /// A null Severity stands for the "all findings" option.
    /// </summary>
    private sealed record FilterOption(IssueSeverity? Severity, string Label);

    /// <summary>
    /// Used only for ordering and filtering findings inside this window.
    /// </summary>
    private enum IssueSeverity
    {
        Critical = 0,
        Warning = 1
    }
}
