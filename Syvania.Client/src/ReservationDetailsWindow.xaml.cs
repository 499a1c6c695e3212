/*
 * Shows one property reservation with its buyer, unit, payment plan, buyer payments, documents,
 * commissions and history, and lets permitted users change it. LoadAsync reads the reservation
 * with its related data untracked, checks access through CanView, fills every panel and sets which
 * buttons are shown and enabled. It also stores the customer id, unit id and latest contract path
 * in fields that the click handlers read later. Each write handler first clears the shared
 * context's change tracker, re-reads or loads what it needs, adds entities plus a history entry,
 * saves, and then calls LoadAsync again so the view shows the saved state.
 */
namespace Syvania.Client;

using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Core.Enums;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Data.Persistence;
using Syvania.Core.Services;

public partial class ReservationDetailsWindow
{
    /// <summary>
    /// Shared with the child document windows opened from here; every write in this class goes
    /// through this context.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _reservationId;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly CompanyType _companyType;
    private readonly SyvaniaServerClient? _serverClient;
    /// <summary>
    /// Set by LoadAsync and read by OpenCustomerDocuments_Click, so it holds Guid.Empty until the
    /// first load finishes.
    /// </summary>
    private Guid _customerId;
    /// <summary>
    /// Set by LoadAsync and passed to the property files window.
    /// </summary>
    private Guid _propertyUnitId;
    /// <summary>
    /// Resolved path of the newest contract file, or empty when the customer has none; it drives
    /// the open-contract button and the contract actions panel.
    /// </summary>
    private string _latestContractPath = string.Empty;

    public ReservationDetailsWindow(
        ImmobilienDbContext database,
        Guid reservationId,
        Guid companyId,
        UserRole role,
        CompanyType companyType,
        SyvaniaServerClient? serverClient = null)
    {
        _database = database;
        _reservationId = reservationId;
        _companyId = companyId;
        _role = role;
        _companyType = companyType;
        _serverClient = serverClient;
        // UiTranslator.Apply must run after InitializeComponent, because the named elements it
        // translates only exist once the XAML has been loaded.
        InitializeComponent();
        UiTranslator.Apply(this);
        // Loading waits for the Loaded event, so the database query runs only once the window is
        // being shown.
        Loaded += LoadWindow;
    }

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The untracked query brings in every navigation the panels read, so the Apply methods
        // below need no further queries.
        var reservation = await _database.PropertyReservations
            .AsNoTracking()
            .Include(item => item.BrokerageCompany)
            .Include(item => item.CustomerProfile)
                .ThenInclude(customer => customer.Files)
            .Include(item => item.RequestedByUserAccount)
            .Include(item => item.PropertyUnit!)
                .ThenInclude(unit => unit.RealEstateProject)
            .Include(item => item.History)
                .ThenInclude(history => history.ChangedByUserAccount)
            .Include(item => item.Payments)
            .SingleOrDefaultAsync(item => item.Id == _reservationId);

