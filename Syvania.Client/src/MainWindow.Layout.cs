/*
 * Builds the main window's whole visual tree in code: a two-column shell with a navigation sidebar
 * on the left and a header-plus-dashboard area on the right. Every control is created once as a
 * field initializer, and the Build methods then arrange those instances and subscribe their event
 * handlers. Small static helpers (Card, Stack, Row, AddChildren, FillColumns, Place) do the
 * nesting and grid placement. InitializeComponent is the single entry point and must run only
 * once, because each field instance can be given a parent only once.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Extensions.DependencyInjection;
using Syvania.Client.Controls;
using Syvania.Core;
using Syvania.Data;

namespace Syvania.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// All elements live in fields so any member of the class can later set their text, items or
    /// visibility; the methods below only wire and position them.
    /// </summary>
    private Grid ShellLayout = new();
    /// <summary>
    /// Fixed 260-pixel sidebar width; the second shell column added in InitializeComponent takes
    /// the remaining star-sized space.
    /// </summary>
    private ColumnDefinition NavigationColumn = new() { Width = new GridLength(260) };
    /// <summary>
    /// Auto height lets the brand header grow or shrink with whichever logo, title and co-branding
    /// elements it contains.
    /// </summary>
    private RowDefinition BrandRow = new() { Height = GridLength.Auto };
    private Border BrandHeaderBorder = new() { Padding = new Thickness(16) };
    private Border SyvaniaBrandLogoPanel = new();
    private Border CompanyLogoBacking = new();
    private Image WhiteLabelLogoImage = new();
    private TextBlock CompanyPersonalizationTitle = new();
    private StackPanel PoweredBySyvaniaPanel = new() { Orientation = Orientation.Horizontal };
    private Border CompanyCoBrandingBorder = new();
    private Image CompanyCoBrandingLogoImage = new();
    private TextBlock CompanyCoBrandingNameText = new();
    private StackPanel MainMenuPanel = new();
    private Button DashboardNavigationButton = new();
    private Button ProjectsNavigationButton = new();
    private Button PropertiesNavigationButton = new();
    private Button ResaleOffersNavigationButton = new();
    private Button CustomersNavigationButton = new();
    private Button ReservationsNavigationButton = new();
    private Button TasksNavigationButton = new();
    private Button CommunicationNavigationButton = new();
    private Button CompaniesNavigationButton = new();
    private Button UsersNavigationButton = new();
    private Button DownloadCodesNavigationButton = new();
    private Button OnboardingNavigationButton = new();
    private Button AuditLogNavigationButton = new();
    private Button BackupNavigationButton = new();
    private Button ContractTemplatesNavigationButton = new();
    private Button EmployeesNavigationButton = new();
    private Button PlatformWorkspaceNavigationButton = new();
    private Button ImportNavigationButton = new();
    private Button SettingsNavigationButton = new();
    private Button SessionsNavigationButton = new();
    private Border AccountFooter = new() { Padding = new Thickness(16) };
    private TextBlock UserInitialsText = new();
    private TextBlock SignedInUserNameText = new();
    private TextBlock SignedInUserRoleText = new();
    private Button LogoutButton = new();
    private WrapPanel VersionUpdatesRow = new();
    private TextBlock VersionText = new();
    private Button UpdateButton = new();
    private Border DashboardHeader = new() { Padding = new Thickness(16) };
    private TextBlock PageTitleText = new();
    private TextBlock PageSubtitleText = new();
    /// <summary>
    /// Wrapping keeps a long visibility description from widening the header beyond the window.
    /// </summary>
    private TextBlock VisibilityText = new() { TextWrapping = TextWrapping.Wrap };
    private Expander ViewSettingsExpander = new();
    private TextBlock ViewSettingsSummary = new();
    private WrapPanel ViewSettingsPanel = new();
    private TextBlock LanguageLabelText = new();
    private ComboBox LanguageComboBox = new();
    private TextBlock ThemeLabelText = new();
    private ComboBox ThemeComboBox = new();
    private CheckBox CompanyThemeEnforcementCheckBox = new();
    private Button TestModeToggleButton = new();
    private TextBlock ViewModeLabelText = new();
    private ComboBox ViewModeComboBox = new();
    private TextBlock TestCompanyLabelText = new();
    private ComboBox TestCompanyComboBox = new();
    private TextBlock TestRoleLabelText = new();
    private ComboBox TestRoleComboBox = new();
    private WrapPanel HeaderActionsPanel = new();
    /// <summary>
    /// Asymmetric padding (8 horizontal, 4 vertical) gives the license badge a pill-like shape
    /// around its text.
    /// </summary>
    private Border LicenseStatusBadge = new() { Padding = new Thickness(8, 4, 8, 4) };
    private TextBlock LicenseStatusText = new();
    private Button ServerStatusButton = new();
    /// <summary>
    /// The status dots have a fixed 10×10 size because an Ellipse inside a horizontal StackPanel
    /// otherwise gets no useful width to draw in.
    /// </summary>
    private Ellipse ServerStatusIndicator = new() { Width = 10, Height = 10 };
    private TextBlock ServerStatusText = new();
    private Button DataSyncStatusButton = new();
    private Ellipse DataSyncStatusIndicator = new() { Width = 10, Height = 10 };
    private TextBlock DataSyncStatusText = new();
    private Button TasksHeaderButton = new();
    private TextBlock TasksHeaderLabelText = new();
    private TextBlock TasksHeaderCountText = new();
    private Button CrmHeaderButton = new();
    private Button GlobalSearchHeaderButton = new();
    private Button HelpHeaderButton = new();
    private Button NewPropertyButton = new();
    private Grid DashboardContent = new();
    private Grid AdminDashboardPanel = new();
    private Grid AdminMetricsGrid = new();
    private TextBlock AdminProductiveCompaniesHeaderText = new();
    private TextBlock AdminCompaniesCountText = new();
    private TextBlock AdminProductiveCompaniesInfoText = new();
    private TextBlock AdminDevelopersCountText = new();
    private TextBlock AdminBrokeragesCountText = new();
    private TextBlock AdminTrialAccessHeaderText = new();
    private TextBlock AdminTrialAccessCountText = new();
    private TextBlock AdminTrialAccessInfoText = new();
    private TextBlock AdminUsersCountText = new();
    private TextBlock AdminProductiveUsersInfoText = new();
    private Grid AdminMainCardsGrid = new();
    private Button ManageTrialAccessesButton = new();
    private Button ManageDownloadCodesButton = new();
    private Grid MetricsGrid = new();
    /// <summary>
    /// These two column definitions are kept as fields and added explicitly in BuildUserDashboard,
    /// so FillColumns reuses them instead of creating anonymous columns, and their widths stay
    /// reachable afterwards.
    /// </summary>
    private ColumnDefinition CustomerRequestsColumn = new();
    private ColumnDefinition ReservationsColumn = new();
    private TextBlock DashboardActiveProjectsHeading = new();
    private TextBlock ActiveProjectsCountText = new();
    private TextBlock ProjectsUnderConstructionText = new();
    private TextBlock DashboardAvailableHeading = new();
    private TextBlock AvailablePropertiesCountText = new();
    private TextBlock NewPropertiesThisWeekText = new();
    private Border CustomerRequestsCard = new();
    private TextBlock DashboardCustomersHeading = new();
    private TextBlock CustomerRequestsCountText = new();
    private TextBlock CustomerRequestsInfoText = new();
    private Border ReservationsCard = new();
    private TextBlock DashboardReservationsHeading = new();
    private TextBlock ReservationsCountText = new();
    private TextBlock ReservationsInfoText = new();
    private Grid MainCardsGrid = new();
    private TextBlock ProjectsOverviewTitle = new();
    private Button AllDashboardProjectsButton = new();
    private TextBlock ProjectsOverviewHint = new();
    /// <summary>
    /// Auto shows the vertical scrollbar only when the project list overflows.
    /// </summary>
    private ScrollViewer DashboardProjectsScrollViewer = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private StackPanel DashboardProjectsPanel = new();
    private Grid InsightsGrid = new();
    private Border InventoryOverviewCard = new();
    private TextBlock InventoryTitleText = new();
    private Button ChartHelpButton = new();
    private TextBlock InventoryScopeText = new();
    private InventoryChart InventoryOverviewChart = new();
    private TextBlock InventoryHintText = new();
    private TextBlock LocationsTitleText = new();
    private DistributionChart LocationsChart = new();
    private TextBlock LocationsHintText = new();
    private TextBlock ProjectStagesTitleText = new();
    private DistributionChart ProjectStagesChart = new();
    private TextBlock ProjectStagesHintText = new();
    private Grid MessagesAndWidgetsGrid = new();
    private RecentMessagesPanel DashboardMessages = new();
    private TextBlock WidgetsTitle = new();
    private Button AddWidgetButton = new();
    private Button ArrangeWidgetsButton = new();
    private TextBlock WidgetHint = new();
    private DashboardWidgetPanel WidgetsPanel = new();
    private Button SearchQuickButton = new();
    private Button CreateProjectQuickButton = new();
    private Button CreateCustomerQuickButton = new();
    private Button ImportQuickButton = new();
    private Border SynchronizationCard = new();
    private TextBlock SynchronizationTitleTextBlock = new();
    private TextBlock LastSynchronizationText = new();
    private Button SynchronizationDetailsButton = new();
    private Button SynchronizationButton = new();

    /// <summary>
    /// PreviewKeyDown is a tunnelling event, so the window sees key presses before the focused
    /// child control does. The shell gets a fixed navigation column and a star column, then the
    /// sidebar goes into column 0 and the main area into column 1.
    /// </summary>
    private void InitializeComponent()
    {
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        Content = ShellLayout;

        ShellLayout.SizeChanged += ShellLayout_SizeChanged;
        ShellLayout.ColumnDefinitions.Add(NavigationColumn);
        ShellLayout.ColumnDefinitions.Add(new ColumnDefinition());
        Place(ShellLayout, BuildNavigation(), 0, 0);
        Place(ShellLayout, BuildMainArea(), 0, 1);
    }

    /// <summary>
    /// Sidebar grid with three rows: an Auto brand header, a star-sized menu that takes the
    /// leftover height, and an Auto account footer pinned at the bottom.
    /// </summary>
    private Grid BuildNavigation()
    {
        var navigation = new Grid();
        navigation.RowDefinitions.Add(BrandRow);
        navigation.RowDefinitions.Add(new RowDefinition());
        navigation.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The white-label image sits inside its own Border so the backing behind the logo can be
        // styled separately from the image.
        CompanyLogoBacking.Child = WhiteLabelLogoImage;
        CompanyCoBrandingBorder.Child = Row(CompanyCoBrandingLogoImage, CompanyCoBrandingNameText);
        BrandHeaderBorder.Child = Stack(SyvaniaBrandLogoPanel, CompanyLogoBacking, CompanyPersonalizationTitle, PoweredBySyvaniaPanel, CompanyCoBrandingBorder);
        Place(navigation, BrandHeaderBorder, 0, 0);

        // Each menu button maps to exactly one handler; several of these handlers are also reused
        // by header, dashboard and quick-action buttons further down.
        ProjectsNavigationButton.Click += OpenProjects_Click;
        PropertiesNavigationButton.Click += OpenProperties_Click;
        ResaleOffersNavigationButton.Click += OpenResaleOffers_Click;
        CustomersNavigationButton.Click += OpenCustomers_Click;
        ReservationsNavigationButton.Click += OpenReservations_Click;
        TasksNavigationButton.Click += OpenTasks_Click;
        CommunicationNavigationButton.Click += OpenCommunication_Click;
        CompaniesNavigationButton.Click += OpenCompanies_Click;
        UsersNavigationButton.Click += OpenUsers_Click;
        DownloadCodesNavigationButton.Click += OpenDownloadCodes_Click;
        OnboardingNavigationButton.Click += OpenOnboarding_Click;
        AuditLogNavigationButton.Click += OpenAuditLog_Click;
        BackupNavigationButton.Click += OpenBackup_Click;
        ContractTemplatesNavigationButton.Click += OpenContractTemplates_Click;
        EmployeesNavigationButton.Click += OpenEmployees_Click;
        PlatformWorkspaceNavigationButton.Click += OpenPlatformWorkspace_Click;
        ImportNavigationButton.Click += ImportPdf_Click;
        SettingsNavigationButton.Click += ChangePassword_Click;
        SessionsNavigationButton.Click += RevokeOtherSessions_Click;
        // The argument order here is the top-to-bottom order of the menu.
        AddChildren(MainMenuPanel,
            DashboardNavigationButton,
            ProjectsNavigationButton,
            PropertiesNavigationButton,
            ResaleOffersNavigationButton,
            CustomersNavigationButton,
            ReservationsNavigationButton,
            TasksNavigationButton,
            CommunicationNavigationButton,
            CompaniesNavigationButton,
            UsersNavigationButton,
            DownloadCodesNavigationButton,
            OnboardingNavigationButton,
            AuditLogNavigationButton,
            BackupNavigationButton,
            ContractTemplatesNavigationButton,
            EmployeesNavigationButton,
            PlatformWorkspaceNavigationButton,
            ImportNavigationButton,
            SettingsNavigationButton,
            SessionsNavigationButton);
        // NavigationClicked highlights only buttons that carry the navigation style.
        foreach (var button in MainMenuPanel.Children.OfType<Button>())
            button.SetResourceReference(StyleProperty, "NavigationButtonStyle");
        // Only the menu row scrolls, so the brand header and account footer stay visible however
        // many menu entries there are.
        Place(navigation, new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = MainMenuPanel }, 1, 0);

        LogoutButton.Click += Logout_Click;
        UpdateButton.Click += CheckForUpdates_Click;
        AddChildren(VersionUpdatesRow, VersionText, UpdateButton);
        // The footer stacks user info, the logout button and a wrap row holding the version text
        // and the update button, which flows onto a second line when the sidebar is too narrow.
        AccountFooter.Child = Stack(UserInitialsText, SignedInUserNameText, SignedInUserRoleText, LogoutButton, VersionUpdatesRow);
        Place(navigation, AccountFooter, 2, 0);

        return navigation;
    }

    /// <summary>
    /// Main area: an Auto header row and a star-sized content row. The admin and user dashboards
    /// are both placed in cell (0,0) of DashboardContent, so they occupy the same space; when both
    /// are visible, the user dashboard, added second, is drawn on top.
    /// </summary>
    private Grid BuildMainArea()
    {
        var mainArea = new Grid();
        mainArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainArea.RowDefinitions.Add(new RowDefinition());

        Place(mainArea, BuildHeader(), 0, 0);

        Place(DashboardContent, BuildAdminDashboard(), 0, 0);
        Place(DashboardContent, BuildUserDashboard(), 0, 0);
        // The whole dashboard content scrolls vertically while the header row above it stays
        // fixed.
        Place(mainArea, new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = DashboardContent }, 1, 0);

        return mainArea;
    }

    /// <summary>
    /// Header with page title, subtitle, visibility note, a collapsible view-settings section and a
    /// row of action buttons. It returns the DashboardHeader field itself, so later changes to that
    /// border affect what is shown.
    /// </summary>
    private Border BuildHeader()
    {
        // These handlers are subscribed while the combo boxes are still empty. Any selection set
        // programmatically afterwards, for example when items are filled in, raises
        // SelectionChanged and runs them.
        LanguageComboBox.SelectionChanged += LanguageComboBox_SelectionChanged;
        ThemeComboBox.SelectionChanged += ThemeComboBox_SelectionChanged;
        CompanyThemeEnforcementCheckBox.Click += CompanyThemeEnforcement_Click;
        TestModeToggleButton.Click += TestModeToggleButton_Click;
        ViewModeComboBox.SelectionChanged += ViewModeComboBox_SelectionChanged;
        TestCompanyComboBox.SelectionChanged += TestCompanyComboBox_SelectionChanged;
        TestRoleComboBox.SelectionChanged += TestRoleComboBox_SelectionChanged;
        AddChildren(ViewSettingsPanel,
            LanguageLabelText,
            LanguageComboBox,
            ThemeLabelText,
            ThemeComboBox,
            CompanyThemeEnforcementCheckBox,
            TestModeToggleButton,
            ViewModeLabelText,
            ViewModeComboBox,
            TestCompanyLabelText,
            TestCompanyComboBox,
            TestRoleLabelText,
            TestRoleComboBox);
        // The summary text is the Expander's header, so it stays visible while the settings panel
        // itself is collapsed.
        ViewSettingsExpander.Header = ViewSettingsSummary;
        ViewSettingsExpander.Content = ViewSettingsPanel;

        LicenseStatusBadge.Child = LicenseStatusText;
        // Each status button shows a coloured dot followed by its label, laid out as a horizontal
        // row.
        ServerStatusButton.Content = Row(ServerStatusIndicator, ServerStatusText);
        ServerStatusButton.Click += ServerStatusButton_Click;
        DataSyncStatusButton.Content = Row(DataSyncStatusIndicator, DataSyncStatusText);
        DataSyncStatusButton.Click += DataSyncStatusButton_Click;
        TasksHeaderButton.Content = Row(TasksHeaderLabelText, TasksHeaderCountText);
        // The tasks header button and the sidebar tasks entry share one handler, so both open the
        // same view.
        TasksHeaderButton.Click += OpenTasks_Click;
        CrmHeaderButton.Click += OpenCustomers_Click;
        GlobalSearchHeaderButton.Click += OpenGlobalSearch_Click;
        HelpHeaderButton.Click += OpenHelp_Click;
        NewPropertyButton.Click += CreateProperty_Click;
        AddChildren(HeaderActionsPanel,
            LicenseStatusBadge,
            ServerStatusButton,
            DataSyncStatusButton,
            TasksHeaderButton,
            CrmHeaderButton,
            GlobalSearchHeaderButton,
            HelpHeaderButton,
            NewPropertyButton);

        // The order in this Stack is the vertical order of the header, with the action buttons at
        // the bottom.
        DashboardHeader.Child = Stack(PageTitleText, PageSubtitleText, VisibilityText, ViewSettingsExpander, HeaderActionsPanel);
        return DashboardHeader;
    }

    /// <summary>
    /// Administrator dashboard: two Auto rows holding a three-card metrics grid and a four-card
    /// grid of management buttons.
    /// </summary>
    private Grid BuildAdminDashboard()
    {
        AdminDashboardPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AdminDashboardPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Six card grids in this file subscribe this single SizeChanged handler, so it has to work
        // from the sender it receives rather than from one specific grid.
        AdminMetricsGrid.SizeChanged += DashboardCards_SizeChanged;
        FillColumns(AdminMetricsGrid,
            Card(Stack(AdminProductiveCompaniesHeaderText, AdminCompaniesCountText, AdminProductiveCompaniesInfoText, AdminDevelopersCountText, AdminBrokeragesCountText)),
            Card(Stack(AdminTrialAccessHeaderText, AdminTrialAccessCountText, AdminTrialAccessInfoText)),
            Card(Stack(AdminUsersCountText, AdminProductiveUsersInfoText)));
        Place(AdminDashboardPanel, AdminMetricsGrid, 0, 0);

        // These three buttons are locals with fixed captions; unlike the trial-access and
        // download-code buttons, nothing outside this method can reach them once construction is
        // done.
        var companiesButton = new Button { Content = "Unternehmen verwalten" };
        companiesButton.Click += OpenCompanies_Click;
        var usersButton = new Button { Content = "Benutzer verwalten" };
        usersButton.Click += OpenUsers_Click;
        ManageTrialAccessesButton.Click += OpenTrialAccesses_Click;
        ManageDownloadCodesButton.Click += OpenDownloadCodes_Click;
        var licensesButton = new Button { Content = "Lizenzen und Tarife" };
        licensesButton.Click += OpenLicenses_Click;

        // FillColumns creates four star columns here, one per card, because the grid starts with
        // none.
        AdminMainCardsGrid.SizeChanged += DashboardCards_SizeChanged;
        FillColumns(AdminMainCardsGrid,
            Card(companiesButton),
            Card(usersButton),
            Card(Stack(ManageTrialAccessesButton, ManageDownloadCodesButton)),
            Card(licensesButton));
        Place(AdminDashboardPanel, AdminMainCardsGrid, 1, 0);

        return AdminDashboardPanel;
    }

    /// <summary>
    /// Regular dashboard as a vertical stack of four card grids: metrics, project overview, charts,
    /// and messages with widgets and actions.
    /// </summary>
    private StackPanel BuildUserDashboard()
    {
        MetricsGrid.SizeChanged += DashboardCards_SizeChanged;
        // Four columns are defined before FillColumns runs, so its count check sees enough columns
        // and adds none; the third and fourth are the field-held columns for the customer and
        // reservation cards.
        MetricsGrid.ColumnDefinitions.Add(new ColumnDefinition());
        MetricsGrid.ColumnDefinitions.Add(new ColumnDefinition());
        MetricsGrid.ColumnDefinitions.Add(CustomerRequestsColumn);
        MetricsGrid.ColumnDefinitions.Add(ReservationsColumn);
        // Border has no Click event, so the reservations card reacts to the mouse-up event
        // instead.
        ReservationsCard.MouseLeftButtonUp += ReservationsCard_MouseLeftButtonUp;
        FillColumns(MetricsGrid,
            Card(Stack(DashboardActiveProjectsHeading, ActiveProjectsCountText, ProjectsUnderConstructionText)),
            Card(Stack(DashboardAvailableHeading, AvailablePropertiesCountText, NewPropertiesThisWeekText)),
            Card(CustomerRequestsCard, Stack(DashboardCustomersHeading, CustomerRequestsCountText, CustomerRequestsInfoText)),
            Card(ReservationsCard, Stack(DashboardReservationsHeading, ReservationsCountText, ReservationsInfoText)));

        MainCardsGrid.SizeChanged += DashboardCards_SizeChanged;
        AllDashboardProjectsButton.Click += OpenProjects_Click;
        DashboardProjectsScrollViewer.Content = DashboardProjectsPanel;
        // A single card produces a single column, so the project overview spans the full width.
        FillColumns(MainCardsGrid,
            Card(Stack(Row(ProjectsOverviewTitle, AllDashboardProjectsButton), ProjectsOverviewHint, DashboardProjectsScrollViewer)));

        InsightsGrid.SizeChanged += DashboardCards_SizeChanged;
        ChartHelpButton.Click += ChartHelp_Click;
        // The inventory card and the synchronization card below pass their own Border fields to
        // Card, so they get the shared padding and margin while staying addressable by name.
        FillColumns(InsightsGrid,
            Card(InventoryOverviewCard, Stack(Row(InventoryTitleText, ChartHelpButton), InventoryScopeText, InventoryOverviewChart, InventoryHintText)),
            Card(Stack(LocationsTitleText, LocationsChart, LocationsHintText)),
            Card(Stack(ProjectStagesTitleText, ProjectStagesChart, ProjectStagesHintText)));

        MessagesAndWidgetsGrid.SizeChanged += DashboardCards_SizeChanged;
        AddWidgetButton.Click += AddWidget_Click;
        ArrangeWidgetsButton.Click += ArrangeWidgets_Click;
        SearchQuickButton.Click += OpenSearch_Click;
        CreateProjectQuickButton.Click += CreateProject_Click;
        CreateCustomerQuickButton.Click += OpenCustomers_Click;
        ImportQuickButton.Click += ImportPdf_Click;
        SynchronizationDetailsButton.Click += SynchronizationDetails_Click;
        SynchronizationButton.Click += SynchronizeNow_Click;
        // The messages panel goes into the grid directly, without Card, so it gets no card padding
        // or margin from this code.
        FillColumns(MessagesAndWidgetsGrid,
            DashboardMessages,
            Card(Stack(Row(WidgetsTitle, AddWidgetButton, ArrangeWidgetsButton), WidgetHint, WidgetsPanel)),
            Card(Stack(SearchQuickButton, CreateProjectQuickButton, CreateCustomerQuickButton, ImportQuickButton)),
            Card(SynchronizationCard, Stack(SynchronizationTitleTextBlock, LastSynchronizationText, Row(SynchronizationDetailsButton, SynchronizationButton))));

        // The returned StackPanel gives each grid only the height it needs; the outer ScrollViewer
        // in BuildMainArea handles the overflow.
        return Stack(MetricsGrid, MainCardsGrid, InsightsGrid, MessagesAndWidgetsGrid);
    }

    /// <summary>
    /// Convenience overload that wraps the content in a new Border with the standard card spacing.
    /// </summary>
    private static Border Card(UIElement content) => Card(new Border(), content);

    /// <summary>
    /// Applies the shared 16-pixel padding and 8-pixel margin and sets the child, overwriting any
    /// padding, margin or child the border already had. It returns the same border so calls can be
    /// nested inline.
    /// </summary>
    private static Border Card(Border card, UIElement content)
    {
        card.Padding = new Thickness(16);
        card.Margin = new Thickness(8);
        card.Child = content;
        return card;
    }

    /// <summary>
    /// Vertical StackPanel whose children appear in argument order.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        AddChildren(panel, children);
        return panel;
    }

    /// <summary>
    /// Horizontal counterpart of Stack, used for title-plus-button pairs and icon-plus-label pairs.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        AddChildren(panel, children);
        return panel;
    }

    /// <summary>
    /// WPF allows an element only one logical parent, so adding a child that already sits in
    /// another panel throws. Every field passed here must therefore appear in exactly one place in
    /// the tree.
    /// </summary>
    private static void AddChildren(Panel panel, params UIElement[] children)
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
    }

    /// <summary>
    /// Puts each child into row 0 and column i, adding columns only when the grid has too few, and
    /// never removing any. Example: four children on a grid with no columns produce four new star
    /// columns; on MetricsGrid, which already has four, it only places the children.
    /// </summary>
    private static void FillColumns(Grid grid, params UIElement[] children)
    {
        for (var i = 0; i < children.Length; i++)
        {
            // The check is less-than-or-equal because column index i needs a Count of at least i +
            // 1.
            if (grid.ColumnDefinitions.Count <= i)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }

            Place(grid, children[i], 0, i);
        }
    }

    /// <summary>
    /// The attached Row and Column values are set before the element is added. Per Grid's layout
    /// rules, an index beyond the defined rows or columns is treated as the last one.
    /// </summary>
    private static void Place(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
