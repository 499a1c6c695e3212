/*
 * Shows and manages the files attached to one resale offer. The window lists them in a grid,
 * copies chosen files into a per-offer folder and records a row for each, opens a file with its
 * default program, marks one photo as the cover, and deletes a row together with its stored file.
 * All handlers share one injected database context and the offer id, and every completed change
 * reloads the grid through LoadFilesAsync. The constructor fills the category list before it
 * applies a preferred category. The offer header and the first listing load only once the Loaded
 * event fires.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ResaleOfferFilesWindow
{
    /// <summary>
    /// Shared context: rows added here stay tracked until a save or a detach, so every handler's
    /// SaveChangesAsync sees them.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    /// <summary>
    /// Scopes every query, every new row and the storage folder name to a single offer.
    /// </summary>
    private readonly Guid _offerId;

    public ResaleOfferFilesWindow(
        ImmobilienDbContext database,
        Guid offerId,
        bool readOnly,
        PropertyFileCategory? preferredCategory = null)
    {
        _database = database;
        _offerId = offerId;

        InitializeComponent();
        ConfigureCategories();

        // The categories must already be filled by ConfigureCategories for this lookup to find a
        // match. If nothing matches, the selection becomes null and adding does nothing until a
        // category is picked.
        if (preferredCategory is not null)
        {
            CategoryComboBox.SelectedItem = CategoryComboBox.Items.Cast<CategoryOption>()
                .FirstOrDefault(item => item.Value == preferredCategory.Value);
        }

        // Read-only mode hides the add, delete and cover controls, but opening files stays
        // possible.
        AddPanel.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        DeleteButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        CoverButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;

        Loaded += InitializeWindow;
    }

    private void ConfigureCategories()
    {
        // One option per enum value, in declaration order. Index 0 preselects the first value so
        // adding works without a manual choice.
        CategoryComboBox.ItemsSource = Enum.GetValues<PropertyFileCategory>()
            .Select(value => new CategoryOption(value, CategoryText(value)));
        CategoryComboBox.SelectedIndex = 0;
    }

    private async void InitializeWindow(object sender, RoutedEventArgs e)
    {
        // SingleAsync throws if the offer no longer exists. A missing unit leaves the title suffix
        // empty.
        var offer = await _database.PropertyResaleOffers
            .AsNoTracking()
            .Include(item => item.PropertyUnit)
            .SingleAsync(item => item.Id == _offerId);

        Title = UiTranslator.Text("Unterlagen verkaufte Immobilie") + " - " + offer.PropertyUnit?.UnitNumber;
        SubtitleText.Text = string.Format(UiTranslator.Text("Unterlagen für {0}"), offer.PropertyUnit?.UnitNumber);
        await LoadFilesAsync();
    }

    private async Task LoadFilesAsync()
    {
        // Descending on the flag lists the cover file first, then files grouped by category enum
        // order, then sorted by original name.
        var files = await _database.ResaleOfferFiles
            .AsNoTracking()
            .Where(file => file.PropertyResaleOfferId == _offerId)
            .OrderByDescending(file => file.IsCoverImage)
            .ThenBy(file => file.Category)
            .ThenBy(file => file.OriginalFileName)
            .ToListAsync();

        // Each row carries the resolved physical path and the raw category, so opening and the
        // cover check need no further query.
        FilesGrid.ItemsSource = files.Select(file => new FileListItem(
            file.Id,
            file.OriginalFileName,
            CategoryText(file.Category),
            FormatSize(file.FileSizeBytes),
            file.CreatedAtUtc.ToLocalTime().ToString("g"),
            file.IsCoverImage ? UiTranslator.Text("Ja") : string.Empty,
            ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath),
            file.Category)).ToList();
    }

    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        if (CategoryComboBox.SelectedItem is not CategoryOption category)
        {
            return;
        }

        // Ownership proofs are limited to PDF and common image types; other categories also allow
        // office documents or any file.
        var dialog = new OpenFileDialog
        {
            Title = UiTranslator.Text("Fotos, Pläne oder Dokumente auswählen"),
            Filter = category.Value == PropertyFileCategory.OwnershipProof
                ? "Eigentumsnachweis (PDF oder Bild)|*.pdf;*.jpg;*.jpeg;*.png;*.webp"
                : "Unterstützte Dateien|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.pdf;*.doc;*.docx;*.xls;*.xlsx|Alle Dateien|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Every copy lands in one folder per offer, created on demand. CreateDirectory is a no-op
        // if the folder exists.
        var storageFolder = GetStorageFolder();
        Directory.CreateDirectory(storageFolder);

        var added = new List<ResaleOfferFile>();
        try
        {
            foreach (var sourcePath in dialog.FileNames)
            {
                var sourceInfo = new FileInfo(sourcePath);
                // The limit is 15 × 1024 × 1024 = 15,728,640 bytes. A larger proof only triggers a
                // warning and is skipped; the rest of the selection still proceeds.
                if (category.Value == PropertyFileCategory.OwnershipProof && sourceInfo.Length > 15 * 1024 * 1024)
                {
                    MessageBox.Show(UiTranslator.Text("Ein Eigentumsnachweis darf höchstens 15 MB groß sein."),
                        UiTranslator.Text("Datei zu groß"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    continue;
                }

                // A fresh GUID name plus the lowercased extension keeps same-named originals from
                // colliding. The original name is kept in the row instead.
                var storedFileName = $"{Guid.NewGuid():N}{sourceInfo.Extension.ToLowerInvariant()}";
                var storedPath = Path.Combine(storageFolder, storedFileName);
                File.Copy(sourcePath, storedPath, overwrite: false);

                // Rows are only queued here. One SaveChangesAsync after the loop stores the whole
                // selection at once.
                added.Add(_database.ResaleOfferFiles.Add(new ResaleOfferFile
                {
                    PropertyResaleOfferId = _offerId,
                    Category = category.Value,
                    OriginalFileName = sourceInfo.Name,
                    StoredFilePath = storedPath,
                    ContentType = ContentType(sourceInfo.Extension),
                    FileSizeBytes = sourceInfo.Length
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
                _database.Entry(file).State = EntityState.Detached;
                File.Delete(file.StoredFilePath);
            }
            throw;
        }
        // Reached only when the save succeeded, since the catch rethrows.
        await LoadFilesAsync();
    }

    private void FilesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenSelectedFile();
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedFile();
    }

    private void OpenSelectedFile()
    {
        if (FilesGrid.SelectedItem is not FileListItem item)
        {
            return;
        }

        if (!File.Exists(item.StoredPath))
        {
            MessageBox.Show(UiTranslator.Text("Die gespeicherte Datei wurde nicht gefunden."),
                UiTranslator.Text("Datei fehlt"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Shell execution opens the file with whatever program the system associates with its
        // extension.
        Process.Start(new ProcessStartInfo(item.StoredPath) { UseShellExecute = true });
    }

    private async void SetCover_Click(object sender, RoutedEventArgs e)
    {
        // Only a selected photo can become the cover. A missing selection shows the same message.
        if (FilesGrid.SelectedItem is not FileListItem item || item.Category != PropertyFileCategory.Photo)
        {
            MessageBox.Show(UiTranslator.Text("Als Titelbild kann nur ein Foto verwendet werden."));
            return;
        }

        // The query is tracked (no AsNoTracking), so the flag changes below are written by
        // SaveChangesAsync.
        var files = await _database.ResaleOfferFiles
            .Where(file => file.PropertyResaleOfferId == _offerId)
            .ToListAsync();

        foreach (var file in files)
        {
            // Every file of the offer is rewritten, so exactly the selected one ends up flagged
            // and any earlier cover is cleared. Every row's UpdatedAtUtc is stamped, changed or
            // not.
            file.IsCoverImage = file.Id == item.Id;
            file.UpdatedAtUtc = DateTime.UtcNow;
        }

        await _database.SaveChangesAsync();
        await LoadFilesAsync();
    }

    private async void DeleteFile_Click(object sender, RoutedEventArgs e)
    {
        if (FilesGrid.SelectedItem is not FileListItem item)
        {
            return;
        }

        var result = MessageBox.Show(
            UiTranslator.Text("Soll die Datei wirklich entfernt werden?") + "\n\n" + item.FileName,
            UiTranslator.Text("Datei entfernen"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // The row may already be gone, for example removed elsewhere; then nothing is deleted and
        // the grid is not refreshed.
        var file = await _database.ResaleOfferFiles.SingleOrDefaultAsync(value => value.Id == item.Id);
        if (file is null)
        {
            return;
        }

        // The row is removed and saved before the physical file is touched, so a failed save
        // leaves the file in place.
        _database.ResaleOfferFiles.Remove(file);
        await _database.SaveChangesAsync();

        var physicalPath = ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath);
        // A file already missing on disk is tolerated; only the row removal matters.
        if (File.Exists(physicalPath))
        {
            File.Delete(physicalPath);
        }

        await LoadFilesAsync();
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, e.g. "resale-" followed by the bare
    /// GUID.
    /// </summary>
    private string GetStorageFolder() =>
        Path.Combine(ApplicationPaths.FilesFolder, $"resale-{_offerId:N}");

    /// <summary>
    /// Categories not listed fall back to the generic document label.
    /// </summary>
    private static string CategoryText(PropertyFileCategory category) => category switch
    {
        PropertyFileCategory.Photo => UiTranslator.Text("Foto"),
        PropertyFileCategory.FloorPlan => UiTranslator.Text("Grundriss / Bauplan"),
        PropertyFileCategory.Expose => UiTranslator.Text("Exposé"),
        PropertyFileCategory.PriceList => UiTranslator.Text("Preisliste"),
        PropertyFileCategory.OwnershipProof => UiTranslator.Text("Eigentumsnachweis"),
        _ => UiTranslator.Text("Dokument")
    };

    /// <summary>
    /// Matching is case-insensitive through lowercasing. Unknown or empty extensions map to the
    /// generic binary type.
    /// </summary>
    private static string ContentType(string extension) => extension.ToLowerInvariant() switch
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

    /// <summary>
    /// Under 1 MiB shows whole kilobytes with a floor of 1, so 0 or 500 bytes read "1 KB" and 3000
    /// bytes reads "3 KB". From 1 MiB up, one decimal is shown: 5,242,880 bytes reads "5.0 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes < 1024 * 1024
        ? $"{Math.Max(1, bytes / 1024.0):0} KB"
        : $"{bytes / 1024.0 / 1024.0:0.0} MB";

    /// <summary>
    /// Pairs a category value with its translated label for the combo box.
    /// </summary>
    private sealed record CategoryOption(PropertyFileCategory Value, string Label);

    /// <summary>
    /// One grid row with display-ready texts, plus the id, resolved path and category needed by the
    /// open, cover and delete handlers.
    /// </summary>
    private sealed record FileListItem(
        Guid Id,
        string FileName,
        string CategoryText,
        string SizeText,
        string CreatedText,
        string CoverText,
        string StoredPath,
        PropertyFileCategory Category);
}
