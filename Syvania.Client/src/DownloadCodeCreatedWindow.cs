/*
 * Displays a newly created access code with its recipient and validity, and lets the user copy the
 * code to the clipboard. The created code is kept in a field so the copy action can use it after
 * construction.
 */
using System.Windows;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;

namespace Syvania.Client;

public partial class DownloadCodeCreatedWindow : Window
{
    private readonly CreatedServerDownloadAccessCode _code;

    public DownloadCodeCreatedWindow(
        CreatedServerDownloadAccessCode code)
    {
        _code = code;

        InitializeComponent();
        UiTranslator.Apply(this);

        AccessCodeTextBox.Text = code.AccessCode;

        // The email and its separator are appended only when the email is non-blank. Otherwise
        // only the name is shown.
        RecipientText.Text =
            string.IsNullOrWhiteSpace(
                code.RecipientEmail)
                ? code.RecipientName
                : code.RecipientName +
                  " · " +
                  code.RecipientEmail;

        // The expiry is converted from UTC to local time and formatted in the UiTranslator
        // culture, as in the code list.
        ValidityText.Text =
            string.Format(UiTranslator.Text("Gültig bis {0}; maximal {1} Downloads."),
                code.ExpiresAtUtc.ToLocalTime()
                    .ToString("g", UiTranslator.Culture),
                code.MaximumDownloads);
    }

    private void Copy_Click(
        object sender,
        RoutedEventArgs e)
    {
        // This copies the stored code from _code, not the current contents of AccessCodeTextBox.
        Clipboard.SetText(
            _code.AccessCode);

        MessageBox.Show(
            UiTranslator.Text("Der Downloadcode wurde in die Zwischenablage kopiert."),
            UiTranslator.Text("Downloadcode erstellt"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void Close_Click(
        object sender,
        RoutedEventArgs e) =>
        Close();
}
