/*
 * Lets a user list, add, open and delete the documents stored for one customer of one company.
 * Rows live in the shared database context and the file copies sit in a per-customer folder under
 * the application's files folder. When the window loads, it reads the customer's current address
 * and then builds the list. That list also drives the passport and address status lines. Adding
 * copies the picked files first and saves all their rows at once. Deleting saves the row removal
 * before it removes the file from disk. A read-only flag hides the add and delete controls and
 * makes both handlers return early.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class CustomerFilesWindow : Window
{
    /// <summary>
    /// Shared with the caller, so entities added here stay tracked in it until saved or detached.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly Guid _customerId;
    private readonly bool _readOnly;
    /// <summary>
    /// Filled by InitializeWindow before the first LoadFilesAsync, so the address status is
    /// computed from the loaded customer rather than from this empty default.
    /// </summary>
    private string _currentAddress = string.Empty;
    public CustomerFilesWindow(ImmobilienDbContext database, Guid companyId, Guid customerId, bool readOnly)
    {
        _database = database;
        _companyId = companyId;
        _customerId = customerId;
        _readOnly = readOnly;
        InitializeComponent();
        ConfigureCategories();
        AddPanel.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        DeleteButton.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        Loaded += InitializeWindow;
    }
    private void ConfigureCategories()
    {
        // AddressProof is left out, so new files cannot be filed under it, while existing rows of
        // that category still get their label through CategoryText.
        var categories = Enum.GetValues<CustomerFileCategory>()
            .Where(value => value != CustomerFileCategory.AddressProof)
            .Select(value => new CategoryOption(value, CategoryText(value)))
            .ToList();
        CategoryComboBox.ItemsSource = categories;
        CategoryComboBox.SelectedItem = categories.FirstOrDefault();
    }
    private async void InitializeWindow(object sender, RoutedEventArgs e)
    {
        // SingleAsync throws if no profile matches both the customer and the company, so the
        // window cannot load a customer of another company.
        var customer = await _database.CustomerProfiles.AsNoTracking()
            .SingleAsync(profile => profile.Id == _customerId && profile.CompanyId == _companyId);
        _currentAddress = customer.CurrentAddress;
        SubtitleText.Text = $"{customer.FullName} · PDF, {UiTranslator.Text("Bild")} oder Office-Datei";
        await LoadFilesAsync();
    }
    private async Task LoadFilesAsync()
    {
        // Sorted by the category's enum value and then by file name, so files of one category
        // appear together.
        var files = await _database.CustomerFiles.AsNoTracking()
            .Where(file => file.CustomerProfileId == _customerId)
            .OrderBy(file => file.Category)
            .ThenBy(file => file.OriginalFileName)
            .ToListAsync();
        FilesGrid.ItemsSource = files.Select(file => new FileListItem(
            file.Id,
            file.OriginalFileName,
            CategoryText(file.Category),
            FormatSize(file.FileSizeBytes),
            file.CreatedAtUtc.ToLocalTime().ToString("g"),
            ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath))).ToList();
        // Passport status is taken from the loaded rows, so it changes after each add or delete
        // once the list is reloaded.
        var hasPassport = files.Any(file => file.Category == CustomerFileCategory.PassportCopy);
        var hasAddress = !string.IsNullOrWhiteSpace(_currentAddress);
        PassportStatusText.Text = hasPassport
            ? UiTranslator.Text("Passkopie vorhanden")
            : UiTranslator.Text("Passkopie fehlt");
        PassportStatusText.Foreground = hasPassport ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.DarkOrange;
        AddressStatusText.Text = hasAddress ? UiTranslator.Text("Aktuelle Adresse angegeben") : UiTranslator.Text("Aktuelle Adresse fehlt");
        AddressStatusText.Foreground = hasAddress ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.DarkOrange;
    }
    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly || CategoryComboBox.SelectedItem is not CategoryOption selectedCategory)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = UiTranslator.Text("Kundendokumente auswählen"),
            Filter = "Dokumente und Bilder|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.doc;*.docx;*.xls;*.xlsx|Alle Dateien|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Folder name is the customer id in "N" format, so each customer gets a separate folder
        // under Customers.
        var folder = GetStorageFolder();
        Directory.CreateDirectory(folder);
        var added = new List<CustomerFile>();
        try
        {
            foreach (var sourcePath in dialog.FileNames)
            {
                var source = new FileInfo(sourcePath);
                // Each copy gets a new GUID name plus the lower-cased extension, so two picked
                // files named the same do not collide, and overwrite false makes File.Copy throw
                // instead of replacing an existing file.
                var destination = Path.Combine(folder, $"{Guid.NewGuid():N}{source.Extension.ToLowerInvariant()}");
                File.Copy(sourcePath, destination, false);
                // Add only tracks the row; nothing reaches the database until the SaveChangesAsync
                // after the loop.
                added.Add(_database.CustomerFiles.Add(new CustomerFile
                {
                    CustomerProfileId = _customerId,
                    Category = selectedCategory.Value,
                    OriginalFileName = source.Name,
                    StoredFilePath = destination,
                    ContentType = ContentType(source.Extension),
                    FileSizeBytes = source.Length
                }).Entity);
            }
            // All picked files are saved in one call after every copy.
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
        await LoadFilesAsync();
    }
    private void FilesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenSelectedFile();
    private void OpenFile_Click(object sender, RoutedEventArgs e) => OpenSelectedFile();
    private void OpenSelectedFile()
    {
        if (FilesGrid.SelectedItem is not FileListItem item)
        {
            return;
        }
        // A row can outlive its file on disk, so existence is checked before the path is handed to
        // the shell.
        if (!File.Exists(item.StoredPath))
        {
            MessageBox.Show(UiTranslator.Text("Die gespeicherte Datei wurde nicht gefunden."), UiTranslator.Text("Datei fehlt"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // UseShellExecute lets Windows open the file with the program registered for its
        // extension.
        Process.Start(new ProcessStartInfo(item.StoredPath) { UseShellExecute = true });
    }
    private async void DeleteFile_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly || FilesGrid.SelectedItem is not FileListItem item)
        {
            return;
        }
        if (MessageBox.Show(
                string.Format(UiTranslator.Text("Soll „{0}“ wirklich entfernt werden?"), item.FileName),
                UiTranslator.Text("Dokument entfernen"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // Reloaded with tracking and matched on the customer too, so only a row of this customer
        // can be removed; a row already gone makes the handler return quietly.
        var file = await _database.CustomerFiles.SingleOrDefaultAsync(value => value.Id == item.Id && value.CustomerProfileId == _customerId);
        if (file is null)
        {
            return;
        }
        // Row removal is saved before the disk file is touched, so a failed save leaves both row
        // and file in place.
        _database.CustomerFiles.Remove(file);
        await _database.SaveChangesAsync();
        var path = ApplicationPaths.ResolveStoredFilePath(file.StoredFilePath);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        await LoadFilesAsync();
    }
    private string GetStorageFolder() => Path.Combine(ApplicationPaths.FilesFolder, "Customers", _customerId.ToString("N"));
    private static string CategoryText(CustomerFileCategory category) => UiTranslator.Text(category switch
    {
        CustomerFileCategory.PassportCopy => "Passkopie",
        CustomerFileCategory.AddressProof => "Adressangabe (älterer Eintrag)",
        CustomerFileCategory.Contract => "Vertrag",
        _ => "Sonstiges Dokument"
    });
    /// <summary>
    /// Extensions outside the list, such as those picked through the all-files filter, fall back to
    /// application/octet-stream.
    /// </summary>
    private static string ContentType(string extension) => extension.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream"
    };
    /// <summary>
    /// Sizes under one MiB show whole kilobytes with a floor of 1, e.g. 500 bytes gives 0.49,
    /// raised to "1 KB"; larger sizes show one decimal, e.g. 1,572,864 bytes gives "1.5 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes < 1024 * 1024
        ? $"{Math.Max(1, bytes / 1024.0):0} KB"
        : $"{bytes / 1024.0 / 1024.0:0.0} MB";

    private sealed record CategoryOption(CustomerFileCategory Value, string Label);
    /// <summary>
    /// StoredPath already holds the resolved path, so opening a file needs no second lookup.
    /// </summary>
    private sealed record FileListItem(Guid Id, string FileName, string CategoryText, string SizeText, string CreatedText, string StoredPath);
}
