/*
 * Resets a forgotten password in two server round trips through SyvaniaServerClient. The first
 * requests a security code for the entered email, and the second sends that code with the new
 * password. Both handlers disable their button while the request runs and re-enable it in a
 * finally block. A checkbox switches between masked PasswordBoxes and plain TextBoxes, copying
 * values between them so the visible pair always holds the current input.
 */
using System.Windows;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;

namespace Syvania.Client;

public partial class PasswordRecoveryWindow : Window
{
    private readonly SyvaniaServerClient _serverClient;

    public PasswordRecoveryWindow(SyvaniaServerClient serverClient, string email)
    {
        _serverClient = serverClient;
        InitializeComponent();
        // Translates the window's own texts before the email is filled in.
        UiTranslator.Apply(this);
        EmailTextBox.Text = email;
    }

    private async void RequestCode_Click(object sender, RoutedEventArgs e)
    {
        MessageText.Text = string.Empty;
        // Stops repeated requests while the call is in flight; the finally block re-enables the
        // button on every exit path, including the early returns.
        RequestCodeButton.IsEnabled = false;
        try
        {
            var result = await _serverClient.RequestPasswordCodeAsync(EmailTextBox.Text);
            if (!result.IsSuccessful)
            {
                // The server's detail text is appended untranslated after the translated prefix.
                MessageText.Text = UiTranslator.Text("Der Sicherheitscode konnte nicht angefordert werden.") + " " + result.Detail;
                return;
            }

            // Only an explicit false counts as a missing account; any other value falls through to
            // the delivery message.
            if (result.ActiveAccountFound == false)
            {
                MessageText.Text = UiTranslator.Text("Für diese E-Mail-Adresse existiert kein aktiver Syvania-Zugang.");
                return;
            }

            // A successful request can still mean no email was sent, so the user is told whether
            // the server can deliver mail at all.
            MessageText.Text = result.EmailDeliveryAvailable
                ? UiTranslator.Text("Der Sicherheitscode wurde per E-Mail versendet.")
                : UiTranslator.Text("Der E-Mail-Versand ist am Server noch nicht eingerichtet. Bitte wende dich an die Syvania-Administration.");
        }
        finally
        {
            RequestCodeButton.IsEnabled = true;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        MessageText.Text = string.Empty;
        // Reads whichever control is currently shown, because the hidden copy is only synchronized
        // when the checkbox changes.
        var newPassword = ShowPasswordCheckBox.IsChecked == true
            ? VisibleNewPasswordTextBox.Text
            : NewPasswordBox.Password;
        var confirmation = ShowPasswordCheckBox.IsChecked == true
            ? VisibleConfirmPasswordTextBox.Text
            : ConfirmPasswordBox.Password;
        // Checks run in a fixed order: length of at least 10 characters, then a matching
        // confirmation, then an 8-character code after trimming. Only the first failing rule is
        // reported.
        if (newPassword.Length < 10)
        {
            MessageText.Text = UiTranslator.Text("Das Passwort muss mindestens 10 Zeichen lang sein.");
            return;
        }

        if (newPassword != confirmation)
        {
            MessageText.Text = UiTranslator.Text("Die beiden Passwörter stimmen nicht überein.");
            return;
        }

        if (CodeTextBox.Text.Trim().Length != 8)
        {
            MessageText.Text = UiTranslator.Text("Bitte den achtstelligen Sicherheitscode eingeben.");
            return;
        }

        SaveButton.IsEnabled = false;
        try
        {
            var result = await _serverClient.CompletePasswordRecoveryAsync(EmailTextBox.Text, CodeTextBox.Text, newPassword);
            if (!result.IsSuccessful)
            {
                // Only the error code "password_code_invalid" gets a dedicated message; every
                // other failure shows a generic text plus the server's detail.
                MessageText.Text = result.ErrorCode == "password_code_invalid"
                    ? UiTranslator.Text("Der Sicherheitscode ist falsch oder abgelaufen.")
                    : UiTranslator.Text("Das Passwort konnte nicht gespeichert werden.") + " " + result.Detail;
                return;
            }

            // Closes the dialog with a positive result only after the server has accepted the new
            // password.
            DialogResult = true;
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }


    /// <summary>
    /// Before swapping visibility it copies the values into the controls about to appear, so
    /// nothing typed is lost when toggling in either direction.
    /// </summary>
    private void ShowPassword_Changed(object sender, RoutedEventArgs e)
    {
        var showPassword = ShowPasswordCheckBox.IsChecked == true;
        if (showPassword)
        {
            VisibleNewPasswordTextBox.Text = NewPasswordBox.Password;
            VisibleConfirmPasswordTextBox.Text = ConfirmPasswordBox.Password;
        }
        else
        {
            NewPasswordBox.Password = VisibleNewPasswordTextBox.Text;
            ConfirmPasswordBox.Password = VisibleConfirmPasswordTextBox.Text;
        }

        NewPasswordBox.Visibility = showPassword ? Visibility.Collapsed : Visibility.Visible;
        VisibleNewPasswordTextBox.Visibility = showPassword ? Visibility.Visible : Visibility.Collapsed;
        ConfirmPasswordBox.Visibility = showPassword ? Visibility.Collapsed : Visibility.Visible;
        VisibleConfirmPasswordTextBox.Visibility = showPassword ? Visibility.Visible : Visibility.Collapsed;
    }
}
