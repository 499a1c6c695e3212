/*
 * Shows one project's stored media records in a filterable grid, previews single selected images
 * and opens files with their associated application. Unless the window is read-only, it also
 * imports files, confirms detected assignments, reassigns fields in bulk, sets the project cover
 * and removes records. The constructor only sets up controls. Window_Loaded checks that the
 * project exists, builds the fixed filter lists and calls LoadAsync, which replaces _allItems with
 * untracked snapshots, rebuilds the value-based filters and runs ApplyFilter. ApplyFilter works in
 * memory on _allItems, and every handler that writes to the database ends by calling LoadAsync so
 * the grid, filters and counters match the stored state.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Client.Infrastructure;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ProjectMediaLibraryWindow : Window
{
    /// <summary>
    /// The same context serves untracked reads, tracked loads saved through SaveChangesAsync, and
    /// bulk ExecuteUpdate and ExecuteDelete statements.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _projectId;
    private readonly bool _readOnly;
    private readonly bool _showUnresolvedInitially;
    /// <summary>
    /// Holds every record of the project from the most recent LoadAsync. All filtering runs on this
    /// list, and it is replaced as a whole on each reload rather than edited.
    /// </summary>
    private List<MediaListItem> _allItems = [];

    public ProjectMediaLibraryWindow(ImmobilienDbContext database, Guid projectId,
        bool readOnly, bool showUnresolvedInitially = false)
    {
        _database = database;
        _projectId = projectId;
        _readOnly = readOnly;
        _showUnresolvedInitially = showUnresolvedInitially;
        InitializeComponent();
        // Fitting runs once the window handle exists, and only when an Owner was set before the
        // window was shown.
        SourceInitialized += (_, _) =>
        {
            if (Owner is { } owner) WindowViewport.FitToOwnerMonitor(this, owner);
        };
        AddFilesButton.Content = Core.Services.WorkspaceText.Get(
            "files",
            MainWindow.CurrentLanguageCode);
        // The chained assignment gives both the add button and the category picker the same
        // visibility.
        AddFilesButton.Visibility = AddCategoryCombo.Visibility = readOnly
            ? Visibility.Collapsed : Visibility.Visible;
        AddFilesHint.Text = Core.Services.WorkspaceText.Get(
            readOnly ? "readOnlyProject" : "fileHint",
            MainWindow.CurrentLanguageCode);
        // Lists every category. Selecting index 0 makes the first enum value the default category
        // for new files.
        AddCategoryCombo.ItemsSource = Enum.GetValues<ProjectMediaCategory>()
            .Select(c => new CategoryFilterOption(c,
                Localization.UiTranslator.Text(CategoryText(c)))).ToList();
        AddCategoryCombo.SelectedIndex = 0;
        EditButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        CoverButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        DeleteButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        ConfirmDetectedButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        // Data is read in Window_Loaded rather than in the constructor, so the async query runs
        // after the window is shown.
        Loaded += Window_Loaded;
    }

    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern both rejects a missing selection and unwraps the nullable category
        // into a non-null value.
        if (_readOnly || AddCategoryCombo.SelectedItem is not CategoryFilterOption { Value: { } category }) return;
        var dialog = new OpenFileDialog
        {
            Title = Core.Services.WorkspaceText.Get("files", MainWindow.CurrentLanguageCode),
            Multiselect = true,
            Filter = "Images / PDF / Office|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp;*.pdf;*.doc;*.docx;*.xls;*.xlsx"
        };
        // ShowDialog returns a nullable bool, so cancel and null both leave without importing.
        if (dialog.ShowDialog(this) != true) return;
        // Disabling the button blocks a second import while this one awaits. The finally block
        // turns it back on even when the import throws.
        AddFilesButton.IsEnabled = false;
        try
        {
            // The import result is written into the hint text below. Reloading first lets the grid
            // already show the new records when the hint changes.
            var added = await ProjectMediaImport.AddAsync(_database, _projectId,
                dialog.FileNames, category, ApplicationPaths.FilesFolder);
            await LoadAsync();
            AddFilesHint.Text = $"{added} · {Core.Services.WorkspaceText.Get("filesSaved", MainWindow.CurrentLanguageCode)}";
        }
        catch (Exception exception)
        {
            // Any failure, from the import or the reload, is shown as a warning and the hint keeps
            // its previous text.
            MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            AddFilesButton.IsEnabled = true;
        }
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var project = await _database.RealEstateProjects.AsNoTracking()
            .SingleOrDefaultAsync(value => value.Id == _projectId);
        // An unknown project id closes the window before any filter or list is built.
        if (project is null)
        {
            Close();
            return;
        }
        SubtitleText.Text = $"{project.Name} · Dateien, Bilder und Dokumente verwalten";
        ConfigureStaticFilters();
        // Index 1 is the "Nur ungeklärte" entry only because of the option order in
        // ConfigureStaticFilters, so the two must stay in step. It is set before LoadAsync, so the
        // first ApplyFilter already uses it.
        if (_showUnresolvedInitially) AssignmentFilter.SelectedIndex = 1;
        await LoadAsync();
    }

    private void ConfigureStaticFilters()
    {
        // An option whose Value is null means no category restriction, and it sits at index 0,
        // which ResetFilters_Click relies on.
        CategoryFilter.ItemsSource = new[]
        {
            new CategoryFilterOption(null, "Alle Kategorien")
        }.Concat(Enum.GetValues<ProjectMediaCategory>()
            .Select(category => new CategoryFilterOption(category, CategoryText(category)))).ToList();
        CategoryFilter.SelectedIndex = 0;
        AssignmentFilter.ItemsSource = new[]
        {
            new AssignmentFilterOption(AssignmentFilterKind.All, "Alle Dateien"),
            new AssignmentFilterOption(AssignmentFilterKind.Unresolved, "Nur ungeklärte"),
            new AssignmentFilterOption(AssignmentFilterKind.UnitAssigned, "Mit Unit-Zuordnung"),
            new AssignmentFilterOption(AssignmentFilterKind.ProjectLevel, "Nur Projektebene")
        };
        AssignmentFilter.SelectedIndex = 0;
    }

    /// <summary>
    /// PropertyUnit is included because UnitAssignmentText reads its unit number.
    /// ConfigureDynamicFilters must run before ApplyFilter so the phase, building and folder lists
    /// reflect the new data before they are read.
    /// </summary>
    private async Task LoadAsync()
    {
        var files = await _database.ProjectMediaFiles.AsNoTracking()
            .Include(file => file.PropertyUnit)
            .Where(file => file.RealEstateProjectId == _projectId)
            .OrderBy(file => file.Category).ThenBy(file => file.Phase)
            .ThenBy(file => file.Building).ThenBy(file => file.OriginalFileName)
            .ToListAsync();
        // Each record becomes an immutable item with all display texts computed once. StoredPath
        // holds the path resolved through ApplicationPaths, which the preview and open actions use
        // directly.
        _allItems = files.Select(file => new MediaListItem(
            file.Id,
            file.OriginalFileName,
            file.SourceRelativePath,
            SourceFolder(file.SourceRelativePath),
            file.Category,
            CategoryText(file.Category),
            file.Phase,
            file.Building,
            file.PropertyType,
            file.PropertyType is null ? string.Empty : PropertyTypeText(file.PropertyType.Value),
            file.PropertyUnitId,
            UnitAssignmentText(file),
            FormatSize(file.FileSizeBytes),
            file.FileSizeBytes,
            ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath),
            file.ContentType,
            file.ContentHash,
            file.IsCoverImage,
            file.RecognitionSummary,
            QualityText(file),
            IsUnresolved(file))).ToList();
        ConfigureDynamicFilters();
        ApplyFilter();
        // Both counters count all loaded records, regardless of the active filters.
        TotalCountText.Text = _allItems.Count.ToString("N0");
        UnresolvedCountText.Text = _allItems.Count(item => item.IsUnresolved).ToString("N0");
    }

    /// <summary>
    /// The unit number comes first, then a unit group derived from the source path, then the
    /// property type. For example, a FloorPlan file with type Villa, no unit and no group gets an
    /// empty text, because only ModelUnitPhoto and ProjectFloorPlans fall back to the type.
    /// </summary>
    private static string UnitAssignmentText(ProjectMediaFile file)
    {
        if (!string.IsNullOrWhiteSpace(file.PropertyUnit?.UnitNumber)) return file.PropertyUnit.UnitNumber;
        var group = UnitGroupMediaMatcher.DisplayText(file.SourceRelativePath);
        if (group.Length > 0) return $"Einheitengruppe {group}";
        if (file.PropertyType is null || file.Category is not (ProjectMediaCategory.ModelUnitPhoto or
            ProjectMediaCategory.ProjectFloorPlans)) return string.Empty;
        return $"Immobilientyp {PropertyTypeText(file.PropertyType.Value)}";
    }

    /// <summary>
    /// Remembers the selected value of each of the three combos, rebuilds them from the distinct
    /// non-blank values in _allItems, and restores the previous choice. When the previous value no
    /// longer exists, the "all" entry at index 0 is selected instead.
    /// </summary>
    private void ConfigureDynamicFilters()
    {
        var selectedPhase = (PhaseFilter.SelectedItem as StringFilterOption)?.Value;
        var selectedBuilding = (BuildingFilter.SelectedItem as StringFilterOption)?.Value;
        var selectedSourceFolder = (SourceFolderFilter.SelectedItem as StringFilterOption)?.Value;
        // Duplicates are removed without regard to case, so the first spelling in _allItems order
        // is the one listed. The restore step below compares with ==, which is case-sensitive.
        PhaseFilter.ItemsSource = new[] { new StringFilterOption(null, "Alle Phasen") }
            .Concat(_allItems.Select(item => item.Phase).Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value)
                .Select(value => new StringFilterOption(value, value))).ToList();
        PhaseFilter.SelectedItem = PhaseFilter.Items.Cast<StringFilterOption>()
            .FirstOrDefault(option => option.Value == selectedPhase) ?? PhaseFilter.Items[0];
        BuildingFilter.ItemsSource = new[] { new StringFilterOption(null, "Alle Gebäude") }
            .Concat(_allItems.Select(item => item.Building)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value)
                .Select(value => new StringFilterOption(value, value))).ToList();
        BuildingFilter.SelectedItem = BuildingFilter.Items.Cast<StringFilterOption>()
            .FirstOrDefault(option => option.Value == selectedBuilding) ?? BuildingFilter.Items[0];
        SourceFolderFilter.ItemsSource = new[]
        {
            new StringFilterOption(null, "Alle Quellordner")
        }.Concat(_allItems.Select(item => item.SourceFolder)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value)
            .Select(value => new StringFilterOption(value, value))).ToList();
        SourceFolderFilter.SelectedItem = SourceFolderFilter.Items.Cast<StringFilterOption>()
            .FirstOrDefault(option => option.Value == selectedSourceFolder)
            ?? SourceFolderFilter.Items[0];
    }

    /// <summary>
    /// Skips changes raised before the window has loaded, when filter lists and _allItems are not
    /// yet set up.
    /// </summary>
    private void Filter_Changed(object sender, EventArgs e)
    {
        if (IsLoaded) ApplyFilter();
    }

    /// <summary>
    /// Combines all active filters with AND, and a null filter value means no restriction on that
    /// field. Searching and the phase, building and folder comparisons ignore case in the current
    /// culture, matching the case-insensitive Distinct used to build those lists.
    /// </summary>
    private void ApplyFilter()
    {
        // A search that is empty or only whitespace after trimming applies no text condition.
        var search = SearchTextBox.Text.Trim();
        var category = (CategoryFilter.SelectedItem as CategoryFilterOption)?.Value;
        var phase = (PhaseFilter.SelectedItem as StringFilterOption)?.Value;
        var building = (BuildingFilter.SelectedItem as StringFilterOption)?.Value;
        var sourceFolder = (SourceFolderFilter.SelectedItem as StringFilterOption)?.Value;
        // When nothing is selected in the assignment combo, it behaves like "Alle Dateien".
        var assignment = (AssignmentFilter.SelectedItem as AssignmentFilterOption)?.Value
            ?? AssignmentFilterKind.All;
        IEnumerable<MediaListItem> result = _allItems;
        if (!string.IsNullOrWhiteSpace(search)) result = result.Where(item =>
            item.FileName.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
            item.RelativePath.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
            item.UnitText.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
            item.RecognitionSummary.Contains(search, StringComparison.CurrentCultureIgnoreCase));
        if (category is not null) result = result.Where(item => item.Category == category.Value);
        if (phase is not null) result = result.Where(item =>
            item.Phase.Equals(phase, StringComparison.CurrentCultureIgnoreCase));
        if (building is not null) result = result.Where(item =>
            item.Building.Equals(building, StringComparison.CurrentCultureIgnoreCase));
        if (sourceFolder is not null) result = result.Where(item =>
            item.SourceFolder.Equals(sourceFolder, StringComparison.CurrentCultureIgnoreCase));
        result = assignment switch
        {
            AssignmentFilterKind.Unresolved => result.Where(item => item.IsUnresolved),
            AssignmentFilterKind.UnitAssigned => result.Where(item => item.PropertyUnitId is not null),
            AssignmentFilterKind.ProjectLevel => result.Where(item => item.PropertyUnitId is null),
            _ => result
        };
        // The result is materialised once so the grid and the "x von y" text use the same count.
        // The preview is cleared because the new item source ends the old selection.
        var filtered = result.ToList();
        MediaGrid.ItemsSource = filtered;
        ResultText.Text = $"{filtered.Count:N0} von {_allItems.Count:N0} Dateien angezeigt";
        ClearPreview();
    }

    /// <summary>
    /// Index 0 of every combo is its "all" option. ApplyFilter runs explicitly at the end so the
    /// reset takes effect even if no change event fires.
    /// </summary>
    private void ResetFilters_Click(object sender, RoutedEventArgs e)
    {
        SearchTextBox.Clear();
        CategoryFilter.SelectedIndex = 0;
        PhaseFilter.SelectedIndex = 0;
        BuildingFilter.SelectedIndex = 0;
        SourceFolderFilter.SelectedIndex = 0;
        AssignmentFilter.SelectedIndex = 0;
        ApplyFilter();
    }

    private void SelectVisible_Click(object sender, RoutedEventArgs e)
    {
        // The grid holds only the filtered list, so this selects the visible rows only.
        MediaGrid.SelectAll();
        MediaGrid.Focus();
    }

    /// <summary>
    /// Only selected rows that are still unresolved are confirmed, and resolved rows in the
    /// selection are silently skipped. The button is hidden in read-only mode by the constructor.
    /// </summary>
    private async void ConfirmDetected_Click(object sender, RoutedEventArgs e)
    {
        var items = MediaGrid.SelectedItems.OfType<MediaListItem>()
            .Where(item => item.IsUnresolved).ToList();
        if (items.Count == 0)
        {
            MessageBox.Show(this, Localization.UiTranslator.Text(
                "Bitte wählen Sie mindestens eine Datei mit erkannter Zuordnung aus."),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The id list is translated into an IN condition. The entities are tracked, so the flag
        // changes below are written by SaveChangesAsync.
        var files = await _database.ProjectMediaFiles
            .Where(file => items.Select(item => item.Id).Contains(file.Id)).ToListAsync();
        foreach (var file in files)
        {
            file.IsAssignmentConfirmed = true;
            file.UpdatedAtUtc = DateTime.UtcNow;
        }
        await _database.SaveChangesAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Zero or several selected rows clear the preview, and several rows show their count in place
    /// of the file name. A single row fills the details and tries an image preview.
    /// </summary>
    private void MediaGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (MediaGrid.SelectedItems.Count != 1 ||
            MediaGrid.SelectedItem is not MediaListItem item)
        {
            ClearPreview(MediaGrid.SelectedItems.Count > 1
                ? $"{MediaGrid.SelectedItems.Count} Dateien ausgewählt" : null);
            return;
        }
        SelectedFileNameText.Text = item.FileName;
        SelectedDetailsText.Text =
            $"Kategorie: {item.CategoryText}\n" +
            $"Phase: {DisplayOrDash(item.Phase)}\n" +
            $"Gebäude: {DisplayOrDash(item.Building)}\n" +
            $"Immobilientyp: {DisplayOrDash(item.PropertyTypeText)}\n" +
            $"Einheit: {DisplayOrDash(item.UnitText)}\n" +
            $"Größe: {item.SizeText}\n" +
            (string.IsNullOrWhiteSpace(item.RecognitionSummary)
                ? string.Empty : $"Bilderkennung: {item.RecognitionSummary}\n") +
            $"Prüfung: {item.QualityText}" +
            (item.IsCoverImage ? "\nTitelbild des Projekts" : string.Empty);
        // The previous image is removed before the checks, so a failed or skipped preview never
        // leaves the last file's picture visible.
        PreviewImage.Source = null;
        if (!IsImage(item.StoredPath) || !File.Exists(item.StoredPath))
        {
            // Separates a stored file that is missing from one that exists but has an extension
            // IsImage does not accept.
            PreviewPlaceholder.Text = File.Exists(item.StoredPath)
                ? "Für dieses Dateiformat ist keine Bildvorschau verfügbar."
                : "Die gespeicherte Datei wurde nicht gefunden.";
            PreviewPlaceholder.Visibility = Visibility.Visible;
            return;
        }
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // DecodePixelWidth 700 decodes a downscaled bitmap to save memory, and Freeze makes it
            // read-only.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 700;
            bitmap.UriSource = new Uri(item.StoredPath, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            PreviewImage.Source = bitmap;
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Any decoding or URI failure falls back to a message instead of an image.
            PreviewPlaceholder.Text = "Die Bildvorschau konnte nicht geladen werden.";
            PreviewPlaceholder.Visibility = Visibility.Visible;
        }
    }

    private void MediaGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();
    private void Open_Click(object sender, RoutedEventArgs e) => OpenSelected();

    /// <summary>
    /// With several rows selected, SelectedItem gives only one of them, so only that file is
    /// opened.
    /// </summary>
    private void OpenSelected()
    {
        if (MediaGrid.SelectedItem is not MediaListItem item) return;
        if (!File.Exists(item.StoredPath))
        {
            MessageBox.Show("Die gespeicherte Datei wurde nicht gefunden.", "Datei fehlt",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Shell execution opens the file with whatever application the system associates with its
        // extension.
        Process.Start(new ProcessStartInfo(item.StoredPath) { UseShellExecute = true });
    }

    /// <summary>
    /// Loads the selected records as tracked entities only to seed the dialog with their count and
    /// starting values. The bulk update below then writes the chosen values.
    /// </summary>
    private async void EditAssignment_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly) return;
        var selectedItems = MediaGrid.SelectedItems.OfType<MediaListItem>().ToList();
        if (selectedItems.Count == 0) return;

        var files = await _database.ProjectMediaFiles
            .Where(file => selectedItems.Select(item => item.Id).Contains(file.Id)).ToListAsync();
        var selectedPhase = (PhaseFilter.SelectedItem as StringFilterOption)?.Value;
        // The first selected file supplies the other starting values.
        var first = files.FirstOrDefault();
        // The phase filter's current value wins over the first file's phase. For example, with the
        // filter on "BA 2" and the first file in "BA 1", the dialog starts at "BA 2".
        var dialog = new ProjectMediaAssignmentWindow(_database, _projectId, files.Count, first?.Category,
            selectedPhase ?? first?.Phase ?? string.Empty, first?.Building ?? string.Empty, first?.PropertyType, first?.PropertyUnitId)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true) return;

        // ExecuteUpdateAsync writes directly in the database and bypasses the change tracker. The
        // entities loaded above for the dialog are not modified by it. Every selected file
        // receives the same dialog values for the fields switched on there, even when they
        // previously differed.
        var category = dialog.SelectedCategory;
        // The dialog results are read into locals before the update expression is built, and only
        // fields whose Change flag is on are set.
        var phase = dialog.SelectedPhase;
        var building = dialog.SelectedBuilding;
        var propertyType = dialog.SelectedPropertyType;
        var propertyUnitId = dialog.SelectedPropertyUnitId;
        await _database.ProjectMediaFiles
            .Where(file => selectedItems.Select(item => item.Id).Contains(file.Id))
            .ExecuteUpdateAsync(setters =>
            {
                if (dialog.ChangeCategory) setters.SetProperty(value => value.Category, category);
                if (dialog.ChangePhase) setters.SetProperty(value => value.Phase, phase);
                if (dialog.ChangeBuilding) setters.SetProperty(value => value.Building, building);
                if (dialog.ChangePropertyType) setters.SetProperty(value => value.PropertyType, propertyType);
                if (dialog.ChangeUnit) setters.SetProperty(value => value.PropertyUnitId, propertyUnitId);
                // Every edited record is marked confirmed and stamped, even when no field flag was
                // switched on.
                setters
                    .SetProperty(value => value.IsAssignmentConfirmed, true)
                    .SetProperty(value => value.UpdatedAtUtc, DateTime.UtcNow);
            });
        // The reload reads fresh untracked data, so the grid shows the values written by
        // ExecuteUpdateAsync.
        await LoadAsync();
    }

    /// <summary>
    /// Runs as two separate update statements. Clearing every cover flag of the project first, then
    /// setting the chosen one, keeps the new flag from being cleared and leaves at most one cover
    /// after both run.
    /// </summary>
    private async void SetCover_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly || MediaGrid.SelectedItem is not MediaListItem item) return;
        // Decided by file extension only, so GIF files, which the add dialog accepts, are refused
        // as covers here.
        if (!IsImage(item.StoredPath))
        {
            MessageBox.Show("Als Titelbild kann nur eine Bilddatei verwendet werden.");
            return;
        }
        await _database.ProjectMediaFiles.Where(file =>
            file.RealEstateProjectId == _projectId && file.IsCoverImage)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(file => file.IsCoverImage, false)
                .SetProperty(file => file.UpdatedAtUtc, DateTime.UtcNow));
        await _database.ProjectMediaFiles.Where(file => file.Id == item.Id)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(file => file.IsCoverImage, true)
                .SetProperty(file => file.UpdatedAtUtc, DateTime.UtcNow));
        await LoadAsync();
    }

    /// <summary>
    /// Removes only the database rows, with a single delete statement. This method touches no file
    /// on disk.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly) return;
        var selectedItems = MediaGrid.SelectedItems.OfType<MediaListItem>().ToList();
        if (selectedItems.Count == 0) return;
        var result = MessageBox.Show(this,
            $"{selectedItems.Count} ausgewählte Einträge aus SYVANIA entfernen? Die Originaldateien bleiben auf dem Datenträger erhalten.",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        await _database.ProjectMediaFiles
            .Where(file => selectedItems.Select(item => item.Id).Contains(file.Id))
            .ExecuteDeleteAsync();
        await LoadAsync();
    }

    /// <summary>
    /// The optional text replaces the file-name line, which the selection handler uses to show how
    /// many files are selected.
    /// </summary>
    private void ClearPreview(string? text = null)
    {
        PreviewImage.Source = null;
        PreviewPlaceholder.Text = "Keine Bildvorschau";
        PreviewPlaceholder.Visibility = Visibility.Visible;
        SelectedFileNameText.Text = text ?? "Keine Datei ausgewählt";
        SelectedDetailsText.Text = string.Empty;
    }

    /// <summary>
    /// The same five fields feed both IsUnresolved and IssueText, so the unresolved flag and the
    /// quality column come from the same inputs.
    /// </summary>
    private static bool IsUnresolved(ProjectMediaFile file) =>
        ProjectMediaQuality.IsUnresolved(file.Category, file.PropertyUnitId, file.PropertyType,
            file.IsAssignmentConfirmed, file.Phase);

    /// <summary>
    /// An issue text from ProjectMediaQuality takes precedence. Without one, a cover image shows
    /// "Titelbild" and any other file shows "Geprüft".
    /// </summary>
    private static string QualityText(ProjectMediaFile file)
    {
        var issue = ProjectMediaQuality.IssueText(file.Category, file.PropertyUnitId,
            file.PropertyType, file.IsAssignmentConfirmed, file.Phase);
        if (!string.IsNullOrEmpty(issue)) return issue;
        return file.IsCoverImage ? "Titelbild" : "Geprüft";
    }

    /// <summary>
    /// Every label passes through UiTranslator, and any category not listed falls back to
    /// "Dokument".
    /// </summary>
    internal static string CategoryText(ProjectMediaCategory category) => category switch
    {
        ProjectMediaCategory.ProjectOverview => Localization.UiTranslator.Text("Projektübersicht"),
        ProjectMediaCategory.MarketingRender => Localization.UiTranslator.Text("Visualisierung"),
        ProjectMediaCategory.ConstructionProgress => Localization.UiTranslator.Text("Baufortschritt"),
        ProjectMediaCategory.ModelUnitPhoto => Localization.UiTranslator.Text("Musterwohnung / Typ"),
        ProjectMediaCategory.UnitPhoto => Localization.UiTranslator.Text("Foto einer Einheit"),
        ProjectMediaCategory.FloorPlan => Localization.UiTranslator.Text("Grundriss / Bauplan"),
        ProjectMediaCategory.PriceList => Localization.UiTranslator.Text("Preisliste"),
        ProjectMediaCategory.PaymentPlan => Localization.UiTranslator.Text("Zahlungsplan"),
        ProjectMediaCategory.Expose => Localization.UiTranslator.Text("Exposé"),
        ProjectMediaCategory.ProjectFloorPlans => Localization.UiTranslator.Text("Projekt-Grundrisse"),
        ProjectMediaCategory.LegalDocument => Localization.UiTranslator.Text("Vertrag / Rechtsunterlage"),
        _ => Localization.UiTranslator.Text("Dokument")
    };

    /// <summary>
    /// Any type not listed, including values added to the enum later, is shown as "Grundstück".
    /// </summary>
    internal static string PropertyTypeText(PropertyType type) => type switch
    {
        PropertyType.Studio => Localization.UiTranslator.Text("Studio"),
        PropertyType.Apartment => Localization.UiTranslator.Text("Wohnung"),
        PropertyType.Penthouse => Localization.UiTranslator.Text("Penthouse"),
        PropertyType.Duplex => Localization.UiTranslator.Text("Duplex"),
        PropertyType.Townhouse => Localization.UiTranslator.Text("Townhouse"),
        PropertyType.Villa => Localization.UiTranslator.Text("Villa"),
        PropertyType.Chalet => Localization.UiTranslator.Text("Chalet"),
        PropertyType.CommercialUnit => Localization.UiTranslator.Text("Gewerbeeinheit"),
        _ => Localization.UiTranslator.Text("Grundstück")
    };

    /// <summary>
    /// Uses 1024-based steps and the current culture's decimal separator. For example, 1,572,864
    /// bytes gives "1.5 MB", 2,048 bytes gives "2 KB", and 0 or 500 bytes are raised to the minimum
    /// "1 KB" by Math.Max.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1024d / 1024d / 1024d:0.0} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / 1024d / 1024d:0.0} MB";
        return $"{Math.Max(1, bytes / 1024d):0} KB";
    }

    /// <summary>
    /// Compares the lower-cased extension, so ".JPG" also counts as an image. TIFF is accepted here
    /// and GIF is not.
    /// </summary>
    private static bool IsImage(string path) => Path.GetExtension(path).ToLowerInvariant() is
        ".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp" or ".tif" or ".tiff";

    /// <summary>
    /// Blank values are shown as an en dash in the details panel.
    /// </summary>
    private static string DisplayOrDash(string value) =>
        string.IsNullOrWhiteSpace(value) ? "–" : value;

    /// <summary>
    /// Returns the folder shown in the source-folder filter. For example, "Units\A-12\plans\x.pdf"
    /// becomes "Units / A-12", "Fotos/Aussen/x.jpg" becomes "Aussen", and "x.jpg" becomes
    /// "Hauptordner".
    /// </summary>
    private static string SourceFolder(string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/').Trim('/');
        var separator = normalized.LastIndexOf('/');
        // No separator left after trimming means the file sits directly in the root folder.
        if (separator <= 0) return "Hauptordner";
        var parts = normalized[..separator].Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var unitsIndex = Array.FindIndex(parts, part => part.Equals("Units", StringComparison.OrdinalIgnoreCase));
        // "Units" needs a following folder. For "Units/x.jpg" the check fails and the last folder,
        // "Units", is returned.
        if (unitsIndex >= 0 && unitsIndex + 1 < parts.Length) return $"Units / {parts[unitsIndex + 1]}";
        return parts.Length == 0 ? "Hauptordner" : parts[^1];
    }

    private enum AssignmentFilterKind { All, Unresolved, UnitAssigned, ProjectLevel }
    /// <summary>
    /// Overriding ToString lets the combo boxes show Label without an item template. A null Value
    /// stands for the "all" entry.
    /// </summary>
    private sealed record CategoryFilterOption(ProjectMediaCategory? Value, string Label)
    {
        public override string ToString() => Label;
    }
    private sealed record StringFilterOption(string? Value, string Label)
    {
        public override string ToString() => Label;
    }
    private sealed record AssignmentFilterOption(AssignmentFilterKind Value, string Label)
    {
        public override string ToString() => Label;
    }
    /// <summary>
    /// A flat, immutable row for grid binding and filtering, so no event handler has to reach back
    /// into entities after a load.
    /// </summary>
    private sealed record MediaListItem(Guid Id, string FileName, string RelativePath, string SourceFolder,
        ProjectMediaCategory Category, string CategoryText, string Phase, string Building,
        PropertyType? PropertyType, string PropertyTypeText, Guid? PropertyUnitId,
        string UnitText, string SizeText, long FileSizeBytes, string StoredPath, string ContentType,
        string ContentHash, bool IsCoverImage, string RecognitionSummary, string QualityText,
        bool IsUnresolved);
}
