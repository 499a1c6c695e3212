/*
 * Lets a user list, create and revoke download access codes through a SyvaniaServerClient.
 * LoadCodesAsync fetches the codes, maps each one through ToListItem into a display record and
 * binds the list to CodesGrid. It runs when the window loads, on refresh, and again after each
 * successful create or revoke. Creation checks the recipient, validity and limit inputs locally
 * before calling the server, then shows the new code in a modal DownloadCodeCreatedWindow. SetBusy
 * disables the controls around every server call, and the revoke button is enabled only while the
 * selected row is usable.
 */
using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;

namespace Syvania.Client;

public partial class DownloadAccessCodesWindow : Window
{
    private readonly SyvaniaServerClient _serverClient;

    public DownloadAccessCodesWindow(SyvaniaServerClient serverClient)
    {
        _serverClient = serverClient;

        InitializeComponent();
        UiTranslator.Apply(this);

        // The first fetch is deferred to Loaded rather than run in the constructor, so the busy
        // state and any message box apply to a window that is already shown.
        Loaded += LoadWindow;
    }

    private async void LoadWindow(object sender, RoutedEventArgs e) =>
        await LoadCodesAsync();

    private async Task LoadCodesAsync()
    {
        SetBusy(true);

        try
        {
            var result =
                await _serverClient.GetDownloadAccessCodesAsync();

            // A successful result with a null payload is treated as a failure, so the grid and
            // summary keep their previous contents.
            if (!result.IsSuccessful ||
                result.Payload == null)
            {
                MessageBox.Show(
                    UiTranslator.Text("Die Downloadcodes konnten nicht geladen werden.")
                    + "\n\n" + result.Detail,
                    UiTranslator.Text("Downloadcodes"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var items = result.Payload
                .Select(ToListItem)
                .ToList();

            CodesGrid.ItemsSource = items;
            SummaryText.Text = string.Format(
                UiTranslator.Text("{0} persönliche Downloadcodes"), items.Count);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void CreateCode_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Both inputs are trimmed, so the length and email checks and the server call all see the
        // same trimmed values.
        var recipientName = RecipientNameTextBox.Text.Trim();
        var recipientEmail = RecipientEmailTextBox.Text.Trim();

        // A name of fewer than two characters after trimming is rejected. For example, " A "
        // becomes "A", has length 1 and is refused.
        if (recipientName.Length < 2)
        {
            MessageBox.Show(
                UiTranslator.Text("Bitte den Namen des Testers oder Empfängers eingeben."),
                UiTranslator.Text("Downloadcodes"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            RecipientNameTextBox.Focus();
            return;
        }

        // The email is optional: a blank field skips validation and is sent as an empty string.
        if (!string.IsNullOrWhiteSpace(recipientEmail) &&
            !IsValidEmail(recipientEmail))
        {
            MessageBox.Show(
                UiTranslator.Text("Bitte eine gültige E-Mail-Adresse eingeben."),
                UiTranslator.Text("Downloadcodes"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            RecipientEmailTextBox.Focus();
            return;
        }

        // Non-numeric text fails TryParse and fails the check the same way an out-of-range number
        // does. For example, "30" passes, while "0", "366" and "abc" are all refused.
        if (!int.TryParse(
                ValidDaysTextBox.Text,
                out var validDays)
            || validDays is < 1 or > 365)
        {
            MessageBox.Show(
                UiTranslator.Text("Die Gültigkeit muss zwischen 1 und 365 Tagen liegen."),
                UiTranslator.Text("Downloadcodes"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            ValidDaysTextBox.Focus();
            return;
        }

        if (!int.TryParse(
                MaximumDownloadsTextBox.Text,
                out var maximumDownloads)
            || maximumDownloads is < 1 or > 1000)
        {
            MessageBox.Show(
                UiTranslator.Text("Das Downloadlimit muss zwischen 1 und 1000 liegen."),
                UiTranslator.Text("Downloadcodes"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            MaximumDownloadsTextBox.Focus();
            return;
        }

        SetBusy(true);

        try
        {
            // Name, email, days and limit are passed in this order, matching the validated values
            // above.
            var result =
                await _serverClient.CreateDownloadAccessCodeAsync(
                    recipientName,
                    recipientEmail,
                    validDays,
                    maximumDownloads);

            if (!result.IsSuccessful ||
                result.Payload == null)
            {
                MessageBox.Show(
                    UiTranslator.Text("Der Downloadcode konnte nicht erstellt werden.")
                    + "\n\n" + result.Detail,
                    UiTranslator.Text("Downloadcodes"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var createdCode =
                new DownloadCodeCreatedWindow(result.Payload)
                {
                    Owner = this
                };

            // The dialog blocks until it is closed, so the inputs are cleared and the list
            // reloaded only afterwards. The days and limit fields are left as they are for the
            // next code.
            createdCode.ShowDialog();

            RecipientNameTextBox.Clear();
            RecipientEmailTextBox.Clear();

            // LoadCodesAsync sets busy and then clears it in its own finally block, so the
            // controls are already re-enabled before this method's finally runs and sets them
            // enabled again.
            await LoadCodesAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RevokeCode_Click(
        object sender,
        RoutedEventArgs e)
    {
        // This rechecks the selection even though the button is normally disabled for non-usable
        // rows, so a click cannot revoke a row that is missing or not usable.
        if (CodesGrid.SelectedItem is not
            DownloadCodeListItem selectedCode ||
            !selectedCode.IsUsable)
        {
            return;
        }

        var confirmation =
            MessageBox.Show(
                string.Format(
                    UiTranslator.Text(
                        "Soll der Downloadcode für „{0}“ sofort gesperrt werden?"),
                    selectedCode.RecipientName),
                UiTranslator.Text("Downloadcode sperren"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

        if (confirmation != MessageBoxResult.Yes)
            return;

        SetBusy(true);

        try
        {
            var result =
                await _serverClient.RevokeDownloadAccessCodeAsync(
                    selectedCode.Id);

            if (!result.IsSuccessful)
            {
                MessageBox.Show(
                    UiTranslator.Text("Der Downloadcode konnte nicht gesperrt werden.")
                    + "\n\n" + result.Detail,
                    UiTranslator.Text("Downloadcodes"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // After a successful revoke, the list is reloaded so the row's status and IsUsable
            // come from the server.
            await LoadCodesAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Refresh_Click(
        object sender,
        RoutedEventArgs e) =>
        await LoadCodesAsync();

    private void CodesGrid_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e) =>
        RevokeCodeButton.IsEnabled =
            CodesGrid.SelectedItem is DownloadCodeListItem code &&
            code.IsUsable;

    private void Close_Click(
        object sender,
        RoutedEventArgs e) =>
        Close();

    private void SetBusy(bool busy)
    {
        CreateCodeButton.IsEnabled = !busy;
        CodesGrid.IsEnabled = !busy;
        // The revoke button is recomputed from the current selection rather than simply set to
        // !busy, so it stays disabled for a non-usable or missing selection after work ends.
        RevokeCodeButton.IsEnabled =
            !busy &&
            CodesGrid.SelectedItem is DownloadCodeListItem code &&
            code.IsUsable;
    }

    private static bool IsValidEmail(string email)
    {
        try
        {
            return new System.Net.Mail.MailAddress(email)
                .Address.Equals(
                    email,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static DownloadCodeListItem ToListItem(
        ServerDownloadAccessCode code)
    {
        // Status checks take precedence in order: blocked, then expired, then limit reached, then
        // active. An inactive code that has also expired shows as blocked. Because the expiry
        // check uses <=, a code expiring exactly at utcNow counts as expired.
        var utcNow = DateTime.UtcNow;

        var status =
            !code.IsActive || code.RevokedAtUtc != null
                ? UiTranslator.Text("Gesperrt")
                : code.ExpiresAtUtc <= utcNow
                    ? UiTranslator.Text("Abgelaufen")
                    : code.DownloadCount >= code.MaximumDownloads
                        ? UiTranslator.Text("Limit erreicht")
                        : UiTranslator.Text("Aktiv");

        // IsUsable is copied from the server rather than derived from the status text, and it
        // alone drives the revoke checks.
        return new DownloadCodeListItem(
            code.Id,
            code.RecipientName,
            code.RecipientEmail,
            code.ExpiresAtUtc.ToLocalTime()
                .ToString("g", UiTranslator.Culture),
            $"{code.DownloadCount} / {code.MaximumDownloads}",
            code.LastDownloadedAtUtc?.ToLocalTime()
                .ToString("g", UiTranslator.Culture)
            ?? "–",
            status,
            code.IsUsable);
    }

    /// <summary>
    /// A display-ready row for CodesGrid. Dates and counts are already formatted as text using the
    /// UiTranslator culture.
    /// </summary>
    private sealed record DownloadCodeListItem(
        Guid Id,
        string RecipientName,
        string RecipientEmail,
        string ExpiryText,
        string DownloadText,
        string LastDownloadedText,
        string StatusText,
        bool IsUsable);
}