        // A missing unit, project or customer is handled like a denied access: the user gets a
        // warning and the window closes before any field is filled.
        if (reservation?.PropertyUnit?.RealEstateProject is null ||
            reservation.CustomerProfile is null ||
            !CanView(reservation))
        {
            MessageBox.Show(UiTranslator.Text("Diese Buchungsakte ist nicht verfügbar."), UiTranslator.Text("Keine Berechtigung"), MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }

        var customer = reservation.CustomerProfile;
        var unit = reservation.PropertyUnit;
        var project = unit.RealEstateProject;
        _customerId = customer.Id;
        _propertyUnitId = unit.Id;
        // Newest file by CreatedAtUtc in the Contract category wins, whether it was imported here
        // or added elsewhere.
        var latestContract = customer.Files
            .Where(item => item.Category == CustomerFileCategory.Contract)
            .OrderByDescending(item => item.CreatedAtUtc)
            .FirstOrDefault();
        _latestContractPath = latestContract is null ? string.Empty : ApplicationPaths.ResolveStoredFilePath(latestContract.StoredFilePath);

        ReferenceText.Text = reservation.ReferenceCode;
        StatusText.Text = StatusLabel(reservation.Status);
        ApplyStatusColors(reservation.Status);
        CustomerNameText.Text = customer.FullName;
        CustomerEmailText.Text = Value(customer.Email);
        CustomerPhoneText.Text = Value(customer.Phone);
        CustomerAddressText.Text = Value(customer.CurrentAddress);
        BrokerageText.Text = Value(reservation.BrokerageCompany?.Name);
        AgentText.Text = Value(reservation.RequestedByUserAccount?.DisplayName);
        ProjectText.Text = project.Name;
        UnitText.Text = unit.UnitNumber;
        // Blank parts are dropped, so a project with a city and no district shows only the city,
        // with no trailing comma.
        LocationText.Text = string.Join(", ", new[] { project.City, project.District }.Where(item => !string.IsNullOrWhiteSpace(item)));
        PropertyFactsText.Text = $"{PropertyTypeLabel(unit.PropertyType)} · {PropertyAreaText.Summary(unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, MainWindow.CurrentLanguageCode)} · {FloorLabel(unit.Floor)}";
        PriceText.Text = $"{reservation.AgreedPriceEgp:N0} EGP";
        ContractText.Text = reservation.ContractSignedAtUtc is null
            ? UiTranslator.Text("Noch kein Vertrag")
            : $"{Value(reservation.ContractReference)} · {reservation.ContractSignedAtUtc.Value.ToLocalTime():dd.MM.yyyy}";
        NotesText.Text = Value(reservation.Notes);
        ApplyPaymentPlan(reservation);
        ApplyPurchasePayments(reservation);
        ApplyDocumentStatus(customer, reservation);
        ApplyCommissions(reservation);
        HistoryGrid.ItemsSource = BuildHistory(reservation);

        var isBrokerage = _companyType == CompanyType.Brokerage;
        CustomerDocumentsButton.Visibility = isBrokerage ? Visibility.Visible : Visibility.Collapsed;
        OfficeCommissionPanel.Visibility = _role == UserRole.Agent ? Visibility.Collapsed : Visibility.Visible;
        AgentCommissionPanel.Visibility = _companyType == CompanyType.Developer ? Visibility.Collapsed : Visibility.Visible;
        // `is A or B` binds tighter than `&&`, so this means a developer company and a role of
        // either administrator or employee.
        var buyerPaymentAdministrator = _companyType == CompanyType.Developer && _role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee;

        PurchasePaymentsCard.Visibility = _companyType == CompanyType.Developer ? Visibility.Visible : Visibility.Collapsed;
        GeneratePaymentScheduleButton.Visibility = buyerPaymentAdministrator ? Visibility.Visible : Visibility.Collapsed;
        RecordPaymentButton.Visibility = buyerPaymentAdministrator ? Visibility.Visible : Visibility.Collapsed;
        // The payment schedule can be generated only once: it needs a signed contract and an empty
        // payment list.
        GeneratePaymentScheduleButton.IsEnabled = reservation.ContractSignedAtUtc is not null && reservation.Payments.Count == 0;
        // Recording is possible while at least one instalment has received less than is due.
        RecordPaymentButton.IsEnabled = reservation.Payments.Any(payment => payment.AmountReceivedEgp < payment.AmountDueEgp);

        var isDeveloperAdministrator = _companyType == CompanyType.Developer && _role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee;
        // Contract drafts and imports are enabled only for confirmed or completed reservations,
        // the same rule the two handlers check again.
        var canProvideContractDocument = reservation.Status is ReservationStatus.Confirmed or ReservationStatus.Completed;
        GenerateContractButton.Visibility = isDeveloperAdministrator ? Visibility.Visible : Visibility.Collapsed;
        ImportContractButton.Visibility = isDeveloperAdministrator ? Visibility.Visible : Visibility.Collapsed;
        GenerateContractButton.IsEnabled = canProvideContractDocument;
        ImportContractButton.IsEnabled = canProvideContractDocument;
        OpenContractButton.Visibility = string.IsNullOrWhiteSpace(_latestContractPath) ? Visibility.Collapsed : Visibility.Visible;
        // The panel stays visible for non-developer users when a contract file exists, so they can
        // still open it.
        ContractActionsPanel.Visibility = isDeveloperAdministrator || !string.IsNullOrWhiteSpace(_latestContractPath) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Platform operators with administrator or super-administrator roles see every reservation.
    /// Brokerages see only reservations they placed, and any other company sees only reservations
    /// on projects it owns. A null unit or project makes the owner comparison false, which denies
    /// access.
    /// </summary>
    private bool CanView(PropertyReservation reservation)
    {
        if (_companyType == CompanyType.PlatformOperator && _role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator)
        {
            return true;
        }

        return _companyType == CompanyType.Brokerage
            ? reservation.BrokerageCompanyId == _companyId
            : reservation.PropertyUnit?.RealEstateProject?.OwnerCompanyId == _companyId;
    }

    /// <summary>
    /// Builds the preview of the agreed terms from the reservation's percentages and months.
    /// Example: price 2,000,000 EGP, 20 % down payment, 12 months at a 3-month interval gives
    /// 400,000 EGP down and ceil(12/3) = 4 instalments of 1,600,000 / 4 = 400,000 EGP.
    /// </summary>
    private void ApplyPaymentPlan(PropertyReservation reservation)
    {
        var downPercent = reservation.DownPaymentPercent;
        var term = reservation.InstallmentPeriodMonths;
        // A missing interval counts as monthly.
        var interval = reservation.InstallmentIntervalMonths ?? 1;
        var discount = reservation.CashDiscountPercent;
        DownPaymentText.Text = downPercent is null ? "–" : $"{downPercent:0.#} % · {reservation.AgreedPriceEgp * downPercent.Value / 100:N0} EGP";
        InstallmentTermText.Text = term is null ? "–" : $"{term} {UiTranslator.Text("Monate")} · {IntervalLabel(interval)}";
        // A missing term or an interval of zero or less gives 0 instalments, which shows a dash
        // instead of dividing by zero; the Math.Max keeps at least one instalment.
        var installmentCount = term is null || interval <= 0
            ? 0
            : Math.Max(1, (int)Math.Ceiling(term.Value / (decimal)interval));
        // With no down-payment percent the whole price is spread over the instalments.
        var requestedInstallments = reservation.AgreedPriceEgp * (1 - downPercent.GetValueOrDefault() / 100);
        InstallmentAmountText.Text = installmentCount == 0 ? "–" : $"{requestedInstallments / installmentCount:N0} EGP";
        // Example: a 5 % discount on 1,000,000 EGP shows 950,000 EGP (-5 %).
        CashPriceText.Text = discount is null ? "–" : $"{reservation.AgreedPriceEgp * (1 - discount.Value / 100):N0} EGP " +
            $"(-{discount:0.#} %)";
    }

    /// <summary>
    /// Builds the payment rows ordered by sequence number, then a summary of totals across all
    /// payments.
    /// </summary>
    private void ApplyPurchasePayments(PropertyReservation reservation)
    {
        var items = reservation.Payments
            .OrderBy(payment => payment.SequenceNumber)
            .Select(payment =>
            {
                // Overpayment never yields a negative outstanding amount; the value is kept as a
                // decimal so RecordPayment_Click can check and prefill it.
                var outstanding = Math.Max(0, payment.AmountDueEgp - payment.AmountReceivedEgp);
                // The first matching case wins: fully paid, then partly paid, then past due (by
                // UTC date) with nothing received, else open. Example: 40 received of 100 due
                // reads as partly paid even after the due date.
                var status = payment.AmountReceivedEgp >= payment.AmountDueEgp
                    ? UiTranslator.Text("Bezahlt")
                    : payment.AmountReceivedEgp > 0
                        ? UiTranslator.Text("Teilweise bezahlt")
                        : payment.DueAtUtc.Date < DateTime.UtcNow.Date
                            ? UiTranslator.Text("Überfällig")
                            : UiTranslator.Text("Offen");
                return new PaymentListItem(
                    payment.Id,
                    payment.SequenceNumber,
                    PaymentTypeLabel(payment.Type),
                    payment.DueAtUtc.ToLocalTime().ToString("dd.MM.yyyy"),
                    $"{payment.AmountDueEgp:N0} EGP",
                    $"{payment.AmountReceivedEgp:N0} EGP",
                    status,
                    outstanding);
            })
            .ToList();
        PaymentsGrid.ItemsSource = items;
        var due = reservation.Payments.Sum(payment => payment.AmountDueEgp);
        var received = reservation.Payments.Sum(payment => payment.AmountReceivedEgp);
        var outstanding = Math.Max(0, due - received);
        // Unlike the row status, this count also includes partly paid instalments that are past
        // due.
        var overdue = reservation.Payments.Count(payment => payment.AmountReceivedEgp < payment.AmountDueEgp && payment.DueAtUtc.Date < DateTime.UtcNow.Date);
        // With no rows, the text tells whether the schedule is still waiting for a contract
        // signature or only has to be generated.
        PaymentSummaryText.Text = items.Count == 0
            ? reservation.ContractSignedAtUtc is null
                ? UiTranslator.Text("Nach Vertragsunterschrift kann der Zahlungsplan erzeugt werden")
                : UiTranslator.Text("Noch kein Zahlungsplan erzeugt")
            : $"{UiTranslator.Text("Eingegangen")}: {received:N0} EGP · {UiTranslator.Text("Offen")}: {outstanding:N0} EGP" +
              (overdue > 0 ? $" · {UiTranslator.Text("Überfällig")}: {overdue}" : string.Empty);
    }

    private async void GeneratePaymentSchedule_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the role rule from LoadAsync, so the schedule cannot be created when the button
        // was shown by mistake.
        if (_companyType != CompanyType.Developer || _role is not (UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee))
        {
            return;
        }

        // Clears entities left tracked by earlier operations so SaveChanges writes only the new
        // payments and history entry.
        _database.ChangeTracker.Clear();
        // Reloads the reservation, because the loaded view may be stale; another user could have
        // signed or created a schedule meanwhile.
        var reservation = await _database.PropertyReservations
            .AsNoTracking()
            .Include(item => item.Payments)
            .SingleOrDefaultAsync(item => item.Id == _reservationId);
        if (reservation is null || reservation.ContractSignedAtUtc is null || reservation.Payments.Count > 0)
        {
            MessageBox.Show(UiTranslator.Text("Der Zahlungsplan kann einmal nach der Vertragsunterschrift erzeugt werden."), UiTranslator.Text("Käufer-Zahlungen"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(UiTranslator.Text("Soll der Zahlungsplan aus den vereinbarten Konditionen erzeugt werden?"),
                UiTranslator.Text("Zahlungsplan erzeugen"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The new payments are added directly to the ReservationPayments set; the reservation
        // itself stays untracked and is not updated.
        var payments = CreatePaymentSchedule(reservation);
        _database.ReservationPayments.AddRange(payments);
        AddHistory(reservation.Id, "PaymentScheduleCreated", "Der Zahlungsplan für den Käufer wurde erzeugt.");
        try
        {
            await _database.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            _database.ChangeTracker.Clear();
            MessageBox.Show(UiTranslator.Text("Die Buchungsakte wurde zwischenzeitlich geändert. Bitte versuchen Sie es erneut."), UiTranslator.Text("Käufer-Zahlungen"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        await LoadAsync();
    }

    /// <summary>
    /// Adds a received amount to the selected payment, capped at its due amount, and records the
    /// receipt in the history.
    /// </summary>
    private async void RecordPayment_Click(object sender, RoutedEventArgs e)
    {
        if (_companyType != CompanyType.Developer || _role is not (UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee))
        {
            return;
        }

        if (PaymentsGrid.SelectedItem is not PaymentListItem selected)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst eine fällige Zahlung auswählen."), UiTranslator.Text("Zahlung erfassen"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The outstanding amount comes from the grid row, so a stale row could differ from the
        // database; the cap at the due amount below keeps the stored total within range.
        if (selected.OutstandingAmount <= 0)
        {
            MessageBox.Show(UiTranslator.Text("Diese Zahlung ist bereits vollständig bezahlt."), UiTranslator.Text("Zahlung erfassen"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The dialog gets the row label and the outstanding amount.
        var dialog = new PaymentReceiptWindow(
            $"{selected.Number}. {selected.Type}",
            selected.OutstandingAmount)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _database.ChangeTracker.Clear();
        // Loaded tracked this time, so changing its properties marks it as modified for
        // SaveChangesAsync.
        var payment = await _database.ReservationPayments.SingleAsync(item => item.Id == selected.Id);
        // Example: 30,000 of 50,000 received plus 25,000 entered stores 50,000, not 55,000.
        payment.AmountReceivedEgp = Math.Min(payment.AmountDueEgp, payment.AmountReceivedEgp + dialog.Amount);
        // The receipt date is kept only once the payment is complete; a partial payment leaves
        // ReceivedAtUtc null. The chosen date is treated as local midnight and converted to UTC.
        payment.ReceivedAtUtc = payment.AmountReceivedEgp >= payment.AmountDueEgp
            ? DateTime.SpecifyKind(dialog.ReceivedDate.Date, DateTimeKind.Local).ToUniversalTime()
            : null;
        if (!string.IsNullOrWhiteSpace(dialog.PaymentNotes))
        {
            // New notes are appended to existing ones with a middle-dot separator instead of
            // replacing them.
            payment.Notes = string.IsNullOrWhiteSpace(payment.Notes)
                ? dialog.PaymentNotes
                : $"{payment.Notes} · {dialog.PaymentNotes}";
        }
        payment.UpdatedAtUtc = DateTime.UtcNow;
        AddHistory(_reservationId, "BuyerPaymentReceived", $"{dialog.Amount:N0} EGP · {selected.Type}");
        try
        {
            await _database.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            _database.ChangeTracker.Clear();
            MessageBox.Show(UiTranslator.Text("Die Zahlung wurde zwischenzeitlich geändert. Bitte prüfen Sie den aktuellen Stand."), UiTranslator.Text("Zahlung erfassen"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        await LoadAsync();
    }

    /// <summary>
    /// Turns the agreed terms into payment rows, all dated from the contract signature date. Rows
    /// get sequence numbers from 1 in the order they are added. Amounts are rounded to two
    /// decimals, and the last instalment takes the rounding remainder so the rows add up exactly to
    /// the rounded price.
    /// </summary>
    private static List<ReservationPayment> CreatePaymentSchedule(PropertyReservation reservation)
    {
        var payments = new List<ReservationPayment>();
        // Callers must ensure the contract is signed; the null-forgiving Value throws otherwise.
        var startDate = reservation.ContractSignedAtUtc!.Value.Date;
        // Unlike the preview in ApplyPaymentPlan, a zero or negative interval is treated as one
        // month here.
        var interval = Math.Max(1, reservation.InstallmentIntervalMonths ?? 1);
        var totalAmount = decimal.Round(reservation.AgreedPriceEgp, 2);
        // Example: 1,000,000 EGP with 10 % gives a down payment of 100,000 EGP due on the
        // signature date.
        var downPayment = decimal.Round(totalAmount * (reservation.DownPaymentPercent ?? 0) / 100, 2);
        var sequence = 1;
        if (downPayment > 0)
        {
            payments.Add(CreatePayment(reservation.Id, sequence++, ReservationPaymentType.DownPayment, startDate, downPayment));
        }

        var remaining = totalAmount - downPayment;
        var installmentPeriodMonths = reservation.InstallmentPeriodMonths ?? 0;
        if (remaining > 0 && installmentPeriodMonths > 0)
        {
            // Instalments are rounded up, so 10 months at a 3-month interval gives ceil(3.33) = 4
            // instalments.
            var installmentCount = Math.Max(1, (int)Math.Ceiling(installmentPeriodMonths / (decimal)interval));
            var baseAmount = decimal.Round(remaining / installmentCount, 2);
            var allocated = 0m;
            for (var index = 0; index < installmentCount; index++)
            {
                // Example: 1,000 EGP over 3 instalments gives 333.33, 333.33 and then 1,000 -
                // 666.66 = 333.34.
                var amount = index == installmentCount - 1 ? remaining - allocated : baseAmount;
                allocated += amount;
                payments.Add(CreatePayment(
                    reservation.Id,
                    sequence++,
                    ReservationPaymentType.Installment,
                    startDate.AddMonths(interval * (index + 1)),
                    amount));
            }
        }
        else if (remaining > 0)
        {
            payments.Add(CreatePayment(reservation.Id, sequence, downPayment > 0 ? ReservationPaymentType.FinalPayment : ReservationPaymentType.Other, startDate, remaining));
        }

        return payments;
    }

    private static ReservationPayment CreatePayment(Guid reservationId, int sequence, ReservationPaymentType type, DateTime dueAtUtc, decimal amount)
        => new()
        {
            PropertyReservationId = reservationId,
            SequenceNumber = sequence,
            Type = type,
            DueAtUtc = dueAtUtc,
            AmountDueEgp = amount,
            AmountReceivedEgp = 0,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        };
    /// <summary>
    /// Sets the three document badges. The contract badge counts as present when a contract file
    /// exists or the reservation records a signature, even without an uploaded file.
    /// </summary>
    private void ApplyDocumentStatus(CustomerProfile customer, PropertyReservation reservation)
    {
        var hasPassport = customer.Files.Any(item => item.Category == CustomerFileCategory.PassportCopy);
        var hasAddress = !string.IsNullOrWhiteSpace(customer.CurrentAddress);
        var hasContract = customer.Files.Any(item => item.Category == CustomerFileCategory.Contract) || reservation.ContractSignedAtUtc is not null;
        SetDocumentBadge(PassportBadge, PassportText, hasPassport, hasPassport ? "Passkopie vorhanden" : "Passkopie fehlt");
        SetDocumentBadge(AddressBadge, AddressText, hasAddress, hasAddress ? "Aktuelle Adresse angegeben" : "Aktuelle Adresse fehlt");
        SetDocumentBadge(ContractBadge, ContractDocumentText, hasContract, hasContract ? "Vertrag vorhanden" : "Vertrag fehlt");
    }

    /// <summary>
    /// Uses one colour pair for available and another for missing, and translates the label through
    /// UiTranslator.
    /// </summary>
    private static void SetDocumentBadge(Border badge, TextBlock text, bool available, string label)
    {
        badge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(available ? "#DCFCE7" : "#FEF3C7"));
        text.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(available ? "#15803D" : "#B45309"));
        text.Text = UiTranslator.Text(label);
    }

    /// <summary>
    /// The commission status checks its conditions in this order, so it reports the furthest stage
    /// reached: agent paid out, then brokerage commission received, then contract signed, else not
    /// yet earned.
    /// </summary>
    private void ApplyCommissions(PropertyReservation reservation)
    {
        OfficeCommissionText.Text = $"{reservation.BrokerageCommissionEgp:N0} EGP";
        AgentCommissionText.Text = $"{reservation.AgentCommissionEgp:N0} EGP";
        CommissionStatusText.Text = UiTranslator.Text(reservation.AgentCommissionPaidAtUtc is not null
            ? "Ausgezahlt"
            : reservation.BrokerageCommissionReceivedAtUtc is not null
                ? "Agentenprovision auszahlbar"
                : reservation.ContractSignedAtUtc is not null
                    ? "Verdient – Zahlung ausstehend"
                    : "Noch nicht verdient");
    }

    /// <summary>
    /// Combines the stored history entries with fallback entries built from the reservation's own
    /// timestamps. A fallback is added only when no stored entry carries the same event code, and
    /// the result is sorted by the raw UTC time.
    /// </summary>
    private List<HistoryListItem> BuildHistory(PropertyReservation reservation)
    {
        var items = reservation.History
            .Select(item => new HistoryListItem(
                item.OccurredAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                EventLabel(item.EventCode),
                UiTranslator.Text(item.Details),
                item.ChangedByUserAccount?.DisplayName ?? UiTranslator.Text("System"),
                item.OccurredAtUtc,
                item.EventCode))
            .ToList();

        // The start entry is named after the hold or the request depending on the current status.
        AddFallback(items, reservation.StartsAtUtc, reservation.Status == ReservationStatus.Held ? "HoldCreated" : "ReservationRequested");
        if (reservation.ContractSignedAtUtc is not null)
        {
            AddFallback(items, reservation.ContractSignedAtUtc.Value, "ContractSigned");
        }

        if (reservation.BrokerageCommissionReceivedAtUtc is not null)
        {
            AddFallback(items, reservation.BrokerageCommissionReceivedAtUtc.Value, "CommissionReceived");
        }

        if (reservation.AgentCommissionPaidAtUtc is not null)
        {
            AddFallback(items, reservation.AgentCommissionPaidAtUtc.Value, "AgentCommissionPaid");
        }

        if (reservation.Status is ReservationStatus.Rejected or ReservationStatus.Cancelled or ReservationStatus.Expired)
        {
            // The status name doubles as the event code, e.g. Rejected, which EventLabel maps to
            // the rejection label.
            AddFallback(items, reservation.UpdatedAtUtc, reservation.Status.ToString());
        }

        return items.OrderBy(item => item.SortDate).ToList();
    }

    /// <summary>
    /// Skips the entry when one with this event code already exists, so stored history takes
    /// precedence over derived timestamps.
    /// </summary>
    private static void AddFallback(List<HistoryListItem> items, DateTime occurredAtUtc, string eventCode)
    {
        if (items.Any(item => item.EventCode == eventCode))
        {
            return;
        }

        items.Add(new HistoryListItem(
            occurredAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            EventLabel(eventCode),
            string.Empty,
            UiTranslator.Text("System"),
            occurredAtUtc,
            eventCode));
    }

    /// <summary>
    /// Read-only mode is requested for agents by passing true when the role is Agent.
    /// </summary>
    private void OpenCustomerDocuments_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomerFilesWindow(_database, _companyId, _customerId, _role == UserRole.Agent)
        {
            Owner = this
        };
        window.ShowDialog();
        // Reloads without awaiting after the modal dialog closes, so badges and the contract path
        // reflect files changed there.
        _ = LoadAsync();
    }

    private void OpenPropertyDocuments_Click(object sender, RoutedEventArgs e)
    {
        var window = new PropertyFilesWindow(_database, _propertyUnitId, true, _serverClient)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Writes a Word contract draft for a confirmed or completed reservation, using the developer's
    /// approved template when its file exists and the built-in layout otherwise. It records a
    /// history entry and offers to open the file.
    /// </summary>
    private async void GenerateContract_Click(object sender, RoutedEventArgs e)
    {
        // Returns null when access is denied or related data is missing; that case exits silently.
        var referenceBeforeCreation = await LoadContractReservationAsync();
        if (referenceBeforeCreation?.PropertyUnit?.RealEstateProject is null ||
            referenceBeforeCreation.CustomerProfile is null)
        {
            return;
        }

        if (referenceBeforeCreation.Status is not (ReservationStatus.Confirmed or ReservationStatus.Completed))
        {
            MessageBox.Show(UiTranslator.Text("Eine Vertragsvorlage kann erst nach Bestätigung der Reservierung erstellt werden."), UiTranslator.Text("Vertragsvorlage"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = UiTranslator.Text("Vertragsvorlage speichern"),
            Filter = "Word-Dokument (*.docx)|*.docx",
            DefaultExt = ".docx",
            AddExtension = true,
            FileName = $"Syvania-Vertragsentwurf-{SafeFilePart(referenceBeforeCreation.ReferenceCode)}.docx"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var unit = referenceBeforeCreation.PropertyUnit;
        var project = unit.RealEstateProject!;
        var customer = referenceBeforeCreation.CustomerProfile!;
        // Without a contract reference, a placeholder text is used as the number.
        var contractNumber = string.IsNullOrWhiteSpace(referenceBeforeCreation.ContractReference)
            ? UiTranslator.Text("Wird vom Bauträger ergänzt")
            : referenceBeforeCreation.ContractReference;

        var contractData = new ContractTemplateData(
            contractNumber,
            referenceBeforeCreation.ReferenceCode,
            Value(project.DeveloperName),
            customer.FullName,
            Value(customer.CurrentAddress),
            Value(customer.Email),
            Value(customer.Phone),
            project.Name,
            unit.UnitNumber,
            string.Join(", ", new[] { project.City, project.District, project.Address }.Where(item => !string.IsNullOrWhiteSpace(item))),
            PropertyTypeLabel(unit.PropertyType),
            $"{PropertyAreaText.Summary(unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, MainWindow.CurrentLanguageCode)} · {FloorLabel(unit.Floor)}",
            $"{referenceBeforeCreation.AgreedPriceEgp:N0} EGP",
            ContractPaymentPlanText(referenceBeforeCreation),
            unit.HandoverDate?.ToString("MM.yyyy") ?? "–",
            Value(referenceBeforeCreation.BrokerageCompany?.Name),
            Value(referenceBeforeCreation.RequestedByUserAccount?.DisplayName),
            DateTime.Now.ToString("dd.MM.yyyy"),
            string.IsNullOrWhiteSpace(customer.PreferredLanguageCode) ? "en" : customer.PreferredLanguageCode);

        var template = await FindActiveContractTemplateAsync(project.OwnerCompanyId, project.Country);
        var templatePath = template is null ? null : ApplicationPaths.ResolveStoredFilePath(template.StoredFilePath);
        // A template whose file is missing on disk falls back to the built-in layout.
        if (!string.IsNullOrWhiteSpace(templatePath) && File.Exists(templatePath))
        {
            WordContractTemplateService.CreateFromTemplate(templatePath, dialog.FileName, contractData,
                template!.LegalLanguageCode == "ar" || template.LegalLanguageCode == "ar-EG");
        }
        else
        {
            WordContractTemplateService.Create(dialog.FileName, contractData);
        }
        // Clears the tracker so only the new history entry is saved.
        _database.ChangeTracker.Clear();
        // Details mention the template by name and version; with no template found they name the
        // standard layout.
        AddHistory(_reservationId, "ContractDraftCreated", template is null
            ? "Eine bearbeitbare Syvania-Standardvorlage wurde erstellt."
            : $"Vertragsvorlage {template.Name}, Version {template.VersionLabel}, wurde erstellt.");
        await _database.SaveChangesAsync();
        await LoadAsync();
        if (MessageBox.Show(UiTranslator.Text("Die Word-Vertragsvorlage wurde erstellt. Jetzt öffnen?"), UiTranslator.Text("Vertragsvorlage"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            OpenFile(dialog.FileName);
        }
    }

    /// <summary>
    /// Copies a chosen Word or PDF file into the customer's storage folder and registers it as a
    /// contract file. It then records the import in the history and reloads, which makes it the
    /// latest contract.
    /// </summary>
    private async void ImportContract_Click(object sender, RoutedEventArgs e)
    {
        var reservation = await LoadContractReservationAsync();
        // The status check repeats the button rule, in case the reservation changed after the
        // window was loaded.
        if (reservation?.CustomerProfile is null || reservation.Status is not (ReservationStatus.Confirmed or ReservationStatus.Completed))
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = UiTranslator.Text("Bearbeiteten Vertrag auswählen"),
            Filter = "Vertragsdokumente|*.docx;*.doc;*.pdf|Word-Dokumente|*.docx;*.doc|PDF-Dokumente|*.pdf",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Files go under Customers/<customer id without hyphens> inside the application files
        // folder.
        var folder = Path.Combine(ApplicationPaths.FilesFolder, "Customers", reservation.CustomerProfileId.ToString("N"));
        Directory.CreateDirectory(folder);
        var sourcePath = new FileInfo(dialog.FileName);
        // A new GUID name keeps each copy unique, so the copy never overwrites an existing file;
        // the original name is kept in the database row.
        var storedPath = Path.Combine(folder, $"{Guid.NewGuid():N}{sourcePath.Extension.ToLowerInvariant()}");
        // The overwrite flag is false, so a name collision would throw instead of replacing a
        // file.
        File.Copy(sourcePath.FullName, storedPath, false);
        _database.ChangeTracker.Clear();
        _database.CustomerFiles.Add(new CustomerFile
        {
            CustomerProfileId = reservation.CustomerProfileId,
            Category = CustomerFileCategory.Contract,
            OriginalFileName = sourcePath.Name,
            StoredFilePath = storedPath,
            ContentType = ContractContentType(sourcePath.Extension),
            FileSizeBytes = sourcePath.Length
        });
        AddHistory(reservation.Id, "ContractDocumentImported", sourcePath.Name);
        await _database.SaveChangesAsync();
        await LoadAsync();
        MessageBox.Show(UiTranslator.Text("Der Vertrag wurde in der Verkaufsakte hinterlegt."), UiTranslator.Text("Vertrag importieren"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenContract_Click(object sender, RoutedEventArgs e)
    {
        // Checks the disk as well, because the stored path can outlive the file.
        if (string.IsNullOrWhiteSpace(_latestContractPath) || !File.Exists(_latestContractPath))
        {
            MessageBox.Show(UiTranslator.Text("Die gespeicherte Vertragsdatei wurde nicht gefunden."), UiTranslator.Text("Datei fehlt"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        OpenFile(_latestContractPath);
    }

    /// <summary>
    /// Loads what the contract actions need and applies the same existence and access checks as
    /// LoadAsync, returning null when they fail.
    /// </summary>
    private async Task<PropertyReservation?> LoadContractReservationAsync()
    {
        var reservation = await _database.PropertyReservations
            .AsNoTracking()
            .Include(item => item.BrokerageCompany)
            .Include(item => item.CustomerProfile)
            .Include(item => item.RequestedByUserAccount)
            .Include(item => item.PropertyUnit!)
                .ThenInclude(unit => unit.RealEstateProject)
            .SingleOrDefaultAsync(item => item.Id == _reservationId);
        return reservation?.PropertyUnit?.RealEstateProject is not null && reservation.CustomerProfile is not null && CanView(reservation) ? reservation : null;
    }

    /// <summary>
    /// Finds the developer's active, approved template for the project's country. A match on the
    /// country code is preferred over a match on the stored country name (compared in lower case),
    /// and the newest update wins within each group. Without a developer company id there is no
    /// template.
    /// </summary>
    private async Task<ContractTemplate?> FindActiveContractTemplateAsync(Guid? developerCompanyId, string country)
    {
        if (developerCompanyId is null) return null;
        var countryCode = CountryCode(country);
        return await _database.ContractTemplates.AsNoTracking()
            .Where(template => template.CompanyId == developerCompanyId.Value && template.IsActive && template.Status == ContractTemplateStatus.Approved)
            .OrderByDescending(template => template.CountryCode == countryCode)
            .ThenByDescending(template => template.UpdatedAtUtc)
            .FirstOrDefaultAsync(template => template.CountryCode == countryCode || template.CountryName.ToLower() == country.ToLower());
    }

    /// <summary>
    /// Maps English or German country names to two-letter codes; other input is trimmed and
    /// upper-cased as it is, e.g. "eg" gives "EG".
    /// </summary>
    private static string CountryCode(string country) => country.Trim().ToLowerInvariant() switch
    {
        "egypt" or "ägypten" => "EG",
        "united arab emirates" or "vereinigte arabische emirate" or "uae" => "AE",
        "saudi arabia" or "saudi-arabien" => "SA",
        "cyprus" or "zypern" => "CY",
        _ => country.Trim().ToUpperInvariant()
    };

    /// <summary>
    /// Only queues the entry; the caller's SaveChangesAsync writes it together with the other
    /// changes.
    /// </summary>
    private void AddHistory(Guid reservationId, string eventCode, string details)
    {
        var now = DateTime.UtcNow;
        _database.ReservationHistoryEntries.Add(new ReservationHistoryEntry
        {
            PropertyReservationId = reservationId,
            ChangedByUserAccountId = AppSession.UserId == Guid.Empty ? null : AppSession.UserId,
            EventCode = eventCode,
            OccurredAtUtc = now,
            Details = details,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });
    }

    /// <summary>
    /// Summarises the agreed terms as one line for the contract, joined with middle dots. Example:
    /// 10 % down, 24 months, 3-month interval gives the down payment, then "24 Monate" with the
    /// quarterly label; with no terms set it uses the individual-agreement text.
    /// </summary>
    private static string ContractPaymentPlanText(PropertyReservation reservation)
    {
        var items = new List<string>();
        if (reservation.DownPaymentPercent is { } downPayment)
        {
            items.Add($"{UiTranslator.Text("Anzahlung")}: {downPayment:0.#} %");
        }

        if (reservation.InstallmentPeriodMonths is { } term)
        {
            var interval = reservation.InstallmentIntervalMonths ?? 1;
            items.Add($"{term} {UiTranslator.Text("Monate")} · {IntervalLabel(interval)}");
        }
        if (reservation.CashDiscountPercent is { } discount)
        {
            items.Add($"{UiTranslator.Text("Barzahlungsrabatt")}: {discount:0.#} %");
        }

        return items.Count == 0 ? UiTranslator.Text("Individuelle Vereinbarung") : string.Join(" · ", items);
    }

    /// <summary>
    /// Replaces each character Windows rejects in file names with a hyphen, e.g. "RES/01" becomes
    /// "RES-01". A blank result falls back to a fixed name.
    /// </summary>
    private static string SafeFilePart(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '-');
        }

        return string.IsNullOrWhiteSpace(value) ? "Entwurf" : value;
    }

    /// <summary>
    /// The extension is lower-cased first, so ".PDF" and ".pdf" both map to the PDF type; unknown
    /// extensions get the generic binary type.
    /// </summary>
    private static string ContractContentType(string extension)
        => extension.ToLowerInvariant() switch
        {
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };

    /// <summary>
    /// UseShellExecute lets the operating system open the file with its associated application.
    /// </summary>
    private static void OpenFile(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    private void ApplyStatusColors(ReservationStatus status)
    {
        // Statuses not listed here, such as Rejected, Cancelled and Expired, share the last colour
        // pair.
        var (background, foreground) = status switch
        {
            ReservationStatus.Completed => ("#DCFCE7", "#15803D"),
            ReservationStatus.Confirmed => ("#DBEAFE", "#1D4ED8"),
            ReservationStatus.Held => ("#FEF3C7", "#B45309"),
            ReservationStatus.Requested => ("#F3E8FF", "#7E22CE"),
            _ => ("#FEE2E2", "#B91C1C")
        };

        StatusBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(background));
        StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(foreground));
    }

    /// <summary>
    /// Blank or null values show as a dash so empty fields are visibly empty.
    /// </summary>
    private static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? "–" : value;

    private static string StatusLabel(ReservationStatus status)
        => UiTranslator.Text(status switch
        {
            ReservationStatus.Requested => "Angefragt",
            ReservationStatus.Confirmed => "Bestätigt",
            ReservationStatus.Rejected => "Abgelehnt",
            ReservationStatus.Cancelled => "Storniert",
            ReservationStatus.Expired => "Abgelaufen",
            ReservationStatus.Completed => "Abgeschlossen",
            ReservationStatus.Held => "Gehalten",
            _ => status.ToString()
        });

    /// <summary>
    /// Unknown event codes are shown and translated as they are.
    /// </summary>
    private static string EventLabel(string eventCode)
        => UiTranslator.Text(eventCode switch
        {
            "HoldCreated" => "Immobilie gehalten",
            "ReservationRequested" => "Reservierung angefragt",
            "Confirmed" => "Reservierung bestätigt",
            "Extended" => "Frist verlängert",
            "Rejected" => "Reservierung abgelehnt",
            "Cancelled" => "Reservierung storniert",
            "Expired" => "Frist abgelaufen",
            "ContractSigned" => "Vertrag unterschrieben",
            "ContractDraftCreated" => "Vertragsvorlage erstellt",
            "ContractDocumentImported" => "Vertragsdokument importiert",
            "PaymentScheduleCreated" => "Zahlungsplan erzeugt",
            "BuyerPaymentReceived" => "Käuferzahlung eingegangen",
            "CommissionReceived" => "Maklerprovision eingegangen",
            "AgentCommissionPaid" => "Agentenprovision ausgezahlt",
            _ => eventCode
        });

    private static string PaymentTypeLabel(ReservationPaymentType type)
        => UiTranslator.Text(type switch
        {
            ReservationPaymentType.DownPayment => "Anzahlung",
            ReservationPaymentType.Installment => "Rate",
            ReservationPaymentType.FinalPayment => "Schlusszahlung",
            _ => "Sonstige Zahlung"
        });

    private static string PropertyTypeLabel(PropertyType type)
        => UiTranslator.Text(type switch
        {
            PropertyType.Studio => "Studio",
            PropertyType.Apartment => "Wohnung",
            PropertyType.Penthouse => "Penthouse",
            PropertyType.Duplex => "Duplex",
            PropertyType.Townhouse => "Reihenhaus",
            PropertyType.Villa => "Villa",
            PropertyType.Chalet => "Chalet",
            PropertyType.CommercialUnit => "Gewerbeeinheit",
            PropertyType.Land => "Grundstück",
            _ => type.ToString()
        });

    /// <summary>
    /// Example: 0 shows the ground-floor label, 3 shows "3." followed by the floor label.
    /// </summary>
    private static string FloorLabel(int? floor)
        => floor switch
        {
            null => "–",
            0 => UiTranslator.Text("Erdgeschoss"),
            _ => $"{floor}. {UiTranslator.Text("Stockwerk")}"
        };

    /// <summary>
    /// Common intervals get their own word; any other, e.g. 2, shows "alle 2 Monate".
    /// </summary>
    private static string IntervalLabel(int interval)
        => interval switch
        {
            1 => UiTranslator.Text("monatlich"),
            3 => UiTranslator.Text("vierteljährlich"),
            6 => UiTranslator.Text("halbjährlich"),
            12 => UiTranslator.Text("jährlich"),
            _ => $"{UiTranslator.Text("alle")} {interval} {UiTranslator.Text("Monate")}"
        };

    /// <summary>
    /// Date is display text, so the raw SortDate is kept for ordering and EventCode for the
    /// duplicate check in AddFallback.
    /// </summary>
    private sealed record HistoryListItem(
        string Date,
        string Event,
        string Details,
        string User,
        DateTime SortDate,
        string EventCode = "");

    /// <summary>
    /// Row for the payments grid; Id finds the payment to update, and OutstandingAmount is kept as
    /// a number for the recording checks.
    /// </summary>
    private sealed record PaymentListItem(
        Guid Id,
        int Number,
        string Type,
        string DueDate,
        string DueAmount,
        string ReceivedAmount,
        string Status,
        decimal OutstandingAmount);
}
