/*
 * Lists one project's progress reports newest first, with a detail pane for the selected report
 * and, unless the window is read-only, a dialog to create or edit reports. LoadAsync reloads
 * everything from the shared context. For each report it works out the last published progress
 * before it, then projects the data into private view records that the XAML binds to. Both reloads
 * and selection changes end in ShowDetails, and a reload after a saved dialog reselects the saved
 * report. Clicking a media item opens its stored file through the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;
using Syvania.Core.Services;
using Syvania.Client.Infrastructure;

namespace Syvania.Client;

/// <summary>
/// Displays and manages progress reports for one real estate project.
/// </summary>
public partial class ProjectProgressWindow : Window
{
    /// <summary>
    /// The same context is handed to the edit dialogs, and LoadAsync clears its change tracker
    /// before each reload.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _projectId;
    /// <summary>
    /// When true, the new and edit buttons are hidden, the click handlers return early,
    /// double-click does nothing and only published reports are queried.
    /// </summary>
    private readonly bool _readOnly;

    /// <summary>
    /// Initializes the progress report window.
    /// </summary>
    /// <param name="database">The active EF Core context.</param>
    /// <param name="projectId">Owning project identifier.</param>
    /// <param name="readOnly">Whether editing is disabled and only published reports are shown.</param>
    /// <param name="readOnlyReason">Optional reason shown when editing is disabled.</param>
    public ProjectProgressWindow(ImmobilienDbContext database, Guid projectId, bool readOnly, string? readOnlyReason = null)
    {
        _database = database;
        _projectId = projectId;
        _readOnly = readOnly;
        InitializeComponent();
        // Sizes the window to the owner's monitor once the window handle exists; this is skipped
        // when no owner is set.
        SourceInitialized += (_, _) => { var owner = Owner; if (owner is not null) WindowViewport.FitToOwnerMonitor(this, owner); };
        NewButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        EditButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        // An explicit reason wins; otherwise the localized "readOnlyProject" text in the main
        // window's current language is shown.
        AccessHint.Text = readOnly ? readOnlyReason ?? WorkspaceText.Get("readOnlyProject", MainWindow.CurrentLanguageCode) : "";
        AccessHint.Visibility = readOnly ? Visibility.Visible : Visibility.Collapsed;
        // Loading waits for Loaded so the grid and the detail controls exist when rows are bound.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// selectId names the report to select after loading; if it is null or not among the rows, the
    /// newest row is selected.
    /// </summary>
    private async Task LoadAsync(Guid? selectId = null)
    {
        // Drops every entity tracked in the shared context, including any left by an edit dialog,
        // before the data is read again.
        _database.ChangeTracker.Clear();
        string projectName = await _database.RealEstateProjects
            .AsNoTracking()
            .Where(project => project.Id == _projectId)
            .Select(project => project.Name)
            .FirstOrDefaultAsync() ?? string.Empty;
        ProjectNameText.Text = projectName;

        var reportsQuery = _database.ProjectProgressReports
            .AsNoTracking()
            .Where(report => report.RealEstateProjectId == _projectId);
        if (_readOnly)
        {
            reportsQuery = reportsQuery.Where(report => report.IsPublished);
        }

        var reports = await reportsQuery
            .Include(report => report.MediaFiles)
            .Include(report => report.ReportedByUserAccount)
            .OrderByDescending(report => report.ReportDate)
            .ThenByDescending(report => report.CreatedAtUtc)
            .ToListAsync();

        // Maps each report id to the progress of the latest published report before it, ordered by
        // report date and then creation time, starting at 0. Example: published 20, draft 35,
        // published 50 give previous values 0, 20 and 20.
        var previousPublishedProgress = new Dictionary<Guid, decimal>();
        decimal currentPublishedProgress = 0m;
        foreach (var report in reports.OrderBy(report => report.ReportDate).ThenBy(report => report.CreatedAtUtc))
        {
            // Stored before the update, so a report is never its own predecessor; drafts receive a
            // value but never advance it.
            previousPublishedProgress[report.Id] = currentPublishedProgress;
            if (report.IsPublished)
            {
                currentPublishedProgress = report.ProgressPercent;
            }
        }

        var rows = reports
            .Select(report => new ReportListItem(
                report.Id,
                report.ReportDate,
                report.Title,
                report.Description,
                report.ProgressPercent,
                previousPublishedProgress[report.Id],
                string.IsNullOrWhiteSpace(report.ReportedByDisplayName) ? report.ReportedByUserAccount?.DisplayName ?? string.Empty : report.ReportedByDisplayName,
                report.IsPublished,
                DeserializeBreakdown(report.ProgressBreakdownJson),
                report.MediaFiles
                    .OrderBy(file => file.OriginalFileName)
                    .Select(file => new ReportMediaItem(
                        file.OriginalFileName,
                        file.StoredFilePath,
                        file.ProgressPlanAreaName,
                        file.ContentType.StartsWith("image/") ||
                        file.OriginalFileName.EndsWith(".jpg") ||
                        file.OriginalFileName.EndsWith(".jpeg") ||
                        file.OriginalFileName.EndsWith(".png")))
                    .ToList()))
            .ToList();
        ReportsGrid.ItemsSource = rows;
        // The singular label is used only for exactly one row, so zero rows get the plural.
        ReportCountText.Text = $"{rows.Count} {Localization.UiTranslator.Text(rows.Count == 1 ? "Baufortschrittsbericht" : "Baufortschrittsberichte")}";
        // Null when the list is empty.
        ReportsGrid.SelectedItem = rows.FirstOrDefault(report => report.Id == selectId) ?? rows.FirstOrDefault();
        // Called explicitly because SelectionChanged is not raised when the selection stays null,
        // for example from an empty list to an empty list.
        ShowDetails(ReportsGrid.SelectedItem as ReportListItem);
    }

    private async void NewReport_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly)
        {
            return;
        }
        var dialog = new ProjectProgressEditWindow(_database, _projectId) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // SavedReportId lets the reload select the report the dialog just stored.
            await LoadAsync(dialog.SavedReportId);
        }
    }

    private async void EditReport_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly)
        {
            return;
        }
        if (ReportsGrid.SelectedItem is not ReportListItem report)
        {
            MessageBox.Show(Localization.UiTranslator.Text("Bitte zuerst einen Bericht auswählen."), Localization.UiTranslator.Text("Baufortschrittsbericht"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new ProjectProgressEditWindow(_database, _projectId, report.Id) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // Reselects the edited report so the detail pane shows its new state.
            await LoadAsync(report.Id);
        }
    }

    private void ReportsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ShowDetails(ReportsGrid.SelectedItem as ReportListItem);
    }

    private void ReportsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!_readOnly)
        {
            // Reuses the edit handler, including its message when nothing is selected.
            EditReport_Click(sender, e);
        }
    }

    /// <summary>
    /// A null report shows the empty text, hides the detail elements, clears both item sources and
    /// disables editing.
    /// </summary>
    private void ShowDetails(ReportListItem? report)
    {
        bool hasReport = report is not null;
        EmptyText.Visibility = hasReport ? Visibility.Collapsed : Visibility.Visible;
        DetailTitleText.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
        DetailMetaPanel.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
        DetailDescriptionText.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
        BreakdownHeadingText.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
        BreakdownGrid.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
        ImagesHeadingText.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
        EditButton.IsEnabled = hasReport;
        if (report is null)
        {
            MediaItemsControl.ItemsSource = null;
            BreakdownGrid.ItemsSource = null;
            return;
        }

        DetailTitleText.Text = report.Title;
        DetailDateText.Text = $"{Localization.UiTranslator.Text("Stand vom")} {report.ReportDate:d}";
        DetailProgressText.Text = $"{report.ProgressPercent:0.#} %";
        DetailStatusText.Text = report.StatusText;
        DetailReporterText.Text = string.IsNullOrWhiteSpace(report.ReportedByDisplayName)
            ? Localization.UiTranslator.Text("Altbestand")
            : Localization.UiTranslator.Text("Erfasst von") + ": " + report.ReportedByDisplayName;
        DetailDescriptionText.Text = string.IsNullOrWhiteSpace(report.Description)
            ? Localization.UiTranslator.Text("Keine Beschreibung vorhanden.")
            : report.Description;
        // The breakdown heading and grid appear only when entries exist, which overrides the
        // visibility set above.
        bool hasBreakdown = report.Breakdown.Count > 0;
        BreakdownHeadingText.Visibility = hasBreakdown ? Visibility.Visible : Visibility.Collapsed;
        BreakdownGrid.Visibility = hasBreakdown ? Visibility.Visible : Visibility.Collapsed;
        BreakdownGrid.ItemsSource = report.Breakdown;
        ImagesHeadingText.Text = $"{Localization.UiTranslator.Text("Nachweise zum Bericht")} ({report.Media.Count})";
        MediaItemsControl.ItemsSource = report.Media;
    }

    /// <summary>
    /// Returns an empty list for blank text, malformed JSON or a JSON null. Otherwise it returns
    /// the entries sorted by SortOrder, without their Notes.
    /// </summary>
    private static IReadOnlyList<ReportBreakdownItem> DeserializeBreakdown(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<BreakdownDto>>(json)?
                .OrderBy(item => item.SortOrder)
                .Select(item => new ReportBreakdownItem(item.Name, item.WeightPercent, item.CompletionPercent))
                .ToList() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private void MediaItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Ignores elements not bound to a media item, and files that no longer exist on disk.
        if ((sender as FrameworkElement)?.DataContext is not ReportMediaItem media || !File.Exists(media.StoredFilePath))
        {
            return;
        }
        // UseShellExecute lets the operating system open the file with its associated application.
        Process.Start(new ProcessStartInfo(media.StoredFilePath) { UseShellExecute = true });
    }

    private sealed record ReportListItem(
        Guid Id,
        DateTime ReportDate,
        string Title,
        string Description,
        decimal ProgressPercent,
        decimal PreviousProgressPercent,
        string ReportedByDisplayName,
        bool IsPublished,
        IReadOnlyList<ReportBreakdownItem> Breakdown,
        IReadOnlyList<ReportMediaItem> Media)
    {
        public string DateText => ReportDate.ToString("dd.MM.yyyy");
        /// <summary>
        /// Measured against the previous published progress, so a draft at 55 that follows a
        /// published 40 shows +15.
        /// </summary>
        public decimal ProgressDelta => ProgressPercent - PreviousProgressPercent;
        /// <summary>
        /// The section format gives "+" for gains, "-" for losses and "±0" for no change; 20 to 35
        /// reads "20 → 35 % (+15)".
        /// </summary>
        public string ChangeText => $"{PreviousProgressPercent:0.#} → {ProgressPercent:0.#} % " +
                                    $"({ProgressDelta:+0.#;-0.#;±0})";
        public string StatusText => Localization.UiTranslator.Text(IsPublished ? "Veröffentlicht" : "Entwurf");
    }

    private sealed record BreakdownDto(string Name, decimal WeightPercent, decimal CompletionPercent, int SortOrder, string Notes);

    private sealed record ReportBreakdownItem(string Name, decimal WeightPercent, decimal CompletionPercent)
    {
        public string WeightText => $"{WeightPercent:0.##} %";
        public string CompletionText => $"{CompletionPercent:0.##} %";
        /// <summary>
        /// Contribution is weight times completion over 100; a weight of 30 with completion of 50
        /// gives 15 %.
        /// </summary>
        public string ContributionText => $"{WeightPercent * CompletionPercent / 100m:0.##} %";
    }

    private sealed record ReportMediaItem(
        string FileName,
        string StoredFilePath,
        string? ProgressPlanAreaName,
        bool IsImage)
    {
        /// <summary>
        /// A blank area name falls back to the general project label; other names are passed
        /// through the translator.
        /// </summary>
        public string AreaLabel => string.IsNullOrWhiteSpace(ProgressPlanAreaName)
            ? Localization.UiTranslator.Text("Allgemeiner Projektnachweis")
            : Localization.UiTranslator.Text(ProgressPlanAreaName);
        /// <summary>
        /// Exactly one of the image and document templates is visible for each item.
        /// </summary>
        public Visibility ImageVisibility => IsImage ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DocumentVisibility => IsImage ? Visibility.Collapsed : Visibility.Visible;
        public string FileTypeLabel => Localization.UiTranslator.Text("Dokument öffnen");
    }
}
