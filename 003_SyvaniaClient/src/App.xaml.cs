using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Enums;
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
            AppSession.SignOut();
            window.Close();
            foreach (var open in Windows.Cast<Window>().ToArray())
            {
                open.Close();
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
    /// A platform administrator would work in a company's role with a role session the server
    /// issues for that company and role. The server client has no such session, so the workspace
    /// is refused before anything changes; the caller shows the message.
    /// </summary>
    public Task EnterRoleWorkspaceAsync(MainWindow current, Guid companyId, UserRole role) =>
        throw new InvalidOperationException(MainWindowLanguage() switch
        {
            "en" => "The server offers no role session, so the company role cannot be opened.",
            "ar" or "ar-EG" => "السيرفر مش بيقدّم جلسة دور، فمش ممكن نفتح دور الشركة.",
            _ => "Der Server bietet keine Rollensitzung an, daher kann die Firmenrolle nicht geöffnet werden."
        });

    /// <summary>
    /// Returns from a company role to the own account. Only a role client can be left, and none is
    /// ever opened (see EnterRoleWorkspaceAsync), so outside a role workspace nothing changes.
    /// </summary>
    public Task LeaveRoleWorkspaceAsync(MainWindow current) =>
        IsRoleWorkspace
            ? throw new InvalidOperationException("A role workspace cannot be left without its server session.")
            : Task.CompletedTask;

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
