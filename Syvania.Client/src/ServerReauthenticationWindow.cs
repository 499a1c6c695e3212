using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;

namespace Syvania.Client;

/// <summary>
/// Signs the user who is already working in the main window in again after the server session
/// lapsed. Only the same user, company and role are accepted; ShowDialog returns true once the
/// session and the server's access grant are restored.
/// </summary>
public sealed class ServerReauthenticationWindow : Window
{
    private readonly SyvaniaServerClient _client;
    private readonly Guid _userId = AppSession.UserId;
    private readonly Guid _companyId = AppSession.CompanyId;
    private readonly Syvania.Core.Enums.UserRole _role = AppSession.Role;
    private readonly string _email = AppSession.Email;
    private readonly PasswordBox _password = new() { MinHeight = 34, MaxLength = 256 };
    private readonly TextBlock _error = CrmUi.Text(string.Empty);
    private readonly StackPanel _surface = new() { Margin = new Thickness(22) };
    private bool _busy;

    public ServerReauthenticationWindow(SyvaniaServerClient client, bool hasNoCurrentAccess)
    {
        _client = client;
        Title = UiTranslator.Text("Erneut am Server anmelden");
        CrmUi.Style(this);
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;

        _surface.Children.Add(CrmUi.Text(Title, 20));
        _surface.Children.Add(CrmUi.Text(UiTranslator.Text("Die Serversitzung ist abgelaufen. Bitte melde dich mit deinem Passwort erneut an.")));
        // Without a current grant the open windows have already cleared their data, so the user
        // is told that work stays locked until the sign-in succeeds.
        if (hasNoCurrentAccess)
            _surface.Children.Add(CrmUi.Text(UiTranslator.Text("Ohne aktuelle Serverfreigabe bleibt die Arbeit gesperrt, bis du dich erneut anmeldest.")));
        _surface.Children.Add(CrmUi.Text(UiTranslator.Text("E-Mail-Adresse")));
        _surface.Children.Add(new TextBox { Text = _email, IsReadOnly = true, MinHeight = 34 });
        _surface.Children.Add(CrmUi.Text(UiTranslator.Text("Passwort")));
        _surface.Children.Add(_password);
        _error.SetResourceReference(TextBlock.ForegroundProperty, "StatusErrorTextBrush");
        _surface.Children.Add(_error);

        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var submit = new Button { Content = UiTranslator.Text("Anmelden"), IsDefault = true, MinHeight = 36, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };
        submit.Click += async (_, _) => await SubmitAsync();
        var cancel = new Button { Content = UiTranslator.Text("Abbrechen"), IsCancel = true, MinHeight = 36, Padding = new Thickness(14, 5, 14, 5) };
        actions.Children.Add(submit);
        actions.Children.Add(cancel);
        _surface.Children.Add(actions);
        Content = _surface;

        Loaded += (_, _) => _password.Focus();
        // A sign-in in flight cannot be abandoned halfway, so closing waits for its answer.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
    }

    private async Task SubmitAsync()
    {
        if (_busy) return;
        _error.Text = string.Empty;
        if (string.IsNullOrEmpty(_password.Password))
        {
            _error.Text = UiTranslator.Text("Bitte das Passwort eingeben.");
            _password.Focus();
            return;
        }

        _busy = true;
        _surface.IsEnabled = false;
        try
        {
            var result = await _client.AuthenticateAsync(_email, _password.Password);
            if (result.IsAuthenticated && result.Identity is { } identity)
            {
                // Another account, company or role would silently swap the identity under the
                // open windows, so such a sign-in is dropped again and the session stays ended.
                if (identity.UserId != _userId || identity.CompanyId != _companyId || identity.Role != _role ||
                    AppSession.UserId != _userId)
                {
                    _client.ClearSession();
                    _error.Text = UiTranslator.Text("Bitte mit demselben Konto anmelden, mit dem du gerade arbeitest.");
                    return;
                }

                AppSession.SignIn(identity.UserId, identity.CompanyId, identity.DisplayName, identity.Email, identity.Role, true);
                AppSession.ConfirmAccess(identity.Access);
                _busy = false;
                DialogResult = true;
                return;
            }

            _error.Text = result.ServerReached
                ? LoginWindow.ServerLoginErrorText(result.ErrorCode)
                : LoginWindow.OfflineSignInText();
            _password.Clear();
            _password.Focus();
        }
        catch (Exception exception)
        {
            ApplicationDiagnostics.LogException("Server re-authentication failed", exception);
            _error.Text = UiTranslator.Text("Die Anmeldung am Server ist fehlgeschlagen.");
        }
        finally
        {
            _busy = false;
            _surface.IsEnabled = true;
        }
    }
}
