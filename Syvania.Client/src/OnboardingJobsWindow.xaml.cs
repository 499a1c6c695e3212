/*
 * Shows platform administrators a filterable list of onboarding import jobs and launches the
 * dialogs that edit them, open project media and import data. LoadAsync first refreshes the stored
 * quality figures, then queries the jobs without tracking and turns each into a display-ready row
 * in _items. It then rebuilds the filter boxes, applies the filters and recomputes the summary
 * tiles. Each action opens a modal dialog and reloads the list when it closes. Before an import, a
 * job without a project gets one in a separate context, and the window's own context then drops
 * its tracked entities.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Data.Persistence;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syvania.Client;

public partial class OnboardingJobsWindow : Window
{
    /// <summary>
    /// Shared with every dialog opened here; its change tracker is cleared after a target project
    /// is created elsewhere.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly UserRole _role;
    /// <summary>
    /// Unfiltered rows from the last load; both the grid filter and the summary tiles read from
    /// this list rather than from the grid.
    /// </summary>
    private List<OnboardingJobListItem> _items = [];

    public OnboardingJobsWindow(ImmobilienDbContext database, UserRole role)
    {
        _database = database;
        _role = role;
        // Runs before InitializeComponent, so an unauthorized role throws before any UI is built.
        EnsureAuthorized();
        InitializeComponent();
        ApplyLanguage();
        // The list is loaded only once the window is loaded, which is also what lets ApplyFilter
        // pass its IsLoaded guard.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Recomputed before the query so the quality and file counts read below are current.
        await OnboardingImportWorkflow.RefreshAllQualityAsync(_database);

        // Ordering by a bool puts false first, so unfinished jobs come before completed ones.
        // Within each group, rows sort by due date and then by most recently updated.
        var jobs = await _database.OnboardingImportJobs
            .AsNoTracking()
            .Include(job => job.Company)
            .Include(job => job.RealEstateProject)
            .Include(job => job.AssignedToUserAccount)
            .OrderBy(job => job.Status == OnboardingJobStatus.Completed)
            .ThenBy(job => job.TargetDueAtUtc)
            .ThenByDescending(job => job.UpdatedAtUtc)
            .ToListAsync();

        // Missing navigations show as a dash. Quality 87.25 becomes "87.3 %", file counts become
        // "3 / 5", and the due date is shown in local time.
        _items = jobs.Select(job => new OnboardingJobListItem(
            job.Id,
            job.CompanyId,
            job.RealEstateProjectId,
            job.Title,
            job.Company?.Name ?? "–",
            job.RealEstateProject?.Name ?? "–",
            StatusText(job.Status),
            job.Status,
            job.AssignedToUserAccount?.DisplayName ?? "–",
            $"{job.DataQualityPercent:0.#} %",
            $"{job.ImportedFileCount} / {job.TotalFileCount}",
            job.UnresolvedFileCount,
            job.TargetDueAtUtc?.ToLocalTime().ToString("dd.MM.yyyy") ?? "–"))
            .ToList();

        // Filters are rebuilt before filtering so the restored selections are the ones ApplyFilter
        // reads.
        RebuildFilters();
        ApplyFilter();
        UpdateSummary();
    }

    private void RebuildFilters()
    {
        // Read before ItemsSource is replaced, because the new source drops the old selection.
        var selectedCompany = (CompanyFilter.SelectedItem as FilterOption<Guid?>)?.Value;
        var selectedStatus = (StatusFilter.SelectedItem as FilterOption<OnboardingJobStatus?>)?.Value;

        // One option per company present in the loaded rows, labelled from its first row and
        // sorted by label, behind a null "all" option at index 0.
        CompanyFilter.ItemsSource = new[] { new FilterOption<Guid?>(null, Label("Alle Firmen", "All companies")) }
            .Concat(_items.GroupBy(item => item.CompanyId)
                .Select(group => new FilterOption<Guid?>(group.Key, group.First().CompanyName))
                .OrderBy(option => option.Label))
            .ToList();
        // Restores the previous company by value; if that company no longer has jobs, selection
        // falls back to "all".
        CompanyFilter.SelectedItem =
            CompanyFilter.Items.Cast<FilterOption<Guid?>>().FirstOrDefault(option => option.Value == selectedCompany) ??
            CompanyFilter.Items[0];

        // Every enum value is offered in declaration order, even statuses with no jobs.
        StatusFilter.ItemsSource = new[]
        {
            new FilterOption<OnboardingJobStatus?>(null, Label("Alle Status", "All statuses"))
        }.Concat(Enum.GetValues<OnboardingJobStatus>()
            .Select(status => new FilterOption<OnboardingJobStatus?>(status, StatusText(status))))
        .ToList();
        StatusFilter.SelectedItem = StatusFilter.Items.Cast<FilterOption<OnboardingJobStatus?>>()
            .FirstOrDefault(option => option.Value == selectedStatus) ?? StatusFilter.Items[0];
    }

    private void UpdateSummary()
    {
        // Counts every open job regardless of the current grid filter; completed and cancelled
        // jobs are left out of all four tiles.
        var visibleItems = _items
            .Where(item => item.Status is not OnboardingJobStatus.Completed
                and not OnboardingJobStatus.Cancelled)
            .ToList();
        OpenCountText.Text = visibleItems.Count.ToString();
        WaitingCountText.Text = visibleItems.Count(item => item.Status == OnboardingJobStatus.WaitingForCustomer).ToString();
        UnresolvedCountText.Text = visibleItems.Sum(item => item.UnresolvedCount).ToString();
        // The average is parsed back from display text; rows "80 %" and "95.5 %" give 87.75, shown
        // as "87.8 %". With no open jobs it shows "0 %".
        QualityText.Text = visibleItems.Count == 0
            ? "0 %"
            : $"{visibleItems.Average(item => ParseQuality(item.QualityText)):0.#} %";
    }

    /// <summary>
    /// Strips the percent sign and spaces and parses in the current culture, the same culture that
    /// formatted the text; an unparseable value counts as 0.
    /// </summary>
    private static decimal ParseQuality(string text) =>
        decimal.TryParse(text.Replace("%", string.Empty).Trim(), out var value) ? value : 0;

    private void ApplyFilter()
    {
        // Returns before the first load, so calls made while the window is still being built leave
        // the grid untouched.
        if (!IsLoaded)
            return;

        var companyId = (CompanyFilter.SelectedItem as FilterOption<Guid?>)?.Value;
        var status = (StatusFilter.SelectedItem as FilterOption<OnboardingJobStatus?>)?.Value;
        // An empty or whitespace search disables text matching; otherwise a case-insensitive
        // substring is sought in title, company, project and assignee.
        var search = SearchTextBox.Text.Trim();

        var visible = _items.Where(item =>
                (companyId is null || item.CompanyId == companyId) &&
                (status is null || item.Status == status) &&
                (search.Length == 0 ||
                 item.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                 item.CompanyName.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                 item.ProjectName.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                 item.AssignedName.Contains(search, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();

        JobsGrid.ItemsSource = visible;
        // The total is the full loaded list, not the number of open jobs.
        ResultText.Text = Label($"{visible.Count} von {_items.Count} Aufträgen", $"{visible.Count} of {_items.Count} jobs");
    }

    /// <summary>
    /// A null id opens the editor for a new job.
    /// </summary>
    private async void Create_Click(object sender, RoutedEventArgs e) => await OpenEditorAsync(null);

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (TryGetSelected(out var selected))
            await OpenEditorAsync(selected.Id);
    }

    private async void JobsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TryGetSelected(out var selected))
            await OpenEditorAsync(selected.Id);
    }

    private async Task OpenEditorAsync(Guid? jobId)
    {
        var window = new OnboardingJobEditWindow(_database, jobId, _role) { Owner = this };
        // The list also reloads whenever the editor reports a quality change, while the dialog is
        // still open.
        window.QualityChanged += async (_, _) => await LoadAsync();
        // Only a true dialog result triggers a final reload; cancelling keeps whatever earlier
        // quality-change reloads produced.
        if (window.ShowDialog() == true)
            await LoadAsync();
    }

    private async void OpenMedia_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelected(out var selected))
            return;

        if (selected.ProjectId is null)
        {
            MessageBox.Show(
                Label("Diesem Auftrag ist noch kein Projekt zugeordnet.",
                      "No project has been assigned to this job yet."),
                Label("Projektmediathek", "Project media library"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The window blocks until the media library closes. This job's quality is then refreshed
        // and the list reloaded, whatever the dialog returned.
        new ProjectMediaLibraryWindow(_database, selected.ProjectId.Value, false, false)
        {
            Owner = this
        }.ShowDialog();

        await OnboardingImportWorkflow.RefreshQualityAsync(_database, selected.Id);
        await LoadAsync();
    }

    private async void ImportData_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelected(out var selected))
            return;

        // Null means the user declined to create a project, so no import dialog opens.
        var projectId = await EnsureTargetProjectAsync(selected);
        if (projectId is null)
            return;

        var dialog = new PdfImportWindow(
                                    _database,
                                    selected.CompanyId,
                                    _role,
                                    isBrokeragePrivate: false,
                                    preferredProjectId: projectId)
        {
            Owner = this
        };

        // Results are recorded only for a confirmed import.
        if (dialog.ShowDialog() != true)
            return;

        // Writes the dialog's project and file counts into the job before the list is reloaded.
        await OnboardingImportWorkflow.ApplyResultAsync(
            _database,
            selected.Id,
            dialog.ImportedProjectId,
            dialog.TotalFileCount,
            dialog.ImportedFileCount,
            dialog.UnresolvedFileCount);

        // Passes the session's company, not the job's, when showing the imported project.
        await dialog.ShowImportedProjectAsync(this, AppSession.CompanyId, true);

        await LoadAsync();
    }

    /// <summary>
    /// Returns the job's project id, or asks to create one. It reuses an existing project of the
    /// same company with a matching name, links the job to it and saves, and returns null if the
    /// user says no.
    /// </summary>
    private async Task<Guid?> EnsureTargetProjectAsync(OnboardingJobListItem selected)
    {
        if (selected.ProjectId is not null)
            return selected.ProjectId;

        var projectName = SuggestProjectName(selected.Title);
        var create = MessageBox.Show(
            Label($"Für diesen Auftrag ist noch kein Projekt vorhanden.\n\n" +
                  $"Soll jetzt das neue Projekt „{projectName}“ für {selected.CompanyName} angelegt und danach der Import geöffnet werden?",
                  $"No project exists for this job yet.\n\n" +
                  $"Create the new project \"{projectName}\" for {selected.CompanyName} now and then open the import?"),
            Label("Neues Projekt anlegen", "Create new project"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (create != MessageBoxResult.Yes)
            return null;

        // A separate context saves the project and job change independently of what the shared
        // context tracks; it is disposed when the method returns.
        await using var database = CreateFreshContext();
        // The match runs in memory on uppercased names: the input "  Nile Towers " becomes "NILE
        // TOWERS" and matches a stored "nile towers". Stored names are not trimmed.
        var normalizedName = projectName.Trim().ToUpperInvariant();
        var project = (await database.RealEstateProjects
                .Where(item => item.OwnerCompanyId == selected.CompanyId)
                .ToListAsync())
            .FirstOrDefault(item => item.Name.ToUpperInvariant() == normalizedName);

        if (project is null)
        {
            // Throws if the job's company row does not exist.
            var company = await database.Companies.SingleAsync(item => item.Id == selected.CompanyId);
            var area = CompanyImportArea.Resolve(company);
            // A demo company gets synchronization disabled and a private project. A non-demo
            // brokerage gets a company-private one, and any other company a shared, non-private
            // one. Origin depends only on the brokerage check.
            var isSelfOwnedCompany = area == Core.Enums.CompanyType.Brokerage;
            // One timestamp is used for both creation and update.
            var timestamp = DateTime.UtcNow;
            project = new Core.Entities.RealEstateProject
            {
                OwnerCompanyId = company.Id,
                Name = projectName.Trim(),
                DeveloperName = area == Core.Enums.CompanyType.Developer ? company.Name : string.Empty,
                Country = string.Empty,
                City = string.Empty,
                CurrencyCode = "EGP",
                Status = ProjectStatus.Available,
                Origin = isSelfOwnedCompany ? ProjectOrigin.BrokeragePrivate : ProjectOrigin.DeveloperManaged,
                SynchronizationMode = company.IsDemoEnvironment
                    ? SynchronizationMode.Disabled
                    : isSelfOwnedCompany ? SynchronizationMode.CompanyPrivate : SynchronizationMode.Shared,
                IsPrivate = company.IsDemoEnvironment || isSelfOwnedCompany,
                Description = Label(
                    "Automatisch aus einem Onboarding-Auftrag angelegt.",
                    "Created automatically from an onboarding job."),
                CreatedAtUtc = timestamp,
                UpdatedAtUtc = timestamp
            };
            database.RealEstateProjects.Add(project);
            // The audit entry goes into the same context, so it is saved by the same
            // SaveChangesAsync as the project.
            AuditLogWriter.AddCreated(database, company.Id, nameof(Core.Entities.RealEstateProject),
                project.Id, project.Name);
        }

        // The job is loaded with tracking from the fresh context so the assignment below is saved.
        var job = await database.OnboardingImportJobs.SingleAsync(item => item.Id == selected.Id);
        job.RealEstateProjectId = project.Id;
        job.UpdatedAtUtc = DateTime.UtcNow;
        await database.SaveChangesAsync();
        // Discards what the shared context tracks, so later tracking queries through it return the
        // saved state instead of instances it already held.
        _database.ChangeTracker.Clear();
        return project.Id;
    }

    /// <summary>
    /// Builds a SQLite context on the shared context's connection string; the caller owns and
    /// disposes it.
    /// </summary>
    private ImmobilienDbContext CreateFreshContext()
    {
        var connectionString = _database.Database.GetDbConnection().ConnectionString;
        return new ImmobilienDbContext(
            new DbContextOptionsBuilder<ImmobilienDbContext>()
                .UseSqlite(connectionString)
                .Options);
    }

    /// <summary>
    /// Removes at most one leading prefix, case-insensitively, then trims spaces, hyphens, en
    /// dashes and colons from both ends. "Onboarding – Nile Towers" becomes "Nile Towers". A title
    /// that is nothing but a prefix falls back to the default name.
    /// </summary>
    private static string SuggestProjectName(string jobTitle)
    {
        var trimmed = jobTitle.Trim();

        foreach (var prefix in new[] { "Ersteinrichtung ", "Einrichtung ", "Onboarding ", "Import " })
        {
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed[prefix.Length..].Trim(' ', '-', '–', ':');
                break;
            }
        }

        return string.IsNullOrWhiteSpace(trimmed) ? "Neues Immobilienprojekt" : trimmed;
    }

    private void Filter_Changed(object sender, EventArgs e) => ApplyFilter();

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Index 0 is the "all" option in both boxes.
        CompanyFilter.SelectedIndex = 0;
        StatusFilter.SelectedIndex = 0;
        SearchTextBox.Clear();
        // Applied explicitly so the grid updates even if no selection event fires.
        ApplyFilter();
    }

    /// <summary>
    /// When nothing is selected it shows a hint and returns false, and every caller then simply
    /// stops.
    /// </summary>
    private bool TryGetSelected(out OnboardingJobListItem selected)
    {
        selected = JobsGrid.SelectedItem as OnboardingJobListItem;
        if (selected is not null)
            return true;

        MessageBox.Show(Label("Bitte zuerst einen Auftrag auswählen.", "Please select a job first."),
            Label("Onboarding-Aufträge", "Onboarding jobs"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }

    private void ApplyLanguage()
    {
        Title = Label("Syvania – Onboarding-Aufträge", "Syvania – Onboarding jobs");
        TitleText.Text = Label("Onboarding-Aufträge", "Onboarding jobs");
        SubtitleText.Text = Label("Kundenimporte, Datenprüfung und Übergabe zentral steuern",
            "Manage customer imports, data review and handover centrally");
        CreateButton.Content = Label("Neuer Auftrag", "New job");
        HeaderImportButton.Content = Label("Daten importieren", "Import data");
        OpenLabel.Text = Label("OFFENE AUFTRÄGE", "OPEN JOBS");
        WaitingLabel.Text = Label("RÜCKFRAGEN", "CUSTOMER QUERIES");
        UnresolvedLabel.Text = Label("UNGEKLÄRTE DATEIEN", "UNRESOLVED FILES");
        QualityLabel.Text = Label("Ø DATENQUALITÄT", "AVG. DATA QUALITY");
        CompanyFilterLabel.Text = Label("Kunde / Firma", "Customer / company");
        StatusFilterLabel.Text = Label("Status", "Status");
        SearchLabel.Text = Label("Suche", "Search");
        ResetButton.Content = Label("Filter zurücksetzen", "Reset filters");
        JobColumn.Header = Label("Auftrag", "Job");
        CompanyColumn.Header = Label("Kunde / Firma", "Customer / company");
        ProjectColumn.Header = Label("Projekt", "Project");
        StatusColumn.Header = Label("Status", "Status");
        AssignedColumn.Header = Label("Verantwortlich", "Assigned to");
        QualityColumn.Header = Label("Qualität", "Quality");
        FilesColumn.Header = Label("Dateien", "Files");
        OpenColumn.Header = Label("Offen", "Open");
        DueColumn.Header = Label("Zieltermin", "Due date");
        MediaButton.Content = Label("Projektmediathek", "Project media");
        ImportButton.Content = Label("Daten importieren", "Import data");
        EditButton.Content = Label("Bearbeiten", "Edit");
        CloseButton.Content = Label("Schließen", "Close");
    }

    /// <summary>
    /// Read on every call, so texts follow the language set at that moment. "en" picks English,
    /// "es" translates the German text, and any other code falls back to German.
    /// </summary>
    private static string Label(string german, string english) => MainWindow.CurrentLanguageCode switch
    {
        "en" => english,
        "es" => Localization.UiTranslator.Text(german, "es"),
        _ => german
    };

    /// <summary>
    /// An enum value without a case shows its name.
    /// </summary>
    internal static string StatusText(OnboardingJobStatus status) => status switch
    {
        OnboardingJobStatus.Received => Label("Eingegangen", "Received"),
        OnboardingJobStatus.Analyzing => Label("Analyse", "Analyzing"),
        OnboardingJobStatus.InReview => Label("In Prüfung", "In review"),
        OnboardingJobStatus.WaitingForCustomer => Label("Rückfrage beim Kunden", "Waiting for customer"),
        OnboardingJobStatus.ReadyForApproval => Label("Freigabebereit", "Ready for approval"),
        OnboardingJobStatus.Completed => Label("Abgeschlossen", "Completed"),
        OnboardingJobStatus.Cancelled => Label("Abgebrochen", "Cancelled"),
        _ => status.ToString()
    };

    private void EnsureAuthorized()
    {
        // Both the role passed in and the session role must be an administrator role; if either is
        // not, the window is never created.
        if (_role is not (UserRole.SuperAdministrator or UserRole.PlatformAdministrator) ||
            AppSession.Role is not (UserRole.SuperAdministrator or UserRole.PlatformAdministrator))
        {
            throw new UnauthorizedAccessException("Platform administrator role required.");
        }
    }
    /// <summary>
    /// A display-ready row. QualityText is parsed back into a number by ParseQuality for the
    /// summary average.
    /// </summary>
    private sealed record OnboardingJobListItem(
        Guid Id,
        Guid CompanyId,
        Guid? ProjectId,
        string Title,
        string CompanyName,
        string ProjectName,
        string StatusText,
        OnboardingJobStatus Status,
        string AssignedName,
        string QualityText,
        string FileProgressText,
        int UnresolvedCount,
        string DueText);

    /// <summary>
    /// Selections are restored by comparing Value, not the option instances.
    /// </summary>
    private sealed record FilterOption<T>(T Value, string Label)
    {
        /// <summary>
        /// Returns the label, so a control that shows items through ToString displays it.
        /// </summary>
        public override string ToString() => Label;
    }
}
