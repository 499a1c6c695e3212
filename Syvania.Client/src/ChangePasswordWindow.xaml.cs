/*
 * Changes the signed-in user's password after checking the current one. Save_Click reloads the
 * account for AppSession.UserId and runs its checks in order: the current password must verify,
 * the new one needs at least 10 characters, it must match the confirmation, and it must differ
 * from the current one. The first failing check writes its message to ErrorText and stops. On
 * success it stores a fresh hash, salt and iteration count, clears MustSetPassword and saves. Each
 * password has a masked PasswordBox and a plain TextBox. The show checkbox decides which one is
 * visible and which one the Read methods use.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ChangePasswordWindow : Window
{
    private readonly ImmobilienDbContext _database;

    public ChangePasswordWindow(ImmobilienDbContext database)
    {
        _database = database;
        InitializeComponent();
        UiTranslator.Apply(this);
        // Focus is set once layout has loaded, so the user can type the current password straight
        // away.
        Loaded += (_, _) => CurrentPasswordBox.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Clears the message from an earlier attempt before the checks run again.
        ErrorText.Text = string.Empty;
        var user = await _database.UserAccounts
            .SingleOrDefaultAsync(item => item.Id == AppSession.UserId);
        if (user is null)
        {
            ErrorText.Text = UiTranslator.Text(
                "Der angemeldete Benutzer wurde nicht gefunden.");
            return;
        }

        if (!PasswordSecurity.Verify(
            ReadCurrentPassword(),
            user.PasswordHash,
            user.PasswordSalt,
            user.PasswordIterations))
        {
            ErrorText.Text = UiTranslator.Text(
                "Das aktuelle Passwort ist nicht korrekt.");
            // Selecting the wrong entry lets the user overwrite it directly.
            CurrentPasswordBox.SelectAll();
            CurrentPasswordBox.Focus();
            return;
        }

        var newPassword = ReadNewPassword();
        // Length counts UTF-16 characters, so a 9-character entry is rejected and a 10-character
        // one passes.
        if (newPassword.Length < 10)
        {
            ErrorText.Text = UiTranslator.Text(
                "Das neue Passwort muss mindestens 10 Zeichen lang sein.");
            return;
        }

        if (newPassword != ReadConfirmedPassword())
        {
            ErrorText.Text = UiTranslator.Text(
                "Die beiden neuen Passwörter stimmen nicht überein.");
            return;
        }

        // Runs only after verification, so equal text here means the user retyped the stored
        // password.
        if (newPassword == ReadCurrentPassword())
        {
            ErrorText.Text = UiTranslator.Text(
                "Das neue Passwort muss sich vom bisherigen Passwort unterscheiden.");
            return;
        }

        var password = PasswordSecurity.CreateHash(newPassword);
        user.PasswordHash = password.Hash;
        user.PasswordSalt = password.Salt;
        user.PasswordIterations = password.Iterations;
        // Clears the flag that marks the account as needing a new password.
        user.MustSetPassword = false;
        user.UpdatedAtUtc = DateTime.UtcNow;

        await _database.SaveChangesAsync();
        MessageBox.Show(
            UiTranslator.Text("Das Passwort wurde erfolgreich geändert."),
            UiTranslator.Text("Passwort"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        // Setting DialogResult closes a window shown with ShowDialog and reports success to the
        // caller.
        DialogResult = true;
    }

    /// <summary>
    /// Reads whichever control is currently shown, so the value matches what the user sees.
    /// </summary>
    private string ReadCurrentPassword()
    {
        return ShowPasswordCheckBox.IsChecked == true
            ? VisibleCurrentPasswordTextBox.Text
            : CurrentPasswordBox.Password;
    }

    private string ReadNewPassword()
    {
        return ShowPasswordCheckBox.IsChecked == true
            ? VisibleNewPasswordTextBox.Text
            : NewPasswordBox.Password;
    }

    private string ReadConfirmedPassword()
    {
        return ShowPasswordCheckBox.IsChecked == true
            ? VisibleConfirmPasswordTextBox.Text
            : ConfirmPasswordBox.Password;
    }

    /// <summary>
    /// Copies each value into the control being revealed so typed text survives the toggle in both
    /// directions.
    /// </summary>
    private void ShowPasswords_Changed(object sender, RoutedEventArgs e)
    {
        var show = ShowPasswordCheckBox.IsChecked == true;
        if (show)
        {
            VisibleCurrentPasswordTextBox.Text = CurrentPasswordBox.Password;
            VisibleNewPasswordTextBox.Text = NewPasswordBox.Password;
            VisibleConfirmPasswordTextBox.Text = ConfirmPasswordBox.Password;
        }
        else
        {
            CurrentPasswordBox.Password = VisibleCurrentPasswordTextBox.Text;
            NewPasswordBox.Password = VisibleNewPasswordTextBox.Text;
            ConfirmPasswordBox.Password = VisibleConfirmPasswordTextBox.Text;
        }

        // Exactly one control per password is visible at a time, the same one the Read methods
        // use.
        CurrentPasswordBox.Visibility = show
            ? Visibility.Collapsed : Visibility.Visible;
        VisibleCurrentPasswordTextBox.Visibility = show
            ? Visibility.Visible : Visibility.Collapsed;
        NewPasswordBox.Visibility = show
            ? Visibility.Collapsed : Visibility.Visible;
        VisibleNewPasswordTextBox.Visibility = show
            ? Visibility.Visible : Visibility.Collapsed;
        ConfirmPasswordBox.Visibility = show
            ? Visibility.Collapsed : Visibility.Visible;
        VisibleConfirmPasswordTextBox.Visibility = show
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
