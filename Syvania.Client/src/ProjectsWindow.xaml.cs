/*
 * Lists a company's real-estate projects in a grid and enables each project action according to
 * the user's role, the license flag and who owns the selected project. LoadProjectsAsync does the
 * main work. It reads the company, decides whether the private scope is allowed, builds a
 * role-filtered project query and collects brokerage blocks. It then gathers block-reason
 * translations, refreshing them first when automatic translation is available, and turns each
 * project into a ProjectListItem row for the grid. Most action handlers open a modal child window
 * on the shared context and reload the list afterwards. _privateScopeAllowed is set only during
 * loading, so private inventory access depends on a finished load.
 */
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syvania.Client;

public partial class ProjectsWindow : Window
{
    /// <summary>
    /// One context is used for every query here and handed to every child window; its connection
    /// string is also reused to build separate contexts for private inventory synchronization.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    /// <summary>
    /// When false, every manage and upload permission below is false and the hint switches to the
    /// read-only license text.
    /// </summary>
    private readonly bool _licenseAllowsChanges;
    /// <summary>
    /// When null, the private inventory button stays hidden and its handler returns at once.
    /// </summary>
    private readonly SyvaniaServerClient? _serverClient;
    /// <summary>
    /// Recomputed on every load; the permission lambdas given to the sync services read it when
    /// called, so a later reload changes their answers.
    /// </summary>
    private bool _privateScopeAllowed;
    /// <summary>
    /// Stops re-entry while an overview window is being opened, since a double-click and Enter both
    /// route into OpenProject_Click.
    /// </summary>
    private bool _openingProject;

