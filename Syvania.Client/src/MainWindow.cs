/*
 * Drives the main window's shell: it resizes navigation and dashboard layouts to the window,
 * arranges card grids into responsive columns, and loads another company's inventory page by page
 * for an admin preview. It also switches between the normal and role workspaces and builds the
 * rows and summary shown in the synchronization details dialog. Most checks compare the viewed
 * `_currentCompanyId` and `_currentRole` with `AppSession`, so preview and live data stay apart.
 * Async dashboard loads re-check `_dashboardLoadVersion` and `DashboardScope` after each await and
 * drop stale results. Workspace changes stop the session timer first and restart it only while the
 * window is still visible.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Common;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Core.Services;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Collections.Generic;

namespace Syvania.Client;

public partial class MainWindow : Window
{
    private void ShellLayout_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Returns while the menu panel is still null, so resizing never touches named elements
        // that are not yet available.
        if (MainMenuPanel is null)
        {
            return;
        }

        // Either dimension can switch to compact mode. For example, a 1400×900 window is compact,
        // so the navigation column is 218, the brand row 138, button minimum height 36 and content
        // margin 16.
        bool compact = e.NewSize.Width < 1500 || e.NewSize.Height < 850;
        NavigationColumn.Width = new GridLength(compact ? 218 : 246);
        BrandRow.Height = new GridLength(compact ? 138 : 154);

        foreach (Button button in MainMenuPanel.Children.OfType<Button>())
        {
            // A NaN height lets each button grow to fit wrapped labels, while MinHeight keeps a
            // floor for short ones.
            button.Height = double.NaN;
            button.MinHeight = compact ? 36 : 42;
            button.Margin = new Thickness(8, 2, 8, 2);
            button.Padding = new Thickness(12, 7, 12, 7);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.ContentTemplate = NavigationTextTemplate;
        }

        DashboardContent.Margin = new Thickness(compact ? 16 : 22);
        // Runs on every resize; once view mode is initialized this also re-applies the live role
        // header.
        UpdateViewSettingsSummary();
    }

    /// <summary>
    /// The empty Binding binds the TextBlock to the presented content itself, and wrapping lets
    /// long navigation labels break across lines instead of being clipped.
    /// </summary>
    private static DataTemplate CreateNavigationTextTemplate()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        var template = new DataTemplate { VisualTree = text };
        return template;
    }

    private void UpdateViewSettingsSummary()
    {
        if (ViewSettingsSummary is null)
        {
            return;
        }

        // Starts from the base label and, in test view, appends the selected test company and
        // role; with no company selected the name part is empty.
        string viewText = WorkspaceText.Get("viewSettings", _languageCode);
        if (_isTestViewEnabled)
        {
            viewText += $" · {WorkspaceText.Get("testView", _languageCode)}: {(TestCompanyComboBox.SelectedItem as Company)?.Name} · {RoleLabel(_currentRole)}";
        }

        ViewSettingsSummary.Text = viewText;
        ViewSettingsExpander.ToolTip = WorkspaceText.Get("viewSettingsHint", _languageCode);
        // The live role header can overwrite the summary text set above, so it runs last.
        if (_viewModeInitialized)
        {
            ConfigureLiveRoleHeader();
        }
    }

    private void DashboardCards_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Grid grid)
        {
            ArrangeDashboardCards(grid);
        }
    }

    /// <summary>
    /// Picks a column count per grid. Metrics grids get one column per 210 px, at least one and at
    /// most the card count; for example, 700 px with 5 cards gives 3 columns. The insights grid
    /// uses 3 columns from 1200 px, 2 from 900 px and otherwise 1. The main cards grid switches to
    /// 2 columns at 900 px, and other grids at 1050 px.
    /// </summary>
    private void ArrangeDashboardCards(Grid grid)
    {
        // Skips the pass until the grid has a measured width.
        if (grid.ActualWidth <= 0)
        {
            return;
        }

        // Collapsed cards get no cell, and their old row and column settings are left as they
        // were.
        Border[] cards = grid.Children.OfType<Border>()
            .Where(c => c.Visibility != Visibility.Collapsed)
            .ToArray();
        // With no visible cards nothing is laid out, which also keeps the row calculation from
        // dividing by zero.
        if (cards.Length == 0)
        {
            return;
        }

        bool isMetricsGrid = grid == MetricsGrid || grid == AdminMetricsGrid;
        int columns = isMetricsGrid
            ? Math.Min(cards.Length, Math.Max(1, (int)(grid.ActualWidth / 210)))
            : grid == InsightsGrid
                ? grid.ActualWidth >= 1200 ? 3 : grid.ActualWidth >= 900 ? 2 : 1
                : grid.ActualWidth < (grid == MainCardsGrid ? 900 : 1050) ? 1 : 2;
        columns = Math.Min(columns, cards.Length);
        // Four cards in three columns would leave a lone card on a second row, so they become a
        // 2×2 layout instead.
        if (cards.Length == 4 && columns == 3)
        {
            columns = 2;
        }

        // Rows round up; for example, 5 cards in 2 columns need 3 rows.
        int rows = (int)Math.Ceiling((double)cards.Length / columns);
        // In a single column the main cards are stacked in reverse child order, so the last card
        // comes first.
        if (grid == MainCardsGrid && columns == 1)
        {
            Array.Reverse(cards);
        }

        // Column and row definitions are rebuilt only when their count changes; widths are reset
        // just below either way.
        if (grid.ColumnDefinitions.Count != columns)
        {
            grid.ColumnDefinitions.Clear();
            for (int index = 0; index < columns; index++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
        }

        if (grid.RowDefinitions.Count != rows)
        {
            grid.RowDefinitions.Clear();
            for (int index = 0; index < rows; index++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
        }

        for (int index = 0; index < columns; index++)
        {
            // In two-column layouts the first column is wider: 1.7:1 for the main and messages
            // grids, or about 63% of the width, and 2:1 for the admin main grid. All other layouts
            // use equal columns.
            double mainCardWidthFactor = columns == 2 && index == 0 ? 
                (grid == MainCardsGrid || grid == MessagesAndWidgetsGrid ? 1.7 : grid == AdminMainCardsGrid ? 2 : 1) : 1;
            grid.ColumnDefinitions[index].Width = new GridLength(mainCardWidthFactor, GridUnitType.Star);
        }

        for (int index = 0; index < cards.Length; index++)
        {
            // Fills row by row; with 5 cards in 2 columns the fifth card goes to column 0, row 2.
            Grid.SetColumn(cards[index], index % columns);
            Grid.SetRow(cards[index], index / columns);
            // Every card keeps a 14 px bottom gap, and a right gap everywhere except in the last
            // column.
            cards[index].Margin = new Thickness(0, 0, index % columns == columns - 1 ? 0 : 14, 14);
            cards[index].Padding = new Thickness(isMetricsGrid ? 16 : 20);
            // Only TextBlocks already in the visual tree are reached, so content not yet realized
            // keeps its own wrapping setting.
            foreach (TextBlock text in DescendantText(cards[index]))
            {
                text.TextWrapping = TextWrapping.Wrap;
            }
        }
    }

    /// <summary>
    /// Depth-first and lazy. A TextBlock is yielded without visiting its own children, while any
    /// other element is searched recursively.
    /// </summary>
    private static IEnumerable<TextBlock> DescendantText(DependencyObject root)
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is TextBlock text)
            {
                yield return text;
            }
            else
            {
                foreach (TextBlock nested in DescendantText(child))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// True only in test view for a company other than the signed-in one, with a
    /// server-authenticated session and an admin role.
    /// </summary>
    private bool CanOpenCompanyOnline =>
        _isTestViewEnabled &&
        _currentCompanyId != AppSession.CompanyId &&
        AppSession.IsServerAuthenticated &&
        PlatformWorkspacePolicy.IsAdmin(AppSession.Role);

    private void OpenCompanyOnline()
    {
        // The preview is modal and uses the company combo box text as the displayed company name.
        var window = new CompanyInventoryPreviewWindow(
            _serverClient,
            _currentCompanyId,
            TestCompanyComboBox.Text,
            CurrentLanguageCode,
            true) { Owner = this };
        window.ShowDialog();
    }

    private void OpenPlatformWorkspace_Click(object sender, RoutedEventArgs e)
    {
        // Non-admin or unauthenticated sessions get no response at all.
        if (!AppSession.IsServerAuthenticated ||
            !PlatformWorkspacePolicy.IsAdmin(AppSession.Role))
        {
            return;
        }

        new PlatformWorkspaceWindow(_serverClient, CurrentLanguageCode, false) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Resets the dashboard to placeholders first, then pages through the server preview ten
    /// projects at a time. Every inconsistency throws and lands in the catch block, which shows the
    /// error text. If a newer load or a scope change has happened meanwhile, the method returns
    /// without touching the UI.
    /// </summary>
    private async Task LoadCompanyOnlineDashboard(long version, string scope, Guid company)
    {
        _dashboardInventory = null;
        ShowProjects(Array.Empty<RealEstateProject>());
        RefreshDashboardInsights();
        ActiveProjectsCountText.Text = AvailablePropertiesCountText.Text = CustomerRequestsCountText.Text =
            ReservationsCountText.Text = NewPropertiesThisWeekText.Text = "—";
        CustomerRequestsInfoText.Text = ReservationsInfoText.Text = NewPropertiesThisWeekText.Text = "—";
        try
        {
            var projects = new List<RealEstateProject>();
            var projectIds = new HashSet<Guid>();
            int offset = 0;
            while (true)
            {
                CompanyInventoryPreviewPage page = await _serverClient.GetCompanyInventoryPreviewAsync(company, offset);
                // Checked after every await, because the user may have started another load or
                // changed scope while the request ran.
                if (version != _dashboardLoadVersion || scope != DashboardScope)
                {
                    return;
                }

                // A page for another company or with more than ten projects ends the whole load
                // with an error.
                if (page.CompanyId != company || page.Projects.Count > 10)
                {
                    throw new InvalidOperationException();
                }

                foreach (CompanyInventoryPreviewProject row in page.Projects)
                {
                    // A project id repeated on the same page or on an earlier page is treated as
                    // an error rather than shown twice.
                    if (!projectIds.Add(row.Id))
                    {
                        throw new InvalidOperationException();
                    }

                    var project = new RealEstateProject
                    {
                        Id = row.Id,
                        IsGloballyBlocked = row.IsBlocked
                    };
                    // The id and block flag are set first, then the row data is applied. Each unit
                    // is linked to its project through RealEstateProjectId.
                    row.Data.Apply(project);
                    foreach (PrivateUnitData data in row.Data.Units)
                    {
                        var unit = new PropertyUnit { Id = data.Id, RealEstateProjectId = row.Id };
                        data.Apply(unit);
                        project.PropertyUnits.Add(unit);
                    }

                    projects.Add(project);
                }

                // A missing next offset marks the last page.
                if (!page.NextOffset.HasValue)
                {
                    break;
                }

                int nextOffset = page.NextOffset.Value;
                // Offsets must advance by exactly ten; for example, from 20 only 30 is accepted.
                // Anything past 100000 is rejected, and the checked addition throws on overflow,
                // which the catch block also handles.
                if (nextOffset != checked(offset + 10) || nextOffset > 100000)
                {
                    throw new InvalidOperationException();
                }

                offset = nextOffset;
            }

            if (version != _dashboardLoadVersion || scope != DashboardScope)
            {
                return;
            }

            // Active projects are those not Completed. Single throws if the "available" bucket is
            // missing or duplicated, and that also goes to the catch block.
            _dashboardInventory = DashboardInventory.FromVisibleProjects(projects);
            ActiveProjectsCountText.Text = projects.Count(p =>
                p.Status is not ProjectStatus.Completed).ToString();
            AvailablePropertiesCountText.Text = _dashboardInventory.Buckets
                .Single(b => b.Key == "available").Count.ToString();
            ProjectsUnderConstructionText.Text = UnderConstructionText(projects.Count(p =>
                p.Status == ProjectStatus.UnderConstruction));
            ShowProjects(projects);
            RefreshDashboardInsights();
            InventoryScopeText.Text = PlatformWorkspaceText.Get("scope", CurrentLanguageCode);
            NewPropertiesThisWeekText.Text = PlatformWorkspaceText.Get("inventory", CurrentLanguageCode);
        }
        catch
        {
            // A failure from a stale load is ignored so it cannot overwrite the state of the
            // current load.
            if (version != _dashboardLoadVersion || scope != DashboardScope)
            {
                return;
            }

            _dashboardInventory = null;
            ShowProjects(Array.Empty<RealEstateProject>());
            RefreshDashboardInsights();
            // The error text appears in both the scope and the under-construction labels.
            InventoryScopeText.Text = ProjectsUnderConstructionText.Text =
                PlatformWorkspaceText.Get("error", CurrentLanguageCode);
        }
    }

    private void NavigationClicked(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Style is the exact NavigationButtonStyle resource instance count as
        // navigation; other routed clicks are ignored.
        if (e.Source is not Button button ||
            !ReferenceEquals(button.Style, TryFindResource("NavigationButtonStyle")))
        {
            return;
        }

        // Clearing the local value lets the previous button fall back to its style background.
        _selectedNavigation?.ClearValue(Control.BackgroundProperty);
        _selectedNavigation = button;
        // A resource reference keeps the highlight in step if the brush resource is replaced.
        button.SetResourceReference(Control.BackgroundProperty, "NavigationSelectedBrush");
    }
    internal async Task ReturnFromExpiredRoleAsync()
    {
        // Leaving is refused while catalog synchronization or a server check is running, so
        // neither is cut off mid-way.
        if (_catalogSynchronizationInProgress || _serverCheckInProgress)
        {
            MessageBox.Show(this, RoleWorkspaceText.Get("pending"), "Syvania");
            return;
        }

        // The session timer and any pending automatic synchronization are stopped before leaving,
        // so they cannot fire during the switch.
        _serverSessionTimer.Stop();
        _automaticSynchronizationDelay?.Cancel();
        try
        {
            await ((App)Application.Current).LeaveRoleWorkspaceAsync(this);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Syvania");
        }
        finally
        {
            // The timer restarts only if the window is still shown after the attempt, whether it
            // succeeded or failed.
            if (IsVisible)
            {
                _serverSessionTimer.Start();
            }
        }
    }

    private async Task ChangeRoleWorkspaceAsync()
    {
        // Re-entrancy guard: a second request while a switch is running is dropped silently.
        if (_workspaceChanging)
        {
            return;
        }

        var app = (App)Application.Current;
        // Outside a role workspace, only admins may open the picker.
        if (!app.IsRoleWorkspace && !PlatformWorkspacePolicy.IsAdmin(AppSession.Role))
        {
            return;
        }

        // The switch waits until the workspace is ready and no synchronization, server check or
        // branding refresh is running.
        if (!_workspaceReady ||
            _catalogSynchronizationInProgress ||
            _serverCheckInProgress ||
            _brandingRefreshInProgress)
        {
            MessageBox.Show(this, RoleWorkspaceText.Get("pending"), "Syvania");
            return;
        }

        _workspaceChanging = true;
        _serverSessionTimer.Stop();
        _automaticSynchronizationDelay?.Cancel();
        try
        {
            // Pending catalog work is synchronized first, with authentication allowed. If that
            // fails, the switch is abandoned so local changes are not left behind.
            bool hadCatalogWork = _catalogHasPendingLocalChanges || _catalogSynchronizationWaitingForServer;
            bool catalogSaved = !hadCatalogWork || await RunCatalogSynchronizationAsync(
                showResult: false,
                requestAuthentication: true);
            if (!catalogSaved)
            {
                MessageBox.Show(this, RoleWorkspaceText.Get("pending"), "Syvania");
                return;
            }

            // Inside a role workspace this action always means returning to the normal workspace.
            if (app.IsRoleWorkspace)
            {
                await app.LeaveRoleWorkspaceAsync(this);
                return;
            }

            // Companies are read without change tracking, since the picker only displays and
            // selects them.
            var companies = await _database.Companies.AsNoTracking().ToListAsync();
            var picker = new RoleWorkspaceWindow(companies) { Owner = this };
            // A cancelled dialog or a missing company or role aborts without changing anything.
            if (picker.ShowDialog() != true || picker.SelectedCompany is null || picker.SelectedRole is null)
            {
                return;
            }

            // The window stays disabled while entering, and finally re-enables it only if it is
            // still visible.
            IsEnabled = false;
            await app.EnterRoleWorkspaceAsync(this, picker.SelectedCompany.Id, picker.SelectedRole.Value);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, RoleWorkspaceText.Get("title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The guard flag is always cleared, even after an error or an early return.
            _workspaceChanging = false;
            if (IsVisible)
            {
                IsEnabled = true;
                _serverSessionTimer.Start();
            }
        }
    }

    private void ConfigureLiveRoleHeader()
    {
        // The toggle shows in a live role workspace or for admins and reads "return" or "title" to
        // match. The test-view combo boxes are disabled and hidden in every case.
        bool liveWorkspace = _serverClient.IsRoleWorkspace;
        TestModeToggleButton.Visibility = liveWorkspace ||
            PlatformWorkspacePolicy.IsAdmin(AppSession.Role)
            ? Visibility.Visible : Visibility.Collapsed;
        TestModeToggleButton.Content = RoleWorkspaceText.Get(liveWorkspace ? "return" : "title");
        TestModeToggleButton.ToolTip = RoleWorkspaceText.Get("notice");
        TestModeToggleButton.Width = double.NaN;
        TestModeToggleButton.MinWidth = 160;
        TestModeToggleButton.FontSize = 12;
        ViewModeComboBox.IsEnabled = false;
        TestCompanyComboBox.IsEnabled = false;
        TestRoleComboBox.IsEnabled = false;
        ViewModeComboBox.Visibility = Visibility.Collapsed;
        TestCompanyComboBox.Visibility = Visibility.Collapsed;
        TestRoleComboBox.Visibility = Visibility.Collapsed;

        if (liveWorkspace)
        {
            // A company missing from the local database gives an empty name rather than an error.
            string companyName = _database.Companies.Find(AppSession.CompanyId)?.Name ?? "";
            // In a live workspace the summary and window title both show company, role and user,
            // and the settings expander is opened.
            ViewSettingsSummary.Text = $"{RoleWorkspaceText.Get("live")}: {companyName} · {RoleLabel(AppSession.Role)} · {AppSession.DisplayName}";
            Title = $"Syvania · {companyName} · {RoleLabel(AppSession.Role)} · {AppSession.DisplayName}";
            ViewSettingsExpander.IsExpanded = true;
        }
    }

    private string S(string key) => SynchronizationStatusText.Get(key, CurrentLanguageCode);
    /// <summary>
    /// Details are shown only when the viewed company, the company the details were recorded for,
    /// and the role all match the session.
    /// </summary>
    private bool CanSeeSynchronizationDetails =>
        _currentCompanyId == AppSession.CompanyId &&
        _synchronizationDetailsCompanyId == AppSession.CompanyId &&
        _currentRole == AppSession.Role;

    /// <summary>
    /// Builds rows in priority order. Viewing another company or role gives a single preview row,
    /// and details recorded for another company give a single pending row. Otherwise the rows are
    /// the known issues plus live progress, local-change, waiting and ownership rows. If none
    /// apply, one fallback status row is returned.
    /// </summary>
    private IReadOnlyList<SynchronizationDetailRow> SynchronizationRows()
    {
        if (_currentCompanyId != AppSession.CompanyId ||
            _currentRole != AppSession.Role)
        {
            return new[]
            {
                new SynchronizationDetailRow(S("title"), S("waiting"), S("preview"), "", "", null, "")
            };
        }

        if (_synchronizationDetailsCompanyId != Guid.Empty &&
            _synchronizationDetailsCompanyId != AppSession.CompanyId)
        {
            return new[]
            {
                new SynchronizationDetailRow(S("title"), S("waiting"), S("pendingHint"), "", "", null, "")
            };
        }

        var rows = CanSeeSynchronizationDetails
            ? new List<SynchronizationDetailRow>(_otherSynchronizationIssues)
            : new List<SynchronizationDetailRow>();

        // While live progress is visible, a progress row goes on top and all later rows are
        // skipped.
        if (CanSeeLiveSynchronizationProgress)
        {
            rows.Insert(0, new SynchronizationDetailRow(
                    SynchronizationProgressText.Get("running", CurrentLanguageCode),
                    SynchronizationProgressText.Stage(_synchronizationProgress.Current, CurrentLanguageCode),
                    LiveSynchronizationSummary(), "", "", null, ""));
            return rows;
        }

        if (_hasLocalOnlyBusinessChanges || _catalogHasPendingLocalChanges)
        {
            rows.Add(new SynchronizationDetailRow(DataSyncStatusText.Text, S("waiting"),
                DataSyncStatusButton.ToolTip?.ToString() ?? S("pendingHint"), "", "", null, ""));
        }
        // The waiting-for-server row is added only when ownership is not the pending area and no
        // other issues are listed, so the same wait is not reported twice.
        if (_catalogSynchronizationWaitingForServer &&
            _catalogSynchronizationPendingArea !=
                CatalogSynchronizationPendingArea.Ownership &&
            (!CanSeeSynchronizationDetails ||
                _otherSynchronizationIssues.Count == 0))
        {
            rows.Add(new SynchronizationDetailRow(
                PendingSynchronizationBadgeText(), S("waiting"),
                PendingSynchronizationTooltip(), "", _lastAutomaticSynchronizationError ?? "", null, ""));
        }

        if (CanSeeSynchronizationDetails)
        {
            rows.AddRange(_ownershipSynchronization.Items
                .OrderBy(i => i.IsSuccessful)
                .Select(i =>
                {
                    string item = $"{i.Project} · {i.Unit}";
                    // Failed items read as ownership pending; successful ones read as under review
                    // while Open or InReview, and as closed otherwise.
                    string state = !i.IsSuccessful ? S("ownershipPending") :
                        i.Status is OwnershipConflictStatus.Open or OwnershipConflictStatus.InReview
                            ? S("review") : S("closed");
                    // The server id is preferred over the local id. The unit id and "properties"
                    // target let the row open the matching property.
                    return new SynchronizationDetailRow(item, state,
                        (i.IsSuccessful ? S("reviewHint") : S("reportHint")) +
                        "\n\n" + S("caseReason") + ": " + i.Reason,
                        (i.ServerId ?? i.Id).ToString("D"), i.Detail, i.PropertyUnitId, "properties");
                }));
        }
        if (rows.Count == 0)
        {
            // The fallback row reads as confirmed only when nothing is waiting for the server and
            // a last catalog synchronization time exists.
            rows.Add(new SynchronizationDetailRow(S("title"),
                !_catalogSynchronizationWaitingForServer && _lastCatalogSynchronizationUtc.HasValue
                    ? S("confirmed") : S("waiting"),
                !_catalogSynchronizationWaitingForServer && _lastCatalogSynchronizationUtc.HasValue
                    ? S("confirmed") : PendingSynchronizationTooltip(), "",
                _lastAutomaticSynchronizationError ?? "", null, ""));
        }

        return rows;
    }

    private string SynchronizationDetailsSummary()
    {
        // For the session's own company and role, the summary is live progress, or otherwise a
        // partial, confirmed or waiting state. Last attempt and last success times are appended in
        // local short date-time format.
        if (_currentCompanyId == AppSession.CompanyId && _currentRole == AppSession.Role)
        {
            if (CanSeeLiveSynchronizationProgress)
            {
                return LiveSynchronizationSummary();
            }

            string state = _catalogSynchronizationWaitingForServer ||
                    _hasLocalOnlyBusinessChanges || _catalogHasPendingLocalChanges
                ? S("partial")
                : _lastCatalogSynchronizationUtc.HasValue ? S("confirmed") : S("waiting");
            string lastAttempt = _lastAutomaticSynchronizationAttemptUtc is { } attempted
                ? "\n" + S("lastAttempt") + ": " + attempted.ToLocalTime().ToString("g")
                : "";
            string lastSuccess = _lastCatalogSynchronizationUtc is { } confirmed
                ? "\n" + S("catalogConfirmed") + ": " + confirmed.ToLocalTime().ToString("g")
                : "";
            return state + lastAttempt + lastSuccess;
        }
        return S("preview");
    }

    private void ShowSynchronizationDetails()
    {
        // Summary, rows and the run action are passed as delegates, so the dialog can re-read
        // them. The final predicate allows a run only when none is in progress and the session's
        // company and role are in view.
        new SynchronizationDetailsWindow(CurrentLanguageCode, SynchronizationDetailsSummary,
            SynchronizationRows,
            async () => await RunCatalogSynchronizationAsync(showResult: true, requestAuthentication: true),
            OpenSynchronizationRecord, false,
            () => !_catalogSynchronizationInProgress &&
                _currentCompanyId == AppSession.CompanyId &&
                _currentRole == AppSession.Role) { Owner = this }
            .ShowDialog();
    }

    private void OpenSynchronizationRecord(SynchronizationDetailRow row)
    {
        // Nothing opens unless the details belong to the session's own company and role.
        if (!CanSeeSynchronizationDetails)
        {
            return;
        }

        // A row with a property unit id opens that unit directly, whatever its target.
        if (row.PropertyUnitId is { } propertyUnitId)
        {
            new PropertiesWindow(_database, _currentCompanyId, _currentRole,
                _licenseAllowsChanges, _includesForeignCurrencyPrices,
                _includesAdvancedSearch, _serverClient, propertyUnitId)
            { Owner = this }.ShowDialog();
            return;
        }
        // Unknown targets do nothing.
        switch (row.Target)
        {
            case "reservations":
                OpenReservations_Click(this, new RoutedEventArgs());
                break;
            case "projects":
                OpenProjects_Click(this, new RoutedEventArgs());
                break;
            case "private-inventory":
                // Private inventory opens only outside test view with read access. The write
                // predicate is a delegate, so license and access are checked again each time the
                // window asks.
                if (!_isTestViewEnabled &&
                    PrivateInventoryAccess.CanRead(_currentCompanyId, _currentRole))
                {
                    new PrivateInventoryWindow(
                        CreatePrivateInventoryService(), () => !_isTestViewEnabled &&
                            _licenseAllowsChanges &&
                            PrivateInventoryAccess.CanWrite(_currentCompanyId, _currentRole),
                        CurrentLanguageCode)
                    { Owner = this }.ShowDialog();
                }
                break;
            case "customers":
                if (CustomerImportAccess.CanImport(_currentCompanyId, _currentRole))
                {
                    // The service gets a factory that creates a new database context from the
                    // synchronization options on each call, along with an import check it can
                    // re-evaluate.
                    new CustomerSynchronizationWindow(
                        new CustomerSynchronizationService(
                            () => new ImmobilienDbContext(_synchronizationDatabaseOptions),
                            _serverClient, _currentCompanyId,
                            () => CustomerImportAccess.CanImport(_currentCompanyId, _currentRole)),
                        CurrentLanguageCode) { Owner = this }.ShowDialog();
                }
                break;
        }
    }

    private void SynchronizationDetails_Click(object sender, RoutedEventArgs e) =>
        ShowSynchronizationDetails();
}
