/*
 * Saves the local database to a backup file or restores it from one, through a BackupService built
 * on the context passed in. Both actions follow the same order: pick a file, confirm if restoring,
 * lock the buttons, await the service, then report in the status line and a message box. The
 * finally block unlocks the buttons again and keeps the result text. A successful restore ends the
 * application.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class BackupWindow : Window
{
    private readonly BackupService _backupService;

    public BackupWindow(ImmobilienDbContext database)
    {
        // One service per window, tied to the context given by the caller.
        _backupService = new BackupService(database);
        InitializeComponent();
        UiTranslator.Apply(this);
    }

    private async void CreateBackup_Click(object sender, RoutedEventArgs e)
    {
        // The default name carries the local date and time down to the minute, so backups made in
        // different minutes do not collide.
        var dialog = new SaveFileDialog
        {
            Title = UiTranslator.Text("Syvania-Sicherung speichern"),
            Filter = UiTranslator.Text("Syvania-Sicherung (*.syvania-backup)|*.syvania-backup"),
            DefaultExt = ".syvania-backup",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = $"Syvania-Sicherung-{DateTime.Now:yyyy-MM-dd-HHmm}"
        };
        // ShowDialog returns a nullable bool; cancelling or closing yields false or null, and both
        // abort.
        if (dialog.ShowDialog(this) != true)
            return;

        // Buttons are disabled before the await, so a second click cannot start another operation
        // while this one runs.
        SetBusy(true, UiTranslator.Text("Sicherung wird erstellt …"));
        try
        {
            await _backupService.CreateAsync(dialog.FileName);
            StatusText.Text = UiTranslator.Text("Sicherung erfolgreich erstellt:") + " " + dialog.FileName;
            MessageBox.Show(UiTranslator.Text("Die Syvania-Sicherung wurde erfolgreich erstellt."), UiTranslator.Text("Datensicherung"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            StatusText.Text = UiTranslator.Text("Sicherung fehlgeschlagen");
            MessageBox.Show(UiTranslator.Text("Die Sicherung konnte nicht erstellt werden.") + "\n\n" + exception.Message, UiTranslator.Text("Datensicherung"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false, StatusText.Text); }
    }

    private async void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        // The filter has a second all-files entry so that files without the backup extension can
        // still be chosen.
        var dialog = new OpenFileDialog
        {
            Title = UiTranslator.Text("Syvania-Sicherung auswählen"),
            Filter = UiTranslator.Text("Syvania-Sicherungen (*.syvania-backup)|*.syvania-backup|Ältere Sicherungen (*.*)|*.*"),
            DefaultExt = ".syvania-backup",
            Multiselect = false,
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true)
            return;

        var confirmation = MessageBox.Show(
            UiTranslator.Text("Die aktuellen lokalen Daten werden durch die ausgewählte Sicherung ersetzt. Fortfahren?"),
            UiTranslator.Text("Sicherung wiederherstellen"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Only an explicit Yes goes on; No or closing the box leaves the data untouched.
        if (confirmation != MessageBoxResult.Yes)
            return;

        SetBusy(true, UiTranslator.Text("Sicherung wird geprüft und wiederhergestellt …"));
        try
        {
            // The returned value is shown to the user as the location of the automatic safety
            // copy.
            var safetyCopy = await _backupService.RestoreAsync(dialog.FileName);
            MessageBox.Show(
                UiTranslator.Text("Die Sicherung wurde wiederhergestellt. Syvania wird jetzt beendet und muss neu gestartet werden.") + "\n\n" +
                UiTranslator.Text("Automatische Sicherheitskopie:") + "\n" + safetyCopy,
                UiTranslator.Text("Datensicherung"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // The application is shut down right after a successful restore, and the message tells
            // the user to start it again.
            Application.Current.Shutdown();
        }
        catch (InvalidDataException exception)
        {
            // An invalid-data exception has its own message passed through the translator as the
            // whole text, while other exceptions below add their raw message after a generic
            // translated sentence.
            StatusText.Text = UiTranslator.Text("Wiederherstellung fehlgeschlagen");
            MessageBox.Show(UiTranslator.Text(exception.Message), UiTranslator.Text("Ungültige Sicherung"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception exception)
        {
            StatusText.Text = UiTranslator.Text("Wiederherstellung fehlgeschlagen");
            MessageBox.Show(UiTranslator.Text("Die Sicherung konnte nicht wiederhergestellt werden.") + "\n\n" + exception.Message, UiTranslator.Text("Datensicherung"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false, StatusText.Text); }
    }

    /// <summary>
    /// Callers pass the current status text when leaving the busy state, so the result message
    /// stays visible once the buttons are enabled again.
    /// </summary>
    private void SetBusy(bool isBusy, string status)
    {
        CreateBackupButton.IsEnabled = !isBusy;
        RestoreBackupButton.IsEnabled = !isBusy;
        StatusText.Text = status;
        // Setting null clears the wait cursor so the window goes back to its normal cursor.
        Cursor = isBusy ? Cursors.Wait : null;
    }
}
