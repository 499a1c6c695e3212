using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Communication;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;

namespace Syvania.Client;

/// <summary>
/// Main window for the Syvania application, providing the primary dashboard interface
/// for real estate project management, synchronization, and administration.
/// </summary>
public partial class MainWindow : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _communicationBadgeTimer = new()
    {
        Interval = TimeSpan.FromSeconds(45)
    };
    private readonly CancellationTokenSource _communicationBadgeCancellation = new();
    private IReadOnlyList<RecentCommunicationMessage> _recentMessages = [];
    private string _recentMessagesState = "recent_loading";
    private string _dashboardDataScope = "";
    private IReadOnlyList<RealEstateProject> _dashboardProjects = [];
    private OwnershipSynchronizationReport _ownershipSynchronization = new([]);
    private readonly List<SynchronizationDetailRow> _otherSynchronizationIssues = [];
    private readonly Stopwatch _synchronizationProgressClock = new();
    private SynchronizationProgressState _synchronizationProgress = new();
    private List<string> _widgetIds = [];
    private string _widgetScope = "";
    private readonly DashboardWidgetPreferences _widgetPreferences = new(
        Path.Combine(ApplicationPaths.DataFolder, "dashboard-widgets"));
    private string _languageCode = "en";
    private bool _licenseAllowsChanges;
    private bool _includesPdfImport;
    private bool _includesCustomerManagement;
    private bool _includesAdvancedSearch;
    private bool _includesForeignCurrencyPrices;

    /// <summary>
    /// Initializes a new instance of <see cref="MainWindow"/> with the specified database, server client, and update service.
    /// Configures server session tracking, database event handlers, and UI layout.
    /// </summary>
    /// <param name="database">The local Syvania database context used for UI catalog queries and state.</param>
    /// <param name="synchronizationDatabaseOptions">Options required to create isolated synchronization contexts.</param>
    /// <param name="serverClient">The server client initialized for this session.</param>
    /// <param name="updateService">The update service used for checking new installers.</param>
    public MainWindow(
        ImmobilienDbContext database,
        DbContextOptions<ImmobilienDbContext> synchronizationDatabaseOptions,
        SyvaniaServerClient serverClient,
        WindowsUpdateService updateService)
    {
        _database = database;
        _synchronizationDatabaseOptions = synchronizationDatabaseOptions;
        _serverClient = serverClient;
        _updateService = updateService;
        InitializeComponent();
        // The widget tile buttons mark their clicks as handled, so NavigationClicked registers
        // with handledEventsToo to still see every button click in the window.
        AddHandler(Button.ClickEvent, new RoutedEventHandler(NavigationClicked), handledEventsToo: true);
        _selectedNavigation = DashboardNavigationButton;
        _serverSessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _serverSessionTimer.Tick += ServerSessionTimer_Tick;
        // The handlers are kept in locals so the Closed handler can detach the same delegate
        // instances. Freshly written lambdas there would not match and would stay subscribed to
        // the shared context.
        EventHandler<SavingChangesEventArgs> saving = (_, _) => CapturePendingLocalChanges();
        EventHandler<SavedChangesEventArgs> saved = (_, _) => ScheduleAutomaticSynchronization();
        // Saving runs before the change tracker is cleared, which is the only point where the
        // pending entries can still be read. Saved runs after the write has succeeded.
        _database.SavingChanges += saving;
        _database.SavedChanges += saved;
        Closed += (_, _) =>
        {
            _database.SavingChanges -= saving;
            _database.SavedChanges -= saved;
            _serverSessionTimer.Stop();
            StopCommunicationBadge();
            StopSynchronizationProgress();
            // Cancels any debounced automatic synchronization still waiting, so it cannot start
            // after the window has closed.
            _automaticSynchronizationDelay?.Cancel();
            _automaticSynchronizationDelay?.Dispose();
        };
        Loaded += OnLoaded;
        Loaded += (_, _) => StartCommunicationBadge();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        VersionText.Text = WorkspaceText.Get("version", _languageCode).Replace("{version}", ProductVersion.Current);
        _languageCode = ClientLocalizationCatalog.Normalize(CurrentLanguageCode);
        VisibilityText.Text = PlatformWorkspacePolicy.IsGate(AppSession.Role) ? WorkspaceText.Get("gateVisibility", _languageCode)
            : PlatformWorkspacePolicy.IsSupport(AppSession.Role) ? WorkspaceText.Get("supportVisibility", _languageCode)
            : WorkspaceText.Get("companyVisibility", _languageCode);
        _currentCompanyId = AppSession.CompanyId;
        _currentRole = AppSession.Role;
        _updateState = AutomaticWindowsUpdateChecksEnabled
            ? await _updateService.LoadStateAsync(CancellationToken.None)
            : WindowsUpdateState.Empty with { LastCheckedUtc = DateTimeOffset.UtcNow };
        var inventory = _serverClient.CurrentPrivateInventoryStatus;
        // The local side is an empty list, so the first classification reflects only what the
        // server reports for the private inventory.
        var initialComparison = PrivateInventory.Compare(Array.Empty<PrivateInventoryEntry>(), inventory);
        // With no inventory status yet, administrators and developers see a synchronize action,
        // while every other role sees a checking state with the "unknown" key.
        _catalogSynchronizationPresentation = inventory is null
            ? new CatalogSynchronizationPresentationState(false, AppSession.Role is UserRole.BrokerageAdministrator or UserRole.DeveloperAdministrator
                ? CatalogSynchronizationUrgency.Action : CatalogSynchronizationUrgency.Checking,
                AppSession.Role is UserRole.BrokerageAdministrator or UserRole.DeveloperAdministrator ? WorkspaceText.Get("synchronize", _languageCode)
                : WorkspaceText.Get("checking", _languageCode), "unknown")
            : ClassifyCatalogSynchronization(initialComparison);
        _catalogChangesBaseline = PrivateInventory.Convert(initialComparison);

        UpdateWindowsUpdatePresentation();
        RefreshWidgets();
        UpdateCatalogSynchronizationPresentation();
        ApplyLanguage(CurrentLanguageCode, CurrentLanguageCode is "ar" or "ar-EG", persistPreference: false);
        await InitializeWorkspaceAsync();
        // Setting this to now makes the first session refresh also load the company branding,
        // instead of waiting five minutes.
        _nextBrandingRefresh = DateTimeOffset.UtcNow;
        // The timer is started before the first awaited refresh, so ticks can arrive while that
        // refresh runs. The in-progress flag in RefreshServerSessionAsync skips those overlapping
        // ticks.
        _serverSessionTimer.Start();
        await RefreshServerSessionAsync();
    }

    /// <summary>
    /// Periodic server session timer handler invoked on each tick; it also uploads queued diagnostic
    /// reports, whose session keeps its own back-off.
    /// </summary>
    private async void ServerSessionTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshServerSessionAsync();
        await WindowsDiagnosticReporting.FlushAutomaticAsync();
    }

    /// <summary>Common session refresh path used by timer ticks and direct test calls.</summary>
    private async Task RefreshServerSessionAsync()
    {
        // The tick handler is async void and fires every 10 seconds, so a slow refresh would
        // otherwise overlap the next tick. Refreshes are also skipped while reauthentication is
        // shown, to avoid server calls during it.
        if (_serverSessionTickInProgress || ServerReauthenticationGate.IsActive)
        {
            return;
        }

        _serverSessionTickInProgress = true;
        try
        {
            await RefreshServerSessionCoreAsync();
        }
        finally
        {
            // Cleared in finally so that one failed refresh does not block every later tick.
            _serverSessionTickInProgress = false;
            // Runs even when the refresh throws, so the badge never stays in a stale in-progress
            // state.
            UpdateCatalogSynchronizationPresentation();
        }
    }

    /// <summary>
    /// Performs a server reconnection check, refreshes preview license state if still open, recomputes pending changes,
    /// and triggers automatic synchronization when the server is ready.
    /// </summary>
    private async Task RefreshServerSessionCoreAsync()
    {
        // Captured before the connection check so that !wasReady tells the synchronization call
        // that the server has only just become ready.
        var wasReady = IsServerReadyForSynchronization;
        await CheckServerConnectionAsync(true);
        // A role whose session the server ended (expired, refused or without licence) is left for
        // the own account; while that is refused, the next refresh tries again.
        if (_serverClient.IsRoleWorkspace && _serverSessionRequiresSignIn)
        {
            await ReturnFromExpiredRoleAsync();
            return;
        }

        // The preview license is reapplied only in test view, only when due, and never while a
        // theme or branding change is running, because those paths would otherwise race on the
        // same UI.
        if (_isTestViewEnabled && !_previewLicenseRefreshing && !_themeChangeInProgress
            && !_brandingRefreshInProgress
            && DateTimeOffset.UtcNow >= _nextPreviewLicenseRefresh
            && ViewModeComboBox.SelectedItem is ViewModeOption selectedMode)
        {
            // This flag keeps a later tick from reapplying the view mode while this one is still
            // awaiting.
            _previewLicenseRefreshing = true;
            try
            {
                await ApplyViewModeAsync(selectedMode);
            }
            finally
            {
                _previewLicenseRefreshing = false;
            }
        }

        if (!_themeChangeInProgress && !_brandingRefreshInProgress
            && _currentCompanyId != Guid.Empty && DateTimeOffset.UtcNow >= _nextBrandingRefresh)
        {
            _brandingRefreshInProgress = true;
            try
            {
                // AsNoTracking keeps the branding read out of the change tracker, so it adds
                // nothing that the saving hook could count as a pending change.
                var company = await _database.Companies.AsNoTracking()
                    .SingleOrDefaultAsync(c => c.Id == _currentCompanyId, CancellationToken.None)!;
                if (company is not null)
                {
                    await ApplyCompanyBrandingAsync(company);
                }
            }
            finally
            {
                _brandingRefreshInProgress = false;
                // The next attempt is scheduled five minutes out even when loading or applying the
                // branding failed, so a failure is retried at most every five minutes rather than
                // on every 10-second tick.
                _nextBrandingRefresh = DateTimeOffset.UtcNow.AddMinutes(5);
            }
        }

        if (IsServerReadyForSynchronization)
        {
            await TryAutomaticCatalogSynchronizationAsync(!wasReady);
        }
        else
        {
            // While the server is unreachable, the pending area is pinned to the server connection
            // so the badge explains why synchronization is waiting.
            _catalogSynchronizationWaitingForServer = true;
            _catalogSynchronizationPendingArea = CatalogSynchronizationPendingArea.ServerConnection;
            UpdateCatalogSynchronizationPresentation();
        }
    }

    /// <summary>
    /// Captures pending local entity changes prior to database saving to determine whether there are catalog or business
    /// data changes that need to be synchronized with the server later.
    /// </summary>
    /// <remarks>
    /// Call this from the database saving events handler. Pending changes are tracked per change-tracker entry
    /// and flagged as either catalog synchronization or business-data-only sync categories.
    /// </remarks>
    private void CapturePendingLocalChanges()
    {
        // Writes made by a server cache refresh or by a running catalog synchronization come from
        // the server itself, so they are not counted as local edits. Counting them would schedule
        // a synchronization loop.
        if (ServerCacheRefreshScope.IsActive || _catalogSynchronizationInProgress)
        {
            return;
        }
        var changedEntries = _database.ChangeTracker.Entries()
            .Where(entry => entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .Select(entry => entry.Entity)
            .ToArray();
        // An empty save leaves the flags and the last-save time untouched.
        if (changedEntries.Length == 0)
        {
            return;
        }

        // For Desk and AreaAdmin, a catalog entity counts as a catalog change only when it belongs
        // to the private inventory. Their other catalog edits are recorded as local-only business
        // changes instead.
        if (_currentRole is UserRole.BrokerageAdministrator or UserRole.Agent)
        {
            foreach (var entity in changedEntries.Where(IsCatalogSynchronizationEntity))
            {
                var privateInventoryChange = IsPrivateInventoryChange(entity);
                // The flags are OR-ed, so they only ever become true here. A later save with fewer
                // changes never clears what an earlier save set.
                _catalogHasPendingLocalChanges |= privateInventoryChange;
                _hasLocalOnlyBusinessChanges |= !privateInventoryChange;
            }
        }
        else
        {
            _catalogHasPendingLocalChanges |= changedEntries.Any(IsCatalogSynchronizationEntity);
        }

        _hasLocalOnlyBusinessChanges |= changedEntries.Any(IsLocalOnlyBusinessEntity);
        // The timestamp is only updated when at least one entity actually changed.
        _lastLocalSaveUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Schedules an automatic catalog synchronization after local changes have been saved.
    /// </summary>
    private void ScheduleAutomaticSynchronization()
    {
        // These are the same exclusions as in CapturePendingLocalChanges. A workspace change also
        // suppresses scheduling, because its saves are not user edits.
        if (ServerCacheRefreshScope.IsActive || _catalogSynchronizationInProgress || _workspaceChanging)
        {
            return;
        }

        // The badge is refreshed even when the checks below prevent a synchronization from being
        // scheduled.
        UpdateCatalogSynchronizationPresentation();

        // Nothing is scheduled before the view mode exists, or while a different company is being
        // viewed than the session's own, so a synchronization never runs against a company that is
        // not the session company.
        if (!_viewModeInitialized || _currentCompanyId != AppSession.CompanyId)
        {
            return;
        }

        // Each save cancels the previous pending delay and starts a new one. This debounces a
        // burst of saves into a single synchronization.
        _automaticSynchronizationDelay?.Cancel();
        _automaticSynchronizationDelay?.Dispose();
        _automaticSynchronizationDelay = new CancellationTokenSource();
        var token = _automaticSynchronizationDelay.Token;
        // This call is deliberately not awaited. The token is the only link to the run it starts.
        RunScheduledAutomaticSynchronizationAsync(token);
    }

    /// <summary>Private Inventory Synchronization Service via configured server client.</summary>
    /// <returns>Server client configured for private inventory synchronization.</returns>
    private PrivateInventorySynchronizationService CreatePrivateInventoryService(IProgress<SynchronizationProgress>? progress = null)
        => new(
            () => new ImmobilienDbContext(_synchronizationDatabaseOptions),
            _serverClient,
            _currentCompanyId,
            () => !_isTestViewEnabled && PrivateInventoryAccess.CanRead(_currentCompanyId, _currentRole),
            () => !_isTestViewEnabled && _licenseAllowsChanges && PrivateInventoryAccess.CanWrite(_currentCompanyId, _currentRole),
            cancellationToken => new PrivateMediaSynchronizationService(
                    () => new ImmobilienDbContext(_synchronizationDatabaseOptions),
                    _serverClient,
                    _currentCompanyId,
                    () => !_isTestViewEnabled && PrivateInventoryAccess.CanRead(_currentCompanyId, _currentRole),
                    () => !_isTestViewEnabled && _licenseAllowsChanges && PrivateInventoryAccess.CanWrite(_currentCompanyId, _currentRole))
                {
                    Progress = progress
                }.SynchronizeAsync(cancellationToken))
        {
            Progress = progress
        };

    /// <summary>Indicates whether live catalog synchronization progress may currently be shown.</summary>
    /// <returns>True when synchronization is in progress and its details may be seen.</returns>
    private bool CanSeeLiveSynchronizationProgress
        => _catalogSynchronizationInProgress && CanSeeSynchronizationDetails;

    /// <summary>Produces a human-readable summary of live synchronization progress, including elapsed time.</summary>
    /// <returns>A summary string describing current synchronization stage progress and timing.</returns>
    private string LiveSynchronizationSummary()
        => SynchronizationProgressText.Summary(_synchronizationProgress, _synchronizationProgressClock.Elapsed, CurrentLanguageCode);

    /// <summary>Begins reporting catalog synchronization progress to the UI.</summary>
    private void StartSynchronizationProgress()
    {
        _synchronizationProgress = new();
        _synchronizationProgressClock.Restart();
        // A generation number ties this sink to one run. StopSynchronizationProgress and every
        // later start increment the counter, so reports arriving late from an older run are
        // dropped.
        var generation = ++_synchronizationProgressGeneration;
        // The company and role are captured now, so progress reported after switching company or
        // role is ignored.
        var company = AppSession.CompanyId;
        var role = AppSession.Role;
        _synchronizationProgressSink = new SynchronizationReporter(Dispatcher, progress =>
        {
            if (generation != _synchronizationProgressGeneration
                || !_catalogSynchronizationInProgress
                || company != AppSession.CompanyId || role != AppSession.Role)
            {
                return;
            }
            // The full presentation update runs only when the stage changes. Progress within a
            // stage is picked up by the one-second timer below.
            var changedStage = _synchronizationProgress.Current.Stage != progress.Stage;
            _synchronizationProgress.Report(progress, _synchronizationProgressClock.Elapsed);
            if (changedStage)
            {
                UpdateCatalogSynchronizationPresentation();
            }
        });
        // The timer is created once and reused across runs, with background priority so that its
        // redraws yield to input.
        if (_synchronizationProgressTimer is null)
        {
            _synchronizationProgressTimer = new(
                TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Background,
                (_, _) => UpdateCatalogSynchronizationPresentation(), Dispatcher);
        }
        _synchronizationProgressTimer.Start();
    }

    /// <summary>Stops progress reporting for the current catalog synchronization session.</summary>
    private void StopSynchronizationProgress()
    {
        _synchronizationProgressTimer?.Stop();
        _synchronizationProgressClock.Stop();
        _synchronizationProgressSink = null;
        // Incrementing here also invalidates any reporter created by the run that is stopping.
        _synchronizationProgressGeneration++;
    }

    /// <summary>Report the named synchronization workflow stage through the active progress sink.</summary>
    /// <param name="stage">Synchronization stage requiring progress presentation.</param>
    private void ReportSynchronizationStage(SynchronizationStage stage)
        => _synchronizationProgressSink?.Report(new(stage));

    /// <summary>Provides the W part for Helper.</summary>
    /// <param name="key">Resource key for text localization.</param>
    /// <returns>Localized string for the specified key.</returns>
    private string W(string key) => WorkspaceText.Get(key, _languageCode);

    /// <summary>Widget Label component for Helper.</summary>
    /// <param name="id">Identifier for Widget Label.</param>
    /// <param name="actions">Collection of actions.</param>
    /// <returns>Widget label string.</returns>
    private string WidgetLabel(string id, Dictionary<string, System.Windows.Controls.Button> actions) =>
        id == "help" ? UiTranslator.Text("Hilfe")
        : id == "communication" ? CommunicationUiText.Get("title", _languageCode)
        : id == "exchangeCalculator" ? ExchangeCalculatorText.Get("title", _languageCode)
        : id switch {
              "search" => "Immobilie suchen",
              "newProject" => "Projekt anlegen",
              "customers" => "Kundenanfrage erfassen",
              "import" => "Bestandsdaten importieren",
              _ => null
          } is { } key
            ? (DashboardTranslations.TryGetValue(_languageCode, out var labels) ? labels : DashboardTranslations["de"])[key]
            : actions[id].Content?.ToString() ?? id;

    /// <summary>Puts together the widget actions used for this helper.</summary>
    /// <returns>A dictionary of valid widget actions.</returns>
    private Dictionary<string, System.Windows.Controls.Button> WidgetActions() => new()
    {
        ["search"] = SearchQuickButton,
        ["projects"] = ProjectsNavigationButton,
        ["properties"] = PropertiesNavigationButton,
        ["newProject"] = CreateProjectQuickButton,
        ["customers"] = CreateCustomerQuickButton,
        ["import"] = ImportQuickButton,
        ["reservations"] = ReservationsNavigationButton,
        ["tasks"] = TasksNavigationButton,
        ["users"] = UsersNavigationButton,
        ["companies"] = CompaniesNavigationButton,
        ["communication"] = CommunicationNavigationButton
    };

    /// <summary>Refreshes the visible widgets after loading or after a catalog synchronization run.</summary>
    private void RefreshWidgets()
    {
        if (WidgetsPanel is null)
        {
            return;
        }

        // The scope separates layouts per user, company, role and test view, for example "<user
        // N-format>/<company N-format>/Desk/False". A change of scope reloads the layout and
        // leaves arrange mode.
        var scope = $"{AppSession.UserId:N}/{_currentCompanyId:N}/{_currentRole}/{_isTestViewEnabled}";
        var actions = WidgetActions();
        if (_widgetScope != scope)
        {
            _widgetScope = scope;
            _arrangingWidgets = false;
            _widgetIds = _widgetPreferences.Load(
                AppSession.UserId, _currentCompanyId, _currentRole.ToString(), _isTestViewEnabled,
                new[] { "search", "projects", "properties", "newProject", "import", "tasks" }
                    .Where(actions.ContainsKey));
        }
        WidgetsTitle.Text = W("widgets");
        WidgetsTitle.ToolTip = W("widgetHoverHint") + "\n" + W("widgetLayoutHint");
        AddWidgetButton.Content = "+ " + W("addWidget");
        ArrangeWidgetsButton.Content = W(_arrangingWidgets ? "done" : "arrange");
        WidgetHint.Text = W("widgetHint");
        WidgetHint.Visibility = _arrangingWidgets ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // Dispose the existing tiles before they are discarded.
        foreach (var tile in WidgetsPanel.Children.OfType<DashboardWidgetTile>())
        {
            tile.Dispose();
        }
        WidgetsPanel.Children.Clear();
        // Ids without an action are skipped, except help and the exchange calculator, which are
        // handled by the tile itself and need no entry in the action table.
        var visible = _widgetIds.Where(id => id is "help" or "exchangeCalculator" || actions.ContainsKey(id)).ToList();
        foreach (var id in visible)
        {
            var label = WidgetLabel(id, actions);
            var button = new System.Windows.Controls.Button
            {
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = label,
                    TextWrapping = System.Windows.TextWrapping.Wrap
                },
                MinHeight = 52,
                Padding = new(14, 10, 14, 10),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                IsEnabled = !_arrangingWidgets
                    && (id is "help" or "exchangeCalculator" || actions[id].IsEnabled),
                ToolTip = (id == "exchangeCalculator"
                    ? ExchangeCalculatorText.Get("subtitle", _languageCode) + "\n" : "")
                    + W("widgetHoverHint")
            };
            button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "SyvaniaActionButtonStyle");
            System.Windows.Controls.ToolTipService.SetInitialShowDelay(button, 1400);
            button.Click += async (_, args) =>
            {
                // Clicks from inner controls that are a ButtonBase but not a Button, such as
                // toggles placed in the tile, bubble up to here and are ignored.
                if (args.OriginalSource is System.Windows.Controls.Primitives.ButtonBase
                    && args.OriginalSource is not System.Windows.Controls.Button)
                {
                    return;
                }
                // The click is marked handled, but the window-level NavigationClicked still
                // receives it because it was registered with handledEventsToo. Disabling the
                // button blocks double clicks while the action runs.
                args.Handled = true;
                button.IsEnabled = false;
                try
                {
                    if (id == "help")
                    {
                        ShowHelp();
                    }
                    else if (id == "communication")
                    {
                        var changedSelection = !ReferenceEquals(_selectedNavigation, CommunicationNavigationButton);
                        // Leaving the current workspace may be refused, for example because of
                        // unsaved work. In that case the selection stays as it was.
                        if (changedSelection && !await CanLeaveWorkspaceAsync())
                        {
                            return;
                        }
                        if (changedSelection)
                        {
                            _selectedNavigation = CommunicationNavigationButton;
                        }
                        await LoadCommunicationAsync();
                    }
                    else if (id == "exchangeCalculator")
                    {
                        OpenExchangeCalculator();
                    }
                    else
                    {
                        // Raising Click on the real button reuses its existing handlers instead of
                        // duplicating the navigation logic.
                        actions[id].RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
                    }
                }
                finally
                {
                    // The rebuild in finally re-creates the tile, which also clears the
                    // IsEnabled=false set above, even if the action threw or returned early.
                    RefreshWidgets();
                }
            };
            var tile = new DashboardWidgetTile(button, _arrangingWidgets,
                W("removeWidgetHint"), W("remove") + ": " + label, () => RemoveWidget(id, scope));
            if (_arrangingWidgets)
            {
                var controls = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                var handle = new System.Windows.Controls.Button
                {
                    Content = "⠿",
                    Width = 34,
                    MinHeight = 32,
                    Padding = new(0),
                    FontFamily = new("Segoe UI Symbol"),
                    FontSize = 16,
                    ToolTip = W("widgetHint"),
                    Cursor = System.Windows.Input.Cursors.SizeAll
                };
                System.Windows.Automation.AutomationProperties.SetName(handle, W("arrange") + ": " + label);
                System.Windows.Point? down = null;
                // The handle captures the mouse, so move events keep arriving even when the
                // pointer leaves the small handle.
                handle.PreviewMouseLeftButtonDown += (_, args) =>
                {
                    down = args.GetPosition(this);
                    handle.CaptureMouse();
                    args.Handled = true;
                };
                handle.PreviewMouseMove += (_, args) =>
                {
                    if (down != null
                        && args.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                    {
                        var position = args.GetPosition(this);
                        // A drag starts only after the pointer has moved 8 device-independent
                        // pixels on either axis, so a plain click on the handle does not start a
                        // drag.
                        if (Math.Abs(position.X - down.Value.X) >= 8
                            || Math.Abs(position.Y - down.Value.Y) >= 8)
                        {
                            // Cleared before DoDragDrop, which blocks until the drop, so the drag
                            // is not started a second time.
                            down = null;
                            // The payload is "scope|id". Drop targets compare the scope prefix, so
                            // a drag started under another user, company or role layout is
                            // ignored.
                            var data = new System.Windows.DataObject("Syvania.Widget", _widgetScope + "|" + id);
                            System.Windows.DragDrop.DoDragDrop(tile, data, System.Windows.DragDropEffects.Move);
                        }
                    }
                };
                controls.Children.Add(handle);
                void move(string direction, string name, System.Func<bool> enabled, Action action)
                {
                    var button = new System.Windows.Controls.Button
                    {
                        Content = direction,
                        Width = 32,
                        MinHeight = 32,
                        Padding = new(0),
                        IsEnabled = enabled(),
                        ToolTip = W(name) + ": " + label,
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    button.Click += (_, _) => action();
                    controls.Children.Add(button);
                }
                // The left arrow is disabled on the first visible tile and the right arrow on the
                // last, so each arrow moves a tile by one place only.
                move("←", "previous", () => visible.IndexOf(id) > 0,
                    () => { _widgetIds.Remove(id); _widgetIds.Insert(visible.IndexOf(id) - 1, id); SaveWidgets(); });
                move("→", "next", () => visible.IndexOf(id) < visible.Count - 1,
                    () => { _widgetIds.Remove(id); _widgetIds.Insert(visible.IndexOf(id) + 1, id); SaveWidgets(); });
                move("×", "remove", () => true,
                    () => RemoveWidget(id, scope));
                tile.Children.Add(controls);
                // This handler is static because it depends only on the data format, not on any
                // tile state.
                var allowWidgetDrop = new System.Windows.DragEventHandler(static (_, args) =>
                        args.Effects = args.Data.GetDataPresent("Syvania.Widget")
                            ? System.Windows.DragDropEffects.Move
                            : System.Windows.DragDropEffects.None);
                tile.DragOver += allowWidgetDrop;
                tile.Drop += (_, args) =>
                {
                    args.Handled = true;
                    var dragged = args.Data.GetData("Syvania.Widget") as string;
                    if (dragged is not null
                        && dragged.StartsWith(_widgetScope + "|", StringComparison.Ordinal))
                    {
                        // The id is taken from the second field after the scope.
                        MoveWidget(dragged.Split('|')[1], id);
                    }
                };
            }
            WidgetsPanel.Children.Add(tile);
        }
        if (visible.Count == 0)
        {
            WidgetsPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = W("emptyWidgets"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 300
            });
        }
    }

    /// <summary>Indicates whether a dragged visual element represents a widget drag operation.</summary>
    /// <param name="e">The drag event arguments to inspect.</param>
    /// <returns><see langword="true"/> when the dragged element is a widget.</returns>
    private bool IsWidgetDrag(System.Windows.DragEventArgs e) =>
        _arrangingWidgets && e.Data.GetDataPresent("Syvania.Widget")
        && e.Data.GetData("Syvania.Widget") is string source
        && source.StartsWith(_widgetScope + "|", StringComparison.Ordinal)
        && _widgetIds.Contains(source.Split('|')[1]);

    /// <summary>Moves a dashboard widget from the given source to the target position.</summary>
    /// <param name="source">The source widget identifier.</param>
    /// <param name="target">The target widget identifier.</param>
    private void MoveWidget(string source, string target)
    {
        // The layout is saved and rebuilt only when Move reports that the order actually changed.
        if (DashboardWidgetPreferences.Move(_widgetIds, source, target))
        {
            SaveWidgets();
        }
    }

    /// <summary>Removes a widget from the widget panel for the specified scope.</summary>
    /// <param name="id">Identifier for Widget.</param>
    /// <param name="scope">Scope identifier or object.</param>
    private void RemoveWidget(string id, string scope)
    {
        // A tile built under an older scope can still call this. A mismatch, or an id that is
        // already gone, is ignored.
        if (scope != _widgetScope || !_widgetIds.Remove(id))
        {
            return;
        }
        SaveWidgets();
        // The removed tile no longer exists, so focus moves to the add button instead of being
        // lost.
        AddWidgetButton.Focus();
    }

    /// <summary>Saves the current widget layout and refreshes the widgets.</summary>
    private void SaveWidgets()
    {
        try
        {
            _widgetPreferences.Save(AppSession.UserId, _currentCompanyId, _currentRole.ToString(),
                _isTestViewEnabled, _widgetIds);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(this, W("saveFailed"));
        }
        // The panel is rebuilt even when saving failed, so the screen shows the in-memory layout.
        RefreshWidgets();
    }

    /// <summary>Toggles widget arrange mode and refreshes the widgets.</summary>
    /// <param name="sender">The source object that triggered the event.</param>
    /// <param name="e">The event data.</param>
    private void ArrangeWidgets_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _arrangingWidgets = !_arrangingWidgets;
        RefreshWidgets();
    }

    /// <summary>Handles click action from MainWindow to open widget selection.</summary>
    /// <param name="sender">The source object that triggered the event.</param>
    /// <param name="e">The event data.</param>
    private void AddWidget_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        // Only visible action buttons that are not already placed are offered.
        foreach (var entry in WidgetActions().Where(x => x.Value.Visibility == System.Windows.Visibility.Visible
            && !_widgetIds.Contains(x.Key)))
        {
            var item = new System.Windows.Controls.MenuItem { Header = WidgetLabel(entry.Key, WidgetActions()) };
            item.Click += (_, _) =>
            {
                _widgetIds.Add(entry.Key);
                SaveWidgets();
            };
            menu.Items.Add(item);
        }
        // Help and the calculator are not tied to any action button, so they are always offered
        // until they have been placed.
        foreach (var id in new[] { "exchangeCalculator", "help" }.Where(id => !_widgetIds.Contains(id)))
        {
            var item = new System.Windows.Controls.MenuItem { Header = WidgetLabel(id, WidgetActions()) };
            item.Click += (_, _) =>
            {
                _widgetIds.Add(id);
                SaveWidgets();
            };
            menu.Items.Add(item);
        }
        // A disabled checkmark entry signals that every widget is already placed, instead of
        // opening an empty menu.
        if (menu.Items.Count == 0)
        {
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "✓", IsEnabled = false });
        }
        AddWidgetButton.ContextMenu = menu;
        menu.PlacementTarget = AddWidgetButton;
        menu.IsOpen = true;
    }

    /// <summary>Opens the exchange calculator window with the saved online rates.</summary>
    private void OpenExchangeCalculator()
    {
        // The rates are read untracked, so opening the calculator never marks the context as
        // changed.
        var rates = ExchangeCalculator.SavedOnlineRates(_database.CurrencyExchangeRates.AsNoTracking().ToList());
        // ShowDialog blocks until the calculator closes. Owner keeps the calculator above this
        // window.
        new ExchangeCalculatorWindow(_languageCode, rates, null) { Owner = this }.ShowDialog();
    }

    /// <summary>Sets the language code used by the main window.</summary>
    /// <param name="code">The language code to use.</param>
    public static void UseLanguage(string code)
    {
        // This setting is static and shared by all windows. OnLoaded normalizes it before using
        // it.
        CurrentLanguageCode = code;
    }

    /// <summary>Gets a value indicating whether the company design preview is active.</summary>
    /// <returns>True when in company design preview mode.</returns>
    private bool IsCompanyDesignPreview
        => AppSession.IsServerAuthenticated
        && PlatformWorkspacePolicy.IsAdmin(AppSession.Role)
        && _currentCompanyId != Guid.Empty
        && _currentCompanyId != AppSession.CompanyId;
}
