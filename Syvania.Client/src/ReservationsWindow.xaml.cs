/*
 * Shows a company's property reservations in a WPF grid and runs their status changes. Brokers see
 * reservations of their own brokerage, and developers see reservations on units in projects their
 * company owns; a ReadOnly user falls on one side by company type. On load, overdue reservations
 * are first marked Expired locally, then rows are projected into ReservationListItem records and
 * filtered by the status combo box. Most actions first try the server through
 * TryApplyServerStatusAsync and change the local database only when no server session exists;
 * confirm, reject and cancel then use conditional bulk updates in a transaction. The context's
 * ChangeTracker is cleared before fresh reads, and the _refreshInProgress and _operationInProgress
 * flags make the static synchronization event skip refreshes while work is running.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Synchronization;
using Syvania.Data.Ownership;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ReservationsWindow : Window
{
    /// <summary>
    /// Every row from the last load, before status filtering. ApplyStatusFilter works on this cache
    /// without going back to the database, so changing the filter never requeries. It starts empty,
    /// so the grid and summary show zero rows until the first load finishes.
    /// </summary>
    private IReadOnlyList<ReservationListItem> _allReservationItems = Array.Empty<ReservationListItem>();

    /// <summary>
    /// This same context is handed to the edit, details and customer-protection dialogs, so
    /// entities they track can stay in it; the methods below clear the ChangeTracker before reading
    /// rows they are about to change.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    /// <summary>
    /// Scopes every query: it is matched against BrokerageCompanyId for brokers and against the
    /// project's OwnerCompanyId for developers.
    /// </summary>
    private readonly Guid _companyId;
    private readonly UserRole _role;
    /// <summary>
    /// In this window only the hold and reservation creation buttons and their handlers check this
    /// flag; confirm, cancel, extend and the administrator actions do not.
    /// </summary>
    private readonly bool _licenseAllowsChanges;
    /// <summary>
    /// Only matters for UserRole.ReadOnly, where IsBroker and IsDeveloper depend on it; for every
    /// other role checked here the role alone decides the side.
    /// </summary>
    private readonly CompanyType _companyType;
    private readonly SyvaniaServerClient _serverClient;
    /// <summary>
    /// Set only while a synchronization-triggered reload runs, so a second sync event arriving
    /// meanwhile is skipped.
    /// </summary>
    private bool _refreshInProgress;
    /// <summary>
    /// Set and cleared only through OperationScope, during confirm, extend, reject and cancel, so a
    /// sync event cannot reload the list halfway through a status change.
    /// </summary>
    private bool _operationInProgress;

    /// <summary>
    /// Stores the dependencies, settles the company type, shows or hides buttons and columns by
    /// role, fills the filter list and wires the window and synchronization events.
    /// </summary>
    public ReservationsWindow(
        ImmobilienDbContext database,
        Guid companyId,
        UserRole role,
        SyvaniaServerClient serverClient,
        bool licenseAllowsChanges = true,
        CompanyType? companyType = null)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _serverClient = serverClient;
        _licenseAllowsChanges = licenseAllowsChanges;
        // When no company type is passed, brokerage roles map to Brokerage and every other role,
        // ReadOnly included, maps to Developer. For example, a ReadOnly user built without a type
        // is treated as a developer by IsDeveloper.
        _companyType = companyType ?? (role is UserRole.BrokerageAdministrator or UserRole.Agent ? CompanyType.Brokerage : CompanyType.Developer);
        // Must run before the lines below, because the named buttons, columns and text blocks only
        // exist once the XAML has been loaded.
        InitializeComponent();

        var isBroker = IsBroker;
        var isDeveloper = IsDeveloper;
        // Creation needs three things at once: the broker side, a role that is not ReadOnly, and a
        // license that allows changes. A ReadOnly broker therefore sees the list but no create
        // buttons.
        CreateHoldButton.Visibility = isBroker && _role != UserRole.ReadOnly && _licenseAllowsChanges ? Visibility.Visible : Visibility.Collapsed;
        CreateReservationButton.Visibility = isBroker && _role != UserRole.ReadOnly && _licenseAllowsChanges ? Visibility.Visible : Visibility.Collapsed;
        // Extend, confirm and reject are developer-only, and cancel is offered to both sides; none
        // of these check the license flag.
        ExtendButton.Visibility = isDeveloper && _role != UserRole.ReadOnly ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = (isBroker || isDeveloper) && _role != UserRole.ReadOnly ? Visibility.Visible : Visibility.Collapsed;
        ConfirmButton.Visibility = isDeveloper && _role != UserRole.ReadOnly ? Visibility.Visible : Visibility.Collapsed;
        RejectButton.Visibility = isDeveloper && _role != UserRole.ReadOnly ? Visibility.Visible : Visibility.Collapsed;
        // The contract and commission buttons check one exact administrator role, not the broader
        // IsDeveloper or IsBroker groups, so employees and agents never see them.
        ContractSignedButton.Visibility = _role == UserRole.DeveloperAdministrator ? Visibility.Visible : Visibility.Collapsed;
        CommissionReceivedButton.Visibility = _role == UserRole.BrokerageAdministrator ? Visibility.Visible : Visibility.Collapsed;
        CommissionOverviewButton.Visibility = _role == UserRole.BrokerageAdministrator ? Visibility.Visible : Visibility.Collapsed;
        // Brokers see the customer column and developers see the brokerage column instead; the
        // office commission column is only for brokerage administrators.
        CustomerColumn.Visibility = isBroker ? Visibility.Visible : Visibility.Collapsed;
        BrokerageColumn.Visibility = isBroker ? Visibility.Collapsed : Visibility.Visible;
        OfficeCommissionColumn.Visibility = _role == UserRole.BrokerageAdministrator ? Visibility.Visible : Visibility.Collapsed;
        AgentCommissionColumn.Visibility = isBroker ? Visibility.Visible : Visibility.Collapsed;
        PrivacyInfoText.Visibility = isDeveloper ? Visibility.Visible : Visibility.Collapsed;
        PrivacyInfoText.Text = "Nur erforderliche Kunden- und Reservierungsdaten werden angezeigt.";
        SubtitleText.Text = isDeveloper
            ? "Reservierungen ausschließlich für eigene Immobilien"
            : "Kundenreservierungen, Laufzeiten und Provisionen";

        // Index 0 is "Alle Status" (see CreateStatusFilters), so every loaded row is visible at
        // first. The SelectionChanged raised here arrives before Loaded and is ignored there.
        StatusFilterComboBox.ItemsSource = CreateStatusFilters();
        StatusFilterComboBox.SelectedIndex = 0;
        // The first load happens only through LoadWindow; the synchronization handler ignores
        // events until IsLoaded is true.
        Loaded += LoadWindow;
        Closed += CloseWindow;
        // The event is static, so it holds a reference to this window until CloseWindow
        // unsubscribes; without that, a closed window would keep receiving refreshes.
        ReservationSynchronizationService.ReservationsSynchronized += RefreshAfterSynchronization;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so ReadOnly counts as broker only for a Brokerage company
    /// type. Example: ReadOnly with Developer gives false here and true in IsDeveloper.
    /// </summary>
    private bool IsBroker => _role is UserRole.BrokerageAdministrator or UserRole.Agent
        || _role == UserRole.ReadOnly && _companyType == CompanyType.Brokerage;

    /// <summary>
    /// Mirrors IsBroker for the developer roles; for one role and company type at most one of the
    /// two properties is true.
    /// </summary>
    private bool IsDeveloper => _role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee
        || _role == UserRole.ReadOnly && _companyType == CompanyType.Developer;

    /// <summary>
    /// Expiry runs before the load so that rows whose deadline has passed already appear as Expired
    /// in the first list.
    /// </summary>
    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        await ExpireReservationsAsync();
        await LoadReservationsAsync();
    }

    /// <summary>
    /// Removes the static subscription made in the constructor so the event no longer refers to
    /// this closed window.
    /// </summary>
    private void CloseWindow(object? sender, EventArgs e)
    {
        ReservationSynchronizationService.ReservationsSynchronized -= RefreshAfterSynchronization;
    }

    private async void RefreshAfterSynchronization(object? sender, EventArgs e)
    {
        // A sync that arrives during a running refresh or status change is dropped, not queued.
        // Events before Loaded are ignored because LoadWindow does the first load.
        if (!IsLoaded || _refreshInProgress || _operationInProgress)
        {
            return;
        }

        // Set before the first await so a second event arriving during the reload sees the flag
        // and returns.
        _refreshInProgress = true;
        try
        {
            // Drops entities tracked by earlier edits, so the context holds nothing from before
            // the synchronization when later tracked reads or saves run.
            _database.ChangeTracker.Clear();
            await LoadReservationsAsync();
        }
        finally
        {
            // Reset in finally so a failed reload does not block all later synchronization
            // refreshes.
            _refreshInProgress = false;
        }
    }

    /// <summary>
    /// Builds a no-tracking query, limits it to the current company's side, orders newest first,
    /// projects each row into display strings, then stores the result and reapplies the current
    /// filter. When the user is neither broker nor developer, no company condition is added.
    /// </summary>
    private async Task LoadReservationsAsync()
    {
        IQueryable<PropertyReservation> reservationQuery = _database.PropertyReservations
            .AsNoTracking()
            .Include(reservation => reservation.BrokerageCompany)
            .Include(reservation => reservation.CustomerProfile)
            .Include(reservation => reservation.PropertyUnit)
            .ThenInclude(property => property!.RealEstateProject);

        if (IsBroker)
        {
            reservationQuery = reservationQuery
                .Where(reservation => reservation.BrokerageCompanyId == _companyId);
        }
        else if (IsDeveloper)
        {
            // Reservations without a unit, or whose unit has no project, are left out for
            // developers, because ownership is known only through the project.
            reservationQuery = reservationQuery
                .Where(reservation => reservation.PropertyUnit != null
                    && reservation.PropertyUnit.RealEstateProject != null
                    && reservation.PropertyUnit.RealEstateProject.OwnerCompanyId == _companyId);
        }

        // Missing related rows show "–". A Held row's expiry is shown to the minute and all others
        // only to the day, both in local time. Amounts use N0 with the current culture's group
        // separator: 2500000 becomes "2,500,000 EGP" under en-US. Commissions of zero or less also
        // show "–".
        var reservations = await reservationQuery
            .OrderByDescending(reservation => reservation.CreatedAtUtc)
            .Select(reservation => new ReservationListItem(
                reservation.Id,
                reservation.ReferenceCode,
                reservation.CustomerProfile != null ? reservation.CustomerProfile.FullName : "–",
                reservation.BrokerageCompany != null ? reservation.BrokerageCompany.Name : "–",
                reservation.PropertyUnit != null && reservation.PropertyUnit.RealEstateProject != null
                    ? reservation.PropertyUnit.RealEstateProject.Name
                    : "–",
                reservation.PropertyUnit != null ? reservation.PropertyUnit.UnitNumber : "–",
                reservation.Status,
                StatusText(reservation.Status),
                StatusHelpText(reservation.Status),
                reservation.Status == ReservationStatus.Held
                    ? reservation.ExpiresAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                    : reservation.ExpiresAtUtc.ToLocalTime().ToString("dd.MM.yyyy"),
                string.Format("{0:N0} EGP", reservation.AgreedPriceEgp),
                reservation.BrokerageCommissionEgp > 0
                    ? string.Format("{0:N0} EGP", reservation.BrokerageCommissionEgp)
                    : "–",
                reservation.AgentCommissionEgp > 0
                    ? string.Format("{0:N0} EGP", reservation.AgentCommissionEgp)
                    : "–",
                reservation.ContractSignedAtUtc,
                reservation.BrokerageCommissionReceivedAtUtc))
            .ToListAsync();

        // The cache is replaced first, so the filter and the summary counts both reflect the new
        // load while the chosen filter entry stays selected.
        _allReservationItems = reservations;
        ApplyStatusFilter();
    }

    private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards the SelectionChanged raised while the constructor sets the first index, which
        // comes before any data has been loaded.
        if (IsLoaded)
        {
            ApplyStatusFilter();
        }
    }

    /// <summary>
    /// Shows the rows matching the chosen filter and writes a summary in the current UI language.
    /// With no selected filter every row passes. Example: 12 loaded, 5 active, and a filter
    /// matching 2 gives, in English, "12 reservations · 5 active · 2 shown"; when every row is
    /// visible the suffix is empty.
    /// </summary>
    private void ApplyStatusFilter()
    {
        var filter = StatusFilterComboBox.SelectedItem as ReservationFilterOption;
        var visible = _allReservationItems.Where(item => filter?.Matches(item.Status) ?? true).ToList();
        ReservationsGrid.ItemsSource = visible;

        // Counted over all loaded rows, not just the visible ones, using the same four statuses as
        // the "Aktiv" filter entry.
        var activeCount = _allReservationItems.Count(item => item.Status is ReservationStatus.Requested or ReservationStatus.Confirmed or ReservationStatus.Held or ReservationStatus.PendingServer);
        var shownSuffix = visible.Count == _allReservationItems.Count
            ? string.Empty
            : MainWindow.CurrentLanguageCode switch
            {
                "en" => $" · {visible.Count} shown",
                "es" => $" · {visible.Count} visibles",
                "ru" => $" · показано: {visible.Count}",
                "ar" or "ar-EG" => $" · المعروض {visible.Count}",
                _ => $" · {visible.Count} angezeigt"
            };
        // Language codes other than en, es, ru, ar and ar-EG fall back to the German text.
        SummaryText.Text = MainWindow.CurrentLanguageCode switch
        {
            "en" => $"{_allReservationItems.Count} reservations · {activeCount} active{shownSuffix}",
            "es" => $"{_allReservationItems.Count} reservas · {activeCount} activas{shownSuffix}",
            "ru" => $"{_allReservationItems.Count} бронирований · {activeCount} активных{shownSuffix}",
            "ar" or "ar-EG" => $"{_allReservationItems.Count} حجوزات · {activeCount} نشطة{shownSuffix}",
            _ => $"{_allReservationItems.Count} Reservierungen · {activeCount} aktiv{shownSuffix}"
        };
    }

    /// <summary>
    /// Loads reservations that are still Requested, Confirmed or Held and whose deadline is at or
    /// before now, marks them Expired and adds a history entry for each. Only a Confirmed
    /// reservation frees its unit, because in this window only confirmation moves a unit from
    /// Available to Reserved. The query is tracked, so the single SaveChangesAsync at the end
    /// writes all rows together.
    /// </summary>
    private async Task ExpireReservationsAsync()
    {
        // One timestamp is used for the filter, the status change, the unit update and the history
        // entry, so all of them match.
        var now = DateTime.UtcNow;
        List<PropertyReservation> reservations = await _database.PropertyReservations
            .Include(reservation => reservation.PropertyUnit)
            .Where(reservation => reservation.ExpiresAtUtc <= now
                && (reservation.Status == ReservationStatus.Requested
                    || reservation.Status == ReservationStatus.Confirmed
                    || reservation.Status == ReservationStatus.Held))
            .ToListAsync();
        // Nothing is due, so the save is skipped.
        if (reservations.Count == 0)
        {
            return;
        }

        foreach (PropertyReservation reservation in reservations)
        {
            // Captured before the status is overwritten, since afterwards it can no longer tell
            // whether the unit was reserved.
            bool wasConfirmed = reservation.Status == ReservationStatus.Confirmed;
            reservation.Status = ReservationStatus.Expired;
            reservation.UpdatedAtUtc = now;
            // Automatic expiry records no user. With useCurrentUser false, AddReservationHistory
            // leaves the user id null.
            ClientServices.AddReservationHistory(
                _database,
                reservation,
                "Expired",
                "Die Frist ist automatisch abgelaufen.",
                now,
                useCurrentUser: false);
            // The unit is set to Available without checking its current status.
            if (wasConfirmed && reservation.PropertyUnit is not null)
            {
                reservation.PropertyUnit.Status = PropertyStatus.Available;
                reservation.PropertyUnit.UpdatedAtUtc = now;
            }
        }

        await _database.SaveChangesAsync();
    }

    /// <summary>
    /// The handler repeats the visibility rules because a click may still arrive on a hidden
    /// button. It differs from CreateHold_Click only in the last constructor argument, false here
    /// and true there, and the list is reloaded only when the dialog returns true.
    /// </summary>
    private async void CreateReservation_Click(object sender, RoutedEventArgs e)
    {
        if (!IsBroker || !_licenseAllowsChanges)
        {
            return;
        }

        var window = new ReservationEditWindow(_database, _companyId, _serverClient, false)
        {
            Owner = this
        };
        var result = window.ShowDialog();
        if (result == true)
        {
            await LoadReservationsAsync();
        }
    }

    /// <summary>
    /// Open to every role; the dialog receives null as its last argument, and the list is not
    /// reloaded afterwards.
    /// </summary>
    private void OpenCustomerProtection_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomerProtectionsWindow(_database, _companyId, _role, null)
        {
            Owner = this
        };
        _ = window.ShowDialog();
    }

    /// <summary>
    /// Repeats the administrator-only rule that also hides the button.
    /// </summary>
    private void OpenCommissionOverview_Click(object sender, RoutedEventArgs e)
    {
        if (_role != UserRole.BrokerageAdministrator)
        {
            return;
        }

        var window = new CommissionOverviewWindow(_database, _companyId) { Owner = this };
        _ = window.ShowDialog();
    }

    private async void CreateHold_Click(object sender, RoutedEventArgs e)
    {
        if (!IsBroker || !_licenseAllowsChanges)
        {
            return;
        }

        var window = new ReservationEditWindow(_database, _companyId, _serverClient, true)
        {
            Owner = this
        };
        var result = window.ShowDialog();
        if (result == true)
        {
            await LoadReservationsAsync();
        }
    }

    /// <summary>
    /// Confirms a Requested reservation and reserves its unit. With a server session the server
    /// decides. Otherwise the status is checked again locally, and in one transaction the
    /// reservation moves Requested→Confirmed and the unit Available→Reserved, each only if its row
    /// still has the expected status, so two users confirming at once cannot both succeed.
    /// </summary>
    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (!IsDeveloper || !TryGetSelected(out var selected) || selected.Status != ReservationStatus.Requested)
        {
            return;
        }

        // A using declaration keeps the flag set until the method ends, including across every
        // await and the closing reload.
        using var operationScope = new OperationScope(this);
        // True also when the server refuses or cannot be reached, so whenever a session exists the
        // local database is never changed by the code below.
        bool handledByServer = await TryApplyServerStatusAsync(selected.Id, ReservationStatus.Confirmed);
        if (handledByServer)
        {
            return;
        }

        // Clears tracked copies and reads the current row, so the user gets the "changed
        // meanwhile" message before a transaction is opened; the conditional update below still
        // checks again.
        _database.ChangeTracker.Clear();
        var reservation = await _database.PropertyReservations
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == selected.Id);
        if (reservation is null || reservation.Status != ReservationStatus.Requested)
        {
            MessageBox.Show(
                UiTranslator.Text("Die Reservierung wurde zwischenzeitlich geändert. Die Ansicht wurde aktualisiert; bitte prüfen Sie den aktuellen Status und versuchen Sie es erneut."),
                UiTranslator.Text("Reservierung aktualisiert"), MessageBoxButton.OK, MessageBoxImage.Information);
            await LoadReservationsAsync();
            return;
        }

        var now = DateTime.UtcNow;
        await using var transaction = await _database.Database.BeginTransactionAsync();
        try
        {
            // ExecuteUpdateAsync runs in the database, bypasses the ChangeTracker and returns the
            // affected row count. Keeping the status in the WHERE makes it a concurrency check: if
            // another user confirmed first, the count is 0.
            var updatedReservations = await _database.PropertyReservations
                .Where(item => item.Id == reservation.Id && item.Status == ReservationStatus.Requested)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(item => item.Status, ReservationStatus.Confirmed)
                    .SetProperty(item => item.UpdatedAtUtc, now));
            if (updatedReservations != 1)
            {
                await transaction.RollbackAsync();
                MessageBox.Show(
                    UiTranslator.Text("Die Reservierung wurde zwischenzeitlich geändert. Die Ansicht wurde aktualisiert; bitte prüfen Sie den aktuellen Status und versuchen Sie es erneut."),
                    UiTranslator.Text("Reservierung aktualisiert"), MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadReservationsAsync();
                return;
            }

            // The unit must still be Available. If it is already reserved or sold, the rollback
            // also undoes the reservation update made above.
            var updatedUnits = await _database.PropertyUnits
                .Where(unit => unit.Id == reservation.PropertyUnitId && unit.Status == PropertyStatus.Available)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(unit => unit.Status, PropertyStatus.Reserved)
                    .SetProperty(unit => unit.UpdatedAtUtc, now));
            if (updatedUnits != 1)
            {
                await transaction.RollbackAsync();
                MessageBox.Show(
                    UiTranslator.Text("Die Immobilie ist nicht mehr verfügbar."),
                    UiTranslator.Text("Reservierung"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Added through the tracked context and saved inside the same transaction, so the
            // history row commits only together with both updates. A session user id of Guid.Empty
            // is stored as null.
            _database.ReservationHistoryEntries.Add(new ReservationHistoryEntry
            {
                PropertyReservationId = reservation.Id,
                ChangedByUserAccountId = AppSession.UserId == Guid.Empty ? null : AppSession.UserId,
                EventCode = "Confirmed",
                OccurredAtUtc = now,
                Details = "Die Reservierung wurde vom Bauträger bestätigt.",
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            });
            await _database.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (Exception exception)
        {
            await transaction.RollbackAsync();
            MessageBox.Show(
                UiTranslator.Text("Die Reservierung konnte nicht bestätigt werden.")
                    + Environment.NewLine + Environment.NewLine + exception.Message,
                UiTranslator.Text("Reservierungen"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Without this, a history entry whose save failed would stay tracked as Added and be
            // inserted by the next SaveChangesAsync made through this shared context.
            _database.ChangeTracker.Clear();
        }

        await LoadReservationsAsync();
    }

    private async void Reject_Click(object sender, RoutedEventArgs e)
    {
        // Only a Requested reservation can be rejected; the rest is shared with cancel in
        // SetInactiveStatusAsync.
        if (!IsDeveloper || !TryGetSelected(out var selected) || selected.Status != ReservationStatus.Requested)
        {
            return;
        }

        await SetInactiveStatusAsync(selected.Id, ReservationStatus.Rejected);
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Brokers may cancel Requested or Held rows, and developers Requested, Confirmed or Held
        // rows. SetInactiveStatusAsync checks the current database status again before anything is
        // written.
        if ((!IsDeveloper && !IsBroker) || !TryGetSelected(out var selected)
            || (IsBroker && selected.Status != ReservationStatus.Requested && selected.Status != ReservationStatus.Held)
            || (IsDeveloper && selected.Status != ReservationStatus.Requested
                && selected.Status != ReservationStatus.Confirmed
                && selected.Status != ReservationStatus.Held))
        {
            return;
        }

        await SetInactiveStatusAsync(selected.Id, ReservationStatus.Cancelled);
    }

    /// <summary>
    /// Adds seven days to a reservation's deadline. A reference code starting with "HLD-" that has
    /// expired is refused, and only Requested, Confirmed or Expired rows go on. Locally, an expired
    /// row is reopened as Confirmed and its unit reserved again, provided the unit is still
    /// Available.
    /// </summary>
    private async void Extend_Click(object sender, RoutedEventArgs e)
    {
        if (!IsDeveloper || !TryGetSelected(out var selected))
        {
            return;
        }

        using var operationScope = new OperationScope(this);
        if (selected.Status == ReservationStatus.Expired
            && selected.ReferenceCode.StartsWith("HLD-", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(
                UiTranslator.Text("Ein abgelaufenes Halten kann nicht um sieben Tage verlängert werden. Bitte legen Sie ein neues Halten oder eine Reservierungsanfrage an."),
                UiTranslator.Text("Frist verlängern"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (selected.Status is not ReservationStatus.Requested and not ReservationStatus.Confirmed and not ReservationStatus.Expired)
        {
            MessageBox.Show(
                UiTranslator.Text("Nur aktive oder abgelaufene Reservierungsanfragen können verlängert werden."),
                UiTranslator.Text("Frist verlängern"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The current status is sent unchanged as the target, so the server gets only the
        // seven-day extension and, on success, a confirmation message is shown.
        bool handledByServer = await TryApplyServerStatusAsync(selected.Id, selected.Status, extendByDays: 7, showSuccessMessage: true);
        if (handledByServer)
        {
            return;
        }

        // A tracked load, so the edits below are written by SaveChangesAsync; it throws if the row
        // no longer exists.
        var reservation = await LoadReservationForUpdateAsync(selected.Id);
        var reopened = reservation.Status == ReservationStatus.Expired;
        // An expired entry always comes back as Confirmed, whatever status it had before it
        // expired.
        if (reopened)
        {
            // A reservation without a unit skips this check and is reopened without any unit
            // update.
            if (reservation.PropertyUnit is not null && reservation.PropertyUnit.Status != PropertyStatus.Available)
            {
                MessageBox.Show(
                    UiTranslator.Text("Die Immobilie ist nicht mehr verfügbar."),
                    UiTranslator.Text("Frist verlängern"), MessageBoxButton.OK, MessageBoxImage.Warning);
                await LoadReservationsAsync();
                return;
            }

            reservation.Status = ReservationStatus.Confirmed;
            if (reservation.PropertyUnit is not null)
            {
                reservation.PropertyUnit.Status = PropertyStatus.Reserved;
                reservation.PropertyUnit.UpdatedAtUtc = DateTime.UtcNow;
            }
        }

        // The extension counts from the later of the current deadline and now. Example: a deadline
        // 3 days ahead becomes 10 days ahead, while one that passed 2 days ago becomes 7 days from
        // now.
        var baseline = reservation.ExpiresAtUtc > DateTime.UtcNow ? reservation.ExpiresAtUtc : DateTime.UtcNow;
        reservation.ExpiresAtUtc = baseline.AddDays(7);
        reservation.UpdatedAtUtc = DateTime.UtcNow;
        // The message text is built after the new deadline is set, so it shows the extended date
        // in local time.
        ClientServices.AddReservationHistory(
            _database,
            reservation,
            reopened ? "Reopened" : "Extended",
            reopened
                ? $"Die abgelaufene Reservierungsanfrage wurde bis {reservation.ExpiresAtUtc.ToLocalTime():dd.MM.yyyy} erneut bestätigt."
                : $"Die Reservierungsfrist wurde bis {reservation.ExpiresAtUtc.ToLocalTime():dd.MM.yyyy} verlängert."
        );
        // Reservation, unit and history are written in one SaveChangesAsync call.
        await _database.SaveChangesAsync();
        await LoadReservationsAsync();
        MessageBox.Show(
            reopened
                ? UiTranslator.Text("Die Reservierungsanfrage wurde erneut bestätigt und um sieben Tage verlängert. Die Einheit ist wieder reserviert.")
                : UiTranslator.Text("Die Reservierungsfrist wurde um sieben Tage verlängert."),
            UiTranslator.Text("Frist verlängert"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Marks the purchase contract as signed. This needs a developer administrator, a Confirmed row
    /// and no signing time yet, plus a Yes in the prompt. Without a server session, the ownership
    /// service must accept the first sale before the reservation becomes Completed and the unit
    /// Sold.
    /// </summary>
    private async void ContractSigned_Click(object sender, RoutedEventArgs e)
    {
        if (_role != UserRole.DeveloperAdministrator || !TryGetSelected(out var selected)
            || selected.Status != ReservationStatus.Confirmed
            || selected.ContractSignedAtUtc is not null)
        {
            return;
        }

        if (MessageBox.Show(
            "Bestätigen Sie, dass der Kaufvertrag unterschrieben wurde? Die Immobilie wird als verkauft markiert und die Provision gilt als verdient.",
            "Vertragsabschluss",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        bool handledByServer = await TryApplyServerStatusAsync(selected.Id, ReservationStatus.Completed);
        if (handledByServer)
        {
            return;
        }

        var reservation = await LoadReservationForUpdateAsync(selected.Id);
        var now = DateTime.UtcNow;
        // The brokerage's id from the reservation is passed as the changing company, not
        // _companyId, which here is the developer's company.
        var ownershipDecision = await PropertyOwnershipService.RegisterInitialSaleAsync(
            _database,
            reservation,
            changedByCompanyId: reservation.BrokerageCompanyId,
            changedByUserAccountId: AppSession.UserId == Guid.Empty ? null : AppSession.UserId);
        if (!ownershipDecision.IsAccepted)
        {
            // Saves whatever the ownership service put into the context for the refused case,
            // while the reservation itself stays unsigned and unchanged.
            await _database.SaveChangesAsync();
            MessageBox.Show(
                UiTranslator.Text("Der Verkauf wurde nicht abgeschlossen. Die Eigentumsangaben widersprechen der vorhandenen Eigentümerakte. Die Immobilie wurde gesperrt und der Vorgang an die Plattformverwaltung gemeldet.")
                    + Environment.NewLine + Environment.NewLine + ownershipDecision.Message,
                UiTranslator.Text("Eigentumskonflikt"), MessageBoxButton.OK, MessageBoxImage.Warning);
            await LoadReservationsAsync();
            return;
        }

        // These changes and the ones made by the ownership service are all saved by the single
        // SaveChangesAsync below.
        reservation.ContractSignedAtUtc = now;
        // Contract signature is the fixed trigger for Maklerbüro-Provision.
        reservation.Status = ReservationStatus.Completed;
        reservation.UpdatedAtUtc = now;
        ClientServices.AddReservationHistory(
            _database,
            reservation,
            "ContractSigned",
            "Der Kaufvertrag wurde unterschrieben; die Immobilie gilt als verkauft.",
            now);
        if (reservation.PropertyUnit is not null)
        {
            reservation.PropertyUnit.Status = PropertyStatus.Sold;
            reservation.PropertyUnit.UpdatedAtUtc = now;
        }

        await _database.SaveChangesAsync();
        await LoadReservationsAsync();
    }

    /// <summary>
    /// Records that the brokerage commission was paid. This needs a brokerage administrator, a
    /// Completed and signed reservation, and no earlier receipt. It writes only to the local
    /// database; TryApplyServerStatusAsync is not called here.
    /// </summary>
    private async void CommissionReceived_Click(object sender, RoutedEventArgs e)
    {
        if (_role != UserRole.BrokerageAdministrator || !TryGetSelected(out var selected)
            || selected.Status != ReservationStatus.Completed
            || selected.ContractSignedAtUtc is null
            || selected.BrokerageCommissionReceivedAtUtc is not null)
        {
            return;
        }

        if (MessageBox.Show(
            "Bestätigen Sie den Eingang der Maklerprovision? Danach ist die Agentenprovision auszahlbar.",
            "Provisionseingang",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var reservation = await LoadReservationForUpdateAsync(selected.Id);
        reservation.BrokerageCommissionReceivedAtUtc = DateTime.UtcNow;
        reservation.UpdatedAtUtc = DateTime.UtcNow;
        ClientServices.AddReservationHistory(_database, reservation, "CommissionReceived", "Die Maklerbüro-Provision ist eingegangen; die Agentenprovision ist auszahlbar.");
        await _database.SaveChangesAsync();
        await LoadReservationsAsync();
    }

    /// <summary>
    /// Shared by reject and cancel. It follows Confirm_Click: try the server, check the current
    /// status again, then run a conditional update in a transaction. Rejection needs Requested.
    /// Cancellation needs Held on the broker side, or Requested, Confirmed or Held on the developer
    /// side.
    /// </summary>
    private async Task SetInactiveStatusAsync(Guid id, ReservationStatus status)
    {
        using var operationScope = new OperationScope(this);
        bool handledByServer = await TryApplyServerStatusAsync(id, status);
        if (handledByServer)
        {
            return;
        }

        _database.ChangeTracker.Clear();
        var reservation = await _database.PropertyReservations
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == id);
        if (reservation is null
            || (status == ReservationStatus.Rejected ? reservation.Status != ReservationStatus.Requested
                : !((IsBroker && reservation.Status == ReservationStatus.Held)
                    || (IsDeveloper && reservation.Status
                        is ReservationStatus.Requested
                        or ReservationStatus.Confirmed
                        or ReservationStatus.Held))))
        {
            MessageBox.Show(
                UiTranslator.Text("Die Reservierung wurde zwischenzeitlich geändert. Die Ansicht wurde aktualisiert; bitte prüfen Sie den aktuellen Status und versuchen Sie es erneut."),
                UiTranslator.Text("Reservierung aktualisiert"), MessageBoxButton.OK, MessageBoxImage.Information);
            await LoadReservationsAsync();
            return;
        }

        // The status read just now becomes the WHERE condition, so the update applies only if
        // nobody changed the row since this check.
        var previousStatus = reservation.Status;
        var now = DateTime.UtcNow;
        await using var transaction = await _database.Database.BeginTransactionAsync();
        try
        {
            var updatedReservations = await _database.PropertyReservations
                .Where(item => item.Id == reservation.Id && item.Status == previousStatus)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(item => item.Status, status)
                    .SetProperty(item => item.UpdatedAtUtc, now));
            if (updatedReservations != 1)
            {
                await transaction.RollbackAsync();
                MessageBox.Show(
                    UiTranslator.Text("Die Reservierung wurde zwischenzeitlich geändert. Die Ansicht wurde aktualisiert; bitte prüfen Sie den aktuellen Status und versuchen Sie es erneut."),
                    UiTranslator.Text("Reservierung aktualisiert"), MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadReservationsAsync();
                return;
            }

            // Only a Confirmed reservation had reserved its unit. Example: a developer cancelling
            // a Confirmed row moves the unit Reserved→Available, while Requested or Held rows
            // leave the unit untouched.
            if (previousStatus == ReservationStatus.Confirmed)
            {
                var updatedUnits = await _database.PropertyUnits
                    .Where(unit => unit.Id == reservation.PropertyUnitId && unit.Status == PropertyStatus.Reserved)
                    .ExecuteUpdateAsync(setters => setters
                        .SetProperty(unit => unit.Status, PropertyStatus.Available)
                        .SetProperty(unit => unit.UpdatedAtUtc, now));
                // If the unit is no longer Reserved, the rollback also reverts the reservation
                // status change above.
                if (updatedUnits != 1)
                {
                    await transaction.RollbackAsync();
                    MessageBox.Show(
                        UiTranslator.Text("Die Reservierung wurde zwischenzeitlich geändert. Die Ansicht wurde aktualisiert; bitte prüfen Sie den aktuellen Status und versuchen Sie es erneut."),
                        UiTranslator.Text("Reservierung aktualisiert"), MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadReservationsAsync();
                    return;
                }
            }

            _database.ReservationHistoryEntries.Add(new ReservationHistoryEntry
            {
                PropertyReservationId = reservation.Id,
                ChangedByUserAccountId = AppSession.UserId == Guid.Empty ? null : AppSession.UserId,
                EventCode = status == ReservationStatus.Rejected ? "Rejected" : "Cancelled",
                OccurredAtUtc = now,
                Details = status == ReservationStatus.Rejected
                    ? "Die Reservierungsanfrage wurde abgelehnt."
                    : "Die Reservierung wurde storniert.",
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            });
            await _database.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (Exception exception)
        {
            await transaction.RollbackAsync();
            MessageBox.Show(
                UiTranslator.Text("Die Reservierung konnte nicht aktualisiert werden.")
                    + Environment.NewLine + Environment.NewLine + exception.Message,
                UiTranslator.Text("Reservierungen"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Same reason as in Confirm_Click: a history entry whose save failed must not stay
            // tracked in the shared context.
            _database.ChangeTracker.Clear();
        }

        await LoadReservationsAsync();
    }

    /// <summary>
    /// Returns false only when no server session exists, which tells the caller to work locally.
    /// Every other outcome returns true: refusal, unreachable server or an exception each show a
    /// message and reload, and success mirrors the server's state into the local database. No
    /// caller here passes a reason, so it is always sent empty.
    /// </summary>
    private async Task<bool> TryApplyServerStatusAsync(
        Guid reservationId,
        ReservationStatus targetStatus,
        int extendByDays = 0,
        string reason = "",
        bool showSuccessMessage = false)
    {
        if (!_serverClient.HasServerSession)
        {
            return false;
        }

        try
        {
            var result = await _serverClient.UpdateReservationStatusAsync(
                reservationId,
                new ReservationStatusCommandRequest(targetStatus, extendByDays, reason));
            if (!result.IsSuccessful || result.Payload is null)
            {
                // ServerReached separates a refusal by the server from a connection failure, and
                // each gets its own text; any detail from the server is appended.
                var detail = result.ServerReached
                    ? UiTranslator.Text("Der Server hat die Änderung abgelehnt. Möglicherweise wurde die Immobilie inzwischen von einem anderen Benutzer bearbeitet.")
                    : UiTranslator.Text("Der Server ist momentan nicht erreichbar. Die Reservierung wurde nicht verändert; bitte versuchen Sie es erneut, sobald die Verbindung wieder besteht.");
                if (!string.IsNullOrWhiteSpace(result.Detail))
                {
                    detail += Environment.NewLine + Environment.NewLine + result.Detail;
                }

                MessageBox.Show(detail, UiTranslator.Text("Reservierung nicht geändert"), MessageBoxButton.OK, MessageBoxImage.Warning);
                await LoadReservationsAsync();
                return true;
            }

            // Local mirroring happens inside the try, so a failure there, including an ownership
            // conflict, ends in the synchronization warning below.
            await ApplyServerReservationStateLocallyAsync(result.Payload);
            await LoadReservationsAsync();
            if (showSuccessMessage)
            {
                MessageBox.Show(UiTranslator.Text("Die Änderung wurde vom Server bestätigt."), UiTranslator.Text("Reservierung aktualisiert"), MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                UiTranslator.Text("Die Reservierung konnte nicht mit dem Server abgeglichen werden. Es wurde keine lokale Statusänderung vorgenommen.")
                    + Environment.NewLine + Environment.NewLine + exception.Message,
                UiTranslator.Text("Synchronisierungsfehler"), MessageBoxButton.OK, MessageBoxImage.Warning);
            await LoadReservationsAsync();
            return true;
        }
    }

    /// <summary>
    /// Copies the server's answer into the local rows. It reads the unit id, bulk-updates the
    /// reservation fields and the unit status, and, for a Completed sale, registers first-buyer
    /// ownership. A refused ownership registration is saved and then thrown as an exception.
    /// </summary>
    private async Task ApplyServerReservationStateLocallyAsync(ReservationStatusCommandResponse response)
    {
        _database.ChangeTracker.Clear();
        // Projecting to Guid? makes a missing row come back as null instead of Guid.Empty, so the
        // check below can tell the two apart.
        var propertyUnitId = await _database.PropertyReservations
            .AsNoTracking()
            .Where(item => item.Id == response.ReservationId)
            .Select(item => (Guid?)item.PropertyUnitId)
            .SingleOrDefaultAsync();
        if (propertyUnitId is null)
        {
            throw new InvalidOperationException("Die lokal gespeicherte Reservierung wurde nicht gefunden.");
        }

        var nowUtc = DateTime.UtcNow;
        await _database.PropertyReservations
            .Where(item => item.Id == response.ReservationId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.ReferenceCode, response.ReferenceCode)
                .SetProperty(item => item.Status, response.Status)
                .SetProperty(item => item.StartsAtUtc, response.StartsAtUtc)
                .SetProperty(item => item.ExpiresAtUtc, response.ExpiresAtUtc)
                .SetProperty(item => item.ContractSignedAtUtc, response.ContractSignedAtUtc)
                .SetProperty(item => item.BrokerageCommissionReceivedAtUtc, response.BrokerageCommissionReceivedAtUtc)
                .SetProperty(item => item.UpdatedAtUtc, nowUtc));
        await _database.PropertyUnits
            .Where(unit => unit.Id == propertyUnitId.Value)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(unit => unit.Status, response.PropertyStatus)
                .SetProperty(unit => unit.UpdatedAtUtc, nowUtc));
        // The bulk updates bypassed the ChangeTracker, so any tracked copies would now be stale;
        // clearing ensures the tracked load below reads the server's values.
        _database.ChangeTracker.Clear();

        if (response.Status == ReservationStatus.Completed)
        {
            // A sale confirmed by the server still registers the first-buyer
            // ownership record locally, just like the offline path.
            var signedReservation = await _database.PropertyReservations
                .Include(item => item.CustomerProfile)
                .Include(item => item.PropertyUnit)
                .SingleAsync(item => item.Id == response.ReservationId);
            var ownershipDecision = await PropertyOwnershipService.RegisterInitialSaleAsync(
                _database,
                signedReservation,
                changedByCompanyId: signedReservation.BrokerageCompanyId,
                changedByUserAccountId: AppSession.UserId == Guid.Empty ? null : AppSession.UserId);
            // Saved before the acceptance check, so a conflict record created by the service is
            // kept even though an exception follows.
            await _database.SaveChangesAsync();
            if (!ownershipDecision.IsAccepted)
            {
                throw new InvalidOperationException(
                    "Der Server hat den Verkauf bestätigt, die lokale Eigentümerakte enthält jedoch einen Widerspruch. Der Prüfungsfall wurde gespeichert.");
            }

            _database.ChangeTracker.Clear();
        }
    }

    private void OpenDetails_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelected(out var selected))
        {
            return;
        }

        OpenDetails(selected.Id);
    }

    /// <summary>
    /// Unlike the Details button, a double-click on an empty selection does nothing and shows no
    /// hint.
    /// </summary>
    private void ReservationsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ReservationsGrid.SelectedItem is ReservationListItem selected)
        {
            OpenDetails(selected.Id);
        }
    }

    /// <summary>
    /// Opens the details dialog modally, then starts a reload without awaiting it, because this
    /// method is not async.
    /// </summary>
    private void OpenDetails(Guid reservationId)
    {
        var window = new ReservationDetailsWindow(_database, reservationId, _companyId, _role, _companyType, _serverClient)
        {
            Owner = this
        };
        _ = window.ShowDialog();
        _ = LoadReservationsAsync();
    }

    /// <summary>
    /// Clears the shared ChangeTracker first so the tracked load returns current database values,
    /// not an older tracked copy. It includes customer and unit, and SingleAsync throws when the id
    /// is missing.
    /// </summary>
    private async Task<PropertyReservation> LoadReservationForUpdateAsync(Guid id)
    {
        _database.ChangeTracker.Clear();
        return await _database.PropertyReservations
            .Include(reservation => reservation.CustomerProfile)
            .Include(reservation => reservation.PropertyUnit)
            .SingleAsync(reservation => reservation.Id == id);
    }


    /// <summary>
    /// On false it has already shown a hint and sets the out value to null!, so callers must check
    /// the return value before using it.
    /// </summary>
    private bool TryGetSelected(out ReservationListItem selected)
    {
        if (ReservationsGrid.SelectedItem is ReservationListItem item)
        {
            selected = item;
            return true;
        }

        MessageBox.Show(
            "Bitte zuerst eine Reservierung auswählen.",
            "Reservierungen", MessageBoxButton.OK, MessageBoxImage.Information);
        selected = null!;
        return false;
    }

    /// <summary>
    /// German labels act as translation keys for UiTranslator. A status not listed falls back to
    /// its enum name, which also passes through the translator.
    /// </summary>
    private static string StatusText(ReservationStatus status)
        => UiTranslator.Text(status switch
        {
            ReservationStatus.Requested => "Angefragt",
            ReservationStatus.Confirmed => "Bestätigt",
            ReservationStatus.Rejected => "Abgelehnt",
            ReservationStatus.Cancelled => "Storniert",
            ReservationStatus.Expired => "Abgelaufen",
            ReservationStatus.Completed => "Abgeschlossen",
            ReservationStatus.Held => "Gehalten",
            ReservationStatus.PendingServer => "Übertragung offen",
            _ => status.ToString()
        });

    /// <summary>
    /// Help texts use the same German keys as StatusText, with an explanation of each status added.
    /// </summary>
    private static string StatusHelpText(ReservationStatus status)
        => UiTranslator.Text(status switch
        {
            ReservationStatus.Requested => "Angefragt: Das Maklerbüro hat die Reservierung angefordert. Der Bauträger muss sie noch bestätigen.",
            ReservationStatus.Confirmed => "Bestätigt: Der Bauträger hat die Reservierung angenommen. Die Einheit ist für andere Verkäufe gesperrt.",
            ReservationStatus.Rejected => "Abgelehnt: Der Bauträger hat die Reservierungsanfrage abgelehnt.",
            ReservationStatus.Cancelled => "Storniert: Die Reservierung wurde vor ihrem Abschluss beendet.",
            ReservationStatus.Expired => "Abgelaufen: Die Frist ist verstrichen. Der Bauträger kann die Anfrage mit + 7 Tage erneut bestätigen.",
            ReservationStatus.Completed => "Abgeschlossen: Der Verkaufsvorgang wurde abgeschlossen.",
            ReservationStatus.Held => "Gehalten: Es besteht konkretes Interesse, die Einheit ist aber weiterhin für andere Makler verkaufbar.",
            ReservationStatus.PendingServer => "Übertragung offen: Die Anfrage ist lokal gesichert, wurde aber vom Server noch nicht angenommen und blockiert die Immobilie noch nicht.",
            _ => status.ToString()
        });

    /// <summary>
    /// "Alle Status" comes first because the constructor selects index 0. "Aktiv" groups the same
    /// statuses the summary counts as active; then one entry per status in lifecycle order, labelled
    /// like StatusText.
    /// </summary>
    private static IReadOnlyList<ReservationFilterOption> CreateStatusFilters() =>
    [
        new("Alle Status", null),
        new("Aktiv", [ReservationStatus.Requested, ReservationStatus.Confirmed, ReservationStatus.Held, ReservationStatus.PendingServer]),
        new("Übertragung offen", [ReservationStatus.PendingServer]),
        new("Gehalten", [ReservationStatus.Held]),
        new("Angefragt", [ReservationStatus.Requested]),
        new("Bestätigt", [ReservationStatus.Confirmed]),
        new("Abgeschlossen", [ReservationStatus.Completed]),
        new("Abgelehnt", [ReservationStatus.Rejected]),
        new("Storniert", [ReservationStatus.Cancelled]),
        new("Abgelaufen", [ReservationStatus.Expired]),
    ];

    /// <summary>
    /// A plain bool, not a counter, so a nested scope would clear the flag when the inner one is
    /// disposed; each caller in this window creates only one scope per operation.
    /// </summary>
    private sealed class OperationScope : IDisposable
    {
        private readonly ReservationsWindow _window;

        public OperationScope(ReservationsWindow window)
        {
            _window = window;
            _window._operationInProgress = true;
        }

        public void Dispose() => _window._operationInProgress = false;
    }

    /// <summary>
    /// Display strings are formatted once at load. Status and the two timestamps stay raw because
    /// the button handlers check them before acting.
    /// </summary>
    private sealed record ReservationListItem(
        Guid Id,
        string ReferenceCode,
        string CustomerName,
        string BrokerageName,
        string ProjectName,
        string UnitNumber,
        ReservationStatus Status,
        string StatusText,
        string StatusHelpText,
        string ExpiresText,
        string PriceText,
        string OfficeCommissionText,
        string AgentCommissionText,
        DateTime? ContractSignedAtUtc,
        DateTime? BrokerageCommissionReceivedAtUtc);

    /// <summary>
    /// GermanLabel is the translation key, and Label translates it on every read; a null Statuses
    /// array matches every status.
    /// </summary>
    private sealed record ReservationFilterOption(string GermanLabel, ReservationStatus[]? Statuses)
    {
        public string Label => UiTranslator.Text(GermanLabel);
        public bool Matches(ReservationStatus status) => Statuses is null || Statuses.Contains(status);
    }
}
