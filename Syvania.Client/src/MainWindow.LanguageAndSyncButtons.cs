/*
 * Switches the main window's UI language and handles the server-status, manual-sync and
 * data-status buttons, along with automatic catalog synchronization. ApplyLanguage stores the
 * chosen code and can save it. It sets right-to-left or left-to-right flow, then rewrites header,
 * navigation, user and status texts before refreshing views that depend on the language. The texts
 * come from the Translations dictionary, inline five-language choices and other text helpers.
 * TryAutomaticCatalogSynchronizationAsync checks the company, server readiness and a polling
 * policy in that order, and records the attempt time before it runs a synchronization.
 */
using System.Windows;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Communication;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;

namespace Syvania.Client
{
    public partial class MainWindow
    {
        /// <summary>
        /// All four conditions must hold: the reauthentication gate is inactive, a connection
        /// exists and is connected, the session is server-authenticated, and the client holds a
        /// server session. A null _serverConnection counts as not connected.
        /// </summary>
        private bool IsServerReadyForSynchronization =>
            !ServerReauthenticationGate.IsActive &&
            (_serverConnection?.IsConnected ?? false) &&
            AppSession.IsServerAuthenticated &&
            _serverClient.HasServerSession;

        /// <summary>
        /// When persistPreference is false, the language changes for this window only and
        /// UiLanguagePreferences.Save is skipped.
        /// </summary>
        private void ApplyLanguage(string code, bool isRightToLeft, bool persistPreference = true)
        {
            _languageCode = code;
            CurrentLanguageCode = code;

            if (persistPreference)
            {
                UiLanguagePreferences.Save(code);
            }

            FlowDirection = isRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

            // The indexer throws KeyNotFoundException when code has no entry, so code must be a
            // key of Translations. Every texts["..."] lookup below must also exist in that inner
            // dictionary.
            Dictionary<string, string> texts = Translations[code];

            // Any code other than en, es, ru, ar or ar-EG falls through to the last argument. For
            // example, "de" or an unrecognised code such as "fr" both show the German text.
            string Localized(string english, string spanish, string russian, string arabic, string german) => code switch
            {
                "en" => english,
                "es" => spanish,
                "ru" => russian,
                "ar" or "ar-EG" => arabic,
                _ => german
            };

            PageTitleText.Text = texts["Dashboard"];
            PageSubtitleText.Text = texts["Subtitle"];
            LanguageLabelText.Text = texts["Language"];
            ThemeLabelText.Text = texts["Theme"];
            ViewModeLabelText.Text = texts["View"];

            TestRoleLabelText.Text = Localized(
                "Test role:", "Rol de prueba:", "Тестовая роль:", "دور التجربة:", "Testrolle:");
            TestCompanyLabelText.Text = Localized(
                "Test company:", "Empresa de prueba:", "Тестовая компания:", "شركة التجربة:", "Testfirma:");

            // The version label takes its prefix from UiTranslator rather than from texts, then
            // appends the current product version after a space.
            VersionText.Text = UiTranslator.Text("Version") + " " + ProductVersion.Current;
            UpdateButton.Content = Localized(
                "Check for updates", "Buscar actualizaciones", "Проверить обновления", "البحث عن تحديثات", "Updates suchen");

            UpdateTestModePresentation();

            DashboardNavigationButton.Content = texts["Dashboard"];
            ProjectsNavigationButton.Content = texts["Projects"];
            PropertiesNavigationButton.Content = texts["Properties"];
            CustomersNavigationButton.Content = texts["Customers"];
            CommunicationNavigationButton.Content = CommunicationUiText.Get("title", code);
            CrmHeaderButton.Content = CrmWorkspaceText.Get("open", code);
            CrmHeaderButton.ToolTip = CrmWorkspaceText.Get("subtitle", code);

            ReservationsNavigationButton.Content = Localized(
                "Reservations", "Reservas", "Бронирования", "الحجوزات", "Reservierungen");
            TasksNavigationButton.Content = Localized(
                "Tasks and deadlines", "Tareas y plazos", "Задачи и сроки", "المهام والمواعيد", "Aufgaben und Fristen");
            TasksHeaderLabelText.Text = Localized(
                "Tasks", "Tareas", "Задачи", "المهام", "Aufgaben");

            CompaniesNavigationButton.Content = texts["Companies"];
            UsersNavigationButton.Content = texts["Users"];

            DownloadCodesNavigationButton.Content = Localized(
                "Download codes", "Códigos de descarga", "Коды загрузки", "أكواد التنزيل", "Downloadcodes");
            OnboardingNavigationButton.Content = Localized(
                "Onboarding jobs", "Procesos de incorporación", "Задачи онбординга", "مهام تهيئة العملاء", "Onboarding-Aufträge");
            AuditLogNavigationButton.Content = Localized(
                "Audit log", "Registro de cambios", "Журнал изменений", "سجل التغييرات", "Änderungsprotokoll");
            BackupNavigationButton.Content = Localized(
                "Backup and restore", "Copias de seguridad", "Резервное копирование", "النسخ الاحتياطي", "Datensicherung");
            ContractTemplatesNavigationButton.Content = Localized(
                "Contract templates", "Plantillas de contrato", "Шаблоны договоров", "قوالب العقود", "Vertragsvorlagen");
            EmployeesNavigationButton.Content = Localized(
                "Employees", "Empleados", "Сотрудники", "الموظفون", "Mitarbeiter");
            ResaleOffersNavigationButton.Content = Localized(
                "Resale offers", "Ofertas de reventa", "Вторичные продажи", "عروض إعادة البيع", "Weiterverkäufe");

            ImportNavigationButton.Content = texts["Import"];
            SettingsNavigationButton.Content = texts["Settings"];

            SessionsNavigationButton.Content = Localized(
                "Sign out other devices", "Cerrar sesión en otros dispositivos", "Выйти на других устройствах", "تسجيل الخروج من الأجهزة الأخرى", "Andere Geräte abmelden");

            // The initials, name and role are read from AppSession. They are reassigned on every
            // language change, so the role label is shown in the new language.
            UserInitialsText.Text = CreateInitials(AppSession.DisplayName);
            SignedInUserNameText.Text = AppSession.DisplayName;
            SignedInUserRoleText.Text = RoleLabel(AppSession.Role);

            LogoutButton.Content = Localized(
                "Sign out", "Cerrar sesión", "Выйти", "تسجيل الخروج", "Abmelden");

            NewPropertyButton.Content = texts["NewProperty"];

            // These refreshes run after _languageCode and CurrentLanguageCode are updated, so any
            // text they read from those fields comes out in the new language.
            UpdateCatalogSynchronizationPresentation();
            UpdateServerStatusPresentation();

            GlobalSearchHeaderButton.Content = Localized(
                "⌕  Search", "⌕  Buscar", "⌕  Поиск", "⌕  بحث", "⌕  Suche");
            GlobalSearchHeaderButton.ToolTip = Localized(
                "Open global search (Ctrl+K)", "Abrir la búsqueda global (Ctrl+K)", "Открыть глобальный поиск (Ctrl+K)", "فتح البحث الشامل (Ctrl+K)", "Globale Suche öffnen (Strg+K)");
            HelpHeaderButton.Content = Localized(
                "?  Help", "?  Ayuda", "?  Помощь", "؟  مساعدة", "?  Hilfe");
            HelpHeaderButton.ToolTip = Localized(
                "Open help and step-by-step guides (F1)", "Abrir la ayuda y las guías paso a paso (F1)", "Открыть справку и пошаговые инструкции (F1)", "فتح المساعدة والإرشادات خطوة بخطوة (F1)", "Hilfe und Schritt-für-Schritt-Anleitungen öffnen (F1)");

            // The license text is rewritten only while the badge is visible. The
            // unconfirmed-license message takes precedence over the label for
            // _currentLicenseStatus.
            if (LicenseStatusBadge.Visibility == Visibility.Visible)
            {
                LicenseStatusText.Text = _licenseConfirmationUnavailable
                    ? WorkspaceText.Get("licenseUnconfirmed", code)
                    : LicenseStatusLabel(_currentLicenseStatus);
            }

            // These calls come last, after the code, the flow direction and the base texts are all
            // set.
            TranslateDashboardVisuals(code);
            ApplyTrialAdministrationLanguage();
            RefreshThemeComboItems();
            ApplyRoleSpecificDashboard();
        }

