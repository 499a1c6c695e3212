/*
 * Shows the completed sales of one brokerage company as commission rows. Signed developer
 * reservations and completed resale interests feed one list, which can be filtered by agent, date
 * range and payment status, totalled and exported as CSV. LoadAsync queries both sources, builds
 * _allItems, rebuilds the agent filter while keeping the previous choice, then calls ApplyFilter.
 * ApplyFilter derives _visibleItems and the totals, and the export reads _visibleItems. The two
 * mark handlers stamp the chosen record, save, and call LoadAsync again so the grid shows the
 * stored state. Resale amounts are converted to EGP only for the totals; their text columns keep
 * the offer currency.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Text;
using System.Windows;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Client.Security;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class CommissionOverviewWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _brokerageCompanyId;
    /// <summary>
    /// Every loaded row, newest contract date first; ApplyFilter always starts from this list.
    /// </summary>
    private List<CommissionListItem> _allItems = [];
    /// <summary>
    /// The filtered rows currently bound to the grid; export and totals use exactly these.
    /// </summary>
    private List<CommissionListItem> _visibleItems = [];

    public CommissionOverviewWindow(ImmobilienDbContext database, Guid brokerageCompanyId)
    {
        _database = database;
        _brokerageCompanyId = brokerageCompanyId;
        InitializeComponent();
        // Loading is deferred to Loaded because LoadAsync reads and sets the filter controls
        // created by InitializeComponent.
        Loaded += LoadWindow;
    }

    private async void LoadWindow(object? sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A reservation counts as a sale only once its contract is signed; rows are read untracked
        // because the mark handlers fetch their own tracked copy by Id.
        var reservations = await _database.PropertyReservations
            .AsNoTracking()
            .Include(item => item.RequestedByUserAccount)
            .Include(item => item.CustomerProfile)
            .Include(item => item.PropertyUnit)
            .ThenInclude(unit => unit!.RealEstateProject)
            .Where(item => item.BrokerageCompanyId == _brokerageCompanyId && item.ContractSignedAtUtc != null)
            .ToListAsync();

        // A resale counts only when it is completed and has a final price, so FinalSalePrice is
        // non-null for every row here.
        var resaleInterests = await _database.ResaleOfferInterests
            .AsNoTracking()
            .Include(item => item.CreatedByUserAccount)
            .Include(item => item.CustomerProfile)
            .Include(item => item.PropertyResaleOffer)
            .ThenInclude(offer => offer!.PropertyUnit)
            .ThenInclude(unit => unit!.RealEstateProject)
            .Where(item => item.BrokerageCompanyId == _brokerageCompanyId
                           && item.CompletedAtUtc != null
                           && item.FinalSalePrice != null)
            .ToListAsync();
        var egpFactors = await LoadEgpFactorsAsync();

        var commercialItems = new List<CommissionListItem>();

        // Reservation amounts are already in EGP, so the same values feed both the formatted
        // columns and the totals; false marks the row as a reservation, which the mark handlers
        // use to pick the table.
        commercialItems.AddRange(reservations.Select(item => new CommissionListItem(
            item.Id,
            false,
            item.RequestedByUserAccountId,
            UiTranslator.Text("Bauträgerverkauf"),
            item.RequestedByUserAccount?.DisplayName ?? "–",
            item.CustomerProfile?.FullName ?? "–",
            item.PropertyUnit?.RealEstateProject?.Name ?? "–",
            item.PropertyUnit?.UnitNumber ?? "–",
            item.ContractSignedAtUtc!.Value,
            item.ContractSignedAtUtc!.Value.ToLocalTime().ToString("dd.MM.yyyy"),
            $"{item.AgreedPriceEgp:N0} EGP",
            $"{item.BrokerageCommissionEgp:N0} EGP",
            $"{item.AgentCommissionEgp:N0} EGP",
            PaymentStatus(item.BrokerageCommissionReceivedAtUtc != null, item.AgentCommissionPaidAtUtc != null),
            item.AgreedPriceEgp,
            item.BrokerageCommissionEgp,
            item.AgentCommissionEgp,
            item.BrokerageCommissionReceivedAtUtc != null,
            item.AgentCommissionPaidAtUtc != null)));

        foreach (var interest in resaleInterests)
        {
            var offer = interest.PropertyResaleOffer;
            var currency = offer?.CurrencyCode ?? "EGP";
            // Multiplier into EGP for this currency; a currency with no stored rate gets 0, so its
            // amounts add nothing to the totals.
            var factor = egpFactors.GetValueOrDefault(currency);
            var price = interest.FinalSalePrice ?? 0;
            // Percentage commission is a share of the final price, e.g. price 2,000,000 at value
            // 2.5 gives 50,000; otherwise the value is a fixed amount. Without an offer it is 0.
            var brokerageCommission = offer == null
                ? 0
                : offer.BrokerageCommissionType == Core.Enums.AdjustmentType.Percentage
                    ? price * offer.BrokerageCommissionValue / 100
                    : offer.BrokerageCommissionValue;
            // An amount stored on the interest takes precedence over the value derived from the
            // offer.
            var brokerageAmount = interest.BrokerageCommissionAmount ?? brokerageCommission;
            // Without a stored agent amount, the agent gets AgentSharePercent of the office
            // commission, e.g. 50,000 at 40 gives 20,000.
            var agentAmount = interest.AgentCommissionAmount
                              ?? brokerageAmount * (offer?.AgentSharePercent ?? 0) / 100;
            commercialItems.Add(new CommissionListItem(
                interest.Id,
                true,
                interest.CreatedByUserAccountId,
                UiTranslator.Text("Weiterverkauf"),
                interest.CreatedByUserAccount?.DisplayName ?? "–",
                interest.CustomerProfile?.FullName ?? "–",
                offer?.PropertyUnit?.RealEstateProject?.Name ?? "–",
                offer?.PropertyUnit?.UnitNumber ?? "–",
                interest.CompletedAtUtc!.Value,
                interest.CompletedAtUtc!.Value.ToLocalTime().ToString("dd.MM.yyyy"),
                $"{price:N0} {currency}",
                $"{brokerageAmount:N0} {currency}",
                $"{agentAmount:N0} {currency}",
                PaymentStatus(interest.BrokerageCommissionReceivedAtUtc != null, interest.AgentCommissionPaidAtUtc != null),
                price * factor,
                brokerageAmount * factor,
                agentAmount * factor,
                interest.BrokerageCommissionReceivedAtUtc != null,
                interest.AgentCommissionPaidAtUtc != null));
        }

        _allItems = commercialItems.OrderByDescending(item => item.SortDate).ToList();
        // Read before ItemsSource is replaced, so a reload after marking a row keeps the chosen
        // agent.
        var previousAgent = (AgentFilterComboBox.SelectedItem as AgentFilterOption)?.AgentId;
        // One option per agent id and display name, ordered by name.
        var agents = _allItems
            .GroupBy(item => new { item.AgentId, item.Agent })
            .OrderBy(group => group.Key.Agent)
            .Select(group => new AgentFilterOption(group.Key.AgentId, group.Key.Agent))
            .ToList();
        agents.Insert(0, new AgentFilterOption(null, UiTranslator.Text("Alle Agents")));
        AgentFilterComboBox.ItemsSource = agents;
        // Falls back to the "all agents" entry when the previous agent no longer has any rows.
        AgentFilterComboBox.SelectedItem = agents.FirstOrDefault(item => item.AgentId == previousAgent) ?? agents[0];
        ApplyFilter();
    }

    private async Task<Dictionary<string, decimal>> LoadEgpFactorsAsync()
    {
        // Rates are ordered newest first, so the first row seen per quote currency is the latest
        // one.
        var latestRates = await _database.CurrencyExchangeRates
            .AsNoTracking()
            .Where(rate => rate.BaseCurrencyCode == "EGP")
            .OrderByDescending(rate => rate.RetrievedAtUtc)
            .ToListAsync();
        // Maps a currency code to EGP per unit, case-insensitively. EGP is seeded with 1, and the
        // ContainsKey check keeps that seed and every first, newest rate from being overwritten.
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase) { ["EGP"] = 1m };
        foreach (var rate in latestRates)
        {
            if (!result.ContainsKey(rate.QuoteCurrencyCode))
                result[rate.QuoteCurrencyCode] = rate.BaseUnitsPerQuoteUnit;
        }
        return result;
    }

    private void Filter_Changed(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    /// <summary>
    /// Filters are applied in sequence: agent, then from date, then to date, then payment status.
    /// The summary texts are then recomputed from the result.
    /// </summary>
    private void ApplyFilter()
    {
        var agentId = (AgentFilterComboBox.SelectedItem as AgentFilterOption)?.AgentId;
        IEnumerable<CommissionListItem> filtered = agentId == null
            ? _allItems
            : _allItems.Where(item => item.AgentId == agentId.Value).ToList();

        // Dates compare by local calendar day and both bounds are inclusive, e.g. From 1 March and
        // To 31 March keep a contract signed at 23:00 local time on 31 March.
        if (FromDatePicker.SelectedDate is { } from)
        {
            var fromDate = from.Date;
            filtered = filtered.Where(item => item.SortDate.ToLocalTime().Date >= fromDate);
        }

        if (ToDatePicker.SelectedDate is { } to)
        {
            var toDate = to.Date;
            filtered = filtered.Where(item => item.SortDate.ToLocalTime().Date <= toDate);
        }

        // With no status option selected, or with All, the rows pass unchanged. Payable means
        // received but not yet paid, matching PaymentStatus.
        if (StatusFilterComboBox.SelectedItem is StatusFilterOption { Value: var statusFilter })
            filtered = statusFilter switch
            {
                CommissionStatusFilter.AwaitingReceipt => filtered.Where(item => !item.IsReceived),
                CommissionStatusFilter.Payable => filtered.Where(item => item.IsReceived && !item.IsPaid),
                CommissionStatusFilter.Paid => filtered.Where(item => item.IsPaid),
                _ => filtered
            };

        // Materialized once so the grid, the counts and a later export all see the same rows.
        _visibleItems = filtered.ToList();
        CommissionGrid.ItemsSource = _visibleItems;
        SalesCountText.Text = _visibleItems.Count.ToString("N0");
        // Totals use the EGP-converted amounts; the payable total uses the same
        // received-but-unpaid rule as the Payable filter.
        OfficeEarnedText.Text = $"{_visibleItems.Sum(item => item.OfficeAmount):N0} EGP";
        AgentPayableText.Text = $"{_visibleItems.Where(item => item.IsReceived && !item.IsPaid).Sum(item => item.AgentAmount):N0} EGP";
        AgentPaidText.Text = $"{_visibleItems.Where(item => item.IsPaid).Sum(item => item.AgentAmount):N0} EGP";
        SummaryText.Text = $"{_visibleItems.Count} {UiTranslator.Text("abgeschlossene Verkäufe")}";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_visibleItems.Count == 0)
        {
            MessageBox.Show(UiTranslator.Text("Für den aktuellen Filter sind keine Verkäufe vorhanden."));
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = UiTranslator.Text("Provisionsbericht exportieren"),
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"Provisionsbericht-{DateTime.Today:yyyy-MM-dd}.csv",
            AddExtension = true,
            DefaultExt = ".csv"
        };
        if (dialog.ShowDialog(this) != true) return;

        // Header labels are written untranslated, followed by one row per visible item in grid
        // order.
        var lines = new List<string>
        {
            CsvLine("Quelle", "Vertrag", "Agent", "Kunde", "Projekt", "Einheit",
                "Kaufpreis", "Büroprovision", "Agentenprovision", "Auszahlungsstatus")
        };
        lines.AddRange(_visibleItems.Select(item => CsvLine(
            item.Source, item.ContractDate, item.Agent, item.Customer, item.Project,
            item.Unit, item.Price, item.OfficeCommission, item.AgentCommission, item.PaymentStatus)));
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
        MessageBox.Show(UiTranslator.Text("Der Provisionsbericht wurde erfolgreich exportiert."),
            UiTranslator.Text("Export abgeschlossen"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Quotes every value, doubles inner quotes and turns null into an empty field, e.g. A"1
    /// becomes "A""1"; fields are separated by semicolons.
    /// </summary>
    private static string CsvLine(params string[] values) =>
        string.Join(';', values.Select(value => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\""));

    private async void MarkOfficeCommissionReceived_Click(object sender, RoutedEventArgs e)
    {
        var selected = CommissionGrid.SelectedItem as CommissionListItem;
        if (selected == null)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst einen Verkauf auswählen."));
            return;
        }

        // Already received rows are ignored silently, so the timestamp is never overwritten.
        if (selected.IsReceived)
            return;

        if (MessageBox.Show(UiTranslator.Text("Maklerprovision als vollständig eingegangen markieren?"),
                UiTranslator.Text("Provision"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Resale interests only get their timestamps set; reservations also get a history entry
        // with the current user.
        if (selected.IsResale)
        {
            var interest = await _database.ResaleOfferInterests
                .SingleAsync(entry => entry.Id == selected.Id);
            interest.BrokerageCommissionReceivedAtUtc = DateTime.UtcNow;
            interest.UpdatedAtUtc = DateTime.UtcNow;
        }
        else
        {
            var reservation = await _database.PropertyReservations
                .SingleAsync(entry => entry.Id == selected.Id);
            reservation.BrokerageCommissionReceivedAtUtc = DateTime.UtcNow;
            reservation.UpdatedAtUtc = DateTime.UtcNow;
            _database.ReservationHistoryEntries.Add(new ReservationHistoryEntry
            {
                PropertyReservationId = reservation.Id,
                ChangedByUserAccountId = AppSession.UserId,
                EventCode = "BrokerageCommissionReceived",
                OccurredAtUtc = DateTime.UtcNow,
                Details = "Die Maklerprovision ist vollständig eingegangen.",
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow
            });
        }
        // One SaveChangesAsync call stores the timestamp together with any history entry, then the
        // reload rebuilds rows and totals.
        await _database.SaveChangesAsync();
        await LoadAsync();
    }

    private async void MarkAgentCommissionPaid_Click(object sender, RoutedEventArgs e)
    {
        var selected = CommissionGrid.SelectedItem as CommissionListItem;
        if (selected == null)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst einen Verkauf auswählen."));
            return;
        }

        // An agent payout can only be recorded after the office commission is received, the same
        // order that PaymentStatus reports.
        if (!selected.IsReceived)
        {
            MessageBox.Show(UiTranslator.Text("Die Agentenprovision ist erst nach Eingang der Maklerprovision auszahlbar."),
                UiTranslator.Text("Provision"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Already paid rows are ignored silently, so the payout timestamp is never overwritten.
        if (selected.IsPaid)
            return;

        if (MessageBox.Show(UiTranslator.Text("Agentenprovision als vollständig ausgezahlt markieren?"),
                UiTranslator.Text("Provision"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        if (selected.IsResale)
        {
            var interest = await _database.ResaleOfferInterests
                .SingleAsync(entry => entry.Id == selected.Id);
            interest.AgentCommissionPaidAtUtc = DateTime.UtcNow;
            interest.UpdatedAtUtc = DateTime.UtcNow;
        }
        else
        {
            var reservation = await _database.PropertyReservations
                .SingleAsync(entry => entry.Id == selected.Id);
            reservation.AgentCommissionPaidAtUtc = DateTime.UtcNow;
            reservation.UpdatedAtUtc = DateTime.UtcNow;
            _database.ReservationHistoryEntries.Add(new ReservationHistoryEntry
            {
                PropertyReservationId = reservation.Id,
                ChangedByUserAccountId = AppSession.UserId,
                EventCode = "AgentCommissionPaid",
                OccurredAtUtc = DateTime.UtcNow,
                Details = "Die Agentenprovision wurde vollständig ausgezahlt.",
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow
            });
        }
        // Persists the payout and any history entry together, then reloads so the row moves to the
        // paid state.
        await _database.SaveChangesAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Paid takes precedence over received: a row that is paid shows Ausgezahlt whatever its
    /// receipt flag says.
    /// </summary>
    private static string PaymentStatus(bool isReceived, bool isPaid) =>
        UiTranslator.Text(isPaid ? "Ausgezahlt" : isReceived ? "Auszahlbar" : "Verdient – Zahlung ausstehend");

    /// <summary>
    /// A null AgentId stands for the "all agents" entry in the agent filter.
    /// </summary>
    private sealed record AgentFilterOption(Guid? AgentId, string Label);

    private sealed record StatusFilterOption(string Label, CommissionStatusFilter Value);

    private enum CommissionStatusFilter
    {
        All,
        AwaitingReceipt,
        Payable,
        Paid
    }

    /// <summary>
    /// The string columns are display and export text in the source currency. The decimal amounts
    /// are in EGP for the totals, and the two flags drive the status filter and the mark handlers.
    /// </summary>
    private sealed record CommissionListItem(
        Guid Id,
        bool IsResale,
        Guid AgentId,
        string Source,
        string Agent,
        string Customer,
        string Project,
        string Unit,
        DateTime SortDate,
        string ContractDate,
        string Price,
        string OfficeCommission,
        string AgentCommission,
        string PaymentStatus,
        decimal PriceAmount,
        decimal OfficeAmount,
        decimal AgentAmount,
        bool IsReceived,
        bool IsPaid);
}
