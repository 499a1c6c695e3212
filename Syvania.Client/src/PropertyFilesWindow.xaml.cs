/*
 * Shows every file that belongs to one property unit in one filterable gallery with a preview
 * pane, and lets the user add, open, delete or mark as cover the files stored directly on that
 * unit. Once the window has loaded, InitializeWindow reads the unit's project, phase, number and
 * type. LoadFilesAsync then merges five sources into _allItems: direct unit files, confirmed
 * project media assigned to the unit, model-unit photos, matching unit-group layouts and, when a
 * server session exists, server catalog entries. ApplyFilter turns _allItems into the visible
 * list. The selection handler drives the preview and enables the buttons. Every change to the data
 * ends with a fresh LoadFilesAsync call.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Syvania.Client.Infrastructure;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class PropertyFilesWindow : Window
{
    /// <summary>
    /// The database context is shared across every query and save in this window, which is why a
    /// failed add must detach its pending rows.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    /// <summary>
    /// Key for every file query and the name of the folder that new files are copied into.
    /// </summary>
    private readonly Guid _unitId;
    /// <summary>
    /// Hides the editing controls in the constructor, and is checked again in AddFiles_Click and
    /// when the cover and delete buttons are enabled.
    /// </summary>
    private readonly bool _readOnly;
    /// <summary>
    /// Optional; when it is null or has no session, no server catalog entries are listed and
    /// server-only items resolve to an empty path.
    /// </summary>
    private readonly SyvaniaServerClient? _serverClient;
    /// <summary>
    /// This and the next three fields stay at their defaults until InitializeWindow fills them from
    /// the unit, so LoadFilesAsync gives correct results only after that.
    /// </summary>
    private Guid _projectId;
    /// <summary>
    /// When empty, only model-unit photos whose phase is "Projektweit" match this unit.
    /// </summary>
    private string _projectPhase = string.Empty;
    private PropertyType _propertyType;
    private string _unitNumber = string.Empty;
    /// <summary>
    /// The full, unfiltered list, replaced as a whole on each load; it starts empty so ApplyFilter
    /// can run before the first load.
    /// </summary>
    private List<FileListItem> _allItems = [];

    public PropertyFilesWindow(
        ImmobilienDbContext database,
        Guid unitId,
        bool readOnly,
        SyvaniaServerClient? serverClient = null)
    {
        _database = database;
        _unitId = unitId;
        _readOnly = readOnly;
        _serverClient = serverClient;
        InitializeComponent();
        // Owner is read only when the native window is created, so a caller may set it after
        // construction.
        SourceInitialized += (_, _) => WindowViewport.FitToOwnerMonitor(this, Owner);
        AccessHint.Text = readOnly ? WorkspaceText.Get("readOnlyProject", MainWindow.CurrentLanguageCode) : "";
        AccessHint.Visibility = readOnly ? Visibility.Visible : Visibility.Collapsed;
        ConfigureCategories();
        ConfigureViewFilters();
        AddPanel.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        DeleteButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        CoverButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        // These stay disabled until a selection enables them.
        OpenFileButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        CoverButton.IsEnabled = false;
        // Loading waits for Loaded because the unit must be read before any file query.
        Loaded += InitializeWindow;
    }

    private void ConfigureCategories()
    {
        // One option per enum value; index 0 preselects the first declared category, and
        // AddFiles_Click applies it to every file chosen in one batch.
        CategoryComboBox.ItemsSource = Enum.GetValues<PropertyFileCategory>()
            .Select(value => new CategoryOption(value, CategoryText(value)))
            .ToArray();
        CategoryComboBox.SelectedIndex = 0;
    }

    private void ConfigureViewFilters()
    {
        // "All" comes first and is preselected, so the list starts unfiltered.
        ViewFilterComboBox.ItemsSource = new[]
        {
            new ViewFilterOption(GalleryKind.All, Syvania.Client.Localization.UiTranslator.Text("Alle Dateien")),
            new ViewFilterOption(GalleryKind.Photo, Syvania.Client.Localization.UiTranslator.Text("Fotos")),
            new ViewFilterOption(GalleryKind.Plan, Syvania.Client.Localization.UiTranslator.Text("Pläne")),
            new ViewFilterOption(GalleryKind.Document, Syvania.Client.Localization.UiTranslator.Text("Dokumente"))
        };
        ViewFilterComboBox.SelectedIndex = 0;
    }

    private async void InitializeWindow(object sender, RoutedEventArgs e)
    {
        // SingleAsync throws if no unit has _unitId, and in that case no list is loaded.
        var unit = await _database.PropertyUnits.AsNoTracking().SingleAsync(value => value.Id == _unitId);
        _projectId = unit.RealEstateProjectId;
        _projectPhase = unit.ProjectPhase;
        _unitNumber = unit.UnitNumber;
        _propertyType = unit.PropertyType;
        await LoadFilesAsync();
    }

    /// <summary>
    /// Builds the list in a fixed source order and keeps the selection stable. The preferred id
    /// wins; otherwise the currently selected id is reused, and ApplyFilter falls back to the first
    /// visible item.
    /// </summary>
    private async Task LoadFilesAsync(Guid? preferredSelectionId = null)
    {
        var selectedId = preferredSelectionId ?? (FilesList.SelectedItem as FileListItem)?.Id;
        // Direct unit files list the cover first, then sort by category and name. Photo maps to
        // Photo, FloorPlan to Plan, and every other category to Document. Only this source keeps
        // its PropertyFileCategory, which the cover and delete rules depend on.
        var unitFiles = (await _database.PropertyFiles
            .AsNoTracking()
            .Where(file => file.PropertyUnitId == _unitId)
            .OrderByDescending(file => file.IsCoverImage)
            .ThenBy(file => file.Category)
            .ThenBy(file => file.OriginalFileName)
            .ToListAsync())
            .Select(file => CreateListItem(
                file.Id,
                file.OriginalFileName,
                CategoryText(file.Category),
                Syvania.Client.Localization.UiTranslator.Text("Konkrete Einheit"),
                Syvania.Client.Localization.UiTranslator.Text("Direkt an dieser Einheit hinterlegt"),
                file.FileSizeBytes,
                file.CreatedAtUtc,
                file.IsCoverImage,
                ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath),
                file.Category == PropertyFileCategory.Photo
                    ? GalleryKind.Photo
                    : file.Category == PropertyFileCategory.FloorPlan ? GalleryKind.Plan : GalleryKind.Document,
                file.Category,
                FileSourceKind.PropertyFile))
            .ToList();

        // Project media bound to this unit, included only once its assignment is confirmed; it
        // carries no PropertyFileCategory.
        var confirmedProjectMedia = await _database.ProjectMediaFiles
            .AsNoTracking()
            .Where(file => file.RealEstateProjectId == _projectId
                && file.PropertyUnitId == _unitId
                && file.IsAssignmentConfirmed)
            .OrderByDescending(file => file.IsCoverImage)
            .ThenBy(file => file.Category)
            .ThenBy(file => file.OriginalFileName)
            .ToListAsync();
        unitFiles.AddRange(confirmedProjectMedia.Select(file => CreateListItem(
            file.Id,
            file.OriginalFileName,
            ProjectMediaLibraryWindow.CategoryText(file.Category),
            Syvania.Client.Localization.UiTranslator.Text("Dieser Einheit zugeordnet"),
            Syvania.Client.Localization.UiTranslator.Text("Freigegebene Projektmedien"),
            file.FileSizeBytes,
            file.CreatedAtUtc,
            file.IsCoverImage,
            ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath),
            GalleryKindFor(file.Category),
            null,
            FileSourceKind.AssignedProjectMedia)));

        // Confirmed project-level model-unit photos for this unit's property type. The phase must
        // be "Projektweit" or equal the unit's phase. For a unit in phase "BA2", files in
        // "Projektweit" and "BA2" match; for a unit with no phase, only "Projektweit" matches.
        var modelUnitPhotos = (await _database.ProjectMediaFiles
            .AsNoTracking()
            .Where(file => file.RealEstateProjectId == _projectId
                && file.PropertyUnitId == null
                && file.Category == ProjectMediaCategory.ModelUnitPhoto
                && file.PropertyType == _propertyType
                && (file.Phase == "Projektweit" || (_projectPhase != string.Empty && file.Phase == _projectPhase))
                && file.IsAssignmentConfirmed)
            .OrderBy(file => file.Phase)
            .ThenBy(file => file.OriginalFileName)
            .ToListAsync())
            .Select(file => CreateListItem(
                file.Id,
                file.OriginalFileName,
                ProjectMediaLibraryWindow.CategoryText(file.Category),
                $"{DisplayOrDash(file.Phase)} · {ProjectMediaLibraryWindow.PropertyTypeText(_propertyType)} · {Syvania.Client.Localization.UiTranslator.Text("Beispielbilder")}",
                Syvania.Client.Localization.UiTranslator.Text("Freigegebene Projektmedien"),
                file.FileSizeBytes,
                file.CreatedAtUtc,
                file.IsCoverImage,
                ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath),
                GalleryKind.Photo,
                null,
                FileSourceKind.ModelUnitPhoto))
            .ToList();
        unitFiles.AddRange(modelUnitPhotos);

        // The database narrows the rows to confirmed project-level layouts, and the unit-number
        // match against SourceRelativePath then runs on the loaded rows. Project floor plans also
        // match by property type alone. Every match is shown as a floor plan of kind Plan,
        // whatever its own category.
        var layoutFiles = (await _database.ProjectMediaFiles
            .AsNoTracking()
            .Where(file => file.RealEstateProjectId == _projectId
                && file.PropertyUnitId == null
                && file.IsAssignmentConfirmed
                && (file.Category == ProjectMediaCategory.ModelUnitPhoto
                    || file.Category == ProjectMediaCategory.ProjectFloorPlans
                    || file.Category == ProjectMediaCategory.FloorPlan))
            .OrderBy(file => file.OriginalFileName)
            .ToListAsync())
            .Where(file => UnitGroupMediaMatcher.MatchesUnit(file.SourceRelativePath, _unitNumber)
                || (file.Category == ProjectMediaCategory.ProjectFloorPlans && file.PropertyType == _propertyType))
            .Select(file => CreateListItem(
                file.Id,
                file.OriginalFileName,
                ProjectMediaLibraryWindow.CategoryText(ProjectMediaCategory.FloorPlan),
                LayoutAssignmentText(file),
                Syvania.Client.Localization.UiTranslator.Text("Freigegebene Projektmedien"),
                file.FileSizeBytes,
                file.CreatedAtUtc,
                file.IsCoverImage,
                ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath),
                GalleryKind.Plan,
                null,
                FileSourceKind.UnitGroupLayout))
            .ToList();
        unitFiles.AddRange(layoutFiles);

        // Server entries are only appended, and any id already listed from the local database is
        // skipped. They have no stored path, so they show no thumbnail; their ServerMediaId lets
        // the file be downloaded when it is needed.
        if (_serverClient is { HasServerSession: true })
        {
            var serverCatalog = await _serverClient.GetCatalogMediaAsync(_projectId, _unitId);
            if (serverCatalog.IsSuccessful && serverCatalog.Payload is not null)
            {
                var knownIds = unitFiles.Select(item => item.Id).ToHashSet();
                foreach (var media in serverCatalog.Payload.Items.Where(item => !knownIds.Contains(item.Id)))
                {
                    var isDirectUnitFile = media.PropertyUnitId == _unitId;
                    unitFiles.Add(CreateListItem(
                        media.Id,
                        media.FileName,
                        ProjectMediaLibraryWindow.CategoryText(media.Category),
                        isDirectUnitFile
                            ? Syvania.Client.Localization.UiTranslator.Text("Dieser Einheit zugeordnet")
                            : Syvania.Client.Localization.UiTranslator.Text("Projektebene"),
                        Syvania.Client.Localization.UiTranslator.Text("Vom Server freigegeben"),
                        media.FileSizeBytes,
                        media.CapturedAtUtc ?? serverCatalog.Payload.ServerTimeUtc.UtcDateTime,
                        media.IsCoverImage,
                        string.Empty,
                        GalleryKindFor(media.Category),
                        null,
                        FileSourceKind.ServerCatalog,
                        media.Id));
                }
            }
        }

        // The counters are taken over all items, not the filtered view, so they do not change
        // while searching.
        _allItems = unitFiles;
        TotalCountText.Text = _allItems.Count.ToString("N0");
        PhotoCountText.Text = _allItems.Count(item => item.Kind == GalleryKind.Photo).ToString("N0");
        PlanCountText.Text = _allItems.Count(item => item.Kind == GalleryKind.Plan).ToString("N0");
        DocumentCountText.Text = _allItems.Count(item => item.Kind == GalleryKind.Document).ToString("N0");

        ApplyFilter(selectedId);
    }

    /// <summary>
    /// Wraps one source row as a display item. The thumbnail is decoded synchronously at 160 px
    /// width. When it cannot be loaded, which includes an empty path, the placeholder is shown
    /// instead, because the two visibilities are always opposite.
    /// </summary>
    private FileListItem CreateListItem(
        Guid id,
        string fileName,
        string categoryText,
        string assignmentText,
        string releaseText,
        long fileSizeBytes,
        DateTime createdAtUtc,
        bool isCoverImage,
        string storedPath,
        GalleryKind kind,
        PropertyFileCategory? category,
        FileSourceKind sourceKind,
        Guid? serverMediaId = null)
    {
        var thumbnail = LoadBitmap(storedPath, 160);

        return new FileListItem(
            id,
            fileName,
            categoryText,
            assignmentText,
            releaseText,
            FormatSize(fileSizeBytes),
            createdAtUtc.ToLocalTime().ToString("g"),
            isCoverImage,
            storedPath,
            category,
            sourceKind,
            kind,
            FileTypeLabel(fileName),
            thumbnail,
            thumbnail is null ? Visibility.Collapsed : Visibility.Visible,
            thumbnail is null ? Visibility.Visible : Visibility.Collapsed,
            serverMediaId);
    }

    /// <summary>
    /// Applies the kind filter and a trimmed, culture-aware, case-insensitive search over file
    /// name, category text and assignment text; an empty search matches everything. The filter and
    /// search handlers pass no id, so after typing the first visible item gets selected.
    /// </summary>
    private void ApplyFilter(Guid? preferredSelectionId = null)
    {
        var selectedKind = (ViewFilterComboBox.SelectedItem as ViewFilterOption)?.Kind ?? GalleryKind.All;
        var search = SearchTextBox.Text.Trim();

        var filteredItems = _allItems
            .Where(item => selectedKind == GalleryKind.All || item.Kind == selectedKind)
            .Where(item => search.Length == 0
                || item.FileName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || item.CategoryText.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || item.AssignmentText.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        FilesList.ItemsSource = filteredItems;
        EmptyStatePanel.Visibility = filteredItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Tells "no files at all" apart from "nothing matches the filter" by checking the
        // unfiltered list.
        EmptyStateDescriptionText.Text = _allItems.Count == 0
            ? Syvania.Client.Localization.UiTranslator.Text("Zu dieser Immobilie wurden noch keine Fotos, Pläne oder Dokumente hinterlegt.")
            : Syvania.Client.Localization.UiTranslator.Text("Für den aktuellen Filter wurden keine Dateien gefunden.");

        var selectedItem = preferredSelectionId.HasValue
            ? filteredItems.FirstOrDefault(item => item.Id == preferredSelectionId.Value)
            : null;
        // Falls back to the first item when the preferred one is filtered out.
        FilesList.SelectedItem = selectedItem ?? filteredItems.FirstOrDefault();

        if (FilesList.SelectedItem is not null)
        {
            FilesList.ScrollIntoView(FilesList.SelectedItem);
        }
        else
        {
            ShowNoSelection();
        }
    }

    /// <summary>
    /// Picks the first source that has text: the recognition summary, then the unit group shown by
    /// the matcher, then the property type, and otherwise a generic project floor plan label.
    /// </summary>
    private string LayoutAssignmentText(ProjectMediaFile file)
    {
        if (!string.IsNullOrWhiteSpace(file.RecognitionSummary))
        {
            return file.RecognitionSummary;
        }

        var groupNumber = UnitGroupMediaMatcher.DisplayText(file.SourceRelativePath);
        if (!string.IsNullOrWhiteSpace(groupNumber))
        {
            return $"{Syvania.Client.Localization.UiTranslator.Text("Einheitengruppe")} {groupNumber}";
        }

        return file.PropertyType.HasValue
            ? Syvania.Client.Localization.UiTranslator.Text("Immobilientyp") + " " + ProjectMediaLibraryWindow.PropertyTypeText(file.PropertyType.Value)
            : Syvania.Client.Localization.UiTranslator.Text("Projekt-Grundriss");
    }

    /// <summary>
    /// Copies each chosen file into the unit's folder and adds one PropertyFile row per file, all
    /// with the selected category. Everything is saved in one SaveChangesAsync call, and the list
    /// is reloaded only when the save succeeds.
    /// </summary>
    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly || CategoryComboBox.SelectedItem is not CategoryOption category)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = Syvania.Client.Localization.UiTranslator.Text("Fotos, Pläne oder Dokumente auswählen"),
            Filter = Syvania.Client.Localization.UiTranslator.Text("Unterstützte Dateien|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.pdf;*.doc;*.docx;*.xls;*.xlsx|Alle Dateien|*.*"),
            Multiselect = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Files go into a per-unit folder; CreateDirectory does nothing if the folder already
        // exists.
        var target = GetStorageFolder();
        Directory.CreateDirectory(target);

        var added = new List<PropertyFile>();
        try
        {
            foreach (var sourcePath in dialog.FileNames)
            {
                var info = new FileInfo(sourcePath);
                // A fresh GUID name with the lowercased extension means two files never collide,
                // so overwrite:false does not trip. For example, "Plan.PDF" is stored under a
                // 32-hex-digit name ending in ".pdf".
                var storedName = $"{Guid.NewGuid():N}{info.Extension.ToLowerInvariant()}";
                var targetPath = Path.Combine(target, storedName);
                // Each file is copied before its row is added.
                File.Copy(sourcePath, targetPath, overwrite: false);

                // The path stored in the row is the full path built here, and the size is read
                // from the source file at the time of adding.
                added.Add(_database.PropertyFiles.Add(new PropertyFile
                {
                    PropertyUnitId = _unitId,
                    Category = category.Value,
                    OriginalFileName = info.Name,
                    StoredFilePath = targetPath,
                    ContentType = ContentType(info.Extension),
                    FileSizeBytes = info.Length
                }).Entity);
            }

            await _database.SaveChangesAsync();
        }
        catch
        {
            // A failed copy or save takes back the whole selection: its rows leave the shared
            // context, so no later save stores them, and its copies are removed.
            foreach (var file in added)
            {
                // The list holds only files whose copy succeeded, so the file whose copy threw has
                // no row to detach.
                _database.Entry(file).State = EntityState.Detached;
                File.Delete(file.StoredFilePath);
            }
            // Rethrowing from an async void handler passes the exception to the dispatcher after
            // the cleanup.
            throw;
        }
        await LoadFilesAsync();
    }

    private async void FilesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedFileAsync();
    }

    /// <summary>
    /// Cover is offered only for a direct photo that is not already the cover, and delete only for
    /// direct files. The preview width is 1100 px.
    /// </summary>
    private async void FilesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (FilesList.SelectedItem is not FileListItem item)
        {
            ShowNoSelection();
            return;
        }

        var isDirectPropertyFile = item.SourceKind == FileSourceKind.PropertyFile;
        var isPhoto = isDirectPropertyFile && item.Category == PropertyFileCategory.Photo;

        OpenFileButton.IsEnabled = true;
        CoverButton.IsEnabled = !_readOnly && isPhoto && !item.IsCoverImage;
        DeleteButton.IsEnabled = !_readOnly && isDirectPropertyFile;
        CoverBadge.Visibility = item.IsCoverImage ? Visibility.Visible : Visibility.Collapsed;
        ModelUnitNotice.Visibility = isDirectPropertyFile ? Visibility.Collapsed : Visibility.Visible;
        SelectedFileNameText.Text = item.FileName;
        SelectedDetailsText.Text = $"{Syvania.Client.Localization.UiTranslator.Text("Kategorie")}: {item.CategoryText} · {Syvania.Client.Localization.UiTranslator.Text("Zuordnung")}: {item.AssignmentText}\n{Syvania.Client.Localization.UiTranslator.Text("Freigabe")}: {item.ReleaseText} · {item.SizeText} · {item.CreatedText}";

        // A server item that is not an image is never downloaded just for the preview.
        var canPreviewAsImage = IsImage(item.FileName);
        var path = item.ServerMediaId.HasValue && !canPreviewAsImage
            ? string.Empty
            : await ResolveLocalPathAsync(item);

        // A download can take time; if the selection moved on meanwhile, this result is dropped so
        // it cannot overwrite the newer preview.
        if (FilesList.SelectedItem is not FileListItem currentItem || currentItem.Id != item.Id)
        {
            return;
        }

        PreviewImage.Source = LoadBitmap(path, 1100);
        PreviewTypeText.Text = item.FileTypeLabel;

        if (PreviewImage.Source is not null)
        {
            PreviewPlaceholderPanel.Visibility = Visibility.Collapsed;
            PreviewImage.Visibility = Visibility.Visible;
        }
        else
        {
            PreviewImage.Visibility = Visibility.Collapsed;
            PreviewPlaceholderPanel.Visibility = Visibility.Visible;
            // An image path that exists but failed to decode gets the generic no-preview text. A
            // missing image gets a server or local message, depending on where the item came from.
            PreviewPlaceholderText.Text = !canPreviewAsImage
                ? Syvania.Client.Localization.UiTranslator.Text("Für diesen Dateityp ist keine Vorschau verfügbar. Mit Öffnen wird die Datei in der passenden Anwendung angezeigt.")
                : File.Exists(path)
                    ? Syvania.Client.Localization.UiTranslator.Text("Für diesen Dateityp ist keine Vorschau verfügbar. Mit Öffnen wird die Datei in der passenden Anwendung angezeigt.")
                    : item.ServerMediaId.HasValue
                        ? Syvania.Client.Localization.UiTranslator.Text("Die Serverdatei konnte nicht geladen werden.")
                        : Syvania.Client.Localization.UiTranslator.Text("Die gespeicherte Datei wurde nicht gefunden.");
        }
    }

    /// <summary>
    /// Resets the preview pane and disables all actions. "DATEI" is the same fallback label that
    /// FileTypeLabel uses.
    /// </summary>
    private void ShowNoSelection()
    {
        OpenFileButton.IsEnabled = false;
        CoverButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        CoverBadge.Visibility = Visibility.Collapsed;
        ModelUnitNotice.Visibility = Visibility.Collapsed;
        PreviewImage.Source = null;
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewPlaceholderPanel.Visibility = Visibility.Visible;
        PreviewTypeText.Text = "DATEI";
        PreviewPlaceholderText.Text = Syvania.Client.Localization.UiTranslator.Text("Datei auswählen, um Details anzuzeigen.");
        SelectedFileNameText.Text = Syvania.Client.Localization.UiTranslator.Text("Keine Datei ausgewählt");
        SelectedDetailsText.Text = string.Empty;
    }

    private void ViewFilterComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private async void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedFileAsync();
    }

    /// <summary>
    /// Server items are downloaded again on each open. An empty path fails File.Exists and shows
    /// the missing-file message. UseShellExecute hands the file to the application associated with
    /// its type.
    /// </summary>
    private async Task OpenSelectedFileAsync()
    {
        if (FilesList.SelectedItem is not FileListItem item)
        {
            return;
        }

        var path = await ResolveLocalPathAsync(item);
        if (!File.Exists(path))
        {
            MessageBox.Show(Syvania.Client.Localization.UiTranslator.Text("Die gespeicherte Datei wurde nicht gefunden."), Syvania.Client.Localization.UiTranslator.Text("Datei fehlt"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Local items return their already-resolved stored path. Server items are downloaded through
    /// the client, and any failure, or having no client, yields an empty string.
    /// </summary>
    private async Task<string> ResolveLocalPathAsync(FileListItem item)
    {
        if (!item.ServerMediaId.HasValue)
        {
            return item.StoredPath;
        }

        if (_serverClient is null)
        {
            return string.Empty;
        }

        var download = await _serverClient.DownloadCatalogMediaAsync(item.ServerMediaId.Value, item.FileName);
        return download.IsSuccessful ? download.Payload ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Marks only direct unit photos, so cover flags on project media are left untouched. The guard
    /// repeats the button rule.
    /// </summary>
    private async void SetCover_Click(object sender, RoutedEventArgs e)
    {
        if (FilesList.SelectedItem is not FileListItem item || item.SourceKind != FileSourceKind.PropertyFile || item.Category != PropertyFileCategory.Photo)
        {
            MessageBox.Show(Syvania.Client.Localization.UiTranslator.Text("Als Titelbild kann nur ein Foto verwendet werden."));
            return;
        }

        // Loads every direct file of the unit with tracking. The selected file becomes the only
        // cover, every other file has the flag cleared, and each row gets a new UpdatedAtUtc.
        var files = await _database.PropertyFiles.Where(file => file.PropertyUnitId == _unitId).ToListAsync();
        foreach (var file in files)
        {
            file.IsCoverImage = file.Id == item.Id;
            file.UpdatedAtUtc = DateTime.UtcNow;
        }

        await _database.SaveChangesAsync();
        // Reloading with the item id keeps the same file selected.
        await LoadFilesAsync(item.Id);
    }

    /// <summary>
    /// Deletes only direct unit files; project media shows a notice instead. The row is removed and
    /// saved before the file on disk is touched.
    /// </summary>
    private async void DeleteFile_Click(object sender, RoutedEventArgs e)
    {
        if (FilesList.SelectedItem is not FileListItem item)
        {
            return;
        }

        if (item.SourceKind != FileSourceKind.PropertyFile)
        {
            MessageBox.Show(
                Syvania.Client.Localization.UiTranslator.Text("Projektmedien werden zentral in der Projektmediathek verwaltet."),
                Syvania.Client.Localization.UiTranslator.Text("Projektdatei"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var answer = MessageBox.Show(
            string.Format(Syvania.Client.Localization.UiTranslator.Text("Soll „{0}“ wirklich entfernt werden?"), item.FileName),
            Syvania.Client.Localization.UiTranslator.Text("Datei entfernen"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // Reads the tracked entity again; if another change already removed it, nothing happens.
        var file = await _database.PropertyFiles.SingleOrDefaultAsync(value => value.Id == item.Id);
        if (file is null)
        {
            return;
        }

        _database.PropertyFiles.Remove(file);
        await _database.SaveChangesAsync();

        // The stored path goes through the same resolution used when listing. Disk or access
        // errors here are ignored once the row is gone.
        var path = ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath);
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        await LoadFilesAsync();
    }

    /// <summary>
    /// The folder name is the unit id in "N" format: 32 hex digits without hyphens.
    /// </summary>
    private string GetStorageFolder()
    {
        return Path.Combine(ApplicationPaths.FilesFolder, _unitId.ToString("N"));
    }

    /// <summary>
    /// Any category without its own label, including values added later, falls back to "Dokument";
    /// the German key is then translated.
    /// </summary>
    private static string CategoryText(PropertyFileCategory category)
    {
        return Syvania.Client.Localization.UiTranslator.Text(category switch
        {
            PropertyFileCategory.Photo => "Foto",
            PropertyFileCategory.FloorPlan => "Grundriss / Bauplan",
            PropertyFileCategory.Expose => "Exposé",
            PropertyFileCategory.PriceList => "Preisliste",
            _ => "Dokument"
        });
    }

    /// <summary>
    /// Matches the lowercased extension, so ".JPG" gives image/jpeg; anything unlisted is stored as
    /// application/octet-stream.
    /// </summary>
    private static string ContentType(string extension)
    {
        return extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".pdf" => "application/pdf",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Renders and photo categories count as Photo, both floor-plan categories as Plan, and
    /// everything else as Document.
    /// </summary>
    private static GalleryKind GalleryKindFor(ProjectMediaCategory category)
    {
        return category switch
        {
            ProjectMediaCategory.MarketingRender or ProjectMediaCategory.ConstructionProgress or ProjectMediaCategory.UnitPhoto or ProjectMediaCategory.ModelUnitPhoto => GalleryKind.Photo,
            ProjectMediaCategory.FloorPlan or ProjectMediaCategory.ProjectFloorPlans => GalleryKind.Plan,
            _ => GalleryKind.Document
        };
    }

    /// <summary>
    /// Returns null for missing or non-image files and for decode or access errors, and callers
    /// then show a placeholder. OnLoad reads the whole stream before it is disposed.
    /// DecodePixelWidth decodes at reduced size and keeps the aspect ratio. Freeze makes the bitmap
    /// immutable. FileShare.ReadWrite lets the file be read while another process has it open for
    /// writing.
    /// </summary>
    private static ImageSource? LoadBitmap(string path, int decodePixelWidth)
    {
        if (!File.Exists(path) || !IsImage(path))
        {
            return null;
        }

        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.DecodePixelWidth = decodePixelWidth;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            NotSupportedException or
            InvalidOperationException or
            FileFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Also accepts .tif and .tiff, which the add dialog's supported-files filter does not list.
    /// </summary>
    private static bool IsImage(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".webp" or ".tif" or ".tiff";
    }

    /// <summary>
    /// "report.docx" gives "DOCX"; a name with no extension, or one longer than five characters,
    /// gives "DATEI".
    /// </summary>
    private static string FileTypeLabel(string fileName)
    {
        var extension = Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();
        return extension.Length is > 0 and <= 5 ? extension : "DATEI";
    }

    /// <summary>
    /// Uses 1024-based steps with the current culture's number format. For example, 1,572,864 bytes
    /// give "1.5 MB". Anything under 1 KB, including 0, shows as "1 KB" because of Math.Max.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        return bytes >= 1024L * 1024L * 1024L
            ? $"{bytes / 1024d / 1024d / 1024d:0.0} GB"
            : bytes >= 1024L * 1024L
                ? $"{bytes / 1024d / 1024d:0.0} MB"
                : $"{Math.Max(1, bytes / 1024d):0} KB";
    }

    private static string DisplayOrDash(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "–" : value;
    }

    /// <summary>
    /// Pairs each category with its translated label for the category picker; AddFiles_Click reads
    /// Value.
    /// </summary>
    private sealed record CategoryOption(PropertyFileCategory Value, string Label);
    private sealed record ViewFilterOption(GalleryKind Kind, string Label)
    {
        /// <summary>
        /// Lets the filter combo box show the translated label without a template.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Only PropertyFile items can be deleted or made the cover; ServerCatalog items are the only
    /// ones given a ServerMediaId.
    /// </summary>
    private enum FileSourceKind
    {
        PropertyFile,
        AssignedProjectMedia,
        ModelUnitPhoto,
        UnitGroupLayout,
        ServerCatalog
    }

    /// <summary>
    /// An immutable snapshot for display. The sizes, dates and thumbnail are formatted and decoded
    /// once, when the item is created.
    /// </summary>
    private sealed record FileListItem(
        Guid Id,
        string FileName,
        string CategoryText,
        string AssignmentText,
        string ReleaseText,
        string SizeText,
        string CreatedText,
        bool IsCoverImage,
        string StoredPath,
        PropertyFileCategory? Category,
        FileSourceKind SourceKind,
        GalleryKind Kind,
        string FileTypeLabel,
        ImageSource? Thumbnail,
        Visibility ThumbnailVisibility,
        Visibility PlaceholderVisibility,
        Guid? ServerMediaId);

    /// <summary>
    /// All is used only as a filter value; no item is ever given that kind.
    /// </summary>
    private enum GalleryKind
    {
        All,
        Photo,
        Plan,
        Document
    }
}