        private async void ServerStatusButton_Click(object sender, RoutedEventArgs e)
        {
            // As an async void event handler, any exception from the awaited check is not caught
            // in this method.
            await CheckServerConnectionAsync(false);
        }

        private async void SynchronizeNow_Click(object sender, RoutedEventArgs e)
        {
            // The manual button passes true for both flags, while the automatic path below passes
            // false for both. The manual path also bypasses the company, readiness and polling
            // checks.
            await RunCatalogSynchronizationAsync(true, true);
        }

        private void DataSyncStatusButton_Click(object sender, RoutedEventArgs e)
        {
            // When the online company view can be opened, it takes precedence and the
            // synchronization details are not shown.
            if (CanOpenCompanyOnline)
            {
                OpenCompanyOnline();
                return;
            }

            ShowSynchronizationDetails();
        }

        private async Task TryAutomaticCatalogSynchronizationAsync(bool force = false)
        {
            // This returns early when a run is already in progress or when the window's company
            // differs from the session's. For example, with _currentCompanyId 3 and
            // AppSession.CompanyId 5 nothing happens.
            if (_catalogSynchronizationInProgress || _currentCompanyId != AppSession.CompanyId)
            {
                return;
            }

            if (!IsServerReadyForSynchronization)
            {
                // No attempt time is recorded here. The area is marked as waiting on the server
                // connection and the presentation is refreshed, so the user sees why
                // synchronization has not started.
                _catalogSynchronizationWaitingForServer = true;
                _catalogSynchronizationPendingArea = CatalogSynchronizationPendingArea.ServerConnection;
                UpdateCatalogSynchronizationPresentation();
                return;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;

            // The policy decides from the current time, the last attempt and completion times, the
            // scheduled next attempt and the interval. The force flag is passed straight through
            // to it.
            if (!SynchronizationPollingPolicy.IsDue(
                    now,
                    _lastAutomaticSynchronizationAttemptUtc,
                    _lastAutomaticSynchronizationCompletedUtc,
                    _nextAutomaticSynchronizationAttemptUtc,
                    AutomaticSynchronizationInterval,
                    force))
            {
                return;
            }

            // The attempt is stamped before the await, so the polling policy counts it even if the
            // run fails or throws.
            _lastAutomaticSynchronizationAttemptUtc = now;
            await RunCatalogSynchronizationAsync(false, false);
        }
    }
}
