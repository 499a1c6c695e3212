/*
 * Builds a to-do list for the signed-in company and shows it in a grid with summary counters. The
 * task sources depend on company type and role. Platform-operator administrators get ownership
 * conflicts and catalog duplicates. Brokerages get unread reservation decisions plus reservation
 * deadlines. Developers get unsigned contracts and payments coming due. LoadTasksAsync runs on
 * window load, on refresh, after a reservation synchronization event and after each dialog opened
 * from a task closes; a semaphore stops these loads from overlapping on the one context. The
 * window creates that context, lends it to the dialogs it opens, and disposes it on close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class TaskCenterWindow : Window
{
    /// <summary>
    /// Created in the constructor and owned by this window; the dialogs opened from
    /// OpenSelectedAsync receive this same instance, and CloseWindow disposes it.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly CompanyType _companyType;
    private readonly Infrastructure.SyvaniaServerClient? _serverClient;
    /// <summary>
    /// Written only by AddPlatformTasksAsync during a load and reset to zero at the start of every
    /// load, so company types without platform tasks always show zero.
    /// </summary>
    private int _catalogDuplicateCount;
    /// <summary>
    /// Lets one load at a time use the context; a refresh asked for meanwhile waits for it.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>
    /// When serverClient is null, ownership conflicts are counted from the local database only and
    /// the conflict task cannot be opened.
    /// </summary>
    public TaskCenterWindow(
        DbContextOptions<ImmobilienDbContext> databaseOptions,
        Guid companyId,
        UserRole role,
        CompanyType companyType,
        Infrastructure.SyvaniaServerClient? serverClient = null)
    {
        _database = new ImmobilienDbContext(databaseOptions);
        _companyId = companyId;
        _role = role;
        _companyType = companyType;
        _serverClient = serverClient;
        InitializeComponent();
        Localization.UiTranslator.Apply(this);
        // The pattern `is A or B` binds to _role alone, so this reads as platform operator AND
        // (super or platform administrator); LoadTasksAsync repeats the same test to choose
        // platform tasks, and the two must stay in step.
        bool showDuplicates = _companyType == CompanyType.PlatformOperator && _role is UserRole.SuperAdministrator or UserRole.PlatformAdministrator;
        DuplicateSummaryCard.Visibility = showDuplicates ? Visibility.Visible : Visibility.Collapsed;
        // Collapsing the card alone would leave its star-sized column holding space, so the column
        // width is set to zero as well.
        DuplicateSummaryColumn.Width = showDuplicates ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Loaded += LoadWindow;
        Closed += CloseWindow;
        // The event is static, so this subscription keeps the window reachable until CloseWindow
        // removes it.
        Infrastructure.ReservationSynchronizationService.ReservationsSynchronized += RefreshAfterSynchronization;
    }

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        await LoadTasksAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadTasksAsync();
    }

    private async void CloseWindow(object? sender, EventArgs e)
    {
        // Unsubscribing before disposal stops a synchronization event from starting a new load
        // against the context being disposed.
        Infrastructure.ReservationSynchronizationService.ReservationsSynchronized -= RefreshAfterSynchronization;
        await _database.DisposeAsync();
    }

    private async void RefreshAfterSynchronization(object? sender, EventArgs e)
    {
        // The event can be raised while the window is not loaded, before Loaded or after close; no
        // load is started then.
        if (!IsLoaded)
        {
            return;
        }

        // Loads use AsNoTracking, but OpenSelectedAsync and the dialogs query the shared context
        // with tracking; clearing drops those cached instances so later tracked queries see the
        // synchronized rows instead of stale identity-resolved ones.
        _database.ChangeTracker.Clear();
        await LoadTasksAsync();
    }

    private async Task LoadTasksAsync()
    {
        // A second caller waits here and then runs its own full load, because one context cannot
        // run overlapping queries.
        await _loadGate.WaitAsync();
        try
        {
            // One timestamp is taken per load so every task window and every counter is measured
            // from the same instant.
            DateTime now = DateTime.UtcNow;
            DateTime sevenDays = now.AddDays(7);
            List<TaskListItem> tasks = [];
            _catalogDuplicateCount = 0;

            if (_companyType == CompanyType.PlatformOperator && _role is UserRole.SuperAdministrator or UserRole.PlatformAdministrator)
            {
                await AddPlatformTasksAsync(tasks, now);
            }
            else if (_companyType == CompanyType.Brokerage)
            {
                await AddBrokerDecisionNotificationsAsync(tasks);
                await AddBrokerTasksAsync(tasks, now, sevenDays);
            }
            else if (_companyType == CompanyType.Developer)
            {
                await AddDeveloperTasksAsync(tasks, now, sevenDays);
            }

            // Priority comes first, then the earliest due time, then project name. For example, a
            // priority-0 task due next month sorts above a priority-1 task due tomorrow. OrderBy
            // is stable, so exact ties keep the order in which the sources added them.
            var orderedTasks = tasks
                .OrderBy(item => item.PriorityOrder)
                .ThenBy(item => item.DueAtUtc)
                .ThenBy(item => item.Project)
                .ToList();

            TasksGrid.ItemsSource = orderedTasks;
            OpenCountText.Text = orderedTasks.Count.ToString();
            // Counts every priority-0 task. These are conflicts, new decision notifications, and
            // tasks marked urgent or overdue.
            UrgentCountText.Text = orderedTasks.Count(item => item.PriorityOrder == 0).ToString();
            // Inclusive window from now to now plus seven days. Past-due tasks are excluded, and
            // so are decision notifications, whose due time is a past decision time. Platform
            // tasks carry DueAtUtc = now and are counted.
            NextWeekCountText.Text = orderedTasks.Count(item => item.DueAtUtc >= now && item.DueAtUtc <= sevenDays).ToString();
            CatalogDuplicateCountText.Text = _catalogDuplicateCount.ToString();
            SummaryText.Text = orderedTasks.Count == 0
                ? Localization.UiTranslator.Text("Keine offenen Aufgaben")
                : $"{orderedTasks.Count} {Localization.UiTranslator.Text("offene Aufgaben")}";
        }
        finally
        {
            // Released in finally so a failed query does not block every later refresh.
            _loadGate.Release();
        }
    }

    private async Task AddPlatformTasksAsync(List<TaskListItem> tasks, DateTime now)
    {
        // The local count of open or in-review conflicts; it stays the displayed value unless a
        // server call succeeds.
        int ownershipConflictCount = await _database.OwnershipConflicts
            .AsNoTracking()
            .CountAsync(item => item.Status == OwnershipConflictStatus.Open || item.Status == OwnershipConflictStatus.InReview);
        // `== true` also covers a null client, so only an existing session triggers the server
        // call.
        if (_serverClient?.HasServerSession == true)
        {
            // Der Cloud-Server ist die führende Sicht der Eigentumskonflikte. Erst bei
            // Server-Fehler fällt die Anzeige zurück auf den lokalen Wert.
            var serverConflicts = await _serverClient.GetOwnershipConflictsAsync();
            if (serverConflicts.IsSuccessful && serverConflicts.Payload is not null)
            {
                ownershipConflictCount = serverConflicts.Payload.Conflicts.Count(item => item.Status == OwnershipConflictStatus.Open || item.Status == OwnershipConflictStatus.InReview);
            }
        }
        // All conflicts are folded into one priority-0 task with an empty reservation id;
        // TargetKind alone decides that opening it shows the conflicts dialog.
        if (ownershipConflictCount > 0)
        {
            tasks.Add(new TaskListItem(
                Guid.Empty,
                0,
                Localization.UiTranslator.Text("Dringend"),
                Localization.UiTranslator.Text("Jetzt"),
                Localization.UiTranslator.Text("Eigentum"),
                Localization.UiTranslator.Text("Eigentumskonflikte prüfen"),
                $"{ownershipConflictCount} {Localization.UiTranslator.Text("offene Eigentumsfälle")}",
                "–",
                "–",
                "–",
                now,
                null,
                TaskTargetKind.OwnershipConflicts));
        }

        // Each duplicate group becomes its own priority-1 task. The group key travels as
        // DuplicateKey so the duplicates dialog receives it. The group count feeds the duplicate
        // card.
        IReadOnlyList<Infrastructure.CatalogDuplicateGroup> duplicates = await Infrastructure.CatalogDuplicateDetector.DetectAsync(_database);
        _catalogDuplicateCount = duplicates.Count;
        foreach (Infrastructure.CatalogDuplicateGroup duplicate in duplicates)
        {
            tasks.Add(new TaskListItem(
                Guid.Empty,
                1,
                Localization.UiTranslator.Text("Prüfen"),
                Localization.UiTranslator.Text("Zeitnah"),
                Localization.UiTranslator.Text("Datenqualität"),
                Localization.UiTranslator.Text("Potenzielle Katalog-Dublette"),
                duplicate.Confidence + ": " + duplicate.Reason,
                duplicate.OwnerCompanies,
                duplicate.ProjectNames,
                duplicate.UnitNumbers,
                now,
                null,
                TaskTargetKind.CatalogDuplicate,
                duplicate.Key));
        }
    }

    private async Task AddBrokerDecisionNotificationsAsync(List<TaskListItem> tasks)
    {
        // Loads unread notifications for this company addressed to the session user, newest first,
        // with the reservation's customer and project so the rows can be filled.
        List<ReservationDecisionNotification> notifications = await _database.ReservationDecisionNotifications
            .AsNoTracking()
            .Include(item => item.PropertyReservation)
            .ThenInclude(reservation => reservation!.CustomerProfile)
            .Include(item => item.PropertyReservation)
            .ThenInclude(reservation => reservation!.PropertyUnit)
            .ThenInclude(unit => unit!.RealEstateProject)
            .Where(item => item.CompanyId == _companyId
                && item.RecipientUserAccountId == Security.AppSession.UserId
                && item.ReadAtUtc == null)
            .OrderByDescending(item => item.DecisionAtUtc)
            .ToListAsync();

        foreach (ReservationDecisionNotification notification in notifications)
        {
            PropertyReservation? reservation = notification.PropertyReservation;
            PropertyUnit? unit = reservation?.PropertyUnit;
            // A notification whose reservation or project did not load is skipped; it stays unread
            // and reappears on every load.
            if (reservation is null || unit?.RealEstateProject is null)
            {
                continue;
            }

            // Any decision status other than Confirmed is shown as a rejection.
            bool confirmed = notification.DecisionStatus == ReservationStatus.Confirmed;
            string title = confirmed ? "Reservierung bestätigt" : "Reservierung abgelehnt";
            string details = DecisionDetails(notification, confirmed);
            // The notification id is set only here, so opening these tasks marks the notification
            // read; the German due text includes the time of the decision.
            tasks.Add(new TaskListItem(
                reservation.Id,
                0,
                Localization.UiTranslator.Text("Neu"),
                notification.DecisionAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                Localization.UiTranslator.Text("Reservierungsentscheidung"),
                Localization.UiTranslator.Text(title),
                Localization.UiTranslator.Text(details),
                reservation.CustomerProfile?.FullName ?? "–",
                unit.RealEstateProject.Name,
                unit.UnitNumber,
                notification.DecisionAtUtc,
                notification.Id));
        }
    }

    /// <summary>
    /// Turns a stored English reason into display text in three cases. The known auto-close
    /// sentence gets its own translated message. A text starting with the standard decision
    /// sentence is replaced by its translation, and any trailing customer note is kept. Any other
    /// non-blank reason is returned unchanged. Example: confirmed with "The reservation was
    /// confirmed by the developer. Call first" gives the translated confirmation plus " Call
    /// first".
    /// </summary>
    private static string DecisionDetails(ReservationDecisionNotification notification, bool confirmed)
    {
        string reason = notification.Reason.Trim();
        if (reason.Equals("Another request for this property was confirmed by the developer.", StringComparison.OrdinalIgnoreCase))
        {
            return Localization.UiTranslator.Text("Eine andere Reservierungsanfrage wurde vom Bauträger bestätigt. Diese Anfrage wurde deshalb automatisch geschlossen.");
        }

        string translatedDecision = Localization.UiTranslator.Text(confirmed
            ? "Die Reservierung wurde vom Bauträger bestätigt."
            : "Die Reservierungsanfrage wurde abgelehnt.");
        string establishedDecision = confirmed
            ? "The reservation was confirmed by the developer."
            : "The reservation request was rejected by the developer.";
        // Case-insensitive prefix test; the slice after the prefix is the free text that was
        // appended to the standard sentence.
        if (reason.StartsWith(establishedDecision, StringComparison.OrdinalIgnoreCase))
        {
            string customerNote = reason[establishedDecision.Length..].Trim();
            return string.IsNullOrWhiteSpace(customerNote)
                ? translatedDecision
                : translatedDecision + " " + customerNote;
        }

        // A blank reason falls back to the translated decision sentence.
        return string.IsNullOrWhiteSpace(reason) ? translatedDecision : reason;
    }

    private async Task AddBrokerTasksAsync(List<TaskListItem> tasks, DateTime now, DateTime sevenDays)
    {
        // Null for every role except Agent; see CurrentAgentIdAsync.
        Guid? agentId = await CurrentAgentIdAsync();
        IQueryable<PropertyReservation> query = _database.PropertyReservations
            .AsNoTracking()
            .Include(item => item.CustomerProfile)
            .ThenInclude(customer => customer!.Files)
            .Include(item => item.PropertyUnit)
            .ThenInclude(unit => unit!.RealEstateProject)
            .Where(item => item.BrokerageCompanyId == _companyId);

        // Agents see only reservations they requested; if no agent id resolves, the filter is
        // skipped and all of the brokerage's reservations are listed.
        if (_role == UserRole.Agent && agentId.HasValue)
        {
            query = query.Where(item => item.RequestedByUserAccountId == agentId.Value);
        }

        // Every reservation of the brokerage is loaded; the task rules below are applied in
        // memory.
        List<PropertyReservation> reservations = await query.ToListAsync();
        foreach (PropertyReservation reservation in reservations)
        {
            if (reservation.PropertyUnit?.RealEstateProject is null || reservation.CustomerProfile is null)
            {
                continue;
            }

            RealEstateProject project = reservation.PropertyUnit.RealEstateProject;
            CustomerProfile customer = reservation.CustomerProfile;

            bool pendingReservation = reservation.Status is ReservationStatus.Requested or ReservationStatus.Confirmed or ReservationStatus.Held;
            // Expired pending reservations also pass this test, since there is no lower bound.
            // Example: expiry in three days gives priority 1; expiry yesterday or tomorrow gives
            // priority 0.
            if (pendingReservation && reservation.ExpiresAtUtc <= sevenDays)
            {
                bool urgent = reservation.ExpiresAtUtc <= now.AddDays(2);
                tasks.Add(CreateTask(reservation, urgent ? 0 : 1, urgent ? "Dringend" : "Demnächst", reservation.ExpiresAtUtc, "Reservierung", "Reservierungsfrist prüfen", Localization.UiTranslator.Text("Status") + ": " + ReservationLabel(reservation.Status), customer.FullName, project.Name, reservation.PropertyUnit.UnitNumber));
            }

            // Uses the same two-day urgency rule. A confirmed reservation expiring soon therefore
            // produces both a deadline task and a contract task.
            if (reservation.Status == ReservationStatus.Confirmed && !reservation.ContractSignedAtUtc.HasValue)
            {
                bool urgent = reservation.ExpiresAtUtc <= now.AddDays(2);
                tasks.Add(CreateTask(reservation, urgent ? 0 : 1, urgent ? "Dringend" : "Demnächst", reservation.ExpiresAtUtc, "Vertrag", "Kaufvertrag noch nicht unterschrieben", "Bestätigte Reservierung ohne Vertragsabschluss", customer.FullName, project.Name, reservation.PropertyUnit.UnitNumber));
            }

            // The priority is fixed at 1 whatever the expiry. The details list only what is
            // missing, for example "Passkopie, Aktuelle Adresse" when both checks fail.
            if (reservation.Status == ReservationStatus.Confirmed
                && (!customer.Files.Any(file => file.Category == CustomerFileCategory.PassportCopy)
                    || string.IsNullOrWhiteSpace(customer.CurrentAddress)))
            {
                List<string> missing = [];
                if (!customer.Files.Any(file => file.Category == CustomerFileCategory.PassportCopy))
                {
                    missing.Add(Localization.UiTranslator.Text("Passkopie"));
                }

                if (string.IsNullOrWhiteSpace(customer.CurrentAddress))
                {
                    missing.Add(Localization.UiTranslator.Text("Aktuelle Adresse"));
                }

                tasks.Add(CreateTask(reservation, 1, "Demnächst", reservation.ExpiresAtUtc, "Kundendokumente", "Kundendaten vervollständigen", Localization.UiTranslator.Text("Fehlt") + ": " + string.Join(", ", missing), customer.FullName, project.Name, reservation.PropertyUnit.UnitNumber));
            }
        }
    }

    private async Task AddDeveloperTasksAsync(List<TaskListItem> tasks, DateTime now, DateTime sevenDays)
    {
        // No date window applies, so every confirmed unsigned reservation on a project this
        // company owns is listed. The reservation becomes priority 0 once its expiry has passed.
        List<PropertyReservation> unsignedReservations = await _database.PropertyReservations
            .AsNoTracking()
            .Include(item => item.CustomerProfile)
            .Include(item => item.PropertyUnit)
            .ThenInclude(unit => unit!.RealEstateProject)
            .Where(item => item.Status == ReservationStatus.Confirmed
                && !item.ContractSignedAtUtc.HasValue
                && item.PropertyUnit != null
                && item.PropertyUnit.RealEstateProject != null
                && item.PropertyUnit.RealEstateProject.OwnerCompanyId == _companyId)
            .ToListAsync();

        foreach (PropertyReservation reservation in unsignedReservations)
        {
            RealEstateProject project = reservation.PropertyUnit!.RealEstateProject!;
            bool overdue = reservation.ExpiresAtUtc <= now;
            tasks.Add(CreateTask(reservation, overdue ? 0 : 1, overdue ? "Überfällig" : "Demnächst", reservation.ExpiresAtUtc, "Vertrag", "Vertragsabschluss bearbeiten", "Bestätigte Reservierung ohne unterschriebenen Vertrag", reservation.CustomerProfile?.FullName ?? "–", project.Name, reservation.PropertyUnit.UnitNumber));
        }

        // Payments with an open balance due within fourteen days, including ones already past due,
        // on projects this company owns.
        List<ReservationPayment> payments = await _database.ReservationPayments
            .AsNoTracking()
            .Include(item => item.PropertyReservation)
            .ThenInclude(reservation => reservation!.CustomerProfile)
            .Include(item => item.PropertyReservation)
            .ThenInclude(reservation => reservation!.PropertyUnit)
            .ThenInclude(unit => unit!.RealEstateProject)
            .Where(item => item.AmountReceivedEgp < item.AmountDueEgp
                && item.DueAtUtc <= now.AddDays(14)
                && item.PropertyReservation != null
                && item.PropertyReservation.PropertyUnit != null
                && item.PropertyReservation.PropertyUnit.RealEstateProject != null
                && item.PropertyReservation.PropertyUnit.RealEstateProject.OwnerCompanyId == _companyId)
            .ToListAsync();

        foreach (ReservationPayment payment in payments)
        {
            PropertyReservation reservation = payment.PropertyReservation!;
            PropertyUnit unit = reservation.PropertyUnit!;
            RealEstateProject project = unit.RealEstateProject!;
            decimal openAmount = payment.AmountDueEgp - payment.AmountReceivedEgp;
            // Compares UTC calendar dates, so a payment due earlier today is not overdue. It gets
            // priority 1, yet the next-week counter skips it because its due time is before now.
            bool overdue = payment.DueAtUtc.Date < now.Date;
            tasks.Add(CreateTask(
                reservation,
                overdue ? 0 : payment.DueAtUtc <= sevenDays ? 1 : 2,
                overdue ? "Überfällig" : payment.DueAtUtc <= sevenDays ? "Demnächst" : "Hinweis",
                payment.DueAtUtc,
                "Käufer-Zahlung",
                overdue ? "Überfällige Zahlung prüfen" : "Zahlung wird fällig",
                $"{openAmount:N0} EGP {Localization.UiTranslator.Text("offen")}",
                reservation.CustomerProfile?.FullName ?? "–",
                project.Name,
                unit.UnitNumber));
        }
    }

    /// <summary>
    /// Prefers the session user when the session is an agent of this company; otherwise it takes
    /// the first active agent of the company by display name. Null when none exists.
    /// </summary>
    private async Task<Guid?> CurrentAgentIdAsync()
    {
        if (_role != UserRole.Agent)
        {
            return null;
        }

        if (Security.AppSession.Role == UserRole.Agent && Security.AppSession.CompanyId == _companyId)
        {
            return Security.AppSession.UserId;
        }

        return await _database.UserAccounts
            .AsNoTracking()
            .Where(user => user.CompanyId == _companyId && user.Role == UserRole.Agent && user.IsActive)
            .OrderBy(user => user.DisplayName)
            .Select(user => (Guid?)user.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Priority, category and title pass through the translator; details and names are used as
    /// given. The due text shows the local date only, and no notification id is attached.
    /// </summary>
    private static TaskListItem CreateTask(PropertyReservation reservation, int priorityOrder, string priority, DateTime dueAtUtc, string category, string title, string details, string customer, string project, string unit)
    {
        return new TaskListItem(
            reservation.Id,
            priorityOrder,
            Localization.UiTranslator.Text(priority),
            dueAtUtc.ToLocalTime().ToString("dd.MM.yyyy"),
            Localization.UiTranslator.Text(category),
            Localization.UiTranslator.Text(title),
            details,
            customer,
            project,
            unit,
            dueAtUtc,
            null);
    }

    private async void TasksGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedAsync();
    }

    private async void OpenSelected_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedAsync();
    }

    /// <summary>
    /// A notification is marked read first, then a dialog is chosen by TargetKind. Every branch
    /// that opens a modal dialog reloads once the dialog closes.
    /// </summary>
    private async Task OpenSelectedAsync()
    {
        if (TasksGrid.SelectedItem is not TaskListItem selected)
        {
            MessageBox.Show(
                Localization.UiTranslator.Text("Bitte zuerst eine Aufgabe auswählen."),
                Localization.UiTranslator.Text("Aufgaben und Fristen"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (selected.NotificationId.HasValue)
        {
            // Tracked query on the shared context so the change below can be saved; the next load
            // then no longer lists this notification.
            ReservationDecisionNotification? notification = await _database.ReservationDecisionNotifications
                .SingleOrDefaultAsync(item => item.Id == selected.NotificationId.Value);
            if (notification is not null && notification.ReadAtUtc is null)
            {
                notification.ReadAtUtc = DateTime.UtcNow;
                notification.UpdatedAtUtc = DateTime.UtcNow;
                await _database.SaveChangesAsync();
            }
        }

        if (selected.TargetKind == TaskTargetKind.CatalogDuplicate)
        {
            // ShowDialog blocks until the dialog closes, so the reload sees whatever it changed in
            // the shared context.
            new CatalogDuplicatesWindow(_database, selected.DuplicateKey) { Owner = this }.ShowDialog();
            await LoadTasksAsync();
            return;
        }

        if (selected.TargetKind == TaskTargetKind.OwnershipConflicts)
        {
            // Conflicts are handled only with a server client; without one a message is shown and
            // nothing reloads.
            if (_serverClient is null)
            {
                MessageBox.Show(
                    Localization.UiTranslator.Text("Die Eigentumsprüfung ist in dieser Ansicht nicht verfügbar."),
                    Localization.UiTranslator.Text("Aufgaben und Fristen"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            new OwnershipConflictsWindow(_database, _serverClient) { Owner = this }.ShowDialog();
            await LoadTasksAsync();
            return;
        }

        // Reservation and decision-notification tasks end here, both carrying the reservation id.
        new ReservationDetailsWindow(_database, selected.ReservationId, _companyId, _role, _companyType, _serverClient) { Owner = this }.ShowDialog();
        await LoadTasksAsync();
    }

    /// <summary>
    /// Statuses without a German label fall back to the enum name, which is then passed to the
    /// translator.
    /// </summary>
    private static string ReservationLabel(ReservationStatus status)
    {
        return Localization.UiTranslator.Text(status switch
        {
            ReservationStatus.Requested => "Angefragt",
            ReservationStatus.Confirmed => "Bestätigt",
            ReservationStatus.Held => "Gehalten",
            _ => status.ToString()
        });
    }

    /// <summary>
    /// PriorityOrder drives sorting and the urgent counter (0 urgent, 1 soon, 2 notice). DueDate is
    /// the display text, while DueAtUtc is used for sorting and the next-week count.
    /// </summary>
    private sealed record TaskListItem(
        Guid ReservationId,
        int PriorityOrder,
        string Priority,
        string DueDate,
        string Category,
        string Title,
        string Details,
        string Customer,
        string Project,
        string Unit,
        DateTime DueAtUtc,
        Guid? NotificationId,
        TaskTargetKind TargetKind = TaskTargetKind.Reservation,
        string? DuplicateKey = null);

    /// <summary>
    /// Selects which dialog OpenSelectedAsync opens for a task.
    /// </summary>
    private enum TaskTargetKind
    {
        Reservation,
        OwnershipConflicts,
        CatalogDuplicate
    }
}
