/*
 * Runs the sign-in dialog. The user picks a UI language, enters an e-mail and a password, and
 * SyvaniaServerClient checks the credentials against the server. On success, EF Core copies the
 * server's company and account into the local database, a local password hash is stored,
 * AppSession opens the session and the dialog closes with DialogResult true. A server status badge
 * is refreshed in the background after load and retranslated whenever the language changes. If the
 * server cannot be reached, sign-in stops with an error text. The remembered e-mail is loaded at
 * construction and saved on focus loss, on submit and on close.
 */
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Shared context used both by the account lookup in RefreshModeAsync and by the upserts in
    /// SaveServerIdentityAsync, so both see the same tracked entities.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly SyvaniaServerClient _serverClient;
    private readonly LoginEmailPreferences _emailPreferences;
    /// <summary>
    /// Set by the e-mail lookup in RefreshModeAsync, where it is null when no local row matches,
    /// and replaced by the synchronized account after a successful server login.
    /// </summary>
    private UserAccount? _account;
    /// <summary>
    /// Stays false while InitializeLanguages sets SelectedItem, so the SelectionChanged that
    /// assignment raises is ignored and the language is applied only once, at the end of
    /// InitializeLanguages.
    /// </summary>
    private bool _languageInitialized;
    /// <summary>
    /// The "de" value only holds until InitializeLanguages replaces it with the system default.
    /// </summary>
    private string _activeLanguageCode = "de";
    /// <summary>
    /// Chooses between the first-access texts and the sign-in texts in UpdateModeTexts and decides
    /// whether ConfirmPanel is shown.
    /// </summary>
    private bool _setupMode = true;
    /// <summary>
    /// Together with the detail field, this holds the last known server check, so
    /// UpdateServerStatusDisplay can redraw the badge after a language switch without checking
    /// again.
    /// </summary>
    private ServerDisplayState _serverState = ServerDisplayState.Checking;
    private string _serverStatusDetail = string.Empty;

    private enum ServerDisplayState
    {
        Checking,
        Online,
        Offline
    }

    /// <summary>
    /// InitializeComponent must run first because every following line touches named XAML controls;
    /// the e-mail is filled in before the languages so the first translated paint already shows it.
    /// </summary>
    public LoginWindow(ImmobilienDbContext database, SyvaniaServerClient serverClient, LoginEmailPreferences? emailPreferences = null)
    {
        InitializeComponent();
        _database = database;
        _serverClient = serverClient;
        _emailPreferences = emailPreferences ?? new LoginEmailPreferences();
        EmailTextBox.Text = _emailPreferences.Load();
        Closed += (_, _) => _emailPreferences.Save(EmailTextBox.Text);
        InitializeLanguages();

        // Loaded waits for the database lookup before focusing: with a remembered e-mail the caret
        // goes to the password box. The server check is started and its task discarded, so the
        // window stays usable while it runs.
        Loaded += async (_, _) =>
        {
            await RefreshModeAsync();
            ApplyLoginLanguage();
            if (string.IsNullOrWhiteSpace(EmailTextBox.Text)) EmailTextBox.Focus(); else PasswordBox.Focus();
            _ = RefreshServerStatusAsync();
        };
    }

    private void InitializeLanguages()
    {
        LanguageComboBox.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
        LanguageComboBox.Items.Add(new ComboBoxItem { Content = "Deutsch", Tag = "de" });
        LanguageComboBox.Items.Add(new ComboBoxItem { Content = "Español", Tag = "es" });
        LanguageComboBox.Items.Add(new ComboBoxItem { Content = "العربية المصرية", Tag = "ar-EG" });
        LanguageComboBox.Items.Add(new ComboBoxItem { Content = "العربية الفصحى", Tag = "ar" });
        LanguageComboBox.Items.Add(new ComboBoxItem { Content = "Русский", Tag = "ru" });
        _activeLanguageCode = UiLanguagePreferences.GetSystemDefault();
        // First throws InvalidOperationException if the system default is not exactly one of the
        // six tags, because the comparison is ordinal and case-sensitive.
        LanguageComboBox.SelectedItem = LanguageComboBox.Items.Cast<ComboBoxItem>().First(item => string.Equals(item.Tag as string, _activeLanguageCode, StringComparison.Ordinal));
        _languageInitialized = true;
        ApplyLoginLanguage();
    }

    /// <summary>
    /// Reacts only to real user changes after initialization; items without a string Tag are
    /// ignored.
    /// </summary>
    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_languageInitialized &&
            LanguageComboBox.SelectedItem is ComboBoxItem item &&
            item.Tag is string code)
        {
            _activeLanguageCode = code;
            ApplyLoginLanguage();
        }
    }

    /// <summary>
    /// Switches the global language through MainWindow.UseLanguage, then re-reads every label
    /// through UiTranslator, which is keyed by the German source text. Both Arabic codes flip the
    /// whole window to right-to-left.
    /// </summary>
    private void ApplyLoginLanguage()
    {
        MainWindow.UseLanguage(_activeLanguageCode);
        FlowDirection = _activeLanguageCode is "ar" or "ar-EG" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = UiTranslator.Text("Syvania – Anmeldung");
        LanguageLabelText.Text = UiTranslator.Text("Sprache:");
        EmailLabelText.Text = UiTranslator.Text("E-Mail-Adresse");
        PasswordLabelText.Text = UiTranslator.Text("Passwort");
        ConfirmPasswordLabelText.Text = UiTranslator.Text("Passwort wiederholen");
        PasswordHintText.Text = UiTranslator.Text("Mindestens 10 Zeichen.");
        BrandPromiseText.Text = UiTranslator.Text("Sicher verbunden. Klar entschieden.");
        ShowPasswordCheckBox.ToolTip = UiTranslator.Text("Passwort anzeigen");
        ForgotPasswordButton.Content = UiTranslator.Text("Passwort vergessen / erstmals festlegen");
        VersionText.Text = $"Syvania · {UiTranslator.Text("Version")} {ProductVersion.Current}";
        UpdateModeTexts();
        UpdateServerStatusDisplay();
    }

    /// <summary>
    /// Shows Checking at once, then the result. The await resumes on the UI thread, so the controls
    /// can be updated directly afterwards.
    /// </summary>
    private async Task RefreshServerStatusAsync()
    {
        _serverState = ServerDisplayState.Checking;
        _serverStatusDetail = string.Empty;
        UpdateServerStatusDisplay();

        var result = await _serverClient.CheckConnectionAsync();
        _serverState = result.IsConnected ? ServerDisplayState.Online : ServerDisplayState.Offline;
        _serverStatusDetail = result.Detail;
        UpdateServerStatusDisplay();
    }

    private void UpdateServerStatusDisplay()
    {
        // The badge text is picked from _activeLanguageCode directly rather than through
        // UiTranslator. Any code without an arm gets German; for example, "es" with Offline yields
        // the Spanish offline sentence.
        var text = _serverState switch
        {
            ServerDisplayState.Checking => _activeLanguageCode switch
            { "en" => "Checking server …", "ru" => "Проверка сервера …", "es" => "Comprobando el servidor…", "ar" => "جارٍ فحص الخادم …", "ar-EG" => "جاري فحص السيرفر …", _ => "Server wird geprüft …" },
            ServerDisplayState.Online => _activeLanguageCode switch
            { "en" => "Server online", "ru" => "Сервер в сети", "es" => "Servidor en línea", "ar" => "الخادم متصل", "ar-EG" => "السيرفر متصل", _ => "Server online" },
            ServerDisplayState.Offline => _activeLanguageCode switch
            { "en" => "Server offline – connection required", "ru" => "Сервер не в сети — требуется подключение", "es" => "Servidor sin conexión; se requiere conexión", "ar" => "الخادم غير متصل – يلزم الاتصال لتسجيل الدخول", "ar-EG" => "السيرفر مش متصل – لازم اتصال عشان تدخل", _ => "Server offline – Verbindung erforderlich" },
            _ => "Server offline – Verbindung erforderlich"
        };

        // Each state gets one fixed set of four colours for background, border, text and dot; the
        // discard arm is the one used for Checking.
        var (background, border, foreground, dot) = _serverState switch
        {
            ServerDisplayState.Online => (
                Color.FromRgb(236, 253, 245),
                Color.FromRgb(167, 243, 208),
                Color.FromRgb(4, 120, 87),
                Color.FromRgb(16, 185, 129)),
            ServerDisplayState.Offline => (
                Color.FromRgb(254, 242, 242),
                Color.FromRgb(254, 202, 202),
                Color.FromRgb(185, 28, 28),
                Color.FromRgb(239, 68, 68)),
            _ => (
                Color.FromRgb(238, 244, 250),
                Color.FromRgb(184, 201, 216),
                Color.FromRgb(71, 85, 105),
                Color.FromRgb(100, 116, 139))
        };

        ServerStatusText.Text = text;
        ServerStatusText.Foreground = new SolidColorBrush(foreground);
        ServerStatusDot.Fill = new SolidColorBrush(dot);
        ServerStatusBorder.Background = new SolidColorBrush(background);
        ServerStatusBorder.BorderBrush = new SolidColorBrush(border);
        // The tooltip always shows the server address, with the last check's detail on a second
        // line when there is one.
        ServerStatusBorder.ToolTip = string.IsNullOrWhiteSpace(_serverStatusDetail)
            ? _serverClient.ServerAddress.ToString()
            : $"{_serverClient.ServerAddress}\n{_serverStatusDetail}";
    }

    private void UpdateModeTexts()
    {
        // Both modes take their texts from UiTranslator, so calling this after a language switch
        // retranslates them.
        TitleText.Text = _setupMode ? UiTranslator.Text("Ersten Zugang einrichten") : UiTranslator.Text("Anmelden");
        InfoText.Text = _setupMode
            ? UiTranslator.Text("Legen Sie jetzt Ihr persönliches Passwort fest. Es wird ausschließlich verschlüsselt gespeichert.")
            : UiTranslator.Text("Bitte melden Sie sich mit Ihrer E-Mail-Adresse und Ihrem Passwort an.");
        SubmitButton.Content = _setupMode ? UiTranslator.Text("Passwort festlegen") : UiTranslator.Text("Anmelden");
    }

    /// <summary>
    /// The event handler is async void; it saves the e-mail first so the entered address is kept
    /// even if the lookup then fails.
    /// </summary>
    private async void EmailTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        _emailPreferences.Save(EmailTextBox.Text);
        await RefreshModeAsync();
    }

    /// <summary>
    /// Trims and lowercases the input and compares it with the lowercased column, so surrounding
    /// spaces and letter case do not prevent a match. An empty field simply finds no account.
    /// </summary>
    private async Task RefreshModeAsync()
    {
        var email = EmailTextBox.Text.Trim().ToLowerInvariant();
        _account = await _database.UserAccounts
            .Include(user => user.Company)
            .FirstOrDefaultAsync(user => user.Email.ToLower() == email);
        // After this point the window is always in sign-in mode, so ConfirmPanel is collapsed and
        // any earlier error text is cleared.
        _setupMode = false;
        ConfirmPanel.Visibility = _setupMode ? Visibility.Visible : Visibility.Collapsed;
        UpdateModeTexts();
        ErrorText.Text = string.Empty;
    }

    /// <summary>
    /// The button is disabled for the whole attempt to block double submits. The finally block
    /// re-enables it on every path, including early returns and exceptions.
    /// </summary>
    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        SubmitButton.IsEnabled = false;
        try
        {
            _emailPreferences.Save(EmailTextBox.Text);
            await RefreshModeAsync();
            var email = EmailTextBox.Text.Trim().ToLowerInvariant();
            // Reads whichever field is currently visible, so a password typed in plain-text mode
            // is used as typed.
            var password = ReadPassword();

            var serverResult = await _serverClient.AuthenticateAsync(email, password);
            // On success the local database is synchronized before AppSession is signed in, so the
            // session starts with local rows that match the server identity.
            if (serverResult?.IsAuthenticated == true && serverResult.Identity is not null)
            {
                await SynchronizeServerIdentityAsync(serverResult.Identity, password);
                AppSession.SignIn(serverResult.Identity.UserId, serverResult.Identity.CompanyId, serverResult.Identity.DisplayName, serverResult.Identity.Email, serverResult.Identity.Role, true);
                AppSession.ConfirmAccess(serverResult.Identity.Access);
                FinishLogin();
                return;
            }

            // The server answered but refused. "password_setup_required" opens the recovery
            // dialog; any other code shows its text and selects the password so it can be retyped.
            if (serverResult.ServerReached)
            {
                if (serverResult.ErrorCode == "password_setup_required")
                {
                    OpenPasswordRecovery();
                    return;
                }

                ErrorText.Text = ServerLoginErrorText(serverResult.ErrorCode);
                PasswordBox.SelectAll();
                PasswordBox.Focus();
                return;
            }

            // Reached only when the server was not reached; no local fallback sign-in exists here.
            ErrorText.Text = OfflineSignInText();
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The show-password checkbox switches between a PasswordBox and a plain TextBox, so both
    /// readers pick the control that is visible.
    /// </summary>
    private string ReadPassword() => ShowPasswordCheckBox.IsChecked == true ? VisiblePasswordTextBox.Text : PasswordBox.Password;
    private string ReadConfirmedPassword() => ShowPasswordCheckBox.IsChecked == true ? VisibleConfirmPasswordTextBox.Text : ConfirmPasswordBox.Password;

    /// <summary>
    /// Copies the text across in each direction before swapping visibility, so characters typed in
    /// one control are not lost when toggling.
    /// </summary>
    private void ShowPassword_Changed(object sender, RoutedEventArgs e)
    {
        var visible = ShowPasswordCheckBox.IsChecked == true;
        if (visible)
        {
            VisiblePasswordTextBox.Text = PasswordBox.Password;
            VisibleConfirmPasswordTextBox.Text = ConfirmPasswordBox.Password;
        }
        else
        {
            PasswordBox.Password = VisiblePasswordTextBox.Text;
            ConfirmPasswordBox.Password = VisibleConfirmPasswordTextBox.Text;
        }

        PasswordBox.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        VisiblePasswordTextBox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ConfirmPasswordBox.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        VisibleConfirmPasswordTextBox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }


    private void ForgotPassword_Click(object sender, RoutedEventArgs e) => OpenPasswordRecovery();

    private void OpenPasswordRecovery()
    {
        // The dialog is modal and owned by this window, and it starts with the trimmed e-mail.
        var window = new PasswordRecoveryWindow(_serverClient, EmailTextBox.Text.Trim()) { Owner = this };
        if (window.ShowDialog() == true)
        {
            // A true result means a password was saved; all four password fields are cleared so
            // stale input is not resubmitted.
            ErrorText.Text = UiTranslator.Text("Das Passwort wurde gespeichert. Du kannst dich jetzt anmelden.");
            PasswordBox.Password = string.Empty;
            VisiblePasswordTextBox.Text = string.Empty;
            ConfirmPasswordBox.Password = string.Empty;
            VisibleConfirmPasswordTextBox.Text = string.Empty;
        }
    }

    /// <summary>
    /// Upserts the company and account rows, then stores a hash of the accepted password and saves
    /// a second time. It also applies the server's theme choice and keeps the account for later
    /// use.
    /// </summary>
    private async Task SynchronizeServerIdentityAsync(ServerIdentity identity, string password)
    {
        var account = await SaveServerIdentityAsync(_database, identity);
        // The local account keeps a hash of the password the server accepted, stored as
        // ChangePasswordWindow stores one, so the change-password check can verify it.
        var hash = PasswordSecurity.CreateHash(password);
        account.PasswordHash = hash.Hash;
        account.PasswordSalt = hash.Salt;
        account.PasswordIterations = hash.Iterations;
        await _database.SaveChangesAsync();
        ThemePreferences.ApplyServerSelection(identity.UserId, identity.CompanyId, identity.PreferredThemeId, identity.CompanyThemeId);
        _account = account;
    }

    /// <summary>
    /// Writes the server's company and account rows into the local database; App uses it for the
    /// database of a company role too.
    /// </summary>
    internal static async Task<UserAccount> SaveServerIdentityAsync(ImmobilienDbContext database, ServerIdentity identity)
    {
        // Finds the company by the server's Id or adds a new one with that Id, so repeated logins
        // update one row instead of adding duplicates.
        var company = await database.Companies.FirstOrDefaultAsync(item => item.Id == identity.CompanyId);
        if (company is null)
        {
            company = new Company { Id = identity.CompanyId };
            database.Companies.Add(company);
        }

        company.Name = identity.CompanyName;
        // OrganizationType wins when it is set; otherwise CompanyType is used.
        company.Type = identity.OrganizationType ?? identity.CompanyType;
        company.IsActive = true;
        company.IsDemoEnvironment = identity.IsDemoEnvironment;
        company.DemoExpiresAtUtc = identity.DemoExpiresAtUtc;
        company.EnforcedThemeId = identity.CompanyThemeId;
        company.UpdatedAtUtc = DateTime.UtcNow;

        // The account follows the same find-or-add-by-Id pattern. Its local flags are forced to
        // active, confirmed and no password setup, because the server has already accepted this
        // identity.
        var account = await database.UserAccounts.FirstOrDefaultAsync(item => item.Id == identity.UserId);
        if (account is null)
        {
            account = new UserAccount { Id = identity.UserId };
            database.UserAccounts.Add(account);
        }

        account.CompanyId = identity.CompanyId;
        account.DisplayName = identity.DisplayName;
        account.Email = identity.Email;
        account.Role = identity.Role;
        account.PreferredThemeId = identity.PreferredThemeId;
        account.IsActive = true;
        account.MustSetPassword = false;
        account.EmailConfirmed = true;
        account.UpdatedAtUtc = DateTime.UtcNow;
        // One SaveChangesAsync writes the company and the account together.
        await database.SaveChangesAsync();
        return account;
    }

    /// <summary>
    /// The chosen language is persisted only on a successful login. Setting DialogResult closes the
    /// window and makes ShowDialog return true to the caller.
    /// </summary>
    private void FinishLogin()
    {
        UiLanguagePreferences.Save(_activeLanguageCode);
        DialogResult = true;
    }

    /// <summary>
    /// Maps a server error code to a message. The four licence codes share one text, and any
    /// unknown code gets the generic failure text. Some arms hardcode per-language strings with
    /// German as the default, while others go through UiTranslator.
    /// </summary>
    internal static string ServerLoginErrorText(string errorCode) => errorCode switch
    {
        "license_missing" or "license_expired" or "license_inactive" or "license_not_started" =>
            MainWindow.CurrentLanguageCode switch
            {
                "en" => "Your company needs an active Syvania licence. Please contact your administrator.",
                "ar" or "ar-EG" => "شركتك محتاجة ترخيص Syvania ساري. تواصل مع المسؤول.",
                _ => "Deine Firma benötigt eine gültige Syvania-Lizenz. Bitte wende dich an den Administrator."
            },
        "invalid_credentials" => UiTranslator.Text("Das eingegebene Passwort ist nicht korrekt."),
        "too_many_attempts" => MainWindow.CurrentLanguageCode switch
        {
            "en" => "Too many sign-in attempts. Please wait before trying again.",
            "es" => "Demasiados intentos de inicio de sesión. Espere antes de volver a intentarlo.",
            "ru" => "Слишком много попыток входа. Подождите перед следующей попыткой.",
            "ar" or "ar-EG" => "محاولات دخول كتير. استنى شوية قبل ما تحاول تاني.",
            _ => "Zu viele Anmeldeversuche. Bitte warten Sie vor dem nächsten Versuch."
        },
        "account_blocked" => UiTranslator.Text("Dieser Zugang oder das zugehörige Unternehmen ist gesperrt."),
        "trial_expired" => UiTranslator.Text("Dieser Testzugang ist abgelaufen. Bitte wenden Sie sich an den Plattformbetreiber."),
        "password_setup_required" => UiTranslator.Text("Für diesen Zugang muss zuerst ein Passwort eingerichtet werden."),
        _ => UiTranslator.Text("Die Anmeldung am Server ist fehlgeschlagen.")
    };

    /// <summary>
    /// The date is always written as day, month and four-digit year separated by dots, whatever the
    /// language.
    /// </summary>
    private static string ExpiredTrialText(DateTime expiresAt) => MainWindow.CurrentLanguageCode switch
    {
        "en" => $"This trial access expired on {expiresAt:dd.MM.yyyy}. Please contact the platform operator.",
        "ru" => $"Срок тестового доступа истек {expiresAt:dd.MM.yyyy}. Обратитесь к оператору платформы.",
        "es" => $"Este acceso de prueba caducó el {expiresAt:dd.MM.yyyy}. Póngase en contacto con el operador de la plataforma.",
        "ar" or "ar-EG" => $"انتهت صلاحية الحساب التجريبي في {expiresAt:dd.MM.yyyy}. يرجى التواصل مع مشغل المنصة.",
        _ => $"Dieser Testzugang ist am {expiresAt:dd.MM.yyyy} abgelaufen. Bitte wenden Sie sich an den Plattformbetreiber."
    };

    /// <summary>
    /// Only English and the two Arabic codes have their own text; every other language code,
    /// including "es" and "ru", gets the German sentence.
    /// </summary>
    internal static string OfflineSignInText() => MainWindow.CurrentLanguageCode switch
    {
        "en" => "Sign-in requires a connection to the Syvania server. Please try again when online.",
        "ar" or "ar-EG" => "تسجيل الدخول محتاج اتصال بسيرفر Syvania. حاول تاني لما الاتصال يرجع.",
        _ => "Für die Anmeldung ist eine Verbindung zum Syvania-Server erforderlich. Bitte versuche es erneut, sobald du online bist."
    };
}
