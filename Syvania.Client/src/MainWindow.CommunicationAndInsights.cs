using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Syvania.Core.Entities;
using Syvania.Core.Common;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Client.Security;
using Syvania.Data.Persistence;
using Syvania.Client.Controls;
using Syvania.Client.Infrastructure;
using System.Windows.Automation;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Syvania.Core.Communication;

namespace Syvania.Client;

public partial class MainWindow : Window
{
    private bool _communicationBadgeBusy;
    private DateTime _communicationBadgeNextUtc;
    private Func<bool> _recentMessagesIsCurrent;
    private DashboardInventory _dashboardInventory;
    private Button _selectedNavigation;
    private bool _workspaceChanging;
    private bool _workspaceReady;
    private Guid _synchronizationDetailsCompanyId;
    private DispatcherTimer _synchronizationProgressTimer;
    private IProgress<SynchronizationProgress> _synchronizationProgressSink;
    private int _synchronizationProgressGeneration;
    private bool _arrangingWidgets;
    private const string UserThemeChoiceId = "__UserThemeChoice__";
    private readonly ImmobilienDbContext _database;
    private readonly DbContextOptions<ImmobilienDbContext> _synchronizationDatabaseOptions;
    private readonly SyvaniaServerClient _serverClient;
    private readonly WindowsUpdateService _updateService;
    private bool _updatePromptShown;
    private ServerConnectionResult _serverConnection;
    private bool _serverCheckInProgress;
    private bool _serverSessionRequiresSignIn;
    private bool _serverReauthenticationInProgress;
    private bool _catalogSynchronizationInProgress;
    private int _catalogSynchronizationGate;
    private CancellationTokenSource _automaticSynchronizationDelay;
    private DateTimeOffset? _nextAutomaticSynchronizationAttemptUtc;
    private readonly DispatcherTimer _serverSessionTimer;
    private DateTimeOffset? _lastCatalogSynchronizationUtc;
    private DateTimeOffset? _lastAutomaticSynchronizationAttemptUtc;
    private DateTimeOffset? _lastAutomaticSynchronizationCompletedUtc;
    private string _lastAutomaticSynchronizationError;
    private bool _catalogSynchronizationWaitingForServer;
    private CatalogSynchronizationPendingArea _catalogSynchronizationPendingArea;
    private bool _catalogHasPendingLocalChanges;
    private bool _hasLocalOnlyBusinessChanges;
    private DateTimeOffset? _lastLocalSaveUtc;
    private bool _serverSessionTickInProgress;
    private bool _ownershipConflictNotificationShown;
    private bool _catalogDuplicateNotificationShown;
    private Guid _currentCompanyId;
    private UserRole _currentRole;
    private CompanyType _currentCompanyType;
    private bool _viewModeInitialized;
    private bool _testRoleInitialized;
    private bool _testCompanyInitialized;
    private bool _languageInitialized;
    private bool _themeSelectionInitialized;
    private bool _themeChangeInProgress;
    private DateTimeOffset _nextBrandingRefresh;
    private bool _brandingRefreshInProgress;
    private string _testPreviewThemeId;
    private Guid _testPreviewCompanyId;
    private readonly bool _isTestViewEnabled;
    private int _viewModeRevision;
    private DateTimeOffset _nextPreviewLicenseRefresh;
    private bool _previewLicenseRefreshing;
    private LicenseStatus? _currentLicenseStatus;
    private bool _licenseConfirmationUnavailable;
    private int _helpNavigationRevision;
    private bool _openingProjectOverview;

    private bool CanShowCommunication =>
        !_isTestViewEnabled && AppSession.IsServerAuthenticated && _serverClient.HasServerSession;

    private void RefreshCommunicationContext()
    {
        if (DashboardMessages is null)
        {
            return;
        }
        // Clears the cache whenever the user may no longer see communication, or the cached
        // messages came from another scope. The throttle is reset to MinValue so the next allowed
        // tick fetches at once.
        if (!CanShowCommunication || _recentMessagesIsCurrent?.Invoke() != true)
        {
            _recentMessages = [];
            _recentMessagesIsCurrent = null;
            _communicationBadgeNextUtc = DateTime.MinValue;
            DashboardMessages.SetState(
                CurrentLanguageCode,
                _isTestViewEnabled ? "test_unavailable" : CanShowCommunication ? "recent_loading" : "denied");
            CommunicationNavigationButton.Content = CommunicationUiText.Get("title", CurrentLanguageCode);
            CommunicationNavigationButton.ToolTip = null;
            return;
        }
        // A stored error or state key takes priority over the cached message list.
        if (_recentMessagesState is { } state)
        {
            DashboardMessages.SetState(CurrentLanguageCode, state);
        }
        else
        {
            DashboardMessages.ShowMessages(_recentMessages, CurrentLanguageCode);
        }
    }

