/*
 * Drives the main window's header status badges and the actions around them: the data-sync badge,
 * the server-status badge, the server connection and session check, re-authentication, the update
 * check, keyboard shortcuts and global search. Connection and session state lives in shared fields
 * such as _serverConnection, _serverCheckInProgress and _serverSessionRequiresSignIn. The async
 * check and sign-in methods write these fields, and UpdateServerStatusPresentation and
 * UpdateDataSyncBadgePresentation read them to redraw the badges. Visible text is chosen from the
 * current language code, and codes without their own translation fall back to German.
 */
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using System.Net.Http;
using System.Text.Json;

namespace Syvania.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tests the states in a fixed priority order and shows only the first one that matches, so the
    /// order decides which state wins. The order is: online company view, preview of a foreign
    /// company, synchronization running, server not ready, local-only business changes, pending
    /// upload, server confirmed, and a neutral fallback. For example, a running synchronization
    /// with pending changes shows progress, not the pending label.
    /// </summary>
    private void UpdateDataSyncBadgePresentation()
    {
        // Runs before every branch, so the button is enabled whatever state is shown afterwards.
        DataSyncStatusButton.IsEnabled = true;
        if (CanOpenCompanyOnline)
        {
            SetDataSyncBadge(
                PlatformWorkspaceText.Get("inventory", CurrentLanguageCode),
                PlatformWorkspaceText.Get("scope", CurrentLanguageCode),
                HeaderBadgeTone.Info);
            return;
        }

        // In test view showing a company other than the session's company, nothing is synchronized
        // under the user's own account, so this informational state replaces all sync states below
        // it.
        if (_isTestViewEnabled && _currentCompanyId != AppSession.CompanyId)
        {
            SetDataSyncBadge(
                SynchronizationText(
                    "Server aktiv · Fremdansicht lokal",
                    "Server active · preview local",
                    "Сервер активен · просмотр локальный",
                    "الخادم نشط · العرض محلي"),
                SynchronizationText(
                    "Sie bleiben mit Ihrem eigenen Konto am Server angemeldet. Die aktuell dargestellte fremde Firma wird aus Sicherheitsgründen nicht unter Ihrem Firmenkonto synchronisiert.",
                    "You remain signed in to the server with your own account. For security, the company currently being previewed is not synchronized under your company account.",
                    "Вы остаетесь подключены к серверу через свою учетную запись. Из соображений безопасности данные просматриваемой чужой компании не синхронизируются от имени вашей компании.",
                    "تظل مسجلاً الدخول إلى الخادم باستخدام حسابك. ولأسباب أمنية، لا تتم مزامنة الشركة الأخرى المعروضة حاليًا باسم شركتك."),
                HeaderBadgeTone.Info);
            return;
        }

        // With live-progress permission, the badge shows the current stage and a live summary. It
        // turns to warning tone when the progress tracker reports no activity for the time elapsed
        // on the progress clock. Without that permission, only a generic running label is shown,
        // always in info tone.
        if (_catalogSynchronizationInProgress)
        {
            SetDataSyncBadge(
                CanSeeLiveSynchronizationProgress
                    ? SynchronizationProgressText.Stage(_synchronizationProgress.Current, CurrentLanguageCode)
                    : SynchronizationProgressText.Get("running", CurrentLanguageCode),
                CanSeeLiveSynchronizationProgress
                    ? LiveSynchronizationSummary()
                    : S("preview"),
                CanSeeLiveSynchronizationProgress && _synchronizationProgress.IsQuiet(_synchronizationProgressClock.Elapsed)
                    ? HeaderBadgeTone.Warning
                    : HeaderBadgeTone.Info);
            return;
        }

        // Checked before the local-change flags, so an unconfirmed server state wins even when
        // pending areas are also recorded.
        if (!IsServerReadyForSynchronization)
        {
            SetDataSyncBadge(
                SynchronizationText("Nur lokal gespeichert", "Saved locally only", "Сохранено только локально", "محفوظ محليًا فقط"),
                CreateDataSyncTooltip(
                    SynchronizationText(
                        "Der Server hat den aktuellen Bearbeitungsstand noch nicht bestätigt. Die Daten bleiben auf diesem PC erhalten.",
                        "The server has not yet confirmed the current work. The data remains saved on this PC.",
                        "Сервер ещё не подтвердил текущие изменения. Данные сохранены на этом компьютере.",
                        "لم يؤكد الخادم التغييرات الحالية بعد. تظل البيانات محفوظة على هذا الكمبيوتر.")),
                HeaderBadgeTone.Warning);
            return;
        }

        // Local-only business changes come before the pending-catalog check because they are not
        // covered by the current server synchronization at all. They must never look like a normal
        // pending upload.
        if (_hasLocalOnlyBusinessChanges)
        {
            SetDataSyncBadge(
                SynchronizationText("Teilweise nur lokal", "Partly local only", "Частично только локально", "جزئيًا محلي فقط"),
                CreateDataSyncTooltip(
                    SynchronizationText(
                        "Mindestens eine fachliche Änderung ist lokal gespeichert, wird vom derzeitigen Serverabgleich aber noch nicht übertragen. Sie darf nicht als serverbestätigt gelten.",
                        "At least one business change is saved locally but is not yet covered by the current server synchronization. It must not be treated as server-confirmed.",
                        "Как минимум одно изменение сохранено локально, но текущая синхронизация сервера его ещё не передаёт. Оно не считается подтверждённым сервером.",
                        "تم حفظ تغيير واحد على الأقل محليًا، لكن مزامنة الخادم الحالية لا تنقله بعد. ولا يُعد مؤكدًا من الخادم.")),
                HeaderBadgeTone.Warning);
            return;
        }

        // Either flag leads here; both the badge label and the tooltip are derived from
        // _catalogSynchronizationPendingArea.
        if (_catalogHasPendingLocalChanges || _catalogSynchronizationWaitingForServer)
        {
            SetDataSyncBadge(
                PendingSynchronizationBadgeText(),
                CreateDataSyncTooltip(PendingSynchronizationTooltip()),
                HeaderBadgeTone.Warning);
            return;
        }

        // The confirmation time is stored in UTC and shown in local time. The "g" format follows
        // the current culture's short date and time pattern, not the language code.
        if (_lastCatalogSynchronizationUtc is { } synchronized)
        {
            SetDataSyncBadge(
                SynchronizationText("Server bestätigt", "Server confirmed", "Подтверждено сервером", "تم التأكيد من الخادم"),
                CreateDataSyncTooltip(
                    string.Format(
                        SynchronizationText("Letzte Serverbestätigung: {0:g}", "Last server confirmation: {0:g}", "Последнее подтверждение сервера: {0:g}", "آخر تأكيد من الخادم: {0:g}"),
                        _lastCatalogSynchronizationUtc.Value.ToLocalTime())),
                HeaderBadgeTone.Success);
            return;
        }

        // Neutral fallback when no confirmation exists yet for this session; unlike the warning
        // and success branches, its tooltip does not get the local-save line.
        SetDataSyncBadge(
            SynchronizationText("Datenstand prüfen", "Checking data", "Проверка данных", "جارٍ فحص البيانات"),
            SynchronizationText(
                "Es liegt noch keine Serverbestätigung für diese Sitzung vor.",
                "There is no server confirmation for this session yet.",
                "Для этого сеанса ещё нет подтверждения сервера.",
                "لا يوجد تأكيد من الخادم لهذه الجلسة حتى الآن."),
            HeaderBadgeTone.Neutral);
    }

    /// <summary>
    /// Appends a second line with the last local save time when one is known; otherwise the message
    /// is returned unchanged.
    /// </summary>
    private string CreateDataSyncTooltip(string message)
    {
        return _lastLocalSaveUtc is null
            ? message
            : message + "\n" + string.Format(
                SynchronizationText("Letzte lokale Speicherung: {0:g}", "Last local save: {0:g}", "Последнее локальное сохранение: {0:g}", "آخر حفظ محلي: {0:g}"),
                _lastLocalSaveUtc.Value.ToLocalTime());
    }

    /// <summary>
    /// The tone is applied through resource references first, then the tooltip and the text are set
    /// on the same button and label.
    /// </summary>
    private void SetDataSyncBadge(string text, string tooltip, HeaderBadgeTone tone)
    {
        ApplyHeaderBadgeTone(DataSyncStatusButton, DataSyncStatusIndicator, DataSyncStatusText, tone);
        DataSyncStatusButton.ToolTip = tooltip;
        DataSyncStatusText.Text = text;
    }

    /// <summary>
    /// Maps the pending area to a short badge label. Any value not listed falls back to a generic
    /// "upload pending" label. PendingSynchronizationTooltip has the same cases, so a new area
    /// needs an entry in both switches.
    /// </summary>
    private string PendingSynchronizationBadgeText() =>
        _catalogSynchronizationPendingArea switch
        {
            CatalogSynchronizationPendingArea.Customers => CustomerSyncText.Get("badge", CurrentLanguageCode),
            CatalogSynchronizationPendingArea.PrivateInventory => PrivateInventoryText.Get("badge", CurrentLanguageCode),
            CatalogSynchronizationPendingArea.Licenses => SynchronizationText("Lizenzabgleich offen", "License sync pending", "Ожидается синхронизация лицензий", "مزامنة التراخيص معلقة"),
            CatalogSynchronizationPendingArea.Media => SynchronizationText("Medienabgleich offen", "Media sync pending", "Ожидается синхронизация медиа", "مزامنة الوسائط معلقة"),
            CatalogSynchronizationPendingArea.Reservations => SynchronizationText("Reservierungsabgleich offen", "Reservation sync pending", "Ожидается синхронизация бронирований", "مزامنة الحجوزات معلقة"),
            CatalogSynchronizationPendingArea.Ownership => S("ownershipPending"),
            CatalogSynchronizationPendingArea.ServerConnection => SynchronizationText("Übertragung wartet", "Upload waiting", "Отправка ожидает", "الإرسال قيد الانتظار"),
            _ => SynchronizationText("Übertragung offen", "Upload pending", "Ожидает отправки", "في انتظار الإرسال")
        };

    /// <summary>
    /// Long tooltip counterpart of PendingSynchronizationBadgeText, keyed by the same pending area,
    /// with a generic message for any value not listed.
    /// </summary>
    private string PendingSynchronizationTooltip() =>
        _catalogSynchronizationPendingArea switch
        {
            CatalogSynchronizationPendingArea.Customers => CustomerSyncText.Get("waiting", CurrentLanguageCode),
            CatalogSynchronizationPendingArea.PrivateInventory => PrivateInventoryText.Get("waiting", CurrentLanguageCode),
            CatalogSynchronizationPendingArea.Licenses => SynchronizationText(
                "Der Lizenzstand wartet noch auf die Bestätigung des Servers.",
                "License data is still waiting for server confirmation.",
                "Данные лицензий всё ещё ожидают подтверждения сервера.",
                "بيانات التراخيص ما زالت بانتظار تأكيد الخادم."),
            CatalogSynchronizationPendingArea.Media => SynchronizationText(
                "Mindestens eine Mediendatei wartet noch auf die Bestätigung des Servers.",
                "At least one media file is still waiting for server confirmation.",
                "Как минимум один медиафайл всё ещё ожидает подтверждения сервера.",
                "ملف وسائط واحد على الأقل ما زال بانتظار تأكيد الخادم."),
            CatalogSynchronizationPendingArea.Reservations => SynchronizationText(
                "Reservierungen, Zahlungen oder Provisionen warten noch auf die Bestätigung des Servers.",
                "Reservations, payments or commissions are still waiting for server confirmation.",
                "Бронирования, платежи или комиссии всё ещё ожидают подтверждения сервера.",
                "الحجوزات أو المدفوعات أو العمولات ما زالت بانتظار تأكيد الخادم."),
            CatalogSynchronizationPendingArea.Ownership => SynchronizationText(
                "Mindestens eine Eigentumsmeldung wartet noch auf die Bestätigung des Servers.",
                "At least one ownership report is still waiting for server confirmation.",
                "Как минимум одно сообщение о собственности всё ещё ожидает подтверждения сервера.",
                "بلاغ ملكية واحد على الأقل ما زال بانتظار تأكيد الخادم."),
            CatalogSynchronizationPendingArea.ServerConnection => SynchronizationText(
                "Die Übertragung wartet auf eine bestätigte Serververbindung.",
                "The upload is waiting for a confirmed server connection.",
                "Отправка ожидает подтверждённого соединения с сервером.",
                "الإرسال منتظر اتصال مؤكد بالخادم."),
            _ => SynchronizationText(
                "Der aktuelle lokale Bearbeitungsstand wartet noch auf die Bestätigung des Servers.",
                "The current local work is still waiting for server confirmation.",
                "Текущие локальные изменения ожидают подтверждения сервера.",
                "التغييرات المحلية الحالية ما زالت تنتظر تأكيد الخادم.")
        };

    /// <summary>
    /// Uses SetResourceReference instead of assigning brushes, so the badge follows resource
    /// dictionary changes such as a theme switch at runtime. The indicator and label may be null
    /// and are then skipped; both take the foreground brush.
    /// </summary>
    private static void ApplyHeaderBadgeTone(Control control, Shape indicator, TextBlock label, HeaderBadgeTone tone)
    {
        (string backgroundKey, string borderKey, string foregroundKey) = HeaderBadgeResources(tone);
        control.SetResourceReference(Control.BackgroundProperty, backgroundKey);
        control.SetResourceReference(Control.BorderBrushProperty, borderKey);
        control.SetResourceReference(Control.ForegroundProperty, foregroundKey);
        indicator?.SetResourceReference(Shape.FillProperty, foregroundKey);
        label?.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
    }

    /// <summary>
    /// Returns resource keys for background, border and foreground. Info reuses the reservation
    /// brushes. For the colored tones, border and foreground share one key. Neutral and any
    /// unlisted tone get the muted surface set.
    /// </summary>
    private static (string Background, string Border, string Foreground) HeaderBadgeResources(HeaderBadgeTone tone) =>
        tone switch
        {
            HeaderBadgeTone.Info => ("StatusReservationBrush", "StatusReservationTextBrush", "StatusReservationTextBrush"),
            HeaderBadgeTone.Success => ("StatusSuccessBrush", "StatusSuccessTextBrush", "StatusSuccessTextBrush"),
            HeaderBadgeTone.Warning => ("StatusWarningBrush", "StatusWarningTextBrush", "StatusWarningTextBrush"),
            HeaderBadgeTone.Error => ("StatusErrorBrush", "StatusErrorTextBrush", "StatusErrorTextBrush"),
            _ => ("SurfaceMutedBrush", "CardBorderBrush", "SecondaryTextBrush")
        };

    /// <summary>
    /// Builds a two-line upload and download summary with its own language chain, where Spanish is
    /// written out here instead of being translated from German. For example, with "en" and counts
    /// 3, 12, 0, 4, it returns "Uploaded: 3 projects, 12 properties" and "Received: 0 projects, 4
    /// properties". Any other code gets German.
    /// </summary>
    private string CreateSynchronizationSummary(CatalogSynchronizationResult result)
    {
        return _languageCode == "en"
            ? $"Uploaded: {result.UploadedProjects} projects, {result.UploadedUnits} properties\n" +
              $"Received: {result.DownloadedProjects} projects, {result.DownloadedUnits} properties"
            : _languageCode == "ru"
                ? $"Отправлено: {result.UploadedProjects} проектов, {result.UploadedUnits} объектов\n" +
              $"Получено: {result.DownloadedProjects} проектов, {result.DownloadedUnits} объектов"
            : _languageCode == "es"
                ? $"Enviados: {result.UploadedProjects} proyectos, {result.UploadedUnits} inmuebles\n" +
                  $"Recibidos: {result.DownloadedProjects} proyectos, {result.DownloadedUnits} inmuebles"
                : _languageCode is "ar" or "ar-EG"
                    ? $"تم الإرسال: {result.UploadedProjects} مشروع، {result.UploadedUnits} عقار\n" +
                      $"تم الاستلام: {result.DownloadedProjects} مشروع، {result.DownloadedUnits} عقار"
                    : $"Gesendet: {result.UploadedProjects} Projekte, {result.UploadedUnits} Immobilien\n" +
                      $"Empfangen: {result.DownloadedProjects} Projekte, {result.DownloadedUnits} Immobilien";
    }

    /// <summary>
    /// Picks one of four supplied translations by language code. Spanish is produced at runtime by
    /// passing the German text to UiTranslator, and "ar-EG" counts as Arabic. Any other code,
    /// including null, returns the German text.
    /// </summary>
    private string SynchronizationText(string german, string english, string russian, string arabic) =>
        _languageCode switch
        {
            "en" => english,
            "es" => UiTranslator.Text(german, "es"),
            "ru" => russian,
            "ar" or "ar-EG" => arabic,
            _ => german
        };

    /// <summary>
    /// Checks reachability, then the server session. It returns at once if a check is already
    /// running or re-authentication holds the gate, so two checks never overwrite _serverConnection
    /// concurrently.
    /// </summary>
    private async Task CheckServerConnectionAsync(bool promptForExpiredSession = false)
    {
        if (_serverCheckInProgress || ServerReauthenticationGate.IsActive)
        {
            return;
        }

        var sessionExpiredNow = false;
        _serverCheckInProgress = true;
        ServerStatusButton.IsEnabled = false;
        // Clearing the previous result makes UpdateServerStatusPresentation show the "checking"
        // state until the new result arrives.
        _serverConnection = null;
        UpdateServerStatusPresentation();

        try
        {
            var connection = await _serverClient.CheckConnectionAsync();
            _serverConnection = connection;
            // Re-authentication may have started during the await. The early return still runs the
            // finally block, but it skips the offline marking and the sign-in prompt after it.
            if (ServerReauthenticationGate.IsActive)
            {
                return;
            }
            if (_serverConnection.IsConnected && AppSession.IsServerAuthenticated)
            {
                var session = await _serverClient.ValidateSessionAsync();
                if (ServerReauthenticationGate.IsActive)
                {
                    return;
                }

                // Ending authentication needs both conditions. If the server could not be reached,
                // the local session is kept unchanged.
                if (session.ServerReached && !session.IsValid)
                {
                    AppSession.EndServerAuthentication();
                    _serverSessionRequiresSignIn = true;
                    sessionExpiredNow = true;
                }
                else if (session.IsValid && session.Identity is not null)
                {
                    // Any difference in user, company or role counts as a changed identity. The
                    // client session is then cleared instead of adopting the new identity, which
                    // forces a fresh sign-in.
                    var identityChanged =
                        session.Identity.UserId != AppSession.UserId ||
                        session.Identity.CompanyId != AppSession.CompanyId ||
                        session.Identity.Role != AppSession.Role;
                    var authenticatedAccess = session.Identity.Access;
                    if (identityChanged)
                    {
                        _serverClient.ClearSession();
                        AppSession.EndServerAuthentication();
                        _serverSessionRequiresSignIn = true;
                        sessionExpiredNow = true;
                    }
                    else
                    {
                        // The same identity confirmed: the access reported by the server is taken
                        // over and the sign-in requirement is cleared.
                        AppSession.ConfirmAccess(authenticatedAccess);
                        _serverSessionRequiresSignIn = false;
                    }
                }
            }
        }
        finally
        {
            // Runs on every exit, including exceptions from the client calls, so the flag and the
            // button never stay locked. An exception still propagates afterwards and skips the
            // code below the block.
            _serverCheckInProgress = false;
            ServerStatusButton.IsEnabled = true;
            UpdateServerStatusPresentation();
            UpdateCatalogSynchronizationPresentation();
        }

        // When the server is not connected, synchronization is marked as waiting for the
        // connection. This replaces any pending area recorded earlier.
        if (_serverConnection?.IsConnected != true)
        {
            _catalogSynchronizationWaitingForServer = true;
            _catalogSynchronizationPendingArea = CatalogSynchronizationPendingArea.ServerConnection;
            UpdateCatalogSynchronizationPresentation();
        }

        // A sign-in dialog opens only when the caller asked for it and this call itself detected
        // the expiry; an earlier expiry does not reopen it.
        if (promptForExpiredSession && sessionExpiredNow)
        {
            await EnsureServerAuthenticationAsync();
        }
    }

    /// <summary>
    /// Returns true only when the existing session is confirmed again or the user signs in through
    /// the dialog. It returns false when another sign-in is running, the server is unreachable, the
    /// workspace is a role workspace, or the dialog is cancelled.
    /// </summary>
    private async Task<bool> EnsureServerAuthenticationAsync()
    {
        if (_serverReauthenticationInProgress ||
            Application.Current.Windows.OfType<ServerReauthenticationWindow>().Any(window => window.IsVisible))
        {
            return false;
        }

        // TryEnter returns null while another caller holds the gate. The using declaration
        // releases the gate on every return path of this method.
        using var reauthentication = ServerReauthenticationGate.TryEnter();
        if (reauthentication is null)
        {
            return false;
        }

        // A silent check is tried first. It accepts the session only if user, company and role all
        // still match the local session.
        if (AppSession.IsServerAuthenticated && _serverClient.HasServerSession)
        {
            var session = await _serverClient.ValidateSessionAsync();
            if (session.IsValid &&
                session.Identity is not null &&
                session.Identity.UserId == AppSession.UserId &&
                session.Identity.CompanyId == AppSession.CompanyId &&
                session.Identity.Role == AppSession.Role)
            {
                AppSession.ConfirmAccess(session.Identity.Access);
                _serverSessionRequiresSignIn = false;
                UpdateServerStatusPresentation();
                return true;
            }

            // If the server was not reached, nothing is cleared and no dialog appears, because
            // signing in cannot succeed offline.
            if (!session.ServerReached)
            {
                return false;
            }
        }

        // The local session is discarded before any dialog, so the server badge already shows
        // "sign in required" while the user decides.
        _serverClient.ClearSession();
        AppSession.EndServerAuthentication();
        _serverSessionRequiresSignIn = true;
        UpdateServerStatusPresentation();

        // A role session is not signed in again with a password: the session refresh returns from
        // the lapsed role to the own account instead.
        if (_serverClient.IsRoleWorkspace)
        {
            return false;
        }

        // Blocks nested calls while the modal dialog is open; the finally block resets the flag
        // and redraws the server badge even if the dialog throws.
        _serverReauthenticationInProgress = true;
        try
        {
            var dialog = new ServerReauthenticationWindow(_serverClient, !AppSession.HasCurrentAccess)
            {
                Owner = this
            };
            var authenticated = dialog.ShowDialog() == true;
            if (authenticated)
            {
                _serverSessionRequiresSignIn = false;
                // The new token makes the diagnostics binding stale, so it is bound to the new session.
                WindowsDiagnosticReporting.Bind(_serverClient, AppSession.UserId, AppSession.CompanyId);
                // After a successful sign-in, the connection is checked again so both badges
                // reflect the new session.
                _serverConnection = await _serverClient.CheckConnectionAsync();
                UpdateServerStatusPresentation();
                UpdateCatalogSynchronizationPresentation();
                return true;
            }

            return false;
        }
        finally
        {
            _serverReauthenticationInProgress = false;
            UpdateServerStatusPresentation();
        }
    }

    /// <summary>
    /// Shows one of three states. "Checking" appears while a check runs or before any result
    /// exists, with the server address as tooltip. "Online but sign-in required" appears in warning
    /// tone. Otherwise the badge shows online in success tone or offline in error tone.
    /// </summary>
    private void UpdateServerStatusPresentation()
    {
        if (_serverCheckInProgress || _serverConnection is null)
        {
            ServerStatusText.Text = _languageCode switch
            {
                "en" => "Checking server",
                "es" => "Comprobando el servidor",
                "ru" => "Проверка сервера",
                "ar" or "ar-EG" => "فحص الخادم",
                _ => "Server prüfen"
            };
            ApplyHeaderBadgeTone(ServerStatusButton, ServerStatusIndicator, ServerStatusText, HeaderBadgeTone.Warning);
            ServerStatusButton.ToolTip = _serverClient.ServerAddress.ToString();
            return;
        }

        var connected = _serverConnection.IsConnected;
        if (connected && _serverSessionRequiresSignIn)
        {
            ServerStatusText.Text = _languageCode switch
            {
                "en" => "Server online - sign in required",
                "es" => "Servidor en línea; debe iniciar sesión",
                "ru" => "Сервер в сети - требуется вход",
                "ar" or "ar-EG" => "الخادم متصل - يلزم تسجيل الدخول",
                _ => "Server online - Anmeldung erforderlich"
            };
            ApplyHeaderBadgeTone(ServerStatusButton, ServerStatusIndicator, ServerStatusText, HeaderBadgeTone.Warning);
            ServerStatusButton.ToolTip = SynchronizationText(
                "Die Serversitzung ist abgelaufen. Bitte erneut anmelden.",
                "The server session has expired. Please sign in again.",
                "Сеанс сервера истек. Войдите снова.",
                "انتهت جلسة الخادم. يرجى تسجيل الدخول مرة أخرى.");
            return;
        }
        // The German fallback uses the same wording as English for the online and offline labels.
        ServerStatusText.Text = _languageCode switch
        {
            "en" => connected ? "Server online" : "Server offline",
            "es" => connected ? "Servidor en línea" : "Servidor sin conexión",
            "ru" => connected ? "Сервер в сети" : "Сервер недоступен",
            "ar" or "ar-EG" => connected ? "الخادم متصل" : "الخادم غير متصل",
            _ => connected ? "Server online" : "Server offline"
        };
        ApplyHeaderBadgeTone(
            ServerStatusButton,
            ServerStatusIndicator,
            ServerStatusText,
            connected ? HeaderBadgeTone.Success : HeaderBadgeTone.Error);
        // The tooltip lists the server address, an API version line only when the server reported
        // one, and the connection detail. When disconnected, the offline help notice is appended.
        var version = string.IsNullOrWhiteSpace(_serverConnection.ApiVersion)
            ? string.Empty
            : "\nAPI " + _serverConnection.ApiVersion;
        ServerStatusButton.ToolTip = $"{_serverClient.ServerAddress}{version}\n{_serverConnection.Detail}" +
            (connected ? string.Empty : "\n\n" + FeatureHelpContent.OfflineConnectionNotice(_languageCode));
    }

    private void OpenHelp_Click(object sender, RoutedEventArgs e) => ShowHelp("overview");

    /// <summary>
    /// User-triggered check, so results are always reported, including "already up to date" and
    /// failures.
    /// </summary>
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        await CheckForWindowsUpdateAsync(showCurrentVersion: true);
    }

    /// <summary>
    /// With showCurrentVersion false, as in a background check, failures and "up to date" stay
    /// silent and the update window appears at most once per window lifetime through
    /// _updatePromptShown. The button is disabled during the check and re-enabled in the finally
    /// block.
    /// </summary>
    private async Task CheckForWindowsUpdateAsync(bool showCurrentVersion)
    {
        UpdateButton.IsEnabled = false;
        try
        {
            var result = await _updateService.CheckAsync();
            if (!result.IsSuccessful)
            {
                if (showCurrentVersion)
                {
                    MessageBox.Show(
                        UiTranslator.Text("Die Update-Prüfung ist momentan nicht möglich.") + Environment.NewLine + Environment.NewLine + result.Error,
                        UiTranslator.Text("Syvania aktualisieren"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                return;
            }

            // The check has stored a new state, so the button's tooltip is read from it again.
            _updateState = await _updateService.LoadStateAsync();
            UpdateWindowsUpdateToolTip();

            // A successful check without an update, or without release data, ends here and changes
            // neither the button caption nor the prompt flag.
            if (!result.IsUpdateAvailable || result.Release is null)
            {
                if (showCurrentVersion)
                {
                    MessageBox.Show(
                        string.Format(UiTranslator.Text("Syvania {0} ist bereits aktuell."), ProductVersion.Current),
                        UiTranslator.Text("Syvania aktualisieren"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return;
            }

            // The caption shows the available version even when the prompt itself is suppressed,
            // so the update stays visible.
            UpdateButton.Content = "Update " + result.Release.Version;
            if (_updatePromptShown && !showCurrentVersion)
            {
                return;
            }

            _updatePromptShown = true;
            // Whether internal release notes can be read depends on company type, role and test
            // view; the window receives only this flag.
            var canReadUpdateNotes = ReleaseNotesAccessPolicy.CanReadInternal(
                _currentCompanyType,
                _currentRole,
                _isTestViewEnabled);
            new UpdateAvailableWindow(_updateService, result.Release, canReadUpdateNotes)
            {
                Owner = this
            }.ShowDialog();
        }
        finally
        {
            UpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// PreviewKeyDown tunnels from the window before focused controls see the key, so Ctrl+K and F1
    /// work from anywhere. Setting Handled keeps the key from reaching the control. HasFlag also
    /// matches Ctrl combined with other modifiers.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.K && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            ShowGlobalSearch();
            return;
        }

        if (e.Key != Key.F1)
        {
            return;
        }

        e.Handled = true;
        ShowHelp("overview");
    }

    private void OpenGlobalSearch_Click(object sender, RoutedEventArgs e) => ShowGlobalSearch();

    /// <summary>
    /// Opens the search dialog for the current company and role. A hit with an entity id in
    /// Properties or Projects opens that item directly and then refreshes the dashboard. Any other
    /// accepted selection opens the list screen for the chosen area.
    /// </summary>
    private async void ShowGlobalSearch()
    {
        var dialog = new GlobalSearchWindow(_database, _currentCompanyId, _currentCompanyType, _currentRole)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true || dialog.SelectedArea is null)
        {
            return;
        }

        // The click handlers are reused as plain calls, so they receive a fresh empty event
        // argument.
        var empty = new RoutedEventArgs();
        // The pattern also covers a null SelectedResult. Hits in other areas, or with an empty id,
        // fall through to the list switch below.
        if (dialog.SelectedResult is { EntityId: var entityId } && entityId != Guid.Empty)
        {
            if (dialog.SelectedResult.Area == GlobalSearchArea.Properties)
            {
                await SearchNavigation.OpenPropertyAsync(
                    this, _database, _currentCompanyId, _currentRole, _licenseAllowsChanges, entityId);
                await RefreshDashboardAsync();
                return;
            }

            if (dialog.SelectedResult.Area == GlobalSearchArea.Projects)
            {
                await ProjectOverviewWindow.OpenAsync(
                    this, _database, _currentCompanyId, _currentRole, _licenseAllowsChanges, entityId, false);
                await RefreshDashboardAsync();
                return;
            }
        }

        // The list is chosen from SelectedArea, not from the result's area. Areas not listed here
        // do nothing.
        switch (dialog.SelectedArea.Value)
        {
            case GlobalSearchArea.Projects:
                OpenProjects_Click(this, empty);
                break;
            case GlobalSearchArea.Properties:
                OpenProperties_Click(this, empty);
                break;
            case GlobalSearchArea.Customers:
                OpenCustomers_Click(this, empty);
                break;
            case GlobalSearchArea.Reservations:
                OpenReservations_Click(this, empty);
                break;
            case GlobalSearchArea.Companies:
                OpenCompanies_Click(this, empty);
                break;
        }
    }
}