    /// <summary>
    /// Only visibility and hint text are set up here; the project data is loaded later, in the
    /// Loaded event.
    /// </summary>
    public ProjectsWindow(ImmobilienDbContext database, Guid companyId, UserRole role, bool licenseAllowsChanges = true, SyvaniaServerClient? serverClient = null)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _licenseAllowsChanges = licenseAllowsChanges;
        _serverClient = serverClient;
        InitializeComponent();
        // Fitting to the owner's monitor happens only when an owner was assigned before the window
        // handle exists.
        SourceInitialized += (_, _) => { if (Owner is { } owner) WindowViewport.FitToOwnerMonitor(this, owner); };
        CreateProjectButton.Visibility = CanManageProjects ? Visibility.Visible : Visibility.Collapsed;
        // The license restriction takes precedence; Agent and ReadOnly get the project hint, and
        // other roles get an empty string, which collapses the hint below.
        EditAccessHint.Text = !_licenseAllowsChanges
            ? WorkspaceText.Get("readOnlyLicense", MainWindow.CurrentLanguageCode)
            : _role is UserRole.Agent or UserRole.ReadOnly ? WorkspaceText.Get("readOnlyProject", MainWindow.CurrentLanguageCode)
            : "";
        EditAccessHint.Visibility = EditAccessHint.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Brokerage administrators can create projects but do not get the broker-access button.
        ManageAccessButton.Visibility = CanManageProjects && _role != UserRole.BrokerageAdministrator ? Visibility.Visible : Visibility.Collapsed;
        BlockProjectButton.Visibility = CanManageProjectBlocks ? Visibility.Visible : Visibility.Collapsed;
        Loaded += async (_, _) => await LoadProjectsAsync();
    }

    /// <summary>
    /// Repeats the button's visibility conditions, so the handler does nothing unless a server
    /// client exists, the scope is allowed and the role can read.
    /// </summary>
    private async void PrivateInventory_Click(object sender, RoutedEventArgs e)
    {
        if (_serverClient is null || !_privateScopeAllowed || !PrivateInventoryAccess.CanRead(_companyId, _role)) return;
        // Each factory call below creates a new context on the same SQLite connection string
        // instead of sharing _database.
        var options = new DbContextOptionsBuilder<ImmobilienDbContext>()
            .UseSqlite(_database.Database.GetConnectionString())
            .Options;
        // Read and write checks are passed as lambdas, so they are evaluated at use time. The
        // media delegate builds a fresh media sync service on each call with the same checks. The
        // window's own write check combines the license flag and CanWrite.
        var window = new PrivateInventoryWindow(
            new Syvania.Data.Synchronization.PrivateInventorySynchronizationService(
                () => new ImmobilienDbContext(options), _serverClient, _companyId,
                () => _privateScopeAllowed && PrivateInventoryAccess.CanRead(_companyId, _role),
                () => _licenseAllowsChanges && _privateScopeAllowed && PrivateInventoryAccess.CanWrite(_companyId, _role),
                ct => new PrivateMediaSynchronizationService(
                    () => new ImmobilienDbContext(options), _serverClient, _companyId,
                    () => _privateScopeAllowed && PrivateInventoryAccess.CanRead(_companyId, _role),
                    () => _licenseAllowsChanges && _privateScopeAllowed && PrivateInventoryAccess.CanWrite(_companyId, _role))
                    .SynchronizeAsync(ct)),
            () => _licenseAllowsChanges && PrivateInventoryAccess.CanWrite(_companyId, _role), MainWindow.CurrentLanguageCode) { Owner = this };
        window.ShowDialog();
        // The list is reloaded after the dialog closes, whatever it returned.
        await LoadProjectsAsync();
    }

    /// <summary>
    /// Both permission properties require the license flag and the same five roles; Agent and
    /// ReadOnly are never included.
    /// </summary>
    private bool CanManageProjects => _licenseAllowsChanges &&
        _role is UserRole.SuperAdministrator or UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee or UserRole.BrokerageAdministrator or UserRole.PlatformAdministrator;
    private bool CanManageProjectBlocks => _licenseAllowsChanges &&
        _role is UserRole.SuperAdministrator or UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee or UserRole.BrokerageAdministrator or UserRole.PlatformAdministrator;

    private async Task LoadProjectsAsync()
    {
        // SingleAsync throws if the company row is missing or appears more than once.
        var company = await _database.Companies.AsNoTracking().SingleAsync(c => c.Id == _companyId);
        // Private scope requires a brokerage company type that is not a demo environment.
        _privateScopeAllowed = !company.IsDemoEnvironment && CompanyRolePolicy.IsBrokerage(company.Type);
        PrivateInventoryButton.Content = PrivateInventoryText.Get("title", MainWindow.CurrentLanguageCode);
        PrivateInventoryButton.ToolTip = PrivateInventoryText.Get("scope", MainWindow.CurrentLanguageCode);
        PrivateInventoryButton.Visibility = _serverClient is not null && _privateScopeAllowed &&
            PrivateInventoryAccess.CanRead(_companyId, _role)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Units are included because the row shows PropertyUnits.Count from untracked entities.
        IQueryable<RealEstateProject> projectQuery = _database.RealEstateProjects
            .AsNoTracking()
            .Include(project => project.PropertyUnits);
        // Developer roles see only their own projects. Brokerage roles see their own, those
        // visible to all brokerages, or those with an active access grant. Other roles are not
        // filtered at this step.
        if (_role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee)
        {
            projectQuery = projectQuery.Where(project => project.OwnerCompanyId == _companyId);
        }
        else if (_role is UserRole.BrokerageAdministrator or UserRole.Agent)
        {
            projectQuery = projectQuery.Where(project =>
                project.OwnerCompanyId == _companyId ||
                project.IsVisibleToAllBrokerages ||
                _database.ProjectBrokerAccesses.Any(access =>
                    access.RealEstateProjectId == project.Id && access.BrokerageCompanyId == _companyId && access.IsActive));
        }
        // Every role then passes through CompanyCatalogQuery as well.
        projectQuery = CompanyCatalogQuery.Apply(projectQuery, _database, _companyId, company.Type, _role);
        var projects = await projectQuery.OrderBy(project => project.Name).ToListAsync();
        // Only brokerage roles get block entries, keyed by project id, so a second active blocked
        // row for the same project would make ToDictionaryAsync throw.
        var brokerageBlocks = _role is UserRole.BrokerageAdministrator or UserRole.Agent
            ? await _database.ProjectBrokerAccesses.AsNoTracking()
                .Where(access => access.BrokerageCompanyId == _companyId && access.IsActive && access.IsBlockedByBrokerage)
                .ToDictionaryAsync(access => access.RealEstateProjectId)
            : [];
        // The ids mix project ids (global blocks) with access-row ids (brokerage blocks); the
        // query matches only EntityId, and entity type and field are checked later in memory.
        var translationEntityIds = projects.Where(project => project.IsGloballyBlocked).Select(project => project.Id)
            .Concat(brokerageBlocks.Values.Select(access => access.Id)).Distinct().ToList();
        var translations = translationEntityIds.Count == 0 ? []
            : await _database.LocalizedTextTranslations.AsNoTracking()
                .Where(item => translationEntityIds.Contains(item.EntityId)).ToListAsync();
        // A reason is refreshed only when fewer than five translation rows exist for that entity
        // and field; the list is then read again so new rows are used.
        if (LocalizedTextService.IsAutomaticTranslationAvailable)
        {
            foreach (var project in projects.Where(p => p.IsGloballyBlocked && !string.IsNullOrWhiteSpace(p.GlobalBlockReason)))
            {
                if (translations.Count(item => item.EntityType == "RealEstateProject" && item.EntityId == project.Id &&
                    item.FieldName == nameof(RealEstateProject.GlobalBlockReason)) >= 5) continue;
                await LocalizedTextService.RefreshAsync(_database, "RealEstateProject", project.Id,
                    nameof(RealEstateProject.GlobalBlockReason), project.GlobalBlockReason, project.GlobalBlockReasonLanguageCode);
            }
            foreach (var access in brokerageBlocks.Values.Where(item => !string.IsNullOrWhiteSpace(item.BrokerageBlockReason)))
            {
                if (translations.Count(item => item.EntityType == "ProjectBrokerAccess" && item.EntityId == access.Id &&
                    item.FieldName == nameof(ProjectBrokerAccess.BrokerageBlockReason)) >= 5) continue;
                await LocalizedTextService.RefreshAsync(_database, "ProjectBrokerAccess", access.Id,
                    nameof(ProjectBrokerAccess.BrokerageBlockReason), access.BrokerageBlockReason, access.BrokerageBlockReasonLanguageCode);
            }
            translations = translationEntityIds.Count == 0 ? []
                : await _database.LocalizedTextTranslations.AsNoTracking()
                    .Where(item => translationEntityIds.Contains(item.EntityId)).ToListAsync();
        }
        // The normalized code is compared with the translation rows' LanguageCode below.
        var currentLanguage = LocalizedTextService.NormalizeLanguageCode(MainWindow.CurrentLanguageCode);
        var items = projects.Select(project =>
        {
            // brokerageBlock stays null when the project has no blocking entry for this brokerage.
            brokerageBlocks.TryGetValue(project.Id, out var brokerageBlock);
            // A global block wins over a brokerage block. If both apply, reason, language and
            // translation key all come from the project. With neither, the reason is empty, the
            // language is "und" and the id is Guid.Empty, so no translation row is expected to
            // match.
            var isBlocked = project.IsGloballyBlocked || brokerageBlock?.IsBlockedByBrokerage == true;
            var blockReason = project.IsGloballyBlocked ? project.GlobalBlockReason : brokerageBlock?.BrokerageBlockReason ?? string.Empty;
            var sourceLanguageCode = project.IsGloballyBlocked ? project.GlobalBlockReasonLanguageCode : brokerageBlock?.BrokerageBlockReasonLanguageCode ?? "und";
            var translationEntityId = project.IsGloballyBlocked ? project.Id : brokerageBlock?.Id ?? Guid.Empty;
            var translationEntityType = project.IsGloballyBlocked ? nameof(RealEstateProject) : nameof(ProjectBrokerAccess);
            var translationFieldName = project.IsGloballyBlocked ? nameof(RealEstateProject.GlobalBlockReason) : nameof(ProjectBrokerAccess.BrokerageBlockReason);
            // Only an exact language match, or "ar" when the current code is "ar-EG", qualifies.
            // For example, with rows "ar" and "ar-EG" under "ar-EG", the ordering puts "ar-EG"
            // first.
            var translation = translations
                .Where(item => item.EntityType == translationEntityType && item.EntityId == translationEntityId && item.FieldName == translationFieldName)
                .OrderByDescending(item => item.LanguageCode == currentLanguage)
                .ThenByDescending(item => currentLanguage == "ar-EG" && item.LanguageCode == "ar")
                .FirstOrDefault(item => item.LanguageCode == currentLanguage || (currentLanguage == "ar-EG" && item.LanguageCode == "ar"));
            var displayedBlockReason = translation?.Text ?? blockReason;
            // When a translation is shown, its stored SourceLanguageCode is reported instead of
            // the reason's own language field.
            var displayedLanguageCode = translation is null ? sourceLanguageCode : translation.SourceLanguageCode;
            var blockStatus = project.IsGloballyBlocked
                ? UiTranslator.Text("Plattformweit gesperrt")
                : brokerageBlock?.IsBlockedByBrokerage == true ? UiTranslator.Text("Für unser Maklerbüro gesperrt") : UiTranslator.Text("Nicht gesperrt");
            // LockReason gets the displayed (possibly translated) text, and OriginalLockReason
            // gets the untranslated reason.
            return new ProjectListItem(
            project.Id,
            project.OwnerCompanyId,
            project.Name,
            project.DeveloperName,
            string.IsNullOrWhiteSpace(project.District) ? project.City : $"{project.City}, {project.District}",
            project.PropertyUnits.Count,
            StatusText(project.Status),
            isBlocked,
            blockStatus,
            displayedBlockReason,
            blockReason,
            displayedLanguageCode,
            translation?.IsMachineGenerated == true,
                $"{project.ConstructionProgressPercent:0} %",
                project.ExpectedCompletionDate?.ToString("MM.yyyy") ?? "–");
        }).ToList();
        ProjectsGrid.ItemsSource = items;
        // Only the default branch distinguishes singular from plural.
        SummaryText.Text = MainWindow.CurrentLanguageCode switch
        {
            "en" => $"{items.Count} projects",
            "es" => $"{items.Count} proyectos",
            "ru" => $"{items.Count} проектов",
            "ar" or "ar-EG" => $"{items.Count} مشروعات",
            _ => $"{items.Count} {(items.Count == 1 ? "Projekt" : "Projekte")} vorhanden"
        };
    }

    private async void BlockProject_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageProjectBlocks || ProjectsGrid.SelectedItem is not ProjectListItem item)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst ein Projekt in der Liste auswählen."), UiTranslator.Text("Projektsperre"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Developer roles may block only projects of their own company and return silently
        // otherwise.
        if (_role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee && item.OwnerCompanyId != _companyId) return;
        // The list is reloaded only when the block dialog reports success.
        if (new ProjectBlockWindow(_database, item.Id, _companyId, _role) { Owner = this }.ShowDialog() == true)
            await LoadProjectsAsync();
    }

    private async void CreateProject_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageProjects) return;
        // A null project id is passed for a new project, along with whether the role is
        // BrokerageAdministrator.
        if (new ProjectEditWindow(_database, _companyId, null, _role == UserRole.BrokerageAdministrator) { Owner = this }.ShowDialog() == true)
            await LoadProjectsAsync();
    }

    private void ManageAccess_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageProjects || ProjectsGrid.SelectedItem is not ProjectListItem item)
        {
            MessageBox.Show("Bitte zuerst ein Projekt in der Liste auswählen.",
                "Maklerfreigaben", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Super and platform administrators may change grants on any project; other permitted
        // roles only on their own company's projects.
        if (_role != UserRole.SuperAdministrator && _role != UserRole.PlatformAdministrator && item.OwnerCompanyId != _companyId)
        {
            MessageBox.Show("Maklerfreigaben dürfen nur für Projekte der eigenen Firma geändert werden.",
                "Keine Berechtigung", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // No reload follows, since access grants are not shown in the grid.
        new ProjectAccessWindow(_database, item.Id, _companyId, _role) { Owner = this }.ShowDialog();
    }

    private void OpenMediaLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectsGrid.SelectedItem is not ProjectListItem item)
        {
            MessageBox.Show("Bitte zuerst ein Projekt in der Liste auswählen.", "Projektmediathek", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Super and platform administrators can upload to any project; developer roles and
        // brokerage administrators only to their own; Agent and ReadOnly never can. The negated
        // value is passed on as a read-only flag.
        var canUpload = _licenseAllowsChanges && (_role is UserRole.SuperAdministrator or UserRole.PlatformAdministrator ||
            ((_role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee or UserRole.BrokerageAdministrator) && item.OwnerCompanyId == _companyId));
        new ProjectMediaLibraryWindow(_database, item.Id, !canUpload) { Owner = this }.ShowDialog();
    }

    private async void OpenProgressReports_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectsGrid.SelectedItem is not ProjectListItem item)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst ein Projekt in der Liste auswählen."), UiTranslator.Text("Baufortschritt"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var canUpload = _licenseAllowsChanges && (_role is UserRole.SuperAdministrator or UserRole.PlatformAdministrator ||
            ((_role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee or UserRole.BrokerageAdministrator) && item.OwnerCompanyId == _companyId));
        // The read-only hint names the license when the license blocks changes, and the project
        // otherwise.
        new ProjectProgressWindow(_database, item.Id, !canUpload,
            WorkspaceText.Get(_licenseAllowsChanges ? "readOnlyProject" : "readOnlyLicense", MainWindow.CurrentLanguageCode)) { Owner = this }.ShowDialog();
        await LoadProjectsAsync();
    }


    private void ProjectsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks inside a data row open a project; headers and empty grid space are
        // ignored.
        if (ItemsControl.ContainerFromElement(ProjectsGrid, e.OriginalSource as DependencyObject) is DataGridRow)
            OpenProject_Click(sender, e);
    }

    private async void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        if (_openingProject) return;
        if (ProjectsGrid.SelectedItem is not ProjectListItem item)
        {
            MessageBox.Show(this, UiTranslator.Text("Bitte zuerst ein Projekt in der Liste auswählen."));
            return;
        }

        // The finally block clears the flag even if opening or reloading throws, so later opens
        // are not blocked.
        _openingProject = true;
        try
        {
            await ProjectOverviewWindow.OpenAsync(this, _database, _companyId, _role, _licenseAllowsChanges, item.Id);
            // Reloads after the overview finishes, so changes made there show up in the list.
            await LoadProjectsAsync();
        }
        finally
        {
            _openingProject = false;
        }
    }

    private void ProjectsGrid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking Enter handled keeps the DataGrid from also acting on the key.
            e.Handled = true;
            OpenProject_Click(sender, e);
        }
    }

    private void ProjectsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The original-reason button is enabled only for blocked rows that have a non-empty source
        // reason.
        ShowOriginalReasonButton.IsEnabled = ProjectsGrid.SelectedItem is ProjectListItem item &&
            item.IsBlocked && !string.IsNullOrEmpty(item.OriginalLockReason);
    }

    private void ShowOriginalReason_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectsGrid.SelectedItem is not ProjectListItem item || string.IsNullOrWhiteSpace(item.OriginalLockReason)) return;
        var originalLabel = $"{UiTranslator.Text("Original")} " +
            $"({LocalizedTextService.LanguageName(item.SourceLanguageCode)})";
        // A machine translation shows the translated text and the original together; otherwise
        // only the original and its language are shown.
        var message = item.IsMachineTranslation ? $"{UiTranslator.Text("Automatische Übersetzung")}\n{item.LockReason}\n\n{originalLabel}\n{item.OriginalLockReason}"
            : $"{originalLabel}\n{item.OriginalLockReason}";
        MessageBox.Show(message, UiTranslator.Text("Sperrgrund"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static string StatusText(ProjectStatus status)
    {
        // Values without a mapping fall back to the enum name, which still goes through the
        // translator.
        string key = status switch { ProjectStatus.Planning => "Planung", ProjectStatus.UnderConstruction => "Im Bau",
            ProjectStatus.Available => "Aktiv", ProjectStatus.Completed => "Fertiggestellt",
            ProjectStatus.Paused => "Pausiert", ProjectStatus.Cancelled => "Abgebrochen", _ => status.ToString() };
        return UiTranslator.Text(key);
    }

    /// <summary>
    /// One grid row per project, holding preformatted display strings plus the ids and flags that
    /// the handlers use for permission checks.
    /// </summary>
    private sealed record ProjectListItem(
        Guid Id,
        Guid? OwnerCompanyId,
        string Name,
        string DeveloperName,
        string Location,
        int UnitCount,
        string StatusText,
        bool IsBlocked,
        string LockStatusText,
        string LockReason,
        string OriginalLockReason,
        string SourceLanguageCode,
        bool IsMachineTranslation,
        string ProgressText,
        string CompletionText);
}
