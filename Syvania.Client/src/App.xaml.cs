using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Initialization;
using Syvania.Data.Persistence;

namespace Syvania.Client;

/// <summary>
/// The start of the program: data folder, theme, local database, server client and update service,
/// then the modal sign-in and the main window. Sign-out runs the sign-in again in the same process.
/// </summary>
public partial class App : Application
{
    private DbContextOptions<ImmobilienDbContext>? _databaseOptions;
    private ImmobilienDbContext? _database;
    private SyvaniaServerClient? _serverClient;
    private WindowsUpdateService? _updateService;
    private HomeSession? _home;

    /// <summary>
    /// The client of the current session; set before any window opens.
    /// </summary>
    public SyvaniaServerClient ServerClient =>
        _serverClient ?? throw new InvalidOperationException("The server client is not ready.");

    /// <summary>
    /// True while the current client works in a company role; diagnostics are then never uploaded.
    /// </summary>
    public bool IsRoleWorkspace => _serverClient?.IsRoleWorkspace == true;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ApplicationDiagnostics.Initialize(this);
        // Windows built in code set their own theme references; every other window gets the
        // background and text brushes when it loads.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => UiTheme.Apply(sender as Window)));
        try
        {
            ApplicationPaths.EnsureDataFolder();
            ThemeManager.ApplyStartupTheme();
            // The synchronization stages open their own contexts on these options, so they must
            // name the same file as the shared context.
            _databaseOptions = new DbContextOptionsBuilder<ImmobilienDbContext>()
                .UseSqlite($"Data Source={ApplicationPaths.DatabasePath}")
                .Options;
            _database = new ImmobilienDbContext(_databaseOptions);
            await DatabaseInitializer.InitializeAsync(_database);
            _serverClient = new SyvaniaServerClient(SyvaniaServerClient.ReadConfiguredServerAddress());
            _updateService = new WindowsUpdateService(_serverClient);
            SignIn();
        }
        catch (Exception ex)
        {
            ApplicationDiagnostics.LogException("Application startup failed", ex);
            MessageBox.Show(ex.Message, "Syvania", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        WindowsDiagnosticReporting.ClearBinding();
        _updateService?.Dispose();
        _database?.Dispose();
        _home?.Database.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Ends the session on the server, clears the local session and the diagnostics binding, closes
    /// every window and shows the sign-in again. Cancelling that sign-in ends the program.
    /// </summary>
    public async void SignOut(Window window)
    {
        // Closing the main window must not end the program while the sign-in is shown again.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            WindowsDiagnosticReporting.ClearBinding();
            await ServerClient.LogoutAsync();
            // Inside a company role the own session ends as well.
            if (_home is not null)
            {
                await _home.Client.LogoutAsync();
            }

            AppSession.SignOut();
            window.Close();
            foreach (var open in Windows.Cast<Window>().ToArray())
            {
                open.Close();
            }

            // The next sign-in starts in the own database, without the role's files folder.
            if (_home is { } home)
            {
                _database!.Dispose();
                RestoreHome(home);
            }

            // Nothing read for the previous account stays tracked for the next one.
            _database!.ChangeTracker.Clear();
            ThemeManager.ApplyStartupTheme();
            SignIn();
        }
        catch (Exception ex)
        {
            ApplicationDiagnostics.LogException("Sign-in restart failed", ex);
            Shutdown();
        }
    }

    /// <summary>
    /// A platform administrator works in a company's role: the server issues a role session for
    /// that company and role (refused without a usable licence of the company), which gets its own
    /// client, its own database file and files folder under Workspaces in the data folder, and a
    /// new main window. The own account's client, database and identity are kept to return to.
    /// Refusals and failures throw before anything changes; the caller shows the message.
    /// </summary>
    public async Task EnterRoleWorkspaceAsync(MainWindow current, Guid companyId, UserRole role)
    {
        if (_home is not null)
            throw new InvalidOperationException("A company role is already open.");
        var ownClient = ServerClient;
        var roleClient = new SyvaniaServerClient(ownClient.ServerAddress, isRoleWorkspace: true);
        var started = await ownClient.StartRoleSessionAsync(companyId, role, roleClient);
        if (!started.IsAuthenticated || started.Identity is not { } identity)
            throw new InvalidOperationException(RoleSessionRefusedText(started));

        // Each company and role keeps its own cache: a database file and the files beside it.
        var folder = Path.Combine(ApplicationPaths.DataFolder, "Workspaces", $"{companyId:N}-{role}");
        ImmobilienDbContext? database = null;
        try
        {
            Directory.CreateDirectory(folder);
            var options = new DbContextOptionsBuilder<ImmobilienDbContext>()
                .UseSqlite($"Data Source={Path.Combine(folder, "syvania.db")}")
                .Options;
            database = new ImmobilienDbContext(options);
            await DatabaseInitializer.InitializeAsync(database);
            // The main window reads the session's company row from its own database.
            await LoginWindow.SaveServerIdentityAsync(database, identity);

            _home = new HomeSession(ownClient, _database!, _databaseOptions!, AppSession.UserId, AppSession.CompanyId,
                AppSession.DisplayName, AppSession.Email, AppSession.Role, AppSession.Access);
            _serverClient = roleClient;
            _database = database;
            _databaseOptions = options;
            ApplicationPaths.WorkspaceFilesFolder = folder;
            // Diagnostics are never uploaded from a role.
            WindowsDiagnosticReporting.ClearBinding();
            // The role's access comes only from the server's answer to the role session.
            AppSession.SignIn(identity.UserId, identity.CompanyId, identity.DisplayName, identity.Email, identity.Role, true);
            AppSession.ConfirmAccess(identity.Access);
            ThemeManager.SetCompanyContext(identity.CompanyId, null);
            ThemeManager.ApplyForAccount(identity.UserId, identity.CompanyId);
            ShowMainWindow();
        }
        catch
        {
            if (_home is { } home)
            {
                ReturnHome(home, home.Access);
            }

            database?.Dispose();
            await roleClient.LogoutAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns from a company role to the own account: the own session is checked with the server
    /// and its access confirmed again, then the own client, database and identity are restored and
    /// the main window opens for them; the role session ends on the server (best effort). Outside a
    /// role workspace nothing changes.
    /// </summary>
    public async Task LeaveRoleWorkspaceAsync(MainWindow current)
    {
        if (_home is not { } home)
            return;

        // A refused or changed own session leaves no access; an unreachable server keeps the
        // access saved on entry until it runs out. The main window checks the session itself.
        var session = await home.Client.ValidateSessionAsync();
        var access = !session.ServerReached
            ? home.Access
            : session is { IsValid: true, Identity: { } own } && own.UserId == home.UserId &&
              own.CompanyId == home.CompanyId && own.Role == home.Role
                ? own.Access
                : null;

        var roleClient = ServerClient;
        var roleDatabase = _database!;
        ReturnHome(home, access);
        // Nothing the role window read stays tracked for the own account.
        _database!.ChangeTracker.Clear();
        ShowMainWindow();
        roleDatabase.Dispose();
        await roleClient.LogoutAsync();
    }

    /// <summary>
    /// The own account's session, kept while a company role is open.
    /// </summary>
    private sealed record HomeSession(
        SyvaniaServerClient Client,
        ImmobilienDbContext Database,
        DbContextOptions<ImmobilienDbContext> Options,
        Guid UserId,
        Guid CompanyId,
        string DisplayName,
        string Email,
        UserRole Role,
        AccountAccessSnapshot? Access);

    /// <summary>
    /// Puts the own client and database back in place and clears the role's files folder.
    /// </summary>
    private void RestoreHome(HomeSession home)
    {
        _home = null;
        _serverClient = home.Client;
        _database = home.Database;
        _databaseOptions = home.Options;
        ApplicationPaths.WorkspaceFilesFolder = null;
    }

    /// <summary>
    /// Restores the own client, database and identity with the given access, the account's theme
    /// and the diagnostics binding.
    /// </summary>
    private void ReturnHome(HomeSession home, AccountAccessSnapshot? access)
    {
        RestoreHome(home);
        AppSession.SignIn(home.UserId, home.CompanyId, home.DisplayName, home.Email, home.Role, true);
        AppSession.ConfirmAccess(access);
        ThemeManager.SetCompanyContext(home.CompanyId, null);
        ThemeManager.ApplyForAccount(home.UserId, home.CompanyId);
        WindowsDiagnosticReporting.Bind(home.Client, home.UserId, home.CompanyId);
    }

    /// <summary>
    /// Opens a main window on the current client and database and closes every other window. It
    /// becomes the application's main window before the others close, so the program keeps running.
    /// </summary>
    private void ShowMainWindow()
    {
        var main = new MainWindow(_database!, _databaseOptions!, ServerClient, _updateService!);
        MainWindow = main;
        main.Show();
        foreach (var open in Windows.Cast<Window>().Where(window => !ReferenceEquals(window, main)).ToArray())
        {
            open.Close();
        }
    }

    private static string RoleSessionRefusedText(ServerAuthenticationResult result) => result switch
    {
        { ServerReached: false } => MainWindowLanguage() switch
        {
            "en" => "The server could not be reached. A company role opens only with a server connection.",
            "ar" or "ar-EG" => "مقدرناش نوصل للسيرفر. دور الشركة بيتفتح بس لما يكون فيه اتصال بالسيرفر.",
            _ => "Der Server ist nicht erreichbar. Eine Firmenrolle lässt sich nur mit Serververbindung öffnen."
        },
        { ErrorCode: "license_missing" or "license_expired" or "license_inactive" or "license_not_started" } => MainWindowLanguage() switch
        {
            "en" => "This company has no valid Syvania licence for this role, so the role cannot be opened.",
            "ar" or "ar-EG" => "الشركة دي معندهاش ترخيص Syvania ساري للدور ده، فمش ممكن نفتحه.",
            _ => "Diese Firma hat keine gültige Syvania-Lizenz für diese Rolle, daher kann die Rolle nicht geöffnet werden."
        },
        _ => MainWindowLanguage() switch
        {
            "en" => $"The server refused the company role: {result.Detail}",
            "ar" or "ar-EG" => $"السيرفر رفض دور الشركة: {result.Detail}",
            _ => $"Der Server hat die Firmenrolle abgelehnt: {result.Detail}"
        }
    };

    /// <summary>
    /// Shows the modal sign-in; on success applies the account's theme, binds diagnostics and opens
    /// the main window for the role, otherwise ends the program.
    /// </summary>
    private void SignIn()
    {
        var login = new LoginWindow(_database!, ServerClient);
        if (login.ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        // Company designs need the lease from the branding check; until then the built-in themes
        // of the account and company apply.
        ThemeManager.SetCompanyContext(AppSession.CompanyId, null);
        ThemeManager.ApplyForAccount(AppSession.UserId, AppSession.CompanyId);
        WindowsDiagnosticReporting.Bind(ServerClient, AppSession.UserId, AppSession.CompanyId);

        // Platform employees may call only the platform workspace on the server, so their main
        // window is that workspace, with its own sign-out.
        Window main = AppSession.Role == UserRole.PlatformEmployee
            ? new PlatformWorkspaceWindow(ServerClient, MainWindowLanguage(), employeeMain: true)
            : new MainWindow(_database!, _databaseOptions!, ServerClient, _updateService!);
        MainWindow = main;
        main.Show();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    // Inside App, MainWindow names Application.MainWindow, so the type is spelled out.
    private static string MainWindowLanguage() => Syvania.Client.MainWindow.CurrentLanguageCode;
}
