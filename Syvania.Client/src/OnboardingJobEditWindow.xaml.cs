/*
 * Provides a dialog for creating or editing an onboarding import job: picking the client company,
 * project and responsible admin, setting status, dates and file counts, and starting a data import
 * or a review of unresolved files. LoadAsync fills the pickers and, when a job id is given, copies
 * the stored job into the form. Reads run on the shared context passed in by the caller. Saving
 * and creating a project go through short-lived contexts built from the same connection string.
 * The project stored on the job decides whether the import and review actions can use it directly.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Localization;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Common;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class OnboardingJobEditWindow : Window
{
    /// <summary>
    /// Shared context owned by the caller; used for lookups, quality refreshes and workflow calls,
    /// while writes from this window go through CreateFreshContext.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    /// <summary>
    /// Null means a job is being created; many actions check it and refuse or hide themselves until
    /// the job has been saved.
    /// </summary>
    private readonly Guid? _jobId;
    /// <summary>
    /// Role supplied by the caller; it must be an administrator role and is passed on to the import
    /// dialog.
    /// </summary>
    private readonly UserRole _role;
    private Guid? _initialCompanyId;
    /// <summary>
    /// Project linked to the stored job, taken at load time or after EnsureImportProjectAsync has
    /// saved a new link; ReviewFiles_Click compares the current selection against it.
    /// </summary>
    private Guid? _initialProjectId;
    /// <summary>
    /// True only while LoadAsync sets the company for an existing job, so the selection handler
    /// does not start a second, competing project load.
    /// </summary>
    private bool _suppressCompanyProjectLoad;

    // Raised after the data quality has been refreshed following a review of
    // the unresolved files.
    public event EventHandler? QualityChanged;

    /// <summary>
    /// The option records only carry an id and a display name; overriding ToString makes the combo
    /// boxes show the name.
    /// </summary>
    private sealed record CompanyOption(Guid Id, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A null Id stands for the "create a new project during import" entry that LoadProjectsAsync
    /// puts first.
    /// </summary>
    private sealed record ProjectOption(Guid? Id, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A null Id stands for the "not assigned yet" entry at index 0.
    /// </summary>
    private sealed record UserOption(Guid? Id, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }

    private sealed record StatusOption(OnboardingJobStatus Value, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }

    public OnboardingJobEditWindow(
        ImmobilienDbContext database,
    Guid? jobId,
    UserRole role)
    {
        _database = database;
        _jobId = jobId;
        _role = role;
        // Runs before InitializeComponent, so an unauthorised caller gets the exception before any
        // UI is built.
        EnsureAuthorized();
        InitializeComponent();
        ApplyLanguage();
        // Stays disabled until LoadAsync has decided whether a saved job with a real project
        // exists.
        ReviewFilesButton.IsEnabled = false;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var companies = await _database.Companies
            .AsNoTracking()
            .Where(company =>
                company.IsActive &&
                company.Type != CompanyType.PlatformOperator)
            .OrderBy(company => company.Name)
            .Select(company => new CompanyOption(company.Id, company.Name))
            .ToListAsync();

        CompanyCombo.ItemsSource = companies;

        // FirstOrDefaultAsync yields Guid.Empty when no platform operator exists, and the user
        // query then filters on that value.
        var platformCompanyId = await _database.Companies
            .AsNoTracking()
            .Where(company => company.Type == CompanyType.PlatformOperator)
            .Select(company => company.Id)
            .FirstOrDefaultAsync();

        var assignableUsers = await _database.UserAccounts
            .AsNoTracking()
            .Where(user =>
                user.IsActive &&
                user.CompanyId == platformCompanyId &&
                (user.Role == UserRole.PlatformAdministrator ||
                 user.Role == UserRole.SuperAdministrator))
            .OrderBy(user => user.DisplayName)
            .Select(user => new UserOption(user.Id, user.DisplayName))
            .ToListAsync();

        // The "not assigned" entry is prepended so a job can be saved with a null assignee.
        AssignedCombo.ItemsSource = new[]
        {
            new UserOption(null, Label("Noch nicht zugewiesen", "Not assigned yet"))
        }.Concat(assignableUsers).ToList();
        AssignedCombo.SelectedIndex = 0;

        // One option per enum value, so the First lookup further down always finds the stored
        // status.
        StatusCombo.ItemsSource = Enum.GetValues<OnboardingJobStatus>()
            .Select(status => new StatusOption(
                status,
                OnboardingJobsWindow.StatusText(status)))
            .ToList();
        StatusCombo.SelectedIndex = 0;
        ReceivedDatePicker.SelectedDate = DateTime.Today;

        // A new job has nothing to copy; selecting the first company lets the selection handler
        // load its projects.
        if (!_jobId.HasValue)
        {
            CompanyCombo.SelectedIndex = companies.Count > 0 ? 0 : -1;
            UpdateReviewButtonState();
            return;
        }

        // The quality score is recalculated before the job is read, so the slider shows the
        // current value rather than the last stored one; SingleAsync throws if the job has been
        // deleted.
        _ = await OnboardingImportWorkflow.RefreshQualityAsync(_database, _jobId.Value);
        var job = await _database.OnboardingImportJobs
            .AsNoTracking()
            .SingleAsync(item => item.Id == _jobId.Value);

        _initialCompanyId = job.CompanyId;
        _initialProjectId = job.RealEstateProjectId;
        // Setting the company fires CompanyCombo_SelectionChanged, whose project load is skipped
        // here; the explicit await makes sure the list is loaded before the project is selected.
        _suppressCompanyProjectLoad = true;
        CompanyCombo.SelectedItem = companies.FirstOrDefault(item => item.Id == job.CompanyId);
        _suppressCompanyProjectLoad = false;
        await LoadProjectsAsync(job.CompanyId);
        // The selection only works because LoadProjectsAsync has been awaited; a null project id
        // matches the leading "create new" entry.
        ProjectCombo.SelectedItem = ProjectCombo.Items.Cast<ProjectOption>()
            .FirstOrDefault(item =>
                item.Id == job.RealEstateProjectId);
        JobTitleTextBox.Text = job.Title;
        StatusCombo.SelectedItem = StatusCombo.Items.Cast<StatusOption>()
            .First(item => item.Value == job.Status);
        // Falls back to "not assigned" when the stored assignee is no longer among the active
        // platform administrators.
        AssignedCombo.SelectedItem = AssignedCombo.Items.Cast<UserOption>()
            .FirstOrDefault(item =>
                item.Id == job.AssignedToUserAccountId)
            ?? AssignedCombo.Items[0];
        // Stored UTC timestamps are shown as local calendar dates; ToUtc reverses this on save.
        ReceivedDatePicker.SelectedDate = job.ReceivedAtUtc.ToLocalTime().Date;
        DueDatePicker.SelectedDate = job.TargetDueAtUtc?.ToLocalTime().Date;
        TotalFilesTextBox.Text = job.TotalFileCount.ToString();
        ImportedFilesTextBox.Text = job.ImportedFileCount.ToString();
        UnresolvedFilesTextBox.Text = job.UnresolvedFileCount.ToString();
        QualitySlider.Value = (double)job.DataQualityPercent;
        SourceTextBox.Text = job.SourceDescription;
        NotesTextBox.Text = job.Notes;
        ReviewNotesTextBox.Text = job.ReviewNotes;
        UpdateReviewButtonState();
    }

    /// <summary>
    /// Async void because it is an event handler; any exception in the project load surfaces on the
    /// dispatcher.
    /// </summary>
    private async void CompanyCombo_SelectionChanged(
        object sender,
        System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_suppressCompanyProjectLoad && CompanyCombo.SelectedItem is CompanyOption company)
        {
            await LoadProjectsAsync(company.Id);
        }
    }

    private void ProjectCombo_SelectionChanged(
        object sender,
        System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateReviewButtonState();
    }

    /// <summary>
    /// Rebuilds the project list for one company and always resets the selection to the "create
    /// new" entry, so callers that want a specific project must select it afterwards.
    /// </summary>
    private async Task LoadProjectsAsync(Guid companyId)
    {
        var projects = await _database.RealEstateProjects
            .AsNoTracking()
            .Where(project => project.OwnerCompanyId == companyId)
            .OrderBy(project => project.Name)
            .Select(project => new ProjectOption(project.Id, project.Name))
            .ToListAsync();

        ProjectCombo.ItemsSource = new[]
        {
            new ProjectOption(null, Label(
                "Neues Projekt beim Import anlegen",
                "Create a new project during import"))
        }.Concat(projects).ToList();
        ProjectCombo.SelectedIndex = 0;
    }

    private void QualitySlider_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler can run while the XAML is still loading, before the text block is assigned,
        // hence the null check.
        if (QualityValueText is not null)
        {
            // The format rounds to whole percent, so 87.6 is shown as "88 %".
            QualityValueText.Text = $"{e.NewValue:0} %";
        }
    }

    private async void ReviewFiles_Click(object sender, RoutedEventArgs e)
    {
        // Needs a saved job and an existing project; the button state already enforces this, and
        // the check repeats it for direct calls.
        if (!_jobId.HasValue ||
            ProjectCombo.SelectedItem is not ProjectOption project ||
            !project.Id.HasValue)
        {
            return;
        }

        // The review and quality refresh work from the stored job, so a project changed in the
        // form but not yet saved would not match; the user is asked to save and reopen first.
        if (project.Id != _initialProjectId)
        {
            MessageBox.Show(
                Label(
                    "Bitte speichern Sie die geänderte Projektzuordnung zuerst und öffnen Sie den Auftrag danach erneut.",
                    "Please save the changed project assignment first and reopen the job."),
                Label("Ungeklärte Dateien prüfen", "Review unresolved files"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var reviewWindow = new ProjectMediaLibraryWindow(
            _database,
            project.Id.Value,
            readOnly: false,
            showUnresolvedInitially: true)
        { Owner = this };
        reviewWindow.ShowDialog();

        // Files may have been linked or moved, so the quality score is
        // refreshed and the button re-evaluated after the embedded window
        // closes.
        await OnboardingImportWorkflow.RefreshQualityAsync(_database, _jobId.Value);
        // Reloading rebuilds every picker from the database, so unsaved edits in the form are
        // replaced by the stored values.
        await LoadAsync();
        // Raised after the reload so listeners see the refreshed score.
        QualityChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateReviewButtonState()
    {
        // Called from selection events that may fire before the button exists.
        if (ReviewFilesButton is null)
        {
            return;
        }

        // Enabled only for a saved job whose selected project has a real id.
        ReviewFilesButton.IsEnabled = _jobId.HasValue &&
            ProjectCombo?.SelectedItem is ProjectOption project &&
            project.Id.HasValue;
    }

    private async void ImportData_Click(object sender, RoutedEventArgs e)
    {
        if (!_jobId.HasValue)
        {
            MessageBox.Show(
                Label("Bitte speichern Sie den neuen Auftrag zuerst. Danach kann der Import direkt aus dem Auftrag gestartet werden.", "Please save the new job first. You can then start the import directly from the job."),
                Label("Daten importieren", "Import data"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The company comes from the form, but the project link must reach the stored job before
        // the import, which EnsureImportProjectAsync handles.
        if (CompanyCombo.SelectedItem is not CompanyOption company)
        {
            ShowValidation(Label("Bitte zuerst eine Firma auswählen.", "Please select a company first."));
            return;
        }

        var projectId = (ProjectCombo.SelectedItem as ProjectOption)?.Id;

        if (!projectId.HasValue)
        {
            // With no project chosen, a name is derived from the job title and a project is
            // created only after the user confirms.
            var suggestedProjectName = SuggestProjectName(JobTitleTextBox.Text);
            var create = MessageBox.Show(
                Label(
                    $"Für diesen Auftrag ist noch kein Projekt vorhanden.\n\n" +
                    $"Soll jetzt das neue Projekt „{suggestedProjectName}“ für {company.Name} angelegt und danach der Import geöffnet werden?",
                    $"No project exists for this job yet.\n\n" +
                    $"Create the new project \"{suggestedProjectName}\" for {company.Name} now and then open the import?"),
                Label("Neues Projekt anlegen", "Create new project"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (create != MessageBoxResult.Yes)
            {
                return;
            }

            // The project is linked to the stored job here, so the list is reloaded to include it
            // and _initialProjectId is updated, which lets the review button accept it without
            // another save.
            projectId = await EnsureImportProjectAsync(company.Id, suggestedProjectName);
            await LoadProjectsAsync(company.Id);
            ProjectCombo.SelectedItem = ProjectCombo.Items.Cast<ProjectOption>()
                .First(item => item.Id == projectId);
            _initialProjectId = projectId;
        }

        var dialog = new PdfImportWindow(
            _database,
            company.Id,
            _role,
            isBrokeragePrivate: false,
            preferredProjectId: projectId)
        {
            Owner = this
        };

        // A cancelled or failed import leaves the job unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Writes the imported project and the dialog's file counts onto the job; the result is
        // false when the job row no longer exists.
        var updated = await OnboardingImportWorkflow.ApplyResultAsync(
            _database,
            _jobId.Value,
            dialog.ImportedProjectId,
            dialog.TotalFileCount,
            dialog.ImportedFileCount,
            dialog.UnresolvedFileCount);

        // The imported project is shown whether or not the job could be updated.
        await dialog.ShowImportedProjectAsync(
            this,
            AppSession.CompanyId,
            licenseAllowsChanges: true);

        if (!updated)
        {
            MessageBox.Show(
                Label("Der Onboarding-Auftrag wurde nicht mehr gefunden.", "The onboarding job could no longer be found."),
                Label("Daten importieren", "Import data"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Finds a project of the company whose name matches case-insensitively, or creates one, then
    /// links it to the current job and saves both in a single SaveChangesAsync on a fresh context.
    /// The name comparison runs in memory after loading all of the company's projects, with both
    /// sides upper-cased invariantly, so "marina towers" and " Marina Towers " are treated as the
    /// same project. Only ImportData_Click calls it, after checking that _jobId has a value.
    /// </summary>
    private async Task<Guid> EnsureImportProjectAsync(
        Guid companyId,
        string projectName)
    {
        await using var database = CreateFreshContext();

        var normalizedName = projectName.Trim().ToUpperInvariant();
        var project = (await database.RealEstateProjects
                .Where(item => item.OwnerCompanyId == companyId)
                .ToListAsync())
            .FirstOrDefault(item => item.Name.ToUpperInvariant() == normalizedName);

        if (project is null)
        {
            var company = await database.Companies
                .SingleAsync(item => item.Id == companyId);
            var area = CompanyImportArea.Resolve(company);
            // Brokerage companies get a private project of brokerage origin; every other area is
            // treated as developer-managed, and only developers have their own name entered as
            // developer.
            var isOwnerArea = area == CompanyType.Brokerage;
            var now = DateTime.UtcNow;

            project = new RealEstateProject
            {
                OwnerCompanyId = company.Id,
                Name = projectName.Trim(),
                DeveloperName = area == CompanyType.Developer
                    ? company.Name
                    : string.Empty,
                Country = string.Empty,
                City = string.Empty,
                CurrencyCode = "EGP",
                Status = ProjectStatus.Planning,
                Origin = isOwnerArea
                    ? ProjectOrigin.BrokeragePrivate
                    : ProjectOrigin.DeveloperManaged,
                SynchronizationMode = company.IsDemoEnvironment
                    ? SynchronizationMode.Disabled
                    : (isOwnerArea ? SynchronizationMode.CompanyPrivate : SynchronizationMode.Shared),
                IsPrivate = company.IsDemoEnvironment || isOwnerArea,
                Description = Label("Automatisch aus einem Onboarding-Auftrag angelegt.", "Created automatically from an onboarding job."),
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };

            database.RealEstateProjects.Add(project);
            AuditLogWriter.AddCreated(
                database,
                company.Id,
                nameof(RealEstateProject),
                project.Id,
                project.Name);
        }

        var job = await database.OnboardingImportJobs
            .SingleAsync(item => item.Id == _jobId!.Value);

        job.RealEstateProjectId = project.Id;
        job.UpdatedAtUtc = DateTime.UtcNow;
        await database.SaveChangesAsync();

        // The shared context may still track rows that have just been changed through the fresh
        // context; clearing it makes later reads go back to the database.
        _database.ChangeTracker.Clear();
        return project.Id;
    }

    /// <summary>
    /// Removes at most one known prefix, then trims spaces, hyphens, en dashes and colons:
    /// "Onboarding - Marina Towers" becomes "Marina Towers". A title that ends up empty, such as
    /// "Import ", gets a fixed default name.
    /// </summary>
    private static string SuggestProjectName(string jobTitle)
    {
        var value = jobTitle.Trim();
        foreach (var prefix in new[]
        {
            "Ersteinrichtung ",
            "Einrichtung ",
            "Onboarding ",
            "Import "
        })
        {
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                value = value[prefix.Length..].Trim(' ', '-', '–', ':');
                break;
            }
        }

        return string.IsNullOrWhiteSpace(value)
            ? "Neues Immobilienprojekt"
            : value;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // TryReadCount rejects blanks, non-integers and negatives, so "-3" or "12a" fails
        // validation.
        if (CompanyCombo.SelectedItem is not CompanyOption company ||
            string.IsNullOrWhiteSpace(JobTitleTextBox.Text) ||
            StatusCombo.SelectedItem is not StatusOption status ||
            !TryReadCount(TotalFilesTextBox.Text, out var total) ||
            !TryReadCount(ImportedFilesTextBox.Text, out var imported) ||
            !TryReadCount(UnresolvedFilesTextBox.Text, out var unresolved))
        {
            ShowValidation(Label("Bitte Firma, Auftragsbezeichnung, Status und gültige Dateizahlen angeben.", "Please enter a company, job title, status and valid file counts."));
            return;
        }

        // Each count is checked against the total on its own; for example, total 10 with imported
        // 12 is rejected.
        if (imported > total || unresolved > total)
        {
            ShowValidation(Label("Übernommene und ungeklärte Dateien dürfen nicht größer als die Gesamtzahl sein.", "Imported and unresolved files cannot exceed the total file count."));
            return;
        }

        // Saving uses its own short-lived context, disposed at the end of the method, rather than
        // the shared one.
        await using var database = CreateFreshContext();

        var now = DateTime.UtcNow;
        OnboardingImportJob? job;
        string? previousStatus = null;

        if (_jobId.HasValue)
        {
            job = await database.OnboardingImportJobs.SingleAsync(item => item.Id == _jobId.Value);
            previousStatus = job.Status.ToString();
        }
        else
        {
            // Guid.Empty in the session is stored as a null creator.
            job = new OnboardingImportJob
            {
                CreatedByUserAccountId = AppSession.UserId == Guid.Empty
                    ? null
                    : AppSession.UserId,
                CreatedAtUtc = now
            };

            database.OnboardingImportJobs.Add(job);
        }

        job.CompanyId = company.Id;
        job.RealEstateProjectId = (ProjectCombo.SelectedItem as ProjectOption)?.Id;
        job.AssignedToUserAccountId = (AssignedCombo.SelectedItem as UserOption)?.Id;
        job.Title = JobTitleTextBox.Text.Trim();
        job.SourceDescription = SourceTextBox.Text.Trim();
        job.Status = status.Value;
        job.ReceivedAtUtc = ToUtc(ReceivedDatePicker.SelectedDate ?? DateTime.Today);
        job.TargetDueAtUtc = DueDatePicker.SelectedDate is { } due ? ToUtc(due) : null;
        // Keeps an existing completion time when the job is already completed, stamps now on the
        // first save as completed, and clears it for any other status.
        job.CompletedAtUtc = status.Value == OnboardingJobStatus.Completed
            ? job.CompletedAtUtc ?? now
            : null;
        // Every save in a review-type status moves the review time forward; other statuses keep
        // the previous value.
        job.LastReviewedAtUtc = status.Value is OnboardingJobStatus.InReview
            or OnboardingJobStatus.ReadyForApproval
            or OnboardingJobStatus.Completed
            ? now
            : job.LastReviewedAtUtc;
        job.TotalFileCount = total;
        job.ImportedFileCount = imported;
        job.UnresolvedFileCount = unresolved;
        job.DataQualityPercent = (decimal)QualitySlider.Value;
        job.Notes = NotesTextBox.Text.Trim();
        job.ReviewNotes = ReviewNotesTextBox.Text.Trim();
        job.UpdatedAtUtc = now;

        // New jobs get a creation entry; edits log the status change with the status read before
        // the update.
        if (!_jobId.HasValue)
        {
            AuditLogWriter.AddCreated(
                database,
                company.Id,
                nameof(OnboardingImportJob),
                job.Id,
                job.Title);
        }
        else
        {
            AuditLogWriter.AddChange(
                database,
                company.Id,
                nameof(OnboardingImportJob),
                job.Id,
                job.Title,
                nameof(job.Status),
                previousStatus,
                job.Status.ToString());
        }

        await database.SaveChangesAsync();

        // Setting DialogResult closes the window and tells the caller that the job was saved.
        DialogResult = true;
    }

    /// <summary>
    /// Builds a separate SQLite context on the shared context's connection string; the caller owns
    /// it and must dispose it.
    /// </summary>
    private ImmobilienDbContext CreateFreshContext()
    {
        var connectionString = _database.Database.GetDbConnection().ConnectionString;
        var options = new DbContextOptionsBuilder<ImmobilienDbContext>()
            .UseSqlite(connectionString)
            .Options;

        return new ImmobilienDbContext(options);
    }

    private static DateTime ToUtc(DateTime date)
    {
        // Keeps only the date, treats it as local midnight and converts it, so in a UTC+2 zone
        // midnight becomes 22:00 UTC on the previous day.
        return DateTime.SpecifyKind(date.Date, DateTimeKind.Local).ToUniversalTime();
    }

    private static bool TryReadCount(string text, out int value)
    {
        return int.TryParse(text.Trim(), out value) && value >= 0;
    }

    private void ShowValidation(string message)
    {
        MessageBox.Show(
            message,
            Label("Eingaben prüfen", "Check entries"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private void ApplyLanguage()
    {
        var isNew = !_jobId.HasValue;

        // The title wording depends on whether a job id was supplied.
        Title = Label(
            isNew ? "Onboarding-Auftrag anlegen" : "Onboarding-Auftrag bearbeiten",
            isNew ? "Create onboarding job" : "Edit onboarding job");
        // The header text mirrors the window title with a fixed prefix removed.
        TitleText.Text = Title.Replace("Syvania – ", string.Empty);

        SubtitleText.Text = Label("Import, Prüfung und Übergabe dokumentieren", "Document import, review and handover");
        CompanyLabel.Text = Label("Kunde / Firma *", "Customer / company *");
        ProjectLabel.Text = Label("Projekt", "Project");
        JobTitleLabel.Text = Label("Auftragsbezeichnung *", "Job title *");
        StatusLabel.Text = Label("Bearbeitungsstatus *", "Processing status *");
        AssignedLabel.Text = Label("Verantwortlich", "Assigned to");
        ReceivedLabel.Text = Label("Eingegangen am", "Received on");
        DueLabel.Text = Label("Zieltermin", "Due date");
        TotalFilesLabel.Text = Label("Dateien gesamt", "Total files");
        ImportedFilesLabel.Text = Label("Übernommen", "Imported");
        UnresolvedFilesLabel.Text = Label("Ungeklärt", "Unresolved");
        QualityLabel.Text = Label("Datenqualität", "Data quality");
        SourceLabel.Text = Label("Quelle / gelieferte Unterlagen", "Source / supplied documents");
        NotesLabel.Text = Label("Arbeitsnotizen", "Working notes");
        ReviewNotesLabel.Text = Label("Prüfung / offene Punkte", "Review / open issues");
        ReviewFilesButton.Content = Label("Ungeklärte prüfen", "Review unresolved");
        ImportButton.Content = Label("Daten importieren", "Import data");
        CancelButton.Content = Label("Abbrechen", "Cancel");
        SaveButton.Content = Label("Speichern", "Save");
    }

    private static string Label(string german, string english)
    {
        // English strings are returned as given, Spanish is translated from the German text, and
        // any other language code falls back to German.
        return MainWindow.CurrentLanguageCode switch
        {
            "en" => english,
            "es" => UiTranslator.Text(german, "es"),
            _ => german
        };
    }

    private void EnsureAuthorized()
    {
        // Both the role passed in and the session role must be platform or super administrator;
        // either one alone is not enough.
        if (_role is not (UserRole.PlatformAdministrator or UserRole.SuperAdministrator)
            || AppSession.Role is not (UserRole.PlatformAdministrator or UserRole.SuperAdministrator))
        {
            throw new UnauthorizedAccessException("Platform administrator role required.");
        }
    }
}
