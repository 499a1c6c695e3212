/*
 * Runs a WPF dialog that creates or edits one construction progress report for a project and
 * computes the report's percentage from a weighted plan of areas. Loading takes the plan from the
 * report's stored JSON, else from the project's saved plan items, else from a seven-area default,
 * and lists the project's construction-progress media. Every plan row calls back into the window
 * so that the weighted total and the shared list of area choices for the media are rebuilt after
 * each edit. Saving validates the form, replaces the project's plan items, writes the report, and
 * reattaches the selected media grouped by area. It then copies the latest published report's
 * percentage onto the project, and the caller reads SavedReportId once DialogResult is true.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

/// <summary>
/// Represents the progress edit window component.
/// </summary>
public partial class ProjectProgressEditWindow : Window
{
    /// <summary>
    /// Shared context. Its change tracker is cleared on load and after the plan is persisted.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _projectId;
    /// <summary>
    /// Null means the dialog creates a new report.
    /// </summary>
    private readonly Guid? _reportId;
    private readonly ObservableCollection<SelectableMediaItem> _media = [];
    private readonly ObservableCollection<ProgressPlanRow> _planRows = [];
    /// <summary>
    /// A single collection instance handed to every SelectableMediaItem, so rebuilding it here
    /// updates the area choices of all media rows at once.
    /// </summary>
    private readonly ObservableCollection<MediaAreaOption> _areaOptions = [];
    /// <summary>
    /// Holds the last result of RecalculateProgress. It is written into the report and used to seed
    /// the default plan on reset.
    /// </summary>
    private decimal _calculatedProgress;

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public ProjectProgressEditWindow(
        ImmobilienDbContext database,
        Guid projectId,
        Guid? reportId = null)
    {
        _database = database;
        _projectId = projectId;
        _reportId = reportId;

        InitializeComponent();
        // Default for new reports. LoadAsync overwrites it when an existing report is found.
        ReportDatePicker.SelectedDate = DateTime.Today;
        MediaItemsControl.ItemsSource = _media;
        ProgressPlanGrid.ItemsSource = _planRows;
        // Data loading waits until the window is shown, so the named controls already exist.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public Guid? SavedReportId { get; private set; }

    private async Task LoadAsync()
    {
        _database.ChangeTracker.Clear();

        // Only the name and progress are read. An unknown project gives an empty name and a seed
        // progress of 0.
        var project = await _database.RealEstateProjects
            .AsNoTracking()
            .Where(item => item.Id == _projectId)
            .Select(item => new
            {
                item.Name,
                item.ConstructionProgressPercent
            })
            .FirstOrDefaultAsync();

        ProjectNameText.Text = project?.Name ?? string.Empty;

        ProjectProgressReport? report = null;
        if (_reportId.HasValue)
        {
            report = await _database.ProjectProgressReports
                .AsNoTracking()
                .FirstOrDefaultAsync(item => item.Id == _reportId.Value);

            // If the id matches no report, the form keeps its defaults and the plan falls through
            // to the project's saved items.
            if (report is not null)
            {
                HeadingText.Text = UiTranslator.Text("Bericht bearbeiten");
                TitleBox.Text = report.Title;
                ReportDatePicker.SelectedDate = report.ReportDate;
                DescriptionBox.Text = report.Description;
                PublishedCheckBox.IsChecked = report.IsPublished;
            }
        }

        // Fallback order: the report's own JSON snapshot, then the project's current plan items,
        // then the default plan.
        var breakdown = DeserializeBreakdown(report?.ProgressBreakdownJson);
        if (breakdown.Count == 0)
        {
            breakdown = await _database.ProjectProgressPlanItems
                .AsNoTracking()
                .Where(item => item.RealEstateProjectId == _projectId)
                .OrderBy(item => item.SortOrder)
                .Select(item => new ProgressBreakdownEntry(
                    item.Name,
                    item.WeightPercent,
                    item.CompletionPercent,
                    item.SortOrder,
                    item.Notes))
                .ToListAsync();
        }

        if (breakdown.Count == 0)
        {
            // Example: a project at 40 % gives every default area 40 % completion. The weights sum
            // to 100, so the computed total is again 40 %.
            breakdown = CreateDefaultBreakdown(project?.ConstructionProgressPercent ?? 0);
        }

        _planRows.Clear();
        // Each row receives HandlePlanChanged so that later edits in the grid refresh the total
        // and the area choices.
        foreach (var item in breakdown.OrderBy(item => item.SortOrder))
        {
            _planRows.Add(new ProgressPlanRow(
                item.Name,
                item.WeightPercent,
                item.CompletionPercent,
                item.Notes,
                HandlePlanChanged));
        }

        // Rows built through the constructor raise no callbacks, so the total is computed once
        // here. The media list is still empty at this point.
        HandlePlanChanged();

        // Only this project's construction-progress files are listed, limited to those attached to
        // no report or to this report. For a new report the null comparison admits only unattached
        // files.
        var mediaItems = await _database.ProjectMediaFiles
            .AsNoTracking()
            .Where(file =>
                file.RealEstateProjectId == _projectId &&
                file.Category == ProjectMediaCategory.ConstructionProgress &&
                (file.ProjectProgressReportId == null || file.ProjectProgressReportId == _reportId))
            .OrderByDescending(file => file.CapturedAtUtc)
            .ThenBy(file => file.OriginalFileName)
            .Select(file => new
            {
                file.Id,
                file.OriginalFileName,
                file.CapturedAtUtc,
                file.Phase,
                file.Building,
                file.ProjectProgressReportId,
                file.ProgressPlanAreaName
            })
            .ToListAsync();

        _media.Clear();
        foreach (var item in mediaItems)
        {
            // A file starts ticked only when it already belongs to this existing report. It keeps
            // its stored area name even if that name is no longer in the plan.
            _media.Add(new SelectableMediaItem(
                item.Id,
                item.OriginalFileName,
                BuildDetailText(item.CapturedAtUtc, item.Phase, item.Building),
                item.ProjectProgressReportId == _reportId
                && _reportId.HasValue,
                item.ProgressPlanAreaName,
                _areaOptions));
        }

        // Runs again now that media exist, so stored area names missing from the plan get their
        // own choices.
        UpdateAreaOptions();

        MediaHintText.Text = _media.Count == 0
            ? UiTranslator.Text("Keine importierten Baufortschrittsbilder vorhanden.")
            : $"{_media.Count} {UiTranslator.Text("Bilder verfügbar")}";
    }

    /// <summary>
    /// Joins the capture day (day.month.year), phase and building with " · ", skipping the missing
    /// ones. For example, phase "Rohbau" and building "A" give "Rohbau · A", and no values at all
    /// give an empty string.
    /// </summary>
    private static string BuildDetailText(
        DateTime? capturedAt,
        string? phase,
        string? building)
    {
        var parts = new List<string>();

        if (capturedAt.HasValue)
        {
            parts.Add(capturedAt.Value.ToString("dd.MM.yyyy"));
        }

        if (!string.IsNullOrWhiteSpace(phase))
        {
            parts.Add(phase);
        }

        if (!string.IsNullOrWhiteSpace(building))
        {
            parts.Add(building);
        }

        return string.Join(" · ", parts);
    }

    private void RecalculateProgress()
    {
        var totalWeight = _planRows.Sum(item => item.WeightPercent);
        // Sums the rows' contributions, each already rounded to two places, then rounds the sum
        // away from zero. Example: weights 25/75 with completion 40/80 give 10 + 60 = 70.
        _calculatedProgress = decimal.Round(
            _planRows.Sum(item => item.ContributionPercent),
            2,
            MidpointRounding.AwayFromZero);

        // Guards against the text controls not being created yet.
        if (CalculatedProgressText is not null)
        {
            CalculatedProgressText.Text = $"{_calculatedProgress:0.##} %";
            WeightTotalText.Text = $"{UiTranslator.Text("Gewichtssumme")}: {totalWeight:0.##} %";

            // Allows 0.01 of tolerance, the same check Save_Click enforces, so a total of 99.995
            // still counts as complete.
            WeightValidationText.Text = Math.Abs(totalWeight - 100m) <= 0.01m
                ? UiTranslator.Text("Die Gewichtung ist vollständig.")
                : UiTranslator.Text("Die Gewichte müssen zusammen genau 100 % ergeben.");
            WeightValidationText.Foreground = Math.Abs(totalWeight - 100m) <= 0.01m
                ? System.Windows.Media.Brushes.SeaGreen
                : System.Windows.Media.Brushes.DarkOrange;
        }
    }

    /// <summary>
    /// Every change to a row's name, weight or completion lands here, as do adds, removals and
    /// resets. The total is recomputed before the area choices are rebuilt.
    /// </summary>
    private void HandlePlanChanged()
    {
        RecalculateProgress();
        UpdateAreaOptions();
    }

    private void UpdateAreaOptions()
    {
        // Snapshots each file's chosen area before the options are cleared and refilled, so any
        // value changed during the rebuild is put back below.
        var previousSelections = _media.ToDictionary(item => item.Id, item => item.SelectedAreaName);
        // Trimmed, non-blank plan names, de-duplicated ignoring case. The first spelling is kept.
        var areaNames = _planRows
            .Select(item => item.Name.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // Chosen areas that match no plan name. They stay offered with a marker so the user can
        // see and change them.
        var inconsistentSelections = _media
            .Select(item => item.SelectedAreaName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Where(name => !areaNames.Contains(name, StringComparer.CurrentCultureIgnoreCase))
            .ToArray();

        _areaOptions.Clear();
        // The empty key stands for general project evidence that is tied to no area.
        _areaOptions.Add(new MediaAreaOption(string.Empty, UiTranslator.Text("Allgemeiner Projektnachweis")));

        foreach (var name in areaNames)
        {
            _areaOptions.Add(new MediaAreaOption(name, UiTranslator.Text(name)));
        }

        foreach (var name in inconsistentSelections)
        {
            _areaOptions.Add(new MediaAreaOption(name, $"{name} ({UiTranslator.Text("nicht mehr im Plan")})"));
        }

        foreach (var item in _media)
        {
            if (previousSelections.TryGetValue(item.Id, out var previousSelection))
            {
                item.SelectedAreaName = previousSelection;
            }
        }
    }

    private void AddProgressArea_Click(object sender, RoutedEventArgs e)
    {
        // A new row has weight 0 and completion 0, so the weight total and the progress are
        // unchanged until the user edits it.
        _planRows.Add(new ProgressPlanRow(
            UiTranslator.Text("Neuer Projektbereich"),
            0m,
            0m,
            string.Empty,
            HandlePlanChanged));
        ProgressPlanGrid.SelectedItem = _planRows[^1];
        ProgressPlanGrid.ScrollIntoView(_planRows[^1]);
        HandlePlanChanged();
    }

    /// <summary>
    /// Removes only the selected row. Media still assigned to its name then show a "no longer in
    /// plan" choice and block saving while ticked.
    /// </summary>
    private void RemoveProgressArea_Click(object sender, RoutedEventArgs e)
    {
        if (ProgressPlanGrid.SelectedItem is not ProgressPlanRow row)
        {
            return;
        }

        _planRows.Remove(row);
        HandlePlanChanged();
    }

    private void ResetPlan_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                UiTranslator.Text("Soll der Fortschrittsplan durch den Standardplan ersetzt werden?"),
                UiTranslator.Text("Fortschrittsplan"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Seeds the default plan with the current total. Because the default weights sum to 100,
        // the new total stays close to the old one, differing only by per-row rounding.
        var progress = _calculatedProgress;

        _planRows.Clear();
        foreach (var item in CreateDefaultBreakdown(progress))
        {
            _planRows.Add(new ProgressPlanRow(
                item.Name,
                item.WeightPercent,
                item.CompletionPercent,
                item.Notes,
                HandlePlanChanged));
        }

        HandlePlanChanged();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _media)
        {
            item.IsSelected = true;
        }
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _media)
        {
            item.IsSelected = false;
        }
    }

    /// <summary>
    /// Checks the fields in order and stops at the first failure with a message, before anything is
    /// written.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var title = TitleBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            MessageBox.Show(UiTranslator.Text("Bitte gib einen Berichtstitel ein."));
            return;
        }

        if (!ReportDatePicker.SelectedDate.HasValue)
        {
            MessageBox.Show(UiTranslator.Text("Bitte gib ein Berichtsdatum ein."));
            return;
        }

        if (_planRows.Count == 0)
        {
            MessageBox.Show(UiTranslator.Text("Bitte lege mindestens einen Bereich für den Fortschrittsplan an."));
            return;
        }

        if (_planRows.Any(item => string.IsNullOrWhiteSpace(item.Name)))
        {
            MessageBox.Show(UiTranslator.Text("Bitte gib jedem Bereich des Fortschrittsplans einen Namen."));
            return;
        }

        var totalWeight = _planRows.Sum(item => item.WeightPercent);
        if (Math.Abs(totalWeight - 100m) > 0.01m)
        {
            MessageBox.Show(UiTranslator.Text("Die Gewichte des Fortschrittsplans müssen zusammen genau 100 % ergeben."));
            return;
        }

        // Must use the same trimming and case-insensitive matching as UpdateAreaOptions, or valid
        // choices would be rejected.
        var validAreaNames = _planRows
            .Select(item => item.Name.Trim())
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        // Only ticked files are checked, and a blank area (general evidence) always passes.
        if (_media.Any(item =>
                item.IsSelected &&
                !string.IsNullOrWhiteSpace(item.SelectedAreaName) &&
                !validAreaNames.Contains(item.SelectedAreaName)))
        {
            MessageBox.Show(UiTranslator.Text("Mindestens ein bereits zugeordneter Fortschrittsbereich wurde entfernt."));
            return;
        }

        // The list position becomes SortOrder, so the grid's current row order is the order that
        // gets saved and reloaded.
        var breakdown = _planRows
            .Select((item, index) => new ProgressBreakdownEntry(
                item.Name.Trim(),
                item.WeightPercent,
                item.CompletionPercent,
                index,
                item.Notes.Trim()))
            .ToList();

        var breakdownJson = JsonSerializer.Serialize(breakdown);

        // The edited plan replaces the project's current plan items before the report is written,
        // whichever report is being saved.
        await PersistCurrentPlanAsync(breakdown, DateTime.UtcNow);

        Guid reportId;
        var now = DateTime.UtcNow;
        var publish = PublishedCheckBox.IsChecked == true;

        if (_reportId.HasValue)
        {
            reportId = _reportId.Value;

            // Bulk update that bypasses the tracker. Each save while published stamps
            // PublishedAtUtc with the current time, and unpublishing clears it.
            await _database.ProjectProgressReports
                .Where(report => report.Id == _reportId.Value)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(report => report.ReportDate, ReportDatePicker.SelectedDate!.Value.Date)
                    .SetProperty(report => report.Title, title)
                    .SetProperty(report => report.Description, DescriptionBox.Text.Trim())
                    .SetProperty(report => report.ProgressPercent, _calculatedProgress)
                    .SetProperty(report => report.ProgressBreakdownJson, breakdownJson)
                    .SetProperty(report => report.IsPublished, publish)
                    .SetProperty(report => report.PublishedAtUtc, publish ? now : null)
                    .SetProperty(report => report.UpdatedAtUtc, now));

            // Detaches every file from this report and clears its area, so the loop below starts
            // from nothing. Files left unticked end up unattached.
            await _database.ProjectMediaFiles
                .Where(file =>
                    file.RealEstateProjectId == _projectId &&
                    file.ProjectProgressReportId == _reportId.Value)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(file => file.ProjectProgressReportId, (Guid?)null)
                    .SetProperty(file => file.ProgressPlanAreaName, string.Empty)
                    .SetProperty(file => file.UpdatedAtUtc, now));
        }
        else
        {
            reportId = Guid.NewGuid();
            _database.ProjectProgressReports.Add(new ProjectProgressReport
            {
                Id = reportId,
                RealEstateProjectId = _projectId,
                ReportDate = ReportDatePicker.SelectedDate!.Value.Date,
                Title = title,
                Description = DescriptionBox.Text.Trim(),
                ProgressPercent = _calculatedProgress,
                ProgressBreakdownJson = breakdownJson,
                IsPublished = publish,
                PublishedAtUtc = publish ? now : null,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            });

            // The tracker was cleared in PersistCurrentPlanAsync, so this save inserts only the
            // new report.
            await _database.SaveChangesAsync();
        }

        // One group per trimmed area name, ignoring case. The blank key groups general evidence,
        // and each group becomes one bulk update.
        var groupedSelections = _media
            .Where(item => item.IsSelected)
            .GroupBy(item => item.SelectedAreaName.Trim(), StringComparer.CurrentCultureIgnoreCase);

        foreach (var group in groupedSelections)
        {
            var selectedIds = group
                .Select(item => item.Id)
                .ToArray();
            var areaName = group.Key;

            await _database.ProjectMediaFiles
                .Where(file => selectedIds.Contains(file.Id))
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(file => file.ProjectProgressReportId, reportId)
                    .SetProperty(file => file.ProgressPlanAreaName, areaName)
                    .SetProperty(file => file.UpdatedAtUtc, now));
        }

        // Publishing, or editing a report that may have been unpublished or changed, can alter
        // which report is the latest published one.
        if (publish || _reportId.HasValue)
        {
            // The latest published report is chosen by report date, then by creation time. If none
            // remains, the project's progress is left as it was.
            var latestPublishedProgress = await _database.ProjectProgressReports
                .AsNoTracking()
                .Where(report =>
                    report.RealEstateProjectId == _projectId &&
                    report.IsPublished)
                .OrderByDescending(report => report.ReportDate)
                .ThenByDescending(report => report.CreatedAtUtc)
                .Select(report => (decimal?)report.ProgressPercent)
                .FirstOrDefaultAsync();

            if (latestPublishedProgress.HasValue)
            {
                await _database.RealEstateProjects
                    .Where(project => project.Id == _projectId)
                    .ExecuteUpdateAsync(setters => setters
                        .SetProperty(project => project.ConstructionProgressPercent, latestPublishedProgress.Value)
                        .SetProperty(project => project.UpdatedAtUtc, now));
            }
        }

        // Set before DialogResult, because setting DialogResult closes the dialog.
        SavedReportId = reportId;
        DialogResult = true;
    }

    private async Task PersistCurrentPlanAsync(
        IReadOnlyList<ProgressBreakdownEntry> breakdown,
        DateTime now)
    {
        // Deletes the project's existing plan items directly in the database, then inserts fresh
        // rows with new ids.
        await _database.ProjectProgressPlanItems
            .Where(item => item.RealEstateProjectId == _projectId)
            .ExecuteDeleteAsync();

        _database.ProjectProgressPlanItems.AddRange(
            breakdown.Select(item => new ProjectProgressPlanItem
            {
                Id = Guid.NewGuid(),
                RealEstateProjectId = _projectId,
                Name = item.Name,
                WeightPercent = item.WeightPercent,
                CompletionPercent = item.CompletionPercent,
                SortOrder = item.SortOrder,
                Notes = item.Notes,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            }));

        await _database.SaveChangesAsync();
        // Drops the just-saved plan items from the tracker, so later SaveChanges calls on the
        // shared context see only what is added afterwards.
        _database.ChangeTracker.Clear();
    }

    /// <summary>
    /// Returns an empty list for null, blank, a JSON null or malformed text. LoadAsync treats an
    /// empty list as a reason to fall back to the next source.
    /// </summary>
    private static List<ProgressBreakdownEntry> DeserializeBreakdown(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<ProgressBreakdownEntry>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Clamps the seed to 0–100 (120 becomes 100) and gives it to all seven areas as their
    /// completion. The weights 5+10+25+15+20+10+15 sum to exactly 100.
    /// </summary>
    private static List<ProgressBreakdownEntry> CreateDefaultBreakdown(
        decimal initialProgress)
    {
        initialProgress = Math.Clamp(initialProgress, 0m, 100m);

        return
        [
            new ProgressBreakdownEntry("Planung und Genehmigungen", 5m, initialProgress, 0, string.Empty),
            new ProgressBreakdownEntry("Fundament und Erdarbeiten", 10m, initialProgress, 1, string.Empty),
            new ProgressBreakdownEntry("Rohbau", 25m, initialProgress, 2, string.Empty),
            new ProgressBreakdownEntry("Haustechnik", 15m, initialProgress, 3, string.Empty),
            new ProgressBreakdownEntry("Innenausbau", 20m, initialProgress, 4, string.Empty),
            new ProgressBreakdownEntry("Pool und Außenanlagen", 10m, initialProgress, 5, string.Empty),
            new ProgressBreakdownEntry("Abnahmen und Übergabe", 15m, initialProgress, 6, string.Empty)
        ];
    }

    /// <summary>
    /// The shape stored as JSON on the report. Its property names are the JSON keys, so renaming
    /// them changes the stored format.
    /// </summary>
    private sealed record ProgressBreakdownEntry(
        string Name,
        decimal WeightPercent,
        decimal CompletionPercent,
        int SortOrder,
        string Notes);

    /// <summary>
    /// One editable grid row. The setters clamp values, ignore unchanged values, raise binding
    /// notifications and then call the window's callback.
    /// </summary>
    private sealed class ProgressPlanRow : INotifyPropertyChanged
    {
        private readonly Action _changed;
        private string _name;
        private decimal _weightPercent;
        private decimal _completionPercent;
        private string _notes;

        public ProgressPlanRow(
            string name,
            decimal weightPercent,
            decimal completionPercent,
            string notes,
            Action changed)
        {
            _name = name;
            _weightPercent = weightPercent;
            _completionPercent = completionPercent;
            _notes = notes;
            _changed = changed;
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name == value)
                {
                    return;
                }

                _name = value;
                NotifyChanged(nameof(Name));
                // Renaming calls the callback as well, so the area choices follow the new name.
                _changed();
            }
        }

        public decimal WeightPercent
        {
            get => _weightPercent;
            set
            {
                // Out-of-range input is clamped rather than rejected: 150 becomes 100 and -5
                // becomes 0.
                var normalized = Math.Clamp(value, 0m, 100m);
                if (_weightPercent == normalized)
                {
                    return;
                }

                _weightPercent = normalized;
                NotifyChanged(nameof(WeightPercent));
                // ContributionText is derived from both percentages, so the grid is told that it
                // changed too.
                NotifyChanged(nameof(ContributionText));
                _changed();
            }
        }

        public decimal CompletionPercent
        {
            get => _completionPercent;
            set
            {
                var normalized = Math.Clamp(value, 0m, 100m);
                if (_completionPercent == normalized)
                {
                    return;
                }

                _completionPercent = normalized;
                NotifyChanged(nameof(CompletionPercent));
                NotifyChanged(nameof(ContributionText));
                _changed();
            }
        }

        public string Notes
        {
            get => _notes;
            set
            {
                if (_notes == value)
                {
                    return;
                }

                // Notes affect neither the progress nor the area names, so no window callback
                // runs.
                _notes = value;
                NotifyChanged(nameof(Notes));
            }
        }

        /// <summary>
        /// Uses decimal.Round's default half-to-even rounding, unlike the away-from-zero rounding
        /// of the total. For example, weight 5 and completion 36.5 give 1.825, which rounds to
        /// 1.82.
        /// </summary>
        public decimal ContributionPercent => decimal.Round(
            WeightPercent * CompletionPercent / 100m,
            2);

        public string ContributionText => $"{ContributionPercent:0.##} %";

        public event PropertyChangedEventHandler? PropertyChanged;

        private void NotifyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// One media file row. Ticking it decides whether the file is attached to the report, and its
    /// selected area key decides which plan area it is filed under.
    /// </summary>
    private sealed class SelectableMediaItem(
        Guid id,
        string fileName,
        string detailText,
        bool isSelected,
        string selectedAreaName,
        IEnumerable<MediaAreaOption> areaOptions) : INotifyPropertyChanged
    {
        private bool _isSelected = isSelected;
        private string _selectedAreaName = selectedAreaName;

        public Guid Id { get; } = id;
        public string FileName { get; } = fileName;
        public string DetailText { get; } = detailText;
        /// <summary>
        /// The window's shared option list, so every row's selector reflects the latest rebuild.
        /// </summary>
        public IEnumerable<MediaAreaOption> AreaOptions { get; } = areaOptions;

        public string SelectedAreaName
        {
            get => _selectedAreaName;
            set
            {
                if (_selectedAreaName == value)
                {
                    return;
                }

                // Null input is stored as an empty string, which means general evidence.
                _selectedAreaName = value ?? string.Empty;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedAreaName)));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Key is the area name stored on the file, with empty meaning general. Label is the text shown
    /// in the selector.
    /// </summary>
    private sealed record MediaAreaOption(string Key, string Label);
}
