/*
 * Runs one client synchronization pass against the server and keeps the synchronization status
 * card in step with it. RunCatalogSynchronizationAsync first checks its preconditions: no run
 * already active, a server sign-in, a ready server, and a displayed company that matches the
 * session company. It then runs the catalog, media upload, private inventory, customer,
 * reservation and ownership stages in that order, each on its own database context. It condenses
 * their results into shared fields: the waiting flag, the pending area, the last error and the
 * next retry time. UpdateCatalogSynchronizationPresentation reads those same fields, so it is
 * called when a run starts, after setup changes and when the run finishes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using Syvania.Core.Enums;
using Syvania.Core.Entities;
using Syvania.Core.Synchronization;
using Syvania.Core.Services;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;
using Syvania.Client;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Syvania.Client;

public partial class MainWindow
{
    /// <summary>
    /// Returns true only when the catalog and every later stage succeeded; early exits, partial
    /// results and exceptions all return false. showResult decides whether message boxes or the
    /// details view appear, and requestAuthentication decides whether a sign-in may be prompted.
    /// </summary>
    private async Task<bool> RunCatalogSynchronizationAsync(bool showResult, bool requestAuthentication)
    {
        // Cheap early exit for an active run; the flag is reset in the finally block, so it never
        // stays set after a run ends.
        if (_catalogSynchronizationInProgress) return false;
        // A sign-in prompt is offered only when the caller allows it and either the app session or
        // the server client lacks a server session.
        if ((!AppSession.IsServerAuthenticated || !_serverClient.HasServerSession) && requestAuthentication)
        {
            // A false result ends the call here, before any waiting state or pending area has been
            // recorded.
            if (!await EnsureServerAuthenticationAsync()) return false;
        }
        // Marks the run as waiting with the ServerConnection area, so the card shows the offline
        // state. Unlike the later failure paths, this one sets no next-attempt time.
        if (!IsServerReadyForSynchronization)
        {
            _catalogSynchronizationWaitingForServer = true;
            _catalogSynchronizationPendingArea = CatalogSynchronizationPendingArea.ServerConnection;
            UpdateCatalogSynchronizationPresentation();
            if (showResult)
                MessageBox.Show(this,
                    SynchronizationText(
                        "Die Daten bleiben lokal gespeichert. Bitte melden Sie sich am Server an; anschließend erfolgt der Abgleich automatisch.",
                        "The data remains saved locally. Please sign in to the server; synchronization will then continue automatically.",
                        "Данные сохранены локально. Войдите на сервер, после чего синхронизация продолжится автоматически.",
                        "تظل البيانات محفوظة محليًا. يرجى تسجيل الدخول إلى الخادم، وبعد ذلك ستستمر المزامنة تلقائيًا."),
                    SynchronizationText("Automatische Synchronisierung wartet", "Automatic synchronization is waiting", "Автоматическая синхронизация ожидает", "المزامنة التلقائية في الانتظار"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // The displayed company differs from the session company, so its data is never
        // synchronized under the session's account.
        if (_currentCompanyId != AppSession.CompanyId)
        {
            // When the company can be opened online, that happens only for interactive calls; the
            // run stops in both cases.
            if (CanOpenCompanyOnline)
            {
                if (showResult) OpenCompanyOnline();
                return false;
            }
            if (showResult)
                MessageBox.Show(this,
                    SynchronizationText(
                        "Der Serverzugriff mit Ihrem persönlichen Konto ist aktiv. Die aktuell dargestellte fremde Firma wird jedoch nicht unter Ihrem Firmenkonto synchronisiert. Wechseln Sie für deren Datenabgleich in das betreffende echte Firmenkonto.",
                        "Server access with your personal account is active. However, the company currently being previewed is not synchronized under your company account. Sign in to that company's real account to synchronize its data.",
                        "Доступ к серверу через вашу личную учетную запись активен. Однако данные просматриваемой чужой компании не синхронизируются от имени вашей компании. Для синхронизации войдите в реальную учетную запись этой компании.",
                        "الوصول إلى الخادم باستخدام حسابك الشخصي نشط. لكن بيانات الشركة الأخرى المعروضة حاليًا لا تتم مزامنتها باسم شركتك. لمزامنتها، سجّل الدخول إلى الحساب الحقيقي لتلك الشركة."),
                    SynchronizationText("Serverzugriff aktiv – Fremdansicht geschützt", "Server access active – preview protected", "Доступ к серверу активен — просмотр защищен", "الوصول إلى الخادم نشط — العرض محمي"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // Atomically moves the gate from 0 to 1 and quits if it was already 1. The flag checked
        // above is read before the authentication awaits, so two callers could both pass it. The
        // gate lets only one of them continue. It is released with Volatile.Write in the finally
        // block.
        if (Interlocked.CompareExchange(ref _catalogSynchronizationGate, 1, 0) != 0) return false;
        _catalogSynchronizationInProgress = true;
        _lastAutomaticSynchronizationAttemptUtc = DateTimeOffset.UtcNow;
        ApplicationDiagnostics.Log("Synchronization run started");
        // Resets the per-run detail state, so the details view shows only this run's company,
        // ownership report and issue rows.
        _synchronizationDetailsCompanyId = AppSession.CompanyId;
        _ownershipSynchronization = new OwnershipSynchronizationReport([]);
        _otherSynchronizationIssues.Clear();
        StartSynchronizationProgress();
        UpdateCatalogSynchronizationPresentation();
        // Awaiting an empty Background-priority dispatcher operation lets queued higher-priority
        // work, such as rendering the progress state just set, run before the synchronization
        // starts.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        // The finally block runs on every exit, including the early returns inside the try. It
        // clears the in-progress flag, stamps the completion time, logs the outcome, stops the
        // progress display, releases the gate and refreshes the card.
        try
        {
            // Each stage gets its own context built from _synchronizationDatabaseOptions. These
            // are disposed when the try block exits and never share tracked entities with
            // _database.
            await using var catalogDatabase = new ImmobilienDbContext(_synchronizationDatabaseOptions);
            var service = new CatalogSynchronizationService(catalogDatabase, _serverClient) { Progress = _synchronizationProgressSink };
            var result = await service.SynchronizeAsync(AppSession.CompanyId);
            // If the first catalog attempt fails because the server session is gone, the code
            // prompts a sign-in once and retries once with the same service. A second failure
            // falls through to the failure branch below.
            if (!result.IsSuccessful && requestAuthentication && !_serverClient.HasServerSession
                && await EnsureServerAuthenticationAsync())
                result = await service.SynchronizeAsync(AppSession.CompanyId);
            // A catalog failure stops the whole run. No later stage runs, the Catalog area is
            // recorded, and the next attempt is scheduled one FailedSynchronizationRetryInterval
            // from now.
            if (!result.IsSuccessful)
            {
                _catalogSynchronizationWaitingForServer = true;
                _catalogSynchronizationPendingArea = CatalogSynchronizationPendingArea.Catalog;
                _lastAutomaticSynchronizationError = result.Detail;
                _nextAutomaticSynchronizationAttemptUtc = DateTimeOffset.UtcNow + FailedSynchronizationRetryInterval;
                // The server client has lost its session, so the app-level authentication is ended
                // and a sign-in is flagged as required. The server status display then reflects
                // that.
                if (!_serverClient.HasServerSession)
                {
                    Security.AppSession.EndServerAuthentication();
                    _serverSessionRequiresSignIn = true;
                    UpdateServerStatusPresentation();
                }
                if (showResult)
                    MessageBox.Show(this,
                        SynchronizationText(
                            "Die Synchronisierung konnte nicht abgeschlossen werden. Ihre Arbeit bleibt lokal gespeichert und der Abgleich wird automatisch erneut versucht.",
                            "Synchronization could not be completed. Your work remains saved locally and synchronization will be retried automatically.",
                            "Не удалось завершить синхронизацию. Ваша работа сохранена локально, и синхронизация будет повторена автоматически.",
                            "تعذر إكمال المزامنة. يظل عملك محفوظًا محليًا وستتم إعادة محاولة المزامنة تلقائيًا.") + "\n\n" + result.Detail,
                        SynchronizationText("Synchronisierungsfehler", "Synchronization error", "Ошибка синхронизации", "خطأ في المزامنة"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // Feeds the downloaded project and unit counts, together with the elapsed run time,
            // into the progress tracker.
            _synchronizationProgress.CatalogLoaded(result.DownloadedProjects, result.DownloadedUnits, _synchronizationProgressClock.Elapsed);
            ReportSynchronizationStage(SynchronizationStage.CatalogMediaUpload);
            await using var mediaDatabase = new ImmobilienDbContext(_synchronizationDatabaseOptions);
            var mediaSynchronizationService = new CatalogMediaSynchronizationService(
                mediaDatabase, _serverClient) { Progress = _synchronizationProgressSink };
            // Platform and super administrators upload as a Developer company type whatever the
            // current company type is. All other roles use _currentCompanyType.
            var mediaSynchronization = await mediaSynchronizationService.UploadAsync(
                AppSession.CompanyId,
                AppSession.Role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator ? CompanyType.Developer : _currentCompanyType,
                AppSession.Role);
            // Zeroed summaries with no error stand in for stages that the conditions below skip.
            // Their IsSuccessful is read later in the same way as for real results.
            var customerResult = new CustomerSyncSummary(0, 0, 0, 0, null);
            var privateInventoryResult = new PrivateInventorySummary(0, 0, 0, 0, null);
            // Private inventory runs only outside the test view, with read access, and only if the
            // session company exists locally and is not a demo environment. The lookup uses the
            // window's main context without tracking.
            if (!_isTestViewEnabled
                && PrivateInventoryAccess.CanRead(_currentCompanyId, _currentRole)
                && await _database.Companies.AsNoTracking()
                    .AnyAsync(c => c.Id == AppSession.CompanyId && !c.IsDemoEnvironment))
            {
                ReportSynchronizationStage(SynchronizationStage.PrivateDownload);
                privateInventoryResult = await CreatePrivateInventoryService(_synchronizationProgressSink)
                    .SynchronizeAsync();
            }
            // The customer service receives a context factory instead of one context, plus a
            // delegate. The delegate reads the current company and role each time it is invoked,
            // so access is re-evaluated while the service runs.
            if (_includesCustomerManagement
                && CustomerImportAccess.CanImport(_currentCompanyId, _currentRole))
            {
                ReportSynchronizationStage(SynchronizationStage.Customers);
                customerResult = await new CustomerSynchronizationService(
                    () => new ImmobilienDbContext(_synchronizationDatabaseOptions),
                    _serverClient, AppSession.CompanyId,
                    () => CustomerImportAccess.CanImport(_currentCompanyId, _currentRole))
                { Progress = _synchronizationProgressSink }.SynchronizeAsync();
            }
            // Reservations and ownership conflicts run unconditionally once the catalog has
            // succeeded.
            ReportSynchronizationStage(SynchronizationStage.Reservations);
            await using var reservationDatabase = new ImmobilienDbContext(_synchronizationDatabaseOptions);
            var reservationSynchronizationService = new ReservationSynchronizationService(reservationDatabase, _serverClient);
            var reservationResult = await reservationSynchronizationService.SynchronizeAsync(AppSession.CompanyId);
            ReportSynchronizationStage(SynchronizationStage.Ownership);
            await using var ownershipDatabase = new ImmobilienDbContext(_synchronizationDatabaseOptions);
            var ownershipSynchronization = await OwnershipConflictSynchronizationService.SynchronizeAsync(
                ownershipDatabase, _serverClient);
            // The report is stored in the shared field, so the details view can show it. Its
            // FailedIds count feeds the pending-area and error decisions below.
            _ownershipSynchronization = ownershipSynchronization;
            var failedOwnershipReports = _ownershipSynchronization.FailedIds;
            // Each failed stage adds one detail row with a waiting status, its cause and an area
            // key such as "projects" or "customers".
            if (!mediaSynchronization.IsSuccessful)
                _otherSynchronizationIssues.Add(new SynchronizationDetailRow(S("media"), S("waiting"), mediaSynchronization.Detail, "", "", null, "projects"));
            if (!reservationResult.IsSuccessful)
                _otherSynchronizationIssues.Add(new SynchronizationDetailRow(S("reservations"), S("waiting"), reservationResult.Detail, "", "", null, "reservations"));
            if (!customerResult.IsSuccessful)
                _otherSynchronizationIssues.Add(new SynchronizationDetailRow(CustomerSyncText.Get("title", CurrentLanguageCode), S("waiting"), CustomerSyncText.Get(customerResult.Error ?? "waiting", CurrentLanguageCode), "", "", null, "customers"));
            // Uses the server's time rather than the local clock. It is set even when later stages
            // failed, because the catalog itself was confirmed.
            _lastCatalogSynchronizationUtc = result.ServerTimeUtc;
            if (!privateInventoryResult.IsSuccessful)
                _otherSynchronizationIssues.Add(new SynchronizationDetailRow(PrivateInventoryText.Get("title", CurrentLanguageCode), S("waiting"), PrivateInventoryText.Get(privateInventoryResult.Error ?? "waiting", CurrentLanguageCode), "", "", null, "private-inventory"));
            // The run counts as waiting if any one of the five later stages failed or left
            // ownership reports unsent.
            _catalogSynchronizationWaitingForServer = !privateInventoryResult.IsSuccessful
                || !mediaSynchronization.IsSuccessful || failedOwnershipReports.Count > 0
                || !customerResult.IsSuccessful || !reservationResult.IsSuccessful;
            // When several stages fail, the first match in this order decides: media,
            // reservations, customers, private inventory, ownership. For example, failed media and
            // customer stages yield Media.
            _catalogSynchronizationPendingArea = !mediaSynchronization.IsSuccessful
                ? CatalogSynchronizationPendingArea.Media
                : !reservationResult.IsSuccessful
                    ? CatalogSynchronizationPendingArea.Reservations
                    : !customerResult.IsSuccessful
                        ? CatalogSynchronizationPendingArea.Customers
                        : !privateInventoryResult.IsSuccessful
                            ? CatalogSynchronizationPendingArea.PrivateInventory
                            : failedOwnershipReports.Count > 0
                                ? CatalogSynchronizationPendingArea.Ownership
                                : CatalogSynchronizationPendingArea.None;
            // The error text follows the same order as the pending area. Ownership is the only
            // case given as a count, e.g. three failed reports give "3: " plus the localized
            // pending text. Null means nothing is pending.
            _lastAutomaticSynchronizationError = !mediaSynchronization.IsSuccessful
                ? mediaSynchronization.Detail
                : !reservationResult.IsSuccessful ? reservationResult.Detail
                : !customerResult.IsSuccessful ? CustomerSyncText.Get(customerResult.Error ?? "waiting", CurrentLanguageCode)
                : !privateInventoryResult.IsSuccessful ? PrivateInventoryText.Get(privateInventoryResult.Error ?? "waiting", CurrentLanguageCode)
                : failedOwnershipReports.Count > 0 ? $"{failedOwnershipReports.Count}: {S("ownershipPending")}" : null;
            // A retry time is scheduled only while something is waiting; a fully successful run
            // clears it to null.
            _nextAutomaticSynchronizationAttemptUtc = _catalogSynchronizationWaitingForServer
                ? DateTimeOffset.UtcNow + FailedSynchronizationRetryInterval : null;
            // Only confirmed uploads may clear the local media queue. Never
            // clear the queue or hide its warning when a media item failed.
            if (_currentCompanyType is CompanyType.Developer or CompanyType.Brokerage && mediaSynchronization.IsSuccessful)
                _catalogHasPendingLocalChanges = false;
            // Either condition alone clears the pending-changes flag. For brokerage administrators
            // and agents, a successful private inventory stage is also enough.
            if (_currentRole is UserRole.BrokerageAdministrator or UserRole.Agent && privateInventoryResult.IsSuccessful)
                _catalogHasPendingLocalChanges = false;
            // Separate contexts wrote the synchronized rows. Clearing the main context's tracker
            // keeps the dashboard refresh from returning stale tracked entities instead of the new
            // database state.
            _database.ChangeTracker.Clear();
            ReportSynchronizationStage(SynchronizationStage.Dashboard);
            await RefreshDashboardAsync();
            ReportSynchronizationStage(SynchronizationStage.Notifications);
            await ShowReservationDecisionNotificationsAsync();
            // Rejected offline reservations are reported even for non-interactive runs, because
            // this box ignores showResult.
            if (reservationResult.RejectedCount > 0)
                MessageBox.Show(this,
                    SynchronizationText($"{reservationResult.RejectedCount} offline erfasste Reservierungsanfrage(n) wurden vom Server abgelehnt. Bitte öffnen Sie die Reservierungen für die Begründung.", $"{reservationResult.RejectedCount} reservation request(s) created offline were rejected by the server. Open Reservations to see the reason.", $"Сервер отклонил запросы на бронирование, созданные офлайн: {reservationResult.RejectedCount}. Откройте раздел бронирований, чтобы увидеть причину.", $"رفض الخادم {reservationResult.RejectedCount} من طلبات الحجز التي تم إنشاؤها دون اتصال. افتح الحجوزات لمعرفة السبب."),
                    SynchronizationText("Reservierungsprüfung", "Reservation check", "Проверка бронирований", "فحص الحجوزات"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // The return order is reservations first, then media, then the remaining stages. Only
            // the first failing group gets its message, even when several failed.
            if (!reservationResult.IsSuccessful)
            {
                if (showResult)
                    MessageBox.Show(this,
                        SynchronizationText(
                            "Reservierungen, Käuferzahlungen oder Provisionen konnten noch nicht vollständig bestätigt werden. Die lokalen Daten bleiben erhalten und der Abgleich wird automatisch wiederholt.",
                            "Reservations, buyer payments or commissions could not yet be fully confirmed. Local data remains available and synchronization will retry automatically.",
                            "Бронирования, платежи покупателей или комиссии пока не удалось полностью подтвердить. Локальные данные сохранены, синхронизация будет повторена автоматически.",
                            "تعذر حتى الآن تأكيد الحجوزات أو مدفوعات المشترين أو العمولات بالكامل. تظل البيانات المحلية محفوظة وستتم إعادة المحاولة تلقائيًا.") + Environment.NewLine + Environment.NewLine + reservationResult.Detail,
                        SynchronizationText("Abgleich noch offen", "Synchronization still pending", "Синхронизация ещё не завершена", "لا تزال المزامنة معلقة"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (!mediaSynchronization.IsSuccessful)
            {
                if (showResult)
                    MessageBox.Show(this,
                        SynchronizationText(
                            "Die normalen Daten wurden abgeglichen. Einige Bilder, Pläne oder Dokumente warten noch auf die Serverbestätigung und werden automatisch erneut übertragen.",
                            "The regular data was synchronized. Some images, plans or documents are still awaiting server confirmation and will be uploaded again automatically.",
                            "Обычные данные синхронизированы. Некоторые изображения, планы или документы ещё ожидают подтверждения сервера и будут отправлены повторно автоматически.",
                            "تمت مزامنة البيانات العادية. لا تزال بعض الصور أو المخططات أو المستندات بانتظار تأكيد الخادم وستتم إعادة رفعها تلقائياً.") + Environment.NewLine + Environment.NewLine + mediaSynchronization.Detail,
                        SynchronizationText("Medienabgleich noch offen", "Media synchronization pending", "Синхронизация медиа ожидается", "مزامنة الوسائط معلقة"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // Ownership, customer and private inventory problems get no message box. Interactive
            // runs open the details view, which lists the issue rows collected above.
            if (failedOwnershipReports.Count > 0 || !customerResult.IsSuccessful
                || !privateInventoryResult.IsSuccessful)
            {
                if (showResult) ShowSynchronizationDetails();
                return false;
            }
            if (showResult)
                MessageBox.Show(this, CreateSynchronizationSummary(result), SynchronizationText("Synchronisierung abgeschlossen", "Synchronization completed", "Синхронизация завершена", "اكتملت المزامنة"), MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from a stage, including later ones after partial success, is recorded
            // with the General area, the exception message and a scheduled retry.
            _catalogSynchronizationWaitingForServer = true;
            ApplicationDiagnostics.LogException("Synchronization failed", ex);
            _catalogSynchronizationPendingArea = CatalogSynchronizationPendingArea.General;
            _lastAutomaticSynchronizationError = ex.Message;
            _nextAutomaticSynchronizationAttemptUtc = DateTimeOffset.UtcNow + FailedSynchronizationRetryInterval;
            if (showResult)
                MessageBox.Show(this,
                    SynchronizationText(
                        "Die Synchronisierung konnte nicht abgeschlossen werden. Ihre Arbeit bleibt lokal gespeichert und der Abgleich wird automatisch erneut versucht.",
                        "Synchronization could not be completed. Your work remains saved locally and synchronization will be retried automatically.",
                        "Не удалось завершить синхронизацию. Ваша работа сохранена локально, и синхронизация будет повторена автоматически.",
                        "تعذر إكمال المزامنة. يظل عملك محفوظًا محليًا وستتم إعادة محاولة المزامنة تلقائيًا.") + "\n\n" + ex.Message,
                    SynchronizationText("Synchronisierungsfehler", "Synchronization error", "Ошибка синхронизации", "خطأ في المزامنة"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally { _catalogSynchronizationInProgress = false; _lastAutomaticSynchronizationCompletedUtc = DateTimeOffset.UtcNow; ApplicationDiagnostics.Log($"Synchronization run finished: seconds={_synchronizationProgressClock.Elapsed.TotalSeconds:F1}; pending={_catalogSynchronizationWaitingForServer}; phase={_catalogSynchronizationPendingArea}"); StopSynchronizationProgress(); Volatile.Write(ref _catalogSynchronizationGate, 0); UpdateCatalogSynchronizationPresentation(); }
    }

    /// <summary>
    /// Derives the card's colors, button state, title and status line only from the shared
    /// synchronization fields. This makes it safe to call repeatedly at any point in a run.
    /// </summary>
    private void UpdateCatalogSynchronizationPresentation()
    {
        // Returns without changes while any of these elements is not yet available.
        if (SynchronizationButton is null || LastSynchronizationText is null
            || SynchronizationTitleTextBlock is null || DataSyncStatusButton is null
            || DataSyncStatusIndicator is null || DataSyncStatusText is null) return;
        UpdateDataSyncBadgePresentation();
        SynchronizationDetailsButton.Content = S("details");
        LastSynchronizationText.ToolTip = null;
        // A warning is shown for a finished run that left work waiting, or during a run whose live
        // progress is visible and the tracker reports it as quiet at the current elapsed time.
        var warning = (_catalogSynchronizationWaitingForServer && !_catalogSynchronizationInProgress)
            || (CanSeeLiveSynchronizationProgress && _synchronizationProgress.IsQuiet(_synchronizationProgressClock.Elapsed));
        // SetResourceReference binds the brushes by resource key, so they follow later changes to
        // those resources, such as a theme switch.
        SynchronizationCard.SetResourceReference(Border.BackgroundProperty,
            warning ? "StatusWarningBrush" : "SurfaceMutedBrush");
        SynchronizationCard.SetResourceReference(Border.BorderBrushProperty,
            warning ? "StatusWarningTextBrush" : "CardBorderBrush");
        SynchronizationTitleTextBlock.SetResourceReference(TextBlock.ForegroundProperty,
            warning ? "StatusWarningTextBrush" : "PrimaryTextBrush");
        LastSynchronizationText.SetResourceReference(TextBlock.ForegroundProperty,
            warning ? "StatusWarningTextBrush" : "SecondaryTextBrush");
        // Disabling the button during a run keeps a manual click from reaching the in-progress
        // check at all.
        SynchronizationButton.IsEnabled = !_catalogSynchronizationInProgress;
        SynchronizationButton.Content = _catalogSynchronizationInProgress
            ? SynchronizationText("Synchronisierung läuft …", "Synchronizing …", "Синхронизация …", "جارٍ المزامنة …")
            : SynchronizationText("Jetzt synchronisieren", "Synchronize now", "Синхронизировать", "مزامنة الآن");
        // While running, the title shows the localized running text. The status line shows a live
        // summary only to users allowed to see live progress; others see the preview text.
        if (_catalogSynchronizationInProgress)
        {
            SynchronizationTitleTextBlock.Text = SynchronizationProgressText.Get("running", CurrentLanguageCode);
            LastSynchronizationText.Text = CanSeeLiveSynchronizationProgress ? LiveSynchronizationSummary() : S("preview");
            return;
        }
        // An unready server outranks any stored result; the card always shows the offline-saved
        // wording then.
        if (!IsServerReadyForSynchronization)
        {
            SynchronizationTitleTextBlock.Text = SynchronizationText("Offline sicher gespeichert", "Saved safely offline", "Надёжно сохранено офлайн", "تم الحفظ بأمان دون اتصال");
            LastSynchronizationText.Text = SynchronizationText(
                "Ihre Arbeit bleibt auf diesem PC erhalten. Nach der Wiederverbindung oder beim nächsten Programmstart wird automatisch synchronisiert.",
                "Your work remains saved on this PC. Synchronization will resume automatically after reconnection or the next application start.",
                "Ваша работа сохранена на этом компьютере. Синхронизация продолжится автоматически после восстановления соединения или следующего запуска программы.",
                "يظل عملك محفوظًا على هذا الكمبيوتر. ستستأنف المزامنة تلقائيًا بعد عودة الاتصال أو عند تشغيل البرنامج في المرة التالية.");
            return;
        }
        // Waiting wins over everything else. Otherwise, no catalog timestamp means no confirmed
        // run yet, so "waiting" is shown; a timestamp means "confirmed".
        SynchronizationTitleTextBlock.Text = _catalogSynchronizationWaitingForServer ? S("partial") : (_lastCatalogSynchronizationUtc is null ? S("waiting") : S("confirmed"));
        if (_catalogSynchronizationWaitingForServer
            && !string.IsNullOrWhiteSpace(_lastAutomaticSynchronizationError))
        {
            // Keep the detailed cause in the tool tip only.
            LastSynchronizationText.Text = $"{PendingSynchronizationBadgeText()}. {S("pendingHint")}";
            LastSynchronizationText.ToolTip = _lastAutomaticSynchronizationError;
            return;
        }
        // A plain status line must not keep a tool tip left over from an earlier pending state.
        LastSynchronizationText.ToolTip = null;
        // The server UTC timestamp is converted to local time and formatted with the general short
        // date and time pattern of the current culture.
        LastSynchronizationText.Text = _lastCatalogSynchronizationUtc is null
            ? SynchronizationText("Der erste automatische Serverabgleich wird vorbereitet.", "The first automatic server synchronization is being prepared.", "Подготавливается первая автоматическая синхронизация с сервером.", "جارٍ تجهيز أول مزامنة تلقائية مع الخادم.")
            : string.Format(SynchronizationText("Letzter automatischer Serverabgleich: {0:g}", "Last automatic server synchronization: {0:g}", "Последняя автоматическая синхронизация с сервером: {0:g}", "آخر مزامنة تلقائية مع الخادم: {0:g}"), _lastCatalogSynchronizationUtc.Value.ToLocalTime());
    }
}
