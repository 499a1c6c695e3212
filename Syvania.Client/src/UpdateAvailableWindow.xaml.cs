/*
 * Shows an available Windows update with its release notes and lets the user download and install
 * it. When the caller allows internal notes, it also loads paged internal release history once the
 * window is shown. One cancellation source is shared by that loading and by the download, and
 * closing the window cancels both. A successful download starts the installer and shuts the
 * application down.
 */
using System.Windows;
using Syvania.Client.Infrastructure;
using Syvania.Shared.Updates;

namespace Syvania.Client;

public partial class UpdateAvailableWindow : Window
{
    private readonly WindowsUpdateService _updateService;
    private readonly WindowsReleaseManifest _release;
    private readonly bool _allowInternalNotes;
    /// <summary>
    /// Cancelled when the window closes, stopping any pending note request or download.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    public UpdateAvailableWindow(WindowsUpdateService updateService, WindowsReleaseManifest release, bool allowInternalNotes = false)
    {
        _updateService = updateService;
        _release = release;
        _allowInternalNotes = allowInternalNotes;
        InitializeComponent();

        VersionSummaryText.Text =
            string.Format(T("Installiert: {0} · Verfügbar: {1}"), ProductVersion.Current, release.Version);
        // Falls back to a single generic note when the release lists none.
        ReleaseNotesList.ItemsSource = release.ReleaseNotes.Count > 0
            ? release.ReleaseNotes
            : [T("Stabilitäts- und Funktionsverbesserungen")];
        ApplyLanguage();

        Closed += (_, _) => _cancellation.Cancel();
        Loaded += async (_, _) => await LoadInternalNotesAsync();
    }

    /// <summary>
    /// Collects internal notes page by page, at most 20 pages, and reveals the panel only if at
    /// least one note was found.
    /// </summary>
    private async Task LoadInternalNotesAsync()
    {
        if (!_allowInternalNotes)
            return;

        var notes = new List<string>();
        for (var page = 1; page <= 20; page++)
        {
            InternalReleaseNotesPage result;
            try
            {
                result = await _updateService.GetInternalReleaseNotesAsync(
                    page: page,
                    pageSize: InternalReleaseNotesPage.MaximumPageSize,
                    releaseChannel: _release.Channel,
                    cancellationToken: _cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation means the window closed, so nothing is shown.
                return;
            }
            catch
            {
                // Other request failures stop paging but keep notes already gathered.
                break;
            }

            // Stops at an empty page or at the page holding the offered version itself.
            if (result.Entries.Count == 0 || result.Entries.Any(entry => entry.Version == _release.Version))
                break;

            var entries = result.Entries.Where(entry => entry.Version != _release.Version).ToArray();
            notes.AddRange(entries.SelectMany(entry => entry.Notes));

            // Stops once all entries are covered; with Total three times the page size, page 3
            // ends the loop.
            if (entries.Length == 0 || page * InternalReleaseNotesPage.MaximumPageSize >= result.Total)
                break;
        }

        if (notes.Count == 0)
            return;

        InternalNotesHeading.Text = T("Interner Versionsverlauf");
        // Removes notes repeated across versions, ignoring case.
        InternalNotesList.ItemsSource = notes.Distinct(StringComparer.CurrentCultureIgnoreCase);
        InternalNotesPanel.Visibility = Visibility.Visible;
    }

    private void ApplyLanguage()
    {
        Title = T("Syvania aktualisieren");
        TitleText.Text = T("Eine neue Syvania-Version ist verfügbar");
        SecurityText.Text = T("Der Installer wird vom offiziellen Syvania-Server geladen und vor dem Start mit SHA-256 geprüft.");
        ChangesTitleText.Text = T("Das ist neu");
        LaterButton.Content = T("Später");
        InstallButton.Content = T("Herunterladen und installieren");
    }

    /// <summary>
    /// Looks up the German source text in the translator for the main window's current language.
    /// </summary>
    private string T(string source) => Localization.UiTranslator.Text(source, MainWindow.CurrentLanguageCode);

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons are disabled so the download cannot be started twice or the dialog
        // dismissed mid-download.
        InstallButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        DownloadProgressBar.Visibility = Visibility.Visible;
        StatusText.Text = T("Update wird sicher heruntergeladen …");

        try
        {
            // Progress created on the UI thread reports back on it, so the bar and text can be
            // updated directly.
            var progress = new Progress<int>(value =>
            {
                DownloadProgressBar.Value = value;
                StatusText.Text = string.Format(T("Update wird heruntergeladen: {0} %"), value);
            });

            var installerPath = await _updateService.DownloadAsync(_release, progress, _cancellation.Token);
            StatusText.Text = T("Prüfung erfolgreich. Die Installation wird gestartet …");
            WindowsUpdateService.StartInstaller(installerPath);
            System.Windows.Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            // Buttons stay disabled because cancellation comes from closing the window.
            StatusText.Text = T("Der Download wurde abgebrochen.");
        }
        catch (Exception exception)
        {
            // Buttons are re-enabled so the user can retry or postpone after a failure.
            InstallButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
            StatusText.Text = T("Das Update konnte nicht installiert werden.") + Environment.NewLine + exception.Message;
        }
    }
}