    private void StartCommunicationBadge()
    {
        DashboardMessages.OpenAll += () => OpenCommunication_Click(this, new RoutedEventArgs());
        DashboardMessages.OpenThread += OpenDashboardConversation;
        _communicationBadgeTimer.Tick += CommunicationBadgeTick;
        Activated += CommunicationBadgeTick;
        _communicationBadgeTimer.Start();
        // Fetches right away instead of waiting for the first timer interval.
        CommunicationBadgeTick(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs on every timer tick and on every window activation. RefreshCommunicationContext comes
    /// first so stale messages are cleared even when the fetch below is skipped.
    /// </summary>
    private async void CommunicationBadgeTick(object sender, EventArgs e)
    {
        RefreshCommunicationContext();
        if (_communicationBadgeBusy
            || !IsActive
            || _communicationBadgeCancellation.IsCancellationRequested
            || DateTime.UtcNow < _communicationBadgeNextUtc
            || !CanShowCommunication)
        {
            return;
        }
        _communicationBadgeBusy = true;
        // The next allowed fetch is set before any await, so ticks and activations that arrive
        // during the requests, or within 45 seconds, return early instead of fetching again.
        _communicationBadgeNextUtc = DateTime.UtcNow.AddSeconds(45);
        var scope = _serverClient.CreateCommunicationSession();
        // Stored before awaiting, so a RefreshCommunicationContext call during the fetch sees a
        // current scope and does not wipe the dashboard. It stays set after a failure, so the
        // error state is kept until the scope changes.
        _recentMessagesIsCurrent = scope.CurrentScope;
        try
        {
            // Linked to the badge cancellation, so StopCommunicationBadge also aborts requests in
            // flight. Each fetch is also capped at 20 seconds.
            using var timeout = CancellationTokenSource
                .CreateLinkedTokenSource(_communicationBadgeCancellation.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            var overview = await scope.Transport.GetCommunicationOverviewAsync(timeout.Token);
            // Requested only after the overview succeeds. If the overview throws, the catch below
            // runs and no messages are fetched.
            var recent = await scope.Transport.GetRecentCommunicationMessagesAsync(
                timeout.Token);
            // The session may have changed during the awaits. Results from a scope that is no
            // longer current are dropped without touching the UI.
            if (!IsCommunicationScopeActive(scope)) return;
            _recentMessages = recent;
            _recentMessagesIsCurrent = scope.CurrentScope;
            _recentMessagesState = null;
            DashboardMessages.ShowMessages(
                recent,
                CurrentLanguageCode);
            CommunicationNavigationButton.Content = CommunicationUiText.Get("title", CurrentLanguageCode)
                + (overview.UnreadThreads > 0 ? " (" + overview.UnreadThreads + ")" : "");
            CommunicationNavigationButton.ToolTip = CommunicationUiText.Get("unread", CurrentLanguageCode)
                + ": " + overview.UnreadThreads;
        }
        catch (Exception exception)
        {
            if (IsCommunicationScopeActive(scope))
            {
                _recentMessages = [];
                // A CommunicationException message is used as the state key. Any other error maps
                // to "connection". The value is cached so RefreshCommunicationContext can show it
                // again.
                _recentMessagesState = exception is CommunicationException
                    ? exception.Message : "connection";
                DashboardMessages.SetState(CurrentLanguageCode, _recentMessagesState);
                CommunicationNavigationButton.Content = CommunicationUiText.Get("title", CurrentLanguageCode);
                CommunicationNavigationButton.ToolTip = null;
            }
        }
        finally
        {
            _communicationBadgeBusy = false;
        }
    }

    private void StopCommunicationBadge()
    {
        _communicationBadgeTimer.Stop();
        // After cancellation, CommunicationBadgeTick returns before fetching, even if it is still
        // triggered.
        _communicationBadgeCancellation.Cancel();
        Activated -= CommunicationBadgeTick;
        _recentMessages = [];
        _recentMessagesIsCurrent = null;
        DashboardMessages.SetState(CurrentLanguageCode, "denied");
    }

    private void OpenDashboardConversation(Guid id)
    {
        // The dashboard list can outlive the session that produced it. The access check is
        // repeated before opening a thread.
        if (!CanShowCommunication || _recentMessagesIsCurrent?.Invoke() != true)
        {
            RefreshCommunicationContext();
            return;
        }
        var window = new CommunicationThreadWindow(
            _serverClient.CreateCommunicationTransport(), id) { Owner = this };
        // ShowDialog blocks until the thread window closes. Resetting the throttle then refreshes
        // the unread count right away, without waiting up to 45 seconds.
        window.ShowDialog();
        _communicationBadgeNextUtc = DateTime.MinValue;
        CommunicationBadgeTick(this, EventArgs.Empty);
    }

    private void OpenCommunication_Click(object sender, RoutedEventArgs e)
    {
        if (_isTestViewEnabled)
        {
            MessageBox.Show(
                this,
                CommunicationUiText.Get("test_unavailable", CurrentLanguageCode),
                CommunicationUiText.Get("title", CurrentLanguageCode),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        if (!AppSession.IsServerAuthenticated || !_serverClient.HasServerSession)
        {
            MessageBox.Show(
                this,
                CommunicationUiText.Get("denied", CurrentLanguageCode),
                CommunicationUiText.Get("title", CurrentLanguageCode),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        var window = new CommunicationWindow(_serverClient.CreateCommunicationTransport())
        {
            Owner = this
        };
        window.ShowDialog();
        // Same immediate refresh as after a dashboard thread, so messages read in the window are
        // reflected in the badge.
        _communicationBadgeNextUtc = DateTime.MinValue;
        CommunicationBadgeTick(this, EventArgs.Empty);
    }

    /// <summary>
    /// A change of user, company, company type, role or test view changes this key.
    /// RefreshDashboardInsights then discards all loaded dashboard data.
    /// </summary>
    private string DashboardScope =>
        $"{AppSession.UserId:N}/{_currentCompanyId:N}/{_currentCompanyType}/{_currentRole}/{_isTestViewEnabled}";

    private string D(string key) => DashboardText.Get(key, _languageCode);

    private void RefreshDashboardInsights()
    {
        if (InventoryOverviewCard is null) { return; }
        // A new scope replaces the counts with "—" and the infos with loading text. Nothing from
        // the previous user or company stays visible.
        if (_dashboardDataScope != DashboardScope)
        {
            _dashboardDataScope = DashboardScope;
            _dashboardProjects = [];
            _dashboardInventory = null;
            ActiveProjectsCountText.Text = AvailablePropertiesCountText.Text
                = CustomerRequestsCountText.Text = ReservationsCountText.Text = "—";
            ProjectsUnderConstructionText.Text = NewPropertiesThisWeekText.Text
                = CustomerRequestsInfoText.Text = ReservationsInfoText.Text = D("loading");
        }
        // Platform and super administrators get neither the inventory card nor the insights grid.
        var isManagement = _currentRole == UserRole.PlatformAdministrator
            || _currentRole == UserRole.SuperAdministrator;
        InventoryOverviewCard.Visibility = isManagement ? Visibility.Collapsed : Visibility.Visible;
        InsightsGrid.Visibility = InventoryOverviewCard.Visibility;
        InventoryTitleText.Text = D("inventory");
        InventoryScopeText.Text = D("scope");
        // Unknown language codes fall back to the German table. The tables are keyed by the German
        // heading text.
        var metricTranslations = DashboardTranslations.TryGetValue(
            _languageCode, out var selectedMetrics)
            ? selectedMetrics : DashboardTranslations["de"];
        DashboardActiveProjectsHeading.Text = metricTranslations["AKTIVE PROJEKTE"];
        DashboardAvailableHeading.Text = metricTranslations["VERFÜGBARE IMMOBILIEN"];
        DashboardCustomersHeading.Text = metricTranslations["KUNDENANFRAGEN"];
        DashboardReservationsHeading.Text = metricTranslations["RESERVIERUNGEN"];
        InventoryHintText.Text = D("inventoryHint");
        ChartHelpButton.Content = D("help");
        // Copied to a local so the null check and the read use the same snapshot.
        var reviewSnapshot = _dashboardInventory;
        if (reviewSnapshot?.ImportReviewCount > 0)
        {
            InventoryHintText.Text += "\n\n" + string.Format(
                D("reviewCount"), reviewSnapshot.ImportReviewCount);
        }
        LocationsTitleText.Text = D("locations");
        LocationsHintText.Text = D("locationsHint");
        ProjectStagesTitleText.Text = D("projectStages");
        ProjectStagesHintText.Text = D("stagesHint");
        // Charts get null while no inventory is loaded for the current scope. This keeps them
        // apart from a loaded but empty distribution.
        LocationsChart.SetRows(
            _dashboardInventory is null ? null
                : DashboardDistribution.Locations(_dashboardProjects, _languageCode),
            _languageCode);
        ProjectStagesChart.SetRows(
            _dashboardInventory is null ? null
                : DashboardDistribution.Stages(_dashboardProjects, _languageCode),
            _languageCode);
        ProjectsOverviewTitle.Text = D("projects");
        ProjectsOverviewHint.Text = D("recent");
        AllDashboardProjectsButton.Content = D("allProjects");
        InventoryOverviewChart.SetSnapshot(_dashboardInventory, _languageCode);
        RenderDashboardProjects();
    }

    private void ShowProjects(IReadOnlyList<RealEstateProject> projects)
    {
        // Stamps the projects as belonging to the current scope, so the next
        // RefreshDashboardInsights keeps them. Callers must pass projects for that scope.
        _dashboardDataScope = DashboardScope;
        // Copied so later changes to the caller's list do not alter what is rendered.
        _dashboardProjects = projects.ToArray();
        RenderDashboardProjects();
    }

    private void RenderDashboardProjects()
    {
        DashboardProjectsPanel.Children.Clear();
        // An empty list means "loading" until an inventory snapshot exists, and "no projects"
        // after that.
        if (_dashboardProjects.Count == 0)
        {
            DashboardProjectsPanel.Children.Add(new TextBlock
            {
                Text = D(_dashboardInventory is null ? "loading" : "emptyProjects"),
                Margin = new Thickness(0, 16, 0, 16),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }
        foreach (var project in _dashboardProjects)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = project.Name,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            var location = string.IsNullOrWhiteSpace(project.City) ? D("locationMissing")
                : project.City;
            var meta = new TextBlock
            {
                Text = location + "  ·  " + project.PropertyUnits.Count + " "
                    + D(project.PropertyUnits.Count == 1 ? "unit" : "units")
                    + "  ·  " + GetStatusText(project.Status),
                Margin = new Thickness(0, 5, 0, 10),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                FontWeight = FontWeights.Normal
            };
            meta.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            content.Children.Add(meta);

            // A null result shows the "unknown" text and an empty bar. For example, 37.5 formats
            // as "37.5 %" and 40 as "40 %".
            var progress = DashboardInventory.ValidProgress(
                project.ConstructionProgressPercent);
            var progressText = new TextBlock
            {
                Text = D("progress") + "  ·  "
                    + (progress is { } value ? value.ToString("0.#") + " %"
                        : D("progressUnknown")),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                ToolTip = D("progressHint"),
                Margin = new Thickness(0, 0, 0, 5)
            };
            content.Children.Add(progressText);
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = (double)(progress ?? 0),
                Height = 7,
                BorderThickness = new Thickness(0),
                ToolTip = progressText.Text
            };
            // Resource references rather than fixed brushes, so the cards follow a theme change
            // without being rebuilt.
            bar.SetResourceReference(Control.ForegroundProperty, "CardAccentBrush");
            bar.SetResourceReference(Control.BackgroundProperty, "SurfaceMutedBrush");
            AutomationProperties.SetName(bar, progressText.Text);
            content.Children.Add(bar);

            var button = new Button
            {
                Tag = project.Id,
                Content = content,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10),
                MinHeight = 104
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "SyvaniaBaseButtonStyle");
            button.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
            button.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
            // Screen readers get the name, location and progress, since the visual card is a
            // composite of several text blocks.
            AutomationProperties.SetName(button,
                project.Name + ", " + location + ", " + progressText.Text);
            button.Click += DashboardProject_Click;
            DashboardProjectsPanel.Children.Add(button);
        }
    }

    private void ChartHelp_Click(object sender, RoutedEventArgs e)
    {
        ShowHelp("dashboard-charts");
    }
}
