/*
 * Lets a brokerage user either request a reservation or place a 24- or 48-hour hold on an
 * available property unit for one of the brokerage's customers. The constructor sets up the layout
 * for the chosen mode. LoadWindow fills the customer and property pickers once the window has
 * loaded, and choosing a property refills the payment-plan picker. Save_Click validates the input,
 * checks project blocking, active reservations and another brokerage's customer protection, then
 * computes the price and commissions. It tries the server first, then saves the reservation, any
 * new protection registration and a customer selection through a single SaveChangesAsync call,
 * marking the reservation PendingServer when the server gave no confirmation.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ReservationEditWindow : Window
{
    /// <summary>
    /// Context supplied by the caller. Every query in this window runs through it, and the entities
    /// added in Save_Click are committed only by its SaveChangesAsync call.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _brokerageCompanyId;
    /// <summary>
    /// Fixed for the window's lifetime. It selects the labels, visible panels, expiry rule,
    /// reservation status, reference prefix and history texts.
    /// </summary>
    private readonly bool _isHold;
    private readonly Infrastructure.SyvaniaServerClient _serverClient;

    public ReservationEditWindow(ImmobilienDbContext database, Guid brokerageCompanyId, Infrastructure.SyvaniaServerClient serverClient, bool isHold = false)
    {
        _database = database;
        _brokerageCompanyId = brokerageCompanyId;
        _serverClient = serverClient;
        _isHold = isHold;
        InitializeComponent();
        // Hold mode hides the reservation-end and payment-plan panels. Index 0 preselects the
        // first hold duration, whose Tag is later parsed as an hour count.
        if (_isHold)
        {
            Title = "Syvania – Immobilie halten";
            HeaderText.Text = "Immobilie halten";
            HeaderSubtitleText.Text = "Kunde, Immobilie und Haltedauer festlegen";
            ReservationDurationPanel.Visibility = Visibility.Collapsed;
            PaymentPlanPanel.Visibility = Visibility.Collapsed;
            HoldDurationPanel.Visibility = Visibility.Visible;
            HoldDurationComboBox.SelectedIndex = 0;
            InformationText.Text = "Halten ist 24 oder 48 Stunden möglich, für alle sichtbar und blockiert keinen Verkauf.";
            SaveButton.Content = "Immobilie halten";
        }
        else
        {
            // The default end date, 14 days ahead, sits at the lower bound of the 14–28 day range
            // enforced in Save_Click.
            ExpiresDatePicker.SelectedDate = DateTime.Today.AddDays(14);
        }
        // Loading is deferred to Loaded so the awaited queries fill controls that
        // InitializeComponent has already created.
        Loaded += LoadWindow;
    }

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        // Only this brokerage's customers, at most 500, are sorted by name. The label falls back
        // to the email address when the name is blank.
        var customers = await _database.CustomerProfiles.AsNoTracking()
            .Where(item => item.CompanyId == _brokerageCompanyId)
            .OrderBy(item => item.FullName).Take(500)
            .Select(item => new CustomerOption(item.Id, string.IsNullOrWhiteSpace(item.FullName) ? item.Email : item.FullName))
            .ToListAsync();

        // Keeps units that are Available, whose project is not cancelled, and whose owner company
        // is absent or active, capped at 500. The Includes supply the project name for the label
        // and the plan rows for CreatePaymentPlanOptions. Project blocking is not filtered here;
        // Save_Click checks it when saving.
        var properties = await _database.PropertyUnits.AsNoTracking()
            .Include(item => item.RealEstateProject).ThenInclude(project => project!.OwnerCompany)
            .Include(item => item.PaymentPlans)
            .Where(item => item.Status == PropertyStatus.Available
                && item.RealEstateProject!.Status != ProjectStatus.Cancelled
                && (item.RealEstateProject.OwnerCompany == null || item.RealEstateProject.OwnerCompany.IsActive))
            .OrderBy(item => item.RealEstateProject.Name).ThenBy(item => item.Building).ThenBy(item => item.UnitNumber).Take(500)
            .ToListAsync();

        CustomerComboBox.ItemsSource = customers;
        // The label joins the project name, unit number and price formatted with N0 (no decimals),
        // for example "Project · A12 · 2,500,000 EGP".
        PropertyComboBox.ItemsSource = properties.Select(unit => new PropertyOption(unit.Id, unit.RealEstateProjectId, unit.Price,
            $"{unit.RealEstateProject.Name} · {unit.UnitNumber} · {unit.Price:N0} EGP", CreatePaymentPlanOptions(unit))).ToList();
        // Setting the property index raises PropertyComboBox_SelectionChanged, which fills the
        // payment-plan picker for the first unit.
        if (customers.Count > 0) CustomerComboBox.SelectedIndex = 0;
        if (properties.Count > 0) PropertyComboBox.SelectedIndex = 0;
    }

    private void PropertyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no property selected, the plan list is cleared so that no stale terms from a
        // previous unit remain.
        if (PropertyComboBox.SelectedItem is not PropertyOption option)
        {
            PaymentPlanComboBox.ItemsSource = null;
            return;
        }
        PaymentPlanComboBox.ItemsSource = option.PaymentPlans;
        // Options built by LoadWindow always carry at least one plan, because
        // CreatePaymentPlanOptions adds a placeholder, so the first entry gets selected.
        PaymentPlanComboBox.SelectedIndex = option.PaymentPlans.Count > 0 ? 0 : -1;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        if (CustomerComboBox.SelectedItem is not CustomerOption customer || PropertyComboBox.SelectedItem is not PropertyOption property)
        {
            ErrorText.Text = "Bitte Kunde und Immobilie auswählen.";
            return;
        }
        // Rechecks blocking at save time in one query. The project counts as blocked if it is
        // globally blocked or if an active access row for this brokerage is flagged as blocked by
        // the brokerage.
        var isProjectBlocked = await _database.RealEstateProjects.AsNoTracking().AnyAsync(projectItem => projectItem.Id == property.ProjectId && (projectItem.IsGloballyBlocked || _database.ProjectBrokerAccesses.Any(access => access.RealEstateProjectId == projectItem.Id && access.BrokerageCompanyId == _brokerageCompanyId && access.IsActive && access.IsBlockedByBrokerage)));
        if (isProjectBlocked)
        {
            ErrorText.Text = Localization.UiTranslator.Text("Dieses Projekt wurde inzwischen gesperrt. Es kann nicht reserviert oder gehalten werden.");
            return;
        }

        // A single timestamp feeds the start, creation, reference date and protection window, so
        // all of them share the same instant.
        var now = DateTime.UtcNow;
        DateTime expiresAt;
        if (_isHold)
        {
            // The selected item's Tag must parse as an integer hour count. For example, Tag "48"
            // gives expiresAt = now + 48 hours.
            if (HoldDurationComboBox.SelectedItem is not ComboBoxItem selectedDuration || !int.TryParse(selectedDuration.Tag?.ToString(), out var durationHours))
            {
                ErrorText.Text = "Bitte eine Haltedauer auswählen.";
                return;
            }
            expiresAt = now.AddHours(durationHours);
        }
        else
        {
            if (ExpiresDatePicker.SelectedDate is not { } selectedDate)
            {
                ErrorText.Text = "Bitte ein Reservierungsende auswählen.";
                return;
            }
            // Whole local calendar days from today. If today is the 1st, choosing the 15th gives
            // 14 and is accepted, the 29th gives 28 and is accepted, and the 30th gives 29 and is
            // rejected.
            var selectedDays = (selectedDate.Date - DateTime.Today).Days;
            if (selectedDays is < 14 or > 28)
            {
                ErrorText.Text = "Das Reservierungsende muss zwischen 14 und 28 Tagen liegen.";
                return;
            }
            // The expiry is the last tick of the chosen local day converted to UTC. Choosing the
            // 15th gives 23:59:59.9999999 local time on the 15th, shifted by the machine's UTC
            // offset.
            expiresAt = selectedDate.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
        }
        // Only reservation requests check for conflicts; holds skip this check. A conflict is a
        // Requested or Confirmed reservation of the same unit that has not yet expired.
        if (!_isHold && await _database.PropertyReservations.AnyAsync(reservation => reservation.PropertyUnitId == property.Id
                && (reservation.Status == ReservationStatus.Requested || reservation.Status == ReservationStatus.Confirmed)
                && reservation.ExpiresAtUtc > now))
        {
            ErrorText.Text = "Für diese Immobilie besteht bereits eine aktive Reservierungsanfrage.";
            return;
        }

        // Reloads the full profile and requires it to belong to this brokerage. The picker may be
        // stale, and SameCustomer and the server request need the email, phone and address.
        var selectedCustomer = await _database.CustomerProfiles.AsNoTracking().SingleOrDefaultAsync(item => item.Id == customer.Id && item.CompanyId == _brokerageCompanyId);
        if (selectedCustomer is null)
        {
            ErrorText.Text = "Der ausgewählte Kunde wurde nicht gefunden.";
            return;
        }
        // Active registrations for the unit's project are those not yet expired with status
        // pending, confirmed or disputed. They are loaded into memory because SameCustomer runs
        // client-side.
        var registrations = await _database.CustomerProtectionRegistrations.AsNoTracking()
            .Include(item => item.CustomerProfile).Include(item => item.BrokerageCompany).Include(item => item.RegisteredByUserAccount)
            .Where(item => item.RealEstateProjectId == property.ProjectId && item.ProtectedUntilUtc > now && (item.Status == CustomerProtectionStatus.PendingConfirmation || item.Status == CustomerProtectionStatus.Confirmed || item.Status == CustomerProtectionStatus.Disputed)).ToListAsync();
        // The first registration whose customer matches by email or phone is taken, whichever
        // brokerage holds it.
        var existingRegistration = registrations.FirstOrDefault(item => item.CustomerProfile != null && SameCustomer(selectedCustomer, item.CustomerProfile));
        // A match held by another brokerage stops the save and reports the holder, the protection
        // end in local date format, and the reference code. A match held by this brokerage lets
        // the save continue and suppresses the new registration below.
        if (existingRegistration is not null && existingRegistration.BrokerageCompanyId != _brokerageCompanyId)
        {
            ErrorText.Text = "Doppelkontakt erkannt: Für diesen Kunden besteht bereits Kundenschutz bei " +
                (existingRegistration.BrokerageCompany?.Name ?? "einem anderen Maklerbüro") + " " +
                $"bis {existingRegistration.ProtectedUntilUtc.ToLocalTime():dd.MM.yyyy}. Referenz: {existingRegistration.ReferenceCode}";
            return;
        }

        // The active access row, if there is one, supplies the price adjustment. Without a row,
        // the base price is used unchanged.
        var relationship = await _database.ProjectBrokerAccesses.AsNoTracking()
            .FirstOrDefaultAsync(item => item.RealEstateProjectId == property.ProjectId && item.BrokerageCompanyId == _brokerageCompanyId && item.IsActive);
        // Ordering by HasValue descending puts a project-specific agreement ahead of a general one
        // whose project is null.
        var agreement = await _database.CommissionAgreements.AsNoTracking()
            .Where(item => item.BrokerageCompanyId == _brokerageCompanyId && (item.RealEstateProjectId == property.ProjectId || item.RealEstateProjectId == null))
            .OrderByDescending(item => item.RealEstateProjectId.HasValue).FirstOrDefaultAsync();
        // For example, a base of 1,000,000 with Percentage 5 gives 1,050,000, and with FixedAmount
        // -20,000 gives 980,000.
        var agreedPrice = Adjust(property.BasePriceEgp, relationship?.PriceAdjustmentType, relationship?.PriceAdjustmentValue ?? 0m);
        // A Percentage of 2.5 on 1,050,000 gives 26,250, while any other type uses the value as a
        // fixed amount. With no agreement, both commissions are 0.
        var brokerageCommission = agreement is null ? 0m : agreement.BrokerageCommissionType == AdjustmentType.Percentage
            ? agreedPrice * agreement.BrokerageCommissionValue / 100m : agreement.BrokerageCommissionValue;
        // The agent's part is a percentage of the brokerage commission. For example, 40 % of
        // 26,250 gives 10,500.
        var agentCommission = brokerageCommission * (agreement?.AgentSharePercent ?? 0m) / 100m;
        // Holds carry no payment terms. The placeholder plan also yields all-null terms.
        var selectedPlan = _isHold ? null : PaymentPlanComboBox.SelectedItem as PaymentPlanOption;

        // The prefix, the yyyyMMdd date and two hyphens take 13 characters, so [..20] keeps the
        // first 7 hex digits of the GUID before uppercasing.
        var reservation = new PropertyReservation
        {
            ReferenceCode = ($"{(_isHold ? "HLD" : "RES")}-{now:yyyyMMdd}-{Guid.NewGuid():N}")[..20].ToUpperInvariant(),
            BrokerageCompanyId = _brokerageCompanyId,
            CustomerProfileId = customer.Id,
            PropertyUnitId = property.Id,
            RequestedByUserAccountId = AppSession.UserId,
            Status = _isHold ? ReservationStatus.Held : ReservationStatus.Requested,
            StartsAtUtc = now,
            ExpiresAtUtc = expiresAt,
            AgreedPriceEgp = agreedPrice,
            BrokerageCommissionEgp = brokerageCommission,
            AgentCommissionEgp = agentCommission,
            DownPaymentPercent = selectedPlan?.DownPaymentPercent,
            InstallmentPeriodMonths = selectedPlan?.InstallmentPeriodMonths,
            InstallmentIntervalMonths = selectedPlan?.InstallmentIntervalMonths,
            CashDiscountPercent = selectedPlan?.CashDiscountPercent,
            Notes = NotesTextBox.Text.Trim(),
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        // The first history entry records the creation event, with a mode-specific code and text.
        reservation.History.Add(new ReservationHistoryEntry
        {
            ChangedByUserAccountId = AppSession.UserId,
            EventCode = _isHold ? "HoldCreated" : "ReservationRequested",
            OccurredAtUtc = now,
            Details = _isHold ? "Immobilie wurde unverbindlich gehalten." : "Reservierungsanfrage wurde an den Bauträger übermittelt.",
            CreatedAtUtc = now, UpdatedAtUtc = now
        });

        // Cleared only after the server confirms, so a missing session or an unreached server both
        // lead to local pending storage.
        var savedLocallyWithoutServerConfirmation = true;
        if (_serverClient.HasServerSession)
        {
            // The request is built from the still-unsaved reservation and the reloaded customer
            // profile.
            var serverResult = await _serverClient.CreateReservationAsync(CreateServerRequest(reservation, selectedCustomer, _isHold));
            if (serverResult.IsSuccessful && serverResult.Payload is not null)
            {
                var confirmation = serverResult.Payload;
                // The server's reference, status, start and expiry replace the local values, so
                // the stored record mirrors the confirmed one.
                reservation.ReferenceCode = confirmation.ReferenceCode;
                reservation.Status = confirmation.Status;
                reservation.StartsAtUtc = confirmation.StartsAtUtc;
                reservation.ExpiresAtUtc = confirmation.ExpiresAtUtc;
                reservation.UpdatedAtUtc = DateTime.UtcNow;
                reservation.History.Add(new ReservationHistoryEntry
                {
                    ChangedByUserAccountId = AppSession.UserId,
                    EventCode = "ServerConfirmed",
                    OccurredAtUtc = DateTime.UtcNow,
                    Details = confirmation.Message,
                    CreatedAtUtc = DateTime.UtcNow,
                    UpdatedAtUtc = DateTime.UtcNow
                });
                savedLocallyWithoutServerConfirmation = false;
            }
            else if (serverResult.ServerReached)
            {
                ErrorText.Text = Localization.UiTranslator.Text("Der Server hat die Anfrage abgelehnt: ") + serverResult.Detail;
                return;
            }
        }

        if (savedLocallyWithoutServerConfirmation)
        {
            // Overrides the Held or Requested status set earlier, so an unconfirmed record is not
            // treated as accepted.
            reservation.Status = ReservationStatus.PendingServer;
            reservation.History.Add(new ReservationHistoryEntry
            {
                ChangedByUserAccountId = AppSession.UserId,
                EventCode = "ServerUploadPending",
                OccurredAtUtc = DateTime.UtcNow,
                Details = "Die Anfrage ist lokal gespeichert und muss noch vom Server angenommen werden.",
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow
            });
        }

        // The reservation, together with its history entries, the optional registration and the
        // optional selection, is committed together by the single save below.
        _database.PropertyReservations.Add(reservation);
        // A new 180-day pending registration is created only when no active registration matched
        // this customer. An existing registration of this brokerage is reused.
        if (existingRegistration is null)
            _database.CustomerProtectionRegistrations.Add(new CustomerProtectionRegistration
            {
                ReferenceCode = $"CPT-{now:yyyyMMdd}-{Guid.NewGuid():N}"[..20].ToUpperInvariant(),
                BrokerageCompanyId = _brokerageCompanyId, CustomerProfileId = customer.Id, RealEstateProjectId = property.ProjectId,
                PropertyUnitId = property.Id, RegisteredByUserAccountId = AppSession.UserId,
                EventType = _isHold ? CustomerProtectionEventType.HoldRequested : CustomerProtectionEventType.ReservationRequested,
                Status = CustomerProtectionStatus.PendingConfirmation, ContactOccurredAtUtc = now, ProtectedUntilUtc = now.AddDays(180),
                Notes = _isHold ? "Automatisch beim Halten registriert" : "Automatisch bei Reservierungsanfrage registriert",
                CreatedAtUtc = now, UpdatedAtUtc = now
            });

        // Skips adding a selection when this customer–unit pair already exists.
        var alreadySelected = await _database.CustomerPropertySelections.AnyAsync(item => item.CustomerProfileId == customer.Id && item.PropertyUnitId == property.Id);
        if (!alreadySelected)
            _database.CustomerPropertySelections.Add(new CustomerPropertySelection
            {
                CustomerProfileId = customer.Id, PropertyUnitId = property.Id,
                Notes = _isHold ? "Automatisch durch Halten vorgemerkt" : "Automatisch durch Reservierungsanfrage vorgemerkt",
                CreatedAtUtc = now, UpdatedAtUtc = now
            });

        await _database.SaveChangesAsync();
        // The information box is shown only after the local save, and only for records still
        // awaiting server acceptance.
        if (savedLocallyWithoutServerConfirmation)
            MessageBox.Show(this, Localization.UiTranslator.Text("Die Anfrage wurde lokal gespeichert. Sie ist noch nicht bestätigt und wird automatisch an den Server übertragen, sobald die Verbindung wieder verfügbar ist."), Localization.UiTranslator.Text("Übertragung offen"), MessageBoxButton.OK, MessageBoxImage.Information);

        // Set only after a successful save. This closes the dialog and reports success to the
        // caller.
        DialogResult = true;
    }

    /// <summary>
    /// Copies the reservation's terms and a snapshot of the customer's contact and preference
    /// fields into the sync request.
    /// </summary>
    private static Core.Synchronization.ReservationCreateRequest CreateServerRequest(PropertyReservation reservation, CustomerProfile customer, bool isHold)
        => new(reservation.Id, reservation.ReferenceCode, reservation.BrokerageCompanyId, reservation.PropertyUnitId,
            new Core.Synchronization.ReservationCustomerSyncItem(customer.Id, customer.FullName, customer.Email, customer.Phone,
                customer.CurrentAddress, customer.CurrencyCode, customer.PreferredLanguageCode),
            isHold, reservation.StartsAtUtc, reservation.ExpiresAtUtc, reservation.AgreedPriceEgp, reservation.BrokerageCommissionEgp,
            reservation.AgentCommissionEgp, reservation.DownPaymentPercent, reservation.InstallmentPeriodMonths,
            reservation.InstallmentIntervalMonths, reservation.CashDiscountPercent, reservation.Notes);

    /// <summary>
    /// A null or unlisted adjustment type returns the value unchanged. Percentage multiplies by (1
    /// + adjustment / 100).
    /// </summary>
    private static decimal Adjust(decimal value, AdjustmentType? type, decimal adjustment) => type switch
    { AdjustmentType.Percentage => value * (1 + adjustment / 100m), AdjustmentType.FixedAmount => value + adjustment, _ => value };

    /// <summary>
    /// Emails match after trimming and invariant uppercasing, but a blank email never matches.
    /// Phones match on their digits alone and need at least 7 digits, so "+20 100 123 4567" and
    /// "20-100-123-4567" match, while "123" never matches.
    /// </summary>
    private static bool SameCustomer(CustomerProfile left, CustomerProfile right)
    {
        var leftEmail = left.Email.Trim().ToUpperInvariant();
        var rightEmail = right.Email.Trim().ToUpperInvariant();
        var leftPhone = Digits(left.Phone);
        var rightPhone = Digits(right.Phone);
        return !string.IsNullOrWhiteSpace(leftEmail) && leftEmail == rightEmail
            || leftPhone.Length >= 7 && leftPhone == rightPhone;
    }

    /// <summary>
    /// Keeps every character that char.IsDigit accepts, which includes Unicode decimal digits other
    /// than 0–9, and drops spaces, signs and separators.
    /// </summary>
    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());

    private sealed record CustomerOption(Guid Id, string Label);
    /// <summary>
    /// BasePriceEgp is the unadjusted unit price; Save_Click applies the brokerage adjustment.
    /// ProjectId drives the blocking, protection and agreement lookups.
    /// </summary>
    private sealed record PropertyOption(Guid Id, Guid ProjectId, decimal BasePriceEgp, string Label, List<PaymentPlanOption> PaymentPlans);
    private sealed record PaymentPlanOption(decimal? DownPaymentPercent, int? InstallmentPeriodMonths, int? InstallmentIntervalMonths, decimal? CashDiscountPercent, string Label);

    /// <summary>
    /// Plan rows are sorted by down payment, then by period. If the unit has none, its own terms
    /// are used when either is set. Otherwise a single all-null placeholder is added, so the
    /// returned list is never empty.
    /// </summary>
    private static List<PaymentPlanOption> CreatePaymentPlanOptions(PropertyUnit unit)
    {
        var plans = unit.PaymentPlans
            .OrderBy(item => item.DownPaymentPercent).ThenBy(item => item.InstallmentPeriodMonths)
            .Select(item => CreatePaymentPlanOption(item.DownPaymentPercent, item.InstallmentPeriodMonths, item.InstallmentIntervalMonths,
                item.CashDiscountPercent)).ToList();
        if (plans.Count == 0 && (unit.DownPaymentPercent.HasValue || unit.InstallmentPeriodMonths.HasValue))
            plans.Add(CreatePaymentPlanOption(unit.DownPaymentPercent, unit.InstallmentPeriodMonths, unit.InstallmentIntervalMonths,
                unit.CashDiscountPercent));
        if (plans.Count == 0)
            plans.Add(new PaymentPlanOption(null, null, null, null, Localization.UiTranslator.Text("Keine Zahlungsinformationen hinterlegt")));
        return plans;
    }

    private static PaymentPlanOption CreatePaymentPlanOption(decimal? downPayment, int? months, int? interval, decimal? cashDiscount)
    {
        // For example, 10, 84, 3 and 5 produce "10 % Anzahlung · 84 Monate, vierteljährlich · 5 %
        // Barzahlungsrabatt" before translation. A missing interval is described as monthly.
        var downPaymentText = downPayment.HasValue ? $"{downPayment:0.#} % {Localization.UiTranslator.Text("Anzahlung")}" : Localization.UiTranslator.Text("Anzahlung offen");
        var periodText = months.HasValue ? $"{months} {Localization.UiTranslator.Text("Monate")}, {IntervalText(interval ?? 1)}" : Localization.UiTranslator.Text("Laufzeit offen");
        var discountText = cashDiscount.HasValue ? $" · {cashDiscount:0.#} % {Localization.UiTranslator.Text("Barzahlungsrabatt")}" : string.Empty;
        return new PaymentPlanOption(downPayment, months, interval, cashDiscount, $"{downPaymentText} · {periodText}{discountText}");
    }

    /// <summary>
    /// Intervals other than 1, 3, 6 and 12 fall back to a generic phrase. For example, 2 gives
    /// "alle 2 Monate" before translation.
    /// </summary>
    private static string IntervalText(int interval) => interval switch
    {
        1 => Localization.UiTranslator.Text("monatlich"),
        3 => Localization.UiTranslator.Text("vierteljährlich"),
        6 => Localization.UiTranslator.Text("halbjährlich"),
        12 => Localization.UiTranslator.Text("jährlich"),
        _ => $"{Localization.UiTranslator.Text("alle")} {interval} {Localization.UiTranslator.Text("Monate")}"
    };
}
