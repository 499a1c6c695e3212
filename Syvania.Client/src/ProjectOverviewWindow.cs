/*
 * Shows one real-estate project as a modal WPF dialog: its facts, warning hints, description and a
 * sortable grid of its units, with buttons leading to project, unit, media and price-list dialogs.
 * OpenAsync loads the project through LoadVisibleAsync, the constructor builds the controls and
 * calls Show to fill them. After the project or unit editor closes with true, or after the media
 * library closes at all, ReloadAsync queries the project again and calls Show. If the project is
 * no longer visible, it closes this window instead. _project and _canEdit are replaced on every
 * Show, and the child dialogs read them to decide their owner and read-only mode.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;

namespace Syvania.Client;

/// <summary>
/// Overview of one project the company and role may see: its details, its units and the ways
/// into editing them. Editing is offered only when ProjectReview.CanEdit allows it; otherwise
/// the units open read-only.
/// </summary>
public sealed class ProjectOverviewWindow : Window
{
    /// <summary>
    /// The same context is handed to the project, unit and media dialogs, so their saves become
    /// visible here on the next reload.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly bool _licenseAllowsChanges;
    /// <summary>
    /// The id is kept apart from _project because every reload replaces the project object with a
    /// freshly queried one.
    /// </summary>
    private readonly Guid _projectId;
    /// <summary>
    /// Fixed for the window's lifetime: it adds the import hint on every Show and is passed to the
    /// media library.
    /// </summary>
    private readonly bool _afterImport;
    /// <summary>
    /// Holds the untracked project from the most recent load, so it is replaced, never updated in
    /// place.
    /// </summary>
    private RealEstateProject _project;
    /// <summary>
    /// Recomputed in each Show; it controls the edit button, the unit editor's read-only mode and
    /// the media library's read-only mode.
    /// </summary>
    private bool _canEdit;

    private readonly TextBlock _heading = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _facts = new() { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _hint = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkGoldenrod };
    private readonly TextBlock _description = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _unitSummary = new() { Margin = new Thickness(0, 12, 0, 6), FontWeight = FontWeights.SemiBold };
    /// <summary>
    /// The grid itself never edits; changes to a unit go through PropertyEditWindow and then a
    /// reload.
    /// </summary>
    private readonly DataGrid _unitsGrid = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false };
    private readonly Button _editProjectButton = new();
    private readonly Button _openUnitButton = new();
    private readonly Button _mediaButton = new();
    private readonly Button _inventoryButton = new();
    /// <summary>
    /// IsCancel lets the Escape key close the dialog as well.
    /// </summary>
    private readonly Button _closeButton = new() { IsCancel = true };

    private ProjectOverviewWindow(ImmobilienDbContext database, Guid companyId, UserRole role, bool licenseAllowsChanges, RealEstateProject project, bool afterImport)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _licenseAllowsChanges = licenseAllowsChanges;
        _projectId = project.Id;
        _afterImport = afterImport;
        _project = project;
        Width = 1100;
        Height = 720;
        MinWidth = 720;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        // Any language code beginning with "ar", such as "ar" or "ar-EG", mirrors the whole layout
        // right to left.
        FlowDirection = MainWindow.CurrentLanguageCode.StartsWith("ar", StringComparison.Ordinal) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // nameof keeps each binding path equal to a UnitRow property, so renaming a property
        // cannot silently break a column.
        AddColumn("Einheit", nameof(UnitRow.UnitNumber), 110);
        AddColumn("Gebäude", nameof(UnitRow.Building), 100);
        AddColumn("Bauphase", nameof(UnitRow.Phase), 100);
        AddColumn("Typ", nameof(UnitRow.Type), 120);
        AddColumn("Fläche", nameof(UnitRow.Area), 200);
        AddColumn("Zimmer", nameof(UnitRow.Rooms), 80);
        AddColumn("Preis", nameof(UnitRow.Price), 150);
        AddColumn("Status", nameof(UnitRow.Status), 110);
        _unitsGrid.MouseDoubleClick += (_, e) =>
        {
            // Only double clicks inside a row open a unit.
            if (ItemsControl.ContainerFromElement(_unitsGrid, e.OriginalSource as DependencyObject) is DataGridRow)
                OpenUnit();
        };
        _unitsGrid.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Marking Enter handled prevents the grid's own Enter handling, which moves the
            // selection to the next row.
            e.Handled = true;
            OpenUnit();
        };

        _editProjectButton.Content = UiTranslator.Text("Projekt bearbeiten");
        _openUnitButton.Content = UiTranslator.Text("Einheit öffnen");
        _mediaButton.Content = UiTranslator.Text("Projektmediathek");
        _inventoryButton.Content = InventoryText.Get("title", MainWindow.CurrentLanguageCode);
        _closeButton.Content = UiTranslator.Text("Schließen");
        _editProjectButton.Click += async (_, _) => await EditProjectAsync();
        _openUnitButton.Click += (_, _) => OpenUnit();
        _mediaButton.Click += async (_, _) => await OpenMediaLibraryAsync();
        _inventoryButton.Click += async (_, _) => await OpenInventoryAsync();
        _closeButton.Click += (_, _) => Close();

        var header = new StackPanel();
        header.Children.Add(_heading);
        header.Children.Add(_facts);
        header.Children.Add(_hint);
        header.Children.Add(_description);
        header.Children.Add(_unitSummary);
        DockPanel.SetDock(header, Dock.Top);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        // LastChildFill is false, so these four buttons keep their natural size on the left while
        // Close docks on the right.
        foreach (var button in new[] { _editProjectButton, _openUnitButton, _mediaButton, _inventoryButton })
        {
            button.Padding = new Thickness(14, 6, 14, 6);
            button.Margin = new Thickness(0, 0, 8, 0);
            footer.Children.Add(button);
        }
        _closeButton.Padding = new Thickness(14, 6, 14, 6);
        DockPanel.SetDock(_closeButton, Dock.Right);
        footer.Children.Add(_closeButton);
        DockPanel.SetDock(footer, Dock.Bottom);

        var root = new DockPanel { Margin = new Thickness(18) };
        root.Children.Add(header);
        root.Children.Add(footer);
        // The grid is added last, so the root DockPanel gives it all space left between header and
        // footer.
        root.Children.Add(_unitsGrid);
        Content = root;
        Show(project);
    }

    /// <summary>
    /// Opens the overview of a project the company and role may see. A project that is gone or
    /// not visible only gives a message. afterImport is set right after an import: the overview then
    /// asks for a check of the imported data and the media library starts on unresolved files.
    /// </summary>
    public static async Task OpenAsync(Window owner, ImmobilienDbContext database, Guid companyId, UserRole role, bool licenseAllowsChanges, Guid projectId, bool afterImport = false)
    {
        // A null result covers three cases: the company is missing, the project is missing, or the
        // catalogue hides it.
        var project = await LoadVisibleAsync(database, companyId, role, projectId);
        if (project is null)
        {
            MessageBox.Show(owner, ProjectReview.Text("Dieses Projekt ist nicht mehr verfügbar.", "This project is no longer available.", "المشروع ده مش متاح دلوقتي."));
            return;
        }

        // ShowDialog blocks until the overview closes, so OpenAsync completes only after the user
        // is done.
        var window = new ProjectOverviewWindow(database, companyId, role, licenseAllowsChanges, project, afterImport) { Owner = owner };
        WindowViewport.FitToOwnerMonitor(window, owner);
        window.ShowDialog();
    }

    /// <summary>
    /// Loads the project with its units, untracked, only when the company's catalogue for this
    /// role contains it; null when the company or the project is missing or not visible.
    /// </summary>
    public static async Task<RealEstateProject?> LoadVisibleAsync(ImmobilienDbContext database, Guid companyId, UserRole role, Guid projectId)
    {
        // The company's Type is needed by the catalogue filter, so a missing company ends the
        // lookup early.
        var company = await database.Companies.AsNoTracking().SingleOrDefaultAsync(item => item.Id == companyId);
        if (company is null) return null;
        // No tracking means later edits in child dialogs are never reflected in these objects;
        // only a new query shows them. The units are included because Show builds the grid and
        // counts from them.
        IQueryable<RealEstateProject> projects = database.RealEstateProjects
            .AsNoTracking()
            .Include(project => project.PropertyUnits);
        // The id match runs on the catalogue-filtered query, so a project that exists but is
        // outside this catalogue also yields null.
        return await CompanyCatalogQuery.Apply(projects, database, companyId, company.Type, role)
            .SingleOrDefaultAsync(project => project.Id == projectId);
    }

    private void Show(RealEstateProject project)
    {
        _project = project;
        // Evaluated on every load because the project's data, such as its block state, may have
        // changed since the last load.
        _canEdit = ProjectReview.CanEdit(_companyId, _role, _licenseAllowsChanges, project);
        var language = MainWindow.CurrentLanguageCode;
        Title = project.Name;
        _heading.Text = project.Name;

        var facts = new List<string>();
        if (!string.IsNullOrWhiteSpace(project.DeveloperName)) facts.Add(project.DeveloperName);
        // Blank parts are dropped. For example, an empty district with city "A" and country "B"
        // gives "A, B", and three blank parts omit the place entirely.
        var place = string.Join(", ", new[] { project.District, project.City, project.Country }.Where(part => !string.IsNullOrWhiteSpace(part)));
        if (place.Length > 0) facts.Add(place);
        facts.Add(StatusText(project.Status));
        // The "0" format rounds to whole percent, so 42.6 is shown as "43 %".
        facts.Add(string.Format(CultureInfo.CurrentCulture, "{0} {1:0} %", UiTranslator.Text("Baufortschritt"), project.ConstructionProgressPercent));
        if (project.ExpectedCompletionDate is { } completion)
            facts.Add($"{UiTranslator.Text("Fertigstellung")} {completion:MM/yyyy}");
        facts.Add(project.CurrencyCode);
        _facts.Text = string.Join(" · ", facts);

        var hints = new List<string>();
        // The reason is appended after a colon only when it is not blank.
        if (project.IsGloballyBlocked)
            hints.Add(UiTranslator.Text("Projekt gesperrt") + (string.IsNullOrWhiteSpace(project.GlobalBlockReason) ? "" : ": " + project.GlobalBlockReason));
        if (_afterImport)
            hints.Add(UiTranslator.Text("Import abgeschlossen. Bitte die übernommenen Angaben mit dem Original vergleichen."));
        var missing = ProjectReview.MissingDetails(project);
        if (missing.Length > 0)
            hints.Add(ProjectReview.Text("Fehlende Angaben: ", "Missing details: ", "بيانات ناقصة: ") + missing);
        // When the licence allows changes, the read-only state comes from the project rules, so
        // the hint names that. Otherwise, it names the licence.
        if (!_canEdit)
            hints.Add(WorkspaceText.Get(_licenseAllowsChanges ? "readOnlyProject" : "readOnlyLicense", language));
        _hint.Text = string.Join("\n", hints);
        // The hint block collapses when empty so it leaves no blank gap under the facts.
        _hint.Visibility = hints.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        _description.Text = ProjectReview.BusinessDescription(project);
        _description.Visibility = _description.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Units are ordered by building, then unit number, both case-insensitive in the current
        // culture, and every value is preformatted as text for display.
        var rows = project.PropertyUnits
            .OrderBy(unit => unit.Building, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(unit => unit.UnitNumber, StringComparer.CurrentCultureIgnoreCase)
            .Select(unit => new UnitRow(
                unit.Id,
                unit.UnitNumber,
                Dash(unit.Building),
                Dash(unit.ProjectPhase),
                ProjectMediaLibraryWindow.PropertyTypeText(unit.PropertyType),
                PropertyAreaText.Summary(unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, language),
                unit.Bedrooms > 0 ? unit.Bedrooms.ToString(CultureInfo.CurrentCulture) : "–",
                unit.Price > 0 ? $"{unit.Price.ToString("N0", CultureInfo.CurrentCulture)} {unit.CurrencyCode}" : "–",
                PropertyEditWindow.StatusText(unit.Status)))
            .ToList();
        _unitsGrid.ItemsSource = rows;
        // Both counts come from the same loaded units: the total rows and those with status
        // Available, for example "12 Einheiten · 5 verfügbar" before translation.
        _unitSummary.Text = string.Format(CultureInfo.CurrentCulture, "{0} {1} · {2} {3}",
            rows.Count, UiTranslator.Text("Einheiten"),
            project.PropertyUnits.Count(unit => unit.Status == PropertyStatus.Available), UiTranslator.Text("verfügbar"));

        // The button is hidden rather than disabled when editing is not allowed.
        _editProjectButton.Visibility = _canEdit ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task ReloadAsync()
    {
        var project = await LoadVisibleAsync(_database, _companyId, _role, _projectId);
        // The project may have been deleted or moved out of this catalogue meanwhile.
        if (project is null)
        {
            Close();
            return;
        }

        Show(project);
    }

    private async Task EditProjectAsync()
    {
        // Checked again here so the editor never opens on a stale permission.
        if (!_canEdit) return;
        // A project without an owning company is treated as owned by the viewing company, and that
        // same id is handed to the editor.
        var isBrokeragePrivate = PrivateInventoryRules.Managed(_project, _project.OwnerCompanyId ?? _companyId);
        // Reloads only when the editor reports a save by returning true.
        if (new ProjectEditWindow(_database, _project.OwnerCompanyId ?? _companyId, _projectId, isBrokeragePrivate) { Owner = this }.ShowDialog() == true)
            await ReloadAsync();
    }

    /// <summary>
    /// Declared async void because the double-click, Enter and button handlers call it directly
    /// without awaiting.
    /// </summary>
    private async void OpenUnit()
    {
        // Without a selected row nothing opens; the user only gets a message.
        if (_unitsGrid.SelectedItem is not UnitRow row)
        {
            MessageBox.Show(this, UiTranslator.Text("Bitte zuerst eine Einheit in der Liste auswählen."));
            return;
        }

        // The unit opens read-only whenever the project is not editable, and the overview reloads
        // only after a true result.
        if (new PropertyEditWindow(_database, _companyId, row.Id, readOnly: !_canEdit) { Owner = this }.ShowDialog() == true)
            await ReloadAsync();
    }

    private async Task OpenMediaLibraryAsync()
    {
        // The media library's dialog result is ignored: the overview reloads after every close.
        new ProjectMediaLibraryWindow(_database, _projectId, !_canEdit, _afterImport) { Owner = this }.ShowDialog();
        await ReloadAsync();
    }

    /// <summary>
    /// Everyone who may open the project sees its price list; editing needs
    /// InventoryPricingPolicy.CanManage and a licence that allows changes.
    /// </summary>
    private async Task OpenInventoryAsync()
    {
        // The company is read fresh each time. If it is missing, canManage stays false and the
        // price list opens view-only.
        var company = await _database.Companies.AsNoTracking().SingleOrDefaultAsync(item => item.Id == _companyId);
        var canManage = _licenseAllowsChanges && company is not null && InventoryPricingPolicy.CanManage(company, _role, _project);
        // The price list works through the application's server client rather than the local
        // context, and no reload follows it.
        new InventoryPriceListWindow(((App)Application.Current).ServerClient, _projectId, canManage, MainWindow.CurrentLanguageCode) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Header text is translated once when the column is created; later language changes do not
    /// rename these columns.
    /// </summary>
    private void AddColumn(string header, string path, double width)
        => _unitsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = UiTranslator.Text(header),
            Binding = new System.Windows.Data.Binding(path),
            Width = new DataGridLength(width)
        });

    /// <summary>
    /// Null or whitespace becomes an en dash; any other value is trimmed.
    /// </summary>
    private static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "–" : value.Trim();

    /// <summary>
    /// Values missing from the switch fall back to the enum name, which is still passed through the
    /// translator.
    /// </summary>
    private static string StatusText(ProjectStatus status) => UiTranslator.Text(status switch
    {
        ProjectStatus.Planning => "Planung",
        ProjectStatus.UnderConstruction => "Im Bau",
        ProjectStatus.Available => "Aktiv",
        ProjectStatus.Completed => "Fertiggestellt",
        ProjectStatus.Paused => "Pausiert",
        ProjectStatus.Cancelled => "Abgebrochen",
        _ => status.ToString()
    });

    /// <summary>
    /// Every field is already display text except Id, which OpenUnit uses to load the selected
    /// unit.
    /// </summary>
    private sealed record UnitRow(Guid Id, string UnitNumber, string Building, string Phase, string Type, string Area, string Rooms, string Price, string Status);
}
