/*
 * Sets up the main window's workspace and handles what it offers: opening sub-windows, help
 * navigation, licence and branding state, dashboard translation, reservation notices and the
 * update button. InitializeWorkspaceAsync fills the choices, applies the session's company and
 * role, and sets _languageInitialized, _viewModeInitialized and _workspaceReady in that order as
 * each stage finishes. The open handlers show a modal window and then call RefreshDashboardAsync
 * so the dashboard reflects what changed there. ApplyLicenseStateAsync stores licence and feature
 * flags in fields that other members read, such as the project window's change flag and the
 * customer-requests card. The help centre reaches this window through CanNavigateFromHelp and
 * RequestHelpNavigation, which replay a button's click.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Appearance;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Synchronization;

namespace Syvania.Client;

public partial class MainWindow
{
    /// <summary>
    /// Fills the language, theme and view-mode choices once, applies the session's company and role
    /// and loads the first dashboard. The flags it sets let the selection handlers run from then on.
    /// </summary>
    private async Task InitializeWorkspaceAsync()
    {
        // The third argument marks right-to-left languages, set for both Arabic entries; the codes
        // are the same six that UiLanguagePreferences accepts.
        var languages = new[]
        {
            new LanguageOption("Deutsch", "de", false),
            new LanguageOption("English", "en", false),
            new LanguageOption("Español", "es", false),
            new LanguageOption("Русский", "ru", false),
            new LanguageOption("العربية", "ar", true),
            new LanguageOption("العربية (مصر)", "ar-EG", true)
        };
        LanguageComboBox.ItemsSource = languages;
        // A current code with no entry falls back to the first one, Deutsch.
        LanguageComboBox.SelectedItem = languages.FirstOrDefault(item => item.Code == CurrentLanguageCode) ?? languages[0];
        // Set only after the initial selection, so the selection made above counts as setup and
        // not as a user's choice.
        _languageInitialized = true;
        InitializeThemeSelection();
        // SingleAsync throws unless exactly one company row with the session's company id exists
        // locally.
        var company = await _database.Companies.AsNoTracking().SingleAsync(item => item.Id == AppSession.CompanyId);
        // The role can change which company area applies, and that area picks the view mode below.
        var area = CompanyRolePolicy.EffectiveType(company.Type, AppSession.Role);
        UpdateViewModeLabels();
        // When no view mode matches that area, the first one is used.
        ViewModeComboBox.SelectedItem = ViewModeComboBox.Items.OfType<ViewModeOption>().FirstOrDefault(item => item.CompanyType == area)
            ?? ViewModeComboBox.Items.OfType<ViewModeOption>().First();
        // Test controls show for platform admins and in a role workspace.
        SetTestControlsVisibility(PlatformWorkspacePolicy.IsAdmin(AppSession.Role) || ((App)Application.Current).IsRoleWorkspace);
        // The view mode is applied before _viewModeInitialized is set; the dashboard loads only
        // afterwards.
        await ApplyViewModeAsync((ViewModeOption)ViewModeComboBox.SelectedItem);
        _viewModeInitialized = true;
        ConfigureLiveRoleHeader();
        await RefreshDashboardAsync();
        // Marked ready only after the first dashboard has loaded.
        _workspaceReady = true;
    }

    private async void OpenProjects_Click(object sender, RoutedEventArgs e)
    {
        // As with properties, a company that can be opened online is opened there instead.
        if (CanOpenCompanyOnline)
        {
            // The local projects window is not opened in this case.
            OpenCompanyOnline();
            return;
        }

        // Passes the current company, role, licence change flag and server client to the projects
        // window.
        new ProjectsWindow(_database, _currentCompanyId, _currentRole, _licenseAllowsChanges, _serverClient) { Owner = this }.ShowDialog();
        // Runs after the modal window closes, so changes made there show on the dashboard.
        await RefreshDashboardAsync();
    }

    private async void OpenCompanies_Click(object sender, RoutedEventArgs e)
    {
        // Only platform and super administrators get the companies window; for anyone else the
        // click does nothing.
        if (_currentRole is not (UserRole.PlatformAdministrator or UserRole.SuperAdministrator))
            return;

        new CompaniesWindow(_database, _currentRole) { Owner = this }.ShowDialog();
        await RefreshDashboardAsync();
    }

    private async void OpenUsers_Click(object sender, RoutedEventArgs e)
    {
        // The four administrator roles may manage users; others get nothing.
        if (_currentRole is not (UserRole.PlatformAdministrator or UserRole.SuperAdministrator or UserRole.DeveloperAdministrator or UserRole.BrokerageAdministrator))
            return;

        new UsersWindow(_database, _currentCompanyId, _currentRole, _serverClient) { Owner = this }.ShowDialog();
        await RefreshDashboardAsync();
    }

    private async void DashboardProject_Click(object sender, RoutedEventArgs e)
    {
        // The flag ignores further clicks while an overview is opening; the button's Tag must
        // carry the project's Guid.
        if (_openingProjectOverview || sender is not Button { Tag: Guid projectId })
            return;

        _openingProjectOverview = true;
        try
        {
            await ProjectOverviewWindow.OpenAsync(this, _database, _currentCompanyId, _currentRole, _licenseAllowsChanges, projectId);
        }
        finally
        {
            // Cleared in finally, so a failing open does not leave every project button ignored.
            _openingProjectOverview = false;
        }
        await RefreshDashboardAsync();
    }

    /// <summary>
    /// Without a topic the overview opens; internal release notes depend on company type, role and
    /// whether the test view is on.
    /// </summary>
    private void ShowHelp(string? topic = null) =>
        HelpCenterWindow.ShowFor(this, topic ?? "overview",
            ReleaseNotesAccessPolicy.CanReadInternal(_currentCompanyType, _currentRole, _isTestViewEnabled));

    /// <summary>A help topic may lead only to a place this window currently offers.</summary>
    internal bool CanNavigateFromHelp(HelpDestination destination) => destination switch
    {
        HelpDestination.Dashboard or HelpDestination.GlobalSearch or HelpDestination.ExchangeCalculator => true,
        HelpDestination.Projects => ProjectsNavigationButton.Visibility == Visibility.Visible,
        HelpDestination.Properties => PropertiesNavigationButton.Visibility == Visibility.Visible,
        HelpDestination.Search => SearchQuickButton.Visibility == Visibility.Visible,
        HelpDestination.Customers => CustomersNavigationButton.Visibility == Visibility.Visible,
        HelpDestination.CrmWork => CrmHeaderButton.Visibility == Visibility.Visible,
        HelpDestination.Communication => CanShowCommunication,
        HelpDestination.Reservations => ReservationsNavigationButton.Visibility == Visibility.Visible,
        HelpDestination.Employees => EmployeesNavigationButton.Visibility == Visibility.Visible,
        HelpDestination.Import => ImportNavigationButton.Visibility == Visibility.Visible,
        HelpDestination.Onboarding => OnboardingNavigationButton.Visibility == Visibility.Visible,
        HelpDestination.Backup => BackupNavigationButton.Visibility == Visibility.Visible,
        HelpDestination.Design => ThemeComboBox.IsEnabled,
        HelpDestination.Resales => ResaleOffersNavigationButton.Visibility == Visibility.Visible,
        HelpDestination.PlatformWorkspace => PlatformWorkspaceNavigationButton.Visibility == Visibility.Visible,
        HelpDestination.RoleWorkspace => TestModeToggleButton.Visibility == Visibility.Visible,
        HelpDestination.Updates => UpdateButton.IsEnabled,
        _ => false
    };

    /// <summary>Opens the place a help topic points to, through the same button the user would click.</summary>
    internal void RequestHelpNavigation(HelpDestination destination, Window owner)
    {
        // The same check the help centre uses, so a request for a place hidden since then does
        // nothing.
        if (!CanNavigateFromHelp(destination))
            return;

        // Brings the main window forward, since the request comes from the help window.
        Activate();
        // ExchangeCalculator and Design have no button here and map to null; they are handled
        // separately below.
        Button? target = destination switch
        {
            HelpDestination.Dashboard => DashboardNavigationButton,
            HelpDestination.Projects => ProjectsNavigationButton,
            HelpDestination.Properties => PropertiesNavigationButton,
            HelpDestination.Search => SearchQuickButton,
            HelpDestination.GlobalSearch => GlobalSearchHeaderButton,
            HelpDestination.Customers => CustomersNavigationButton,
            HelpDestination.CrmWork => CrmHeaderButton,
            HelpDestination.Communication => CommunicationNavigationButton,
            HelpDestination.Reservations => ReservationsNavigationButton,
            HelpDestination.Employees => EmployeesNavigationButton,
            HelpDestination.Import => ImportNavigationButton,
            HelpDestination.Onboarding => OnboardingNavigationButton,
            HelpDestination.Backup => BackupNavigationButton,
            HelpDestination.Resales => ResaleOffersNavigationButton,
            HelpDestination.PlatformWorkspace => PlatformWorkspaceNavigationButton,
            HelpDestination.RoleWorkspace => TestModeToggleButton,
            HelpDestination.Updates => UpdateButton,
            _ => null
        };
        if (destination == HelpDestination.ExchangeCalculator)
            OpenExchangeCalculator();
        else if (destination == HelpDestination.Design)
            ThemeComboBox.Focus();
        else
            target?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Sets the licence flags for the shown company. They open only with a current server grant
    /// whose licence belongs to that company and is usable now; platform staff of the operator need
    /// none. Without a current grant everything stays closed and the badge says so.
    /// </summary>
    private Task ApplyLicenseStateAsync(Company company)
    {
        // Only the session's own company with current access counts as confirmed; any other
        // company gets no licence.
        var confirmed = AppSession.HasCurrentAccess && company.Id == AppSession.CompanyId;
        var license = confirmed ? AppSession.Access?.License : null;
        var now = DateTime.UtcNow;
        var platformStaff = company.Type == CompanyType.PlatformOperator
            && _currentRole is UserRole.PlatformAdministrator or UserRole.SuperAdministrator or UserRole.PlatformEmployee;
        // Usable means owned by this company, at least one user, Trial, Active or GracePeriod,
        // already started and not yet ended; an Active licence with no end date is usable from its
        // start, one with MaximumUsers 0 never.
        var usable = license is not null && license.CompanyId == company.Id && license.MaximumUsers > 0
            && license.Status is LicenseStatus.Trial or LicenseStatus.Active or LicenseStatus.GracePeriod
            && license.StartsAtUtc <= now && (license.EndsAtUtc is null || now < license.EndsAtUtc);
        // Confirmation is needed even for platform staff; without it every flag below is false.
        var open = confirmed && (platformStaff || usable);
        _licenseConfirmationUnavailable = !confirmed;
        _currentLicenseStatus = license?.Status;
        _licenseAllowsChanges = open;
        // When open and not platform staff, usable held, so license is not null here; platform
        // staff get every feature.
        _includesPdfImport = open && (platformStaff || license!.IncludesPdfImport);
        _includesCustomerManagement = open && (platformStaff || license!.IncludesCustomerManagement);
        _includesAdvancedSearch = open && (platformStaff || license!.IncludesAdvancedSearch);
        _includesForeignCurrencyPrices = open && (platformStaff || license!.IncludesForeignCurrencyPrices);
        // The badge is hidden only for confirmed platform staff.
        LicenseStatusBadge.Visibility = platformStaff && confirmed ? Visibility.Collapsed : Visibility.Visible;
        LicenseStatusText.Text = _licenseConfirmationUnavailable
            ? WorkspaceText.Get("licenseUnconfirmed", _languageCode)
            : LicenseStatusLabel(_currentLicenseStatus);
        LicenseStatusBadge.ToolTip = WorkspaceText.Get(_licenseConfirmationUnavailable ? "licenseRetry" : "licenseConfirmed", _languageCode);
        return Task.CompletedTask;
    }

    private string LicenseStatusLabel(LicenseStatus? status) =>
        status is { } known ? LicensesWindow.StatusText(known) : UiTranslator.Text("Keine Lizenz");

    private void ShowFeatureNotLicensedMessage(string feature) =>
        MessageBox.Show(this,
            UiTranslator.Text(feature) + ": " + UiTranslator.Text("Diese Funktion ist in der Lizenz Ihres Unternehmens nicht enthalten."),
            UiTranslator.Text("Lizenz"), MessageBoxButton.OK, MessageBoxImage.Information);

    private void ShowLicenseReadOnlyMessage() =>
        MessageBox.Show(this,
            _licenseConfirmationUnavailable
                ? WorkspaceText.Get("licenseRetry", _languageCode)
                : WorkspaceText.Get("readOnlyLicense", _languageCode),
            UiTranslator.Text("Lizenz"), MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Shows the company's own design in the navigation header when its design grant and licence
    /// allow it: co-branding beside the Syvania mark, or white label with "powered by".
    /// </summary>
    private Task ApplyCompanyBrandingAsync(Company company)
    {
        var profile = ThemeManager.PersonalizationFor(company.Id);
        // The licence's highest branding mode counts only for the session's own company with
        // current access; otherwise only the Syvania mode is allowed.
        var allowed = company.Id == AppSession.CompanyId && AppSession.HasCurrentAccess
            ? AppSession.Access?.License?.MaximumBrandingMode ?? CompanyBrandingMode.Syvania
            : CompanyBrandingMode.Syvania;
        // Combines the company's chosen mode, the allowed maximum and whether a personalization
        // profile exists.
        var mode = CompanyBrandingPolicy.Resolve(company.BrandingMode, allowed, profile is not null);
        // A logo is loaded only when a profile exists and the mode is not plain Syvania.
        var logo = profile is null || mode == CompanyBrandingMode.Syvania ? null : CompanyLogoSource.Load(profile);
        // White label hides the Syvania mark and shows the company logo, name and "powered by";
        // co-branding keeps the mark and adds a bordered logo with the name.
        SyvaniaBrandLogoPanel.Visibility = mode == CompanyBrandingMode.WhiteLabel ? Visibility.Collapsed : Visibility.Visible;
        CompanyLogoBacking.Visibility = mode == CompanyBrandingMode.WhiteLabel ? Visibility.Visible : Visibility.Collapsed;
        WhiteLabelLogoImage.Source = mode == CompanyBrandingMode.WhiteLabel ? logo : null;
        CompanyPersonalizationTitle.Text = profile?.DisplayName ?? string.Empty;
        CompanyPersonalizationTitle.Visibility = mode == CompanyBrandingMode.WhiteLabel ? Visibility.Visible : Visibility.Collapsed;
        PoweredBySyvaniaPanel.Visibility = mode == CompanyBrandingMode.WhiteLabel ? Visibility.Visible : Visibility.Collapsed;
        CompanyCoBrandingBorder.Visibility = mode == CompanyBrandingMode.CoBranding ? Visibility.Visible : Visibility.Collapsed;
        CompanyCoBrandingLogoImage.Source = mode == CompanyBrandingMode.CoBranding ? logo : null;
        CompanyCoBrandingNameText.Text = mode == CompanyBrandingMode.CoBranding ? profile!.DisplayName : string.Empty;
        return Task.CompletedTask;
    }

    /// <summary>Shows the platform administration dashboard to platform staff and the company dashboard to everyone else.</summary>
    private void ApplyRoleSpecificDashboard()
    {
        // Platform and super administrators count as the vendor here.
        var vendor = _currentRole is UserRole.PlatformAdministrator or UserRole.SuperAdministrator;
        AdminDashboardPanel.Visibility = vendor ? Visibility.Visible : Visibility.Collapsed;
        // Every other dashboard child is hidden for the vendor and shown for everyone else.
        foreach (var dashboard in DashboardContent.Children.OfType<FrameworkElement>().Where(item => !ReferenceEquals(item, AdminDashboardPanel)))
            dashboard.Visibility = vendor ? Visibility.Collapsed : Visibility.Visible;
        // The customer-requests card shows only for brokerages whose licence includes customer
        // management; a zero-width column also removes its space.
        var brokerage = _currentCompanyType == CompanyType.Brokerage && _includesCustomerManagement;
        CustomerRequestsCard.Visibility = brokerage ? Visibility.Visible : Visibility.Collapsed;
        CustomerRequestsColumn.Width = brokerage ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
    }

    /// <summary>
    /// Puts the dashboard, administration and shell labels into the language. The maps are keyed by
    /// the German text, so a label already shown in another language is first traced back to it.
    /// </summary>
    private void TranslateDashboardVisuals(string code)
    {
        // Each map goes from a language code to a German-keyed text table.
        foreach (var maps in new[] { DashboardTranslations, AdminDashboardTranslations, ShellTranslations })
        {
            // A language without a table uses German.
            var target = maps.TryGetValue(code, out var texts) ? texts : maps["de"];
            // Builds a reverse table from every shown text in every language back to its German
            // key; when two keys share a text, the first one wins.
            var source = maps.Values.SelectMany(map => map).GroupBy(pair => pair.Value)
                .ToDictionary(group => group.Key, group => group.First().Key);
            // Texts with no known key or no entry in the target language return null and are left
            // unchanged.
            TranslateTree(this, text => source.TryGetValue(text, out var key) && target.TryGetValue(key, out var value) ? value : null);
        }
        // The quick actions and the admin card captions have no text of their own to trace back,
        // so they are set by key.
        var quick = DashboardTranslations.GetValueOrDefault(code, DashboardTranslations["de"]);
        SearchQuickButton.Content = quick["Immobilie suchen"];
        CreateProjectQuickButton.Content = quick["Projekt anlegen"];
        CreateCustomerQuickButton.Content = quick["Kundenanfrage erfassen"];
        ImportQuickButton.Content = quick["Bestandsdaten importieren"];
        var admin = AdminDashboardTranslations.GetValueOrDefault(code, AdminDashboardTranslations["de"]);
        AdminProductiveCompaniesHeaderText.Text = admin["ALLE FIRMEN"];
        AdminProductiveCompaniesInfoText.Text = admin["Aktive Kundenunternehmen"];
        AdminProductiveUsersInfoText.Text = admin["Benutzer aller Firmen"];
    }

    /// <summary>
    /// Walks the logical tree depth first, replacing a TextBlock's text or a ContentControl's
    /// string content when translate returns a value, and always visits the children.
    /// </summary>
    private static void TranslateTree(DependencyObject element, Func<string, string?> translate)
    {
        // Empty texts are skipped.
        if (element is TextBlock { Text: { Length: > 0 } text } block && translate(text) is { } translated)
            block.Text = translated;
        else if (element is ContentControl { Content: string content } control && translate(content) is { } label)
            control.Content = label;
        // Logical children can include plain strings, which OfType drops before recursing.
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            TranslateTree(child, translate);
    }

    /// <summary>The trial-access card and its buttons on the administration dashboard.</summary>
    private void ApplyTrialAdministrationLanguage()
    {
        // Any code not listed, German included, gets the German text.
        string Localized(string german, string english, string spanish, string russian, string arabic) => _languageCode switch
        {
            "en" => english,
            "es" => spanish,
            "ru" => russian,
            "ar" or "ar-EG" => arabic,
            _ => german
        };
        AdminTrialAccessHeaderText.Text = Localized("TESTZUGÄNGE", "TRIAL ACCESSES", "ACCESOS DE PRUEBA", "ПРОБНЫЕ ДОСТУПЫ", "حسابات التجربة");
        AdminTrialAccessInfoText.Text = Localized("Isolierte Testversionen", "Isolated trial versions", "Versiones de prueba aisladas", "Изолированные пробные версии", "نسخ تجريبية معزولة");
        ManageTrialAccessesButton.Content = Localized("Testzugänge verwalten", "Manage trial accesses", "Gestionar accesos de prueba", "Управлять пробными доступами", "إدارة حسابات التجربة");
        ManageDownloadCodesButton.Content = Localized("Downloadcodes verwalten", "Manage download codes", "Gestionar códigos de descarga", "Управлять кодами загрузки", "إدارة أكواد التنزيل");
    }

    private string GetStatusText(ProjectStatus status) => D("stage" + status);

    /// <summary>
    /// For count 3 in English this gives "3 projects under construction".
    /// </summary>
    private string UnderConstructionText(int count) => CountText(count, "projects", "im Bau", "under construction", "en construcción", "в стадии строительства", "قيد الإنشاء");

    private string NewUnitsText(int count) => CountText(count, "units", "neu in dieser Woche", "new this week", "nuevas esta semana", "новых за неделю", "جديدة هذا الأسبوع");

    /// <summary>
    /// Zero shows a fixed phrase in place of a count.
    /// </summary>
    private string CustomerRequestsText(int count) => count == 0
        ? DashboardTranslations.GetValueOrDefault(_languageCode, DashboardTranslations["de"])["Noch keine Kundenanfragen"]
        : CountText(count, "requests", "aktiv", "active", "activas", "активных", "نشطة");

    private string ReservationsText(int count) => count == 0
        ? DashboardTranslations.GetValueOrDefault(_languageCode, DashboardTranslations["de"])["Noch keine Reservierungen"]
        : CountText(count, "reservations", "offen", "open", "abiertas", "открытых", "مفتوحة");

    /// <summary>
    /// For nouns other than projects and units the unit word is empty and dropped, so two requests
    /// in English read "2 active".
    /// </summary>
    private string CountText(int count, string noun, string german, string english, string spanish, string russian, string arabic)
    {
        string Localized(string de, string en, string es, string ru, string ar) => _languageCode switch
        {
            "en" => en,
            "es" => es,
            "ru" => ru,
            "ar" or "ar-EG" => ar,
            _ => de
        };
        var unit = noun switch
        {
            "projects" => count == 1
                ? Localized("Projekt", "project", "proyecto", "проект", "مشروع")
                : Localized("Projekte", "projects", "proyectos", "проектов", "مشاريع"),
            "units" => D(count == 1 ? "unit" : "units"),
            _ => string.Empty
        };
        // Count, unit word and phrase are joined by single spaces after empty parts are removed.
        return string.Join(" ", new[] { count.ToString(), unit, Localized(german, english, spanish, russian, arabic) }.Where(part => part.Length > 0));
    }

    /// <summary>The shell texts of one language, keyed as ApplyLanguage reads them.</summary>
    private static Dictionary<string, string> Translation(string subtitle, string language, string theme, string view, string projects, string properties, string search, string customers, string companies, string users, string import, string settings, string newProperty, string dashboard) => new()
    {
        ["Subtitle"] = subtitle,
        ["Language"] = language,
        ["Theme"] = theme,
        ["View"] = view,
        ["Projects"] = projects,
        ["Properties"] = properties,
        ["Search"] = search,
        ["Customers"] = customers,
        ["Companies"] = companies,
        ["Users"] = users,
        ["Import"] = import,
        ["Settings"] = settings,
        ["NewProperty"] = newProperty,
        ["Dashboard"] = dashboard
    };

    /// <summary>Arabic shell texts; the Egyptian variant uses its own word for projects.</summary>
    private static Dictionary<string, string> ArabicTranslations(bool egyptian) => Translation(
        egyptian ? "نظرة عامة على المشروعات والعقارات وطلبات العملاء" : "نظرة عامة على المشاريع والعقارات وطلبات العملاء",
        "اللغة:", "التصميم:", "عرض التجربة:",
        egyptian ? "المشروعات" : "المشاريع",
        "العقارات", "البحث عن عقار", "طلبات العملاء", "الشركات", "المستخدمون", "الاستيراد والتصدير", "الإعدادات", "عقار جديد", "لوحة التحكم");

    /// <summary>The header badge counts the reservation decisions the signed-in user has not read yet.</summary>
    private async Task LoadTaskSummaryAsync()
    {
        // Counts only this user's decisions in the current company that have no read time.
        var count = await _database.ReservationDecisionNotifications.AsNoTracking()
            .CountAsync(item => item.CompanyId == _currentCompanyId
                && item.RecipientUserAccountId == AppSession.UserId
                && item.ReadAtUtc == null);
        // The leading space sets the count apart from the label; zero shows nothing.
        TasksHeaderCountText.Text = count > 0 ? " " + count : string.Empty;
    }

    /// <summary>
    /// After a synchronization, reservation decisions that arrived for the signed-in user are shown
    /// once; they stay unread in the task centre until opened there.
    /// </summary>
    private async Task ShowReservationDecisionNotificationsAsync()
    {
        // The query is tracked so the presentation times set below are written by
        // SaveChangesAsync.
        var notifications = await _database.ReservationDecisionNotifications
            .Where(item => item.CompanyId == _currentCompanyId
                && item.RecipientUserAccountId == AppSession.UserId
                && item.PresentedAtUtc == null)
            .ToListAsync();
        if (notifications.Count == 0)
            return;

        // One timestamp is shared by all notifications of this pass.
        var now = DateTime.UtcNow;
        foreach (var notification in notifications)
        {
            notification.PresentedAtUtc = now;
            notification.UpdatedAtUtc = now;
        }
        // Saved before the message, so a later call finds none left to present.
        await _database.SaveChangesAsync();
        // Every decision that is not Confirmed is counted as rejected; five decisions with three
        // confirmed show 3 and 2.
        var confirmed = notifications.Count(item => item.DecisionStatus == ReservationStatus.Confirmed);
        MessageBox.Show(this,
            $"{UiTranslator.Text("Reservierung bestätigt")}: {confirmed}\n{UiTranslator.Text("Reservierung abgelehnt")}: {notifications.Count - confirmed}",
            UiTranslator.Text("Reservierungsentscheidung"), MessageBoxButton.OK, MessageBoxImage.Information);
        // Presenting does not set a read time, so the unread badge is only reloaded here.
        await LoadTaskSummaryAsync();
    }

    /// <summary>Another area may be opened only while no synchronization is writing to this workspace.</summary>
    private Task<bool> CanLeaveWorkspaceAsync() => Task.FromResult(!_catalogSynchronizationInProgress);

    private Task LoadCommunicationAsync()
    {
        // Opens communication through its click handler, with this window as sender.
        OpenCommunication_Click(this, new RoutedEventArgs());
        return Task.CompletedTask;
    }

    /// <summary>A communication result still belongs to this window only while its session and token are current.</summary>
    private bool IsCommunicationScopeActive(ServerCommunicationSession scope) =>
        CanShowCommunication && !_communicationBadgeCancellation.IsCancellationRequested && scope.CurrentScope();

    /// <summary>
    /// Starts empty with no last check, so the first presentation starts a check when automatic
    /// checks are enabled.
    /// </summary>
    private WindowsUpdateState _updateState = WindowsUpdateState.Empty;
    private CatalogSynchronizationPresentationState? _catalogSynchronizationPresentation;
    private IReadOnlySet<Guid> _catalogChangesBaseline = new HashSet<Guid>();

    /// <summary>A role workspace runs on a borrowed session, so only the real account checks for updates by itself.</summary>
    private static bool AutomaticWindowsUpdateChecksEnabled => !((App)Application.Current).IsRoleWorkspace;

    private enum CatalogSynchronizationUrgency
    {
        Current,
        Checking,
        Action,
    }

    /// <summary>What the catalogue badge shows: whether all is in step, how urgent it is, its label and text key.</summary>
    private sealed record CatalogSynchronizationPresentationState(bool IsCurrent, CatalogSynchronizationUrgency Urgency, string Label, string Key);

    /// <summary>Pairs local private-inventory entries with the projects the server last reported.</summary>
    private static class PrivateInventory
    {
        /// <summary>The server's projects that the local side does not hold at the same revision.</summary>
        public static IReadOnlyList<PrivateInventorySnapshot> Compare(IReadOnlyList<PrivateInventoryEntry> local, IReadOnlyList<PrivateInventorySnapshot>? remote) =>
            (remote ?? []).Where(snapshot => !local.Any(entry => entry.Id == snapshot.Id && entry.Remote?.Revision == snapshot.Revision)).ToArray();

        /// <summary>
        /// Reduces the comparison to the set of project ids that differ.
        /// </summary>
        public static IReadOnlySet<Guid> Convert(IReadOnlyList<PrivateInventorySnapshot> comparison) =>
            comparison.Select(snapshot => snapshot.Id).ToHashSet();
    }

    /// <summary>
    /// Any project out of step means action is needed; an empty comparison means all is current.
    /// </summary>
    private CatalogSynchronizationPresentationState ClassifyCatalogSynchronization(IReadOnlyList<PrivateInventorySnapshot> comparison) =>
        comparison.Count == 0
            ? new(true, CatalogSynchronizationUrgency.Current, WorkspaceText.Get("synchronized", _languageCode), "current")
            : new(false, CatalogSynchronizationUrgency.Action, WorkspaceText.Get("synchronize", _languageCode), "pending");

    /// <summary>
    /// The update button tells when updates were last looked for and which version waits; a check
    /// more than a day old is run again in the background, prompting at most once.
    /// </summary>
    private void UpdateWindowsUpdatePresentation()
    {
        // The tooltip is updated first so it shows the stored state before any check.
        UpdateWindowsUpdateToolTip();
        // A check runs when none has been made or the last one is over a day old: 25 hours ago
        // checks again, 23 hours does not; the task is not awaited.
        if (AutomaticWindowsUpdateChecksEnabled && (_updateState.LastCheckedUtc is not { } last || DateTimeOffset.UtcNow - last > TimeSpan.FromDays(1)))
            _ = CheckForWindowsUpdateAsync(showCurrentVersion: false);
    }

    /// <summary>
    /// An available version takes precedence over the last check time; with neither the tooltip is
    /// cleared.
    /// </summary>
    private void UpdateWindowsUpdateToolTip() =>
        UpdateButton.ToolTip = _updateState.AvailableVersion is { } version
            ? string.Format(UiTranslator.Text("Version {0} ist verfügbar."), version)
            : _updateState.LastCheckedUtc is { } checkedAt
                ? UiTranslator.Text("Zuletzt geprüft") + ": " + checkedAt.ToLocalTime().ToString("g", UiTranslator.Culture)
                : null;
}
