/*
 * Dialog for editing one brokerage's interest in a resale offer: it loads the interest with its
 * customer, offer and unit, fills the status, dates, price and notes controls, and writes the
 * edits back on save. Choosing the Completed status shows the completion fields and turns saving
 * into a sale closing. Closing a sale asks for confirmation once, withdraws an offer shared with
 * partner brokerages, transfers ownership either through the server session or locally, computes
 * the commissions, deactivates the offer and cancels the offer's other open interests. Every step
 * that fails shows a message and returns before the final SaveChangesAsync, so the dialog stays
 * open.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Ownership;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ResaleOfferInterestEditWindow : Window
{
    /// <summary>
    /// Context shared by the load and save handlers; the entities each handler loads stay tracked
    /// here until SaveChangesAsync or ChangeTracker.Clear.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    /// <summary>
    /// Both queries filter on this company as well as the interest id, so an interest owned by
    /// another brokerage loads as null and the dialog does nothing.
    /// </summary>
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly Guid _interestId;
    private readonly SyvaniaServerClient _serverClient;

    /// <summary>
    /// Offer asking price captured at load; it pre-fills the sale price box when the interest has
    /// no final price yet.
    /// </summary>
    private decimal _askingPrice;
    /// <summary>
    /// Holds "EGP" until the load replaces it with the offer's normalized code, which only labels
    /// the sale price field.
    /// </summary>
    private string _currencyCode = "EGP";

    /// <summary>
    /// Data loading is attached to Loaded rather than run here, so the named controls already exist
    /// when the handler fills them.
    /// </summary>
    public ResaleOfferInterestEditWindow(ImmobilienDbContext database, Guid companyId, UserRole role, Guid interestId, SyvaniaServerClient serverClient)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _interestId = interestId;
        _serverClient = serverClient;
        InitializeComponent();
        Loaded += InitializeWindow;
    }

    /// <summary>
    /// Fills the status list from every ResaleInterestStatus value with translated labels and
    /// preselects Interested, then loads the interest; if none is found the controls keep these
    /// defaults.
    /// </summary>
    private async void InitializeWindow(object sender, RoutedEventArgs e)
    {
        foreach (var statusValue in Enum.GetValues<ResaleInterestStatus>())
            StatusComboBox.Items.Add(new StatusOption(UiTranslator.Text(statusValue.ToString()), statusValue));

        var option = StatusComboBox.Items.OfType<StatusOption>().First(item => item.Value == ResaleInterestStatus.Interested);
        StatusComboBox.SelectedItem = option;

        var interest = await _database.ResaleOfferInterests
            .Include(item => item.CustomerProfile)
            .Include(item => item.PropertyResaleOffer).ThenInclude(offer => offer!.PropertyUnit)
            .SingleOrDefaultAsync(item => item.Id == _interestId && item.BrokerageCompanyId == _companyId);
        if (interest is null) return;

        _currencyCode = WindowsMarketProfileLookupService.NormalizeCode(interest.PropertyResaleOffer?.CurrencyCode);
        _askingPrice = interest.PropertyResaleOffer?.AskingPrice ?? 0m;
        CustomerText.Text = $"{UiTranslator.Text("Angebot:")} {interest.PropertyResaleOffer?.PropertyUnit?.UnitNumber ?? "-"} · {UiTranslator.Text("Kunde:")} {interest.CustomerProfile?.FullName ?? "-"}";
        // A stored status with no matching entry falls back to the Interested option chosen above.
        var selected = StatusComboBox.Items.OfType<StatusOption>().FirstOrDefault(item => item.Value == interest.Status) ?? option;
        StatusComboBox.SelectedItem = selected;
        FollowUpDatePicker.SelectedDate = interest.NextFollowUpAtUtc?.ToLocalTime();
        // With no stored completion date the picker defaults to today, so completing a sale needs
        // no extra click.
        CompletedDatePicker.SelectedDate = interest.CompletedAtUtc?.ToLocalTime() ?? DateTime.Today;
        // With no final price the asking price is shown, formatted with at most two decimals and
        // no grouping, e.g. 1250000.5 shows as "1250000.5".
        FinalSalePriceTextBox.Text = (interest.FinalSalePrice ?? _askingPrice).ToString("0.##", UiTranslator.Culture);
        NotesTextBox.Text = interest.Notes ?? "";
        FinalSalePriceLabel.Text = $"{UiTranslator.Text("Verkaufspreis")} ({_currencyCode})";
        // Called directly because setting SelectedItem before the controls were filled may not
        // leave the panel in the right state; the handler never reads its event args, so null is
        // passed.
        StatusComboBox_SelectionChanged(StatusComboBox, null!);
    }

    /// <summary>
    /// Completed shows the completion panel and disables the follow-up picker, since saving a
    /// completed interest clears the follow-up date.
    /// </summary>
    private void StatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = StatusComboBox.SelectedItem as StatusOption;
        var completing = selected?.Value == ResaleInterestStatus.Completed;
        CompletionPanel.Visibility = completing ? Visibility.Visible : Visibility.Collapsed;
        FollowUpDatePicker.IsEnabled = !completing;
    }

    /// <summary>
    /// Reloads the interest into the context instead of reusing the loaded one, validates the
    /// completion input, runs the sale-closing steps only on the first transition to Completed,
    /// then applies the form and saves once.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_role is not UserRole.BrokerageAdministrator and not UserRole.BrokerageAdministrator)
            return;
        if (StatusComboBox.SelectedItem is not StatusOption status)
            return;

        var interest = await _database.ResaleOfferInterests
            .Include(item => item.CustomerProfile)
            .Include(item => item.PropertyResaleOffer)
            .SingleOrDefaultAsync(item => item.Id == _interestId && item.BrokerageCompanyId == _companyId);
        if (interest is null) return;

        // Re-saving an already completed interest skips the confirmation, withdrawal and ownership
        // transfer, but still recomputes commissions and cancels other open interests below.
        var wasAlreadyCompleted = interest.Status == ResaleInterestStatus.Completed;
        // Both stay null unless completing, so saving any other status clears a previously stored
        // sale price and completion date.
        decimal? finalSalePrice = null;
        DateTime? completedAtUtc = null;
        var completingSale = status.Value == ResaleInterestStatus.Completed;
        if (completingSale)
        {
            if (!TryParsePositiveDecimal(FinalSalePriceTextBox.Text, out var parsedSalePrice))
            {
                MessageBox.Show(UiTranslator.Text("Bitte einen gültigen Verkaufspreis eingeben."));
                FinalSalePriceTextBox.Focus();
                return;
            }
            if (CompletedDatePicker.SelectedDate is null)
            {
                MessageBox.Show(UiTranslator.Text("Bitte ein Abschlussdatum auswählen."));
                return;
            }

            finalSalePrice = parsedSalePrice;
            // The picked day at local midnight is converted to UTC, so it may fall on the previous
            // UTC date east of Greenwich.
            completedAtUtc = CompletedDatePicker.SelectedDate.Value.Date.ToUniversalTime();
            if (!wasAlreadyCompleted
                && MessageBox.Show(
                    UiTranslator.Text("Mit dem Abschluss wird das Weiterverkaufsangebot deaktiviert und aus der aktiven Suche entfernt. Verkauf wirklich abschließen?"),
                    UiTranslator.Text("Weiterverkauf abschließen"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        if (completingSale && !wasAlreadyCompleted)
        {
            // A shared offer needs a server session; without one the throw lands in the catch
            // below and the save stops with the sharing error text.
            try
            {
                if (interest.PropertyResaleOffer?.IsSharedWithPartnerBrokerages == true)
                {
                    if (!_serverClient.HasServerSession)
                        throw new InvalidOperationException();
                    if (_role == UserRole.BrokerageAdministrator)
                        await _serverClient.WithdrawSharedResaleAsync(interest.PropertyResaleOfferId);
                }
            }
            catch
            {
                MessageBox.Show(this, ResaleSharingText.Get("error", MainWindow.CurrentLanguageCode), Title);
                return;
            }

            // Ownership transfer needs both the unit id and the buyer profile id; missing either
            // stops the save before anything is written.
            if (interest.PropertyResaleOffer?.PropertyUnitId is not { } sellerPropertyId
                || interest.CustomerProfile?.Id is not { } buyerProfileId)
            {
                MessageBox.Show(
                    UiTranslator.Text("Der Weiterverkauf kann ohne vollständige Verkäufer-, Käufer- und Immobiliendaten nicht abgeschlossen werden."),
                    UiTranslator.Text("Eigentumsprüfung"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Safe to unwrap: completedAtUtc was set above whenever completingSale is true.
            var completionDate = completedAtUtc!.Value;
            // With a server session the server decides the transfer first and the local database
            // only applies its confirmed result; without one the transfer is decided locally.
            if (_serverClient.HasServerSession)
            {
                var ownershipResult = await _serverClient.TransferOwnershipAsync(
                    new OwnershipTransferRequest(
                        sellerPropertyId,
                        interest.Id,
                        interest.PropertyResaleOffer.SellerName,
                        buyerProfileId,
                        interest.CustomerProfile.FullName,
                        interest.CustomerProfile.Email,
                        interest.CustomerProfile.Phone,
                        interest.CustomerProfile.CurrentAddress,
                        completionDate));
                if (!ownershipResult.IsSuccessful)
                {
                    // Drops every tracked change in the context, so no partial edit is persisted
                    // by a later save through this context.
                    _database.ChangeTracker.Clear();
                    var ownershipDetail = string.IsNullOrWhiteSpace(ownershipResult.Detail)
                        ? string.Empty
                        : Environment.NewLine + Environment.NewLine + ownershipResult.Detail;
                    MessageBox.Show(
                        UiTranslator.Text(ownershipResult.ServerReached
                            ? "Der Server hat den Eigentumswechsel abgelehnt. Der Weiterverkauf wurde nicht abgeschlossen; der Konflikt liegt der Plattformverwaltung zur Prüfung vor."
                            : "Der Server ist nicht erreichbar. Der Weiterverkauf bleibt offen und kann erst nach einer Serverbestätigung abgeschlossen werden.") + ownershipDetail,
                        UiTranslator.Text("Eigentumsprüfung"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                if (ownershipResult.Payload is null)
                {
                    _database.ChangeTracker.Clear();
                    MessageBox.Show(
                        UiTranslator.Text("Die Serverbestätigung war unvollständig. Der Weiterverkauf wurde nicht abgeschlossen."),
                        UiTranslator.Text("Eigentumsprüfung"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Applies the server's ownership id and revision locally; an empty session user id
                // is passed as null.
                var applyResult = await PropertyOwnershipService.ApplyServerConfirmedResaleAsync(
                    _database,
                    sellerPropertyId,
                    interest.Id,
                    ownershipResult.Payload.PropertyOwnershipId,
                    interest.CustomerProfile,
                    completionDate,
                    ownershipResult.Payload.Revision,
                    _companyId,
                    AppSession.UserId == Guid.Empty ? null : AppSession.UserId);
                if (!applyResult.IsAccepted)
                {
                    _database.ChangeTracker.Clear();
                    MessageBox.Show(
                        UiTranslator.Text("Der bestätigte Eigentumswechsel konnte lokal nicht übernommen werden. Bitte die Daten erneut vom Server laden."),
                        UiTranslator.Text("Eigentumsprüfung"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                var ownership = await PropertyOwnershipService.TransferResaleAsync(
                    _database,
                    sellerPropertyId,
                    interest.Id,
                    interest.PropertyResaleOffer.SellerName,
                    interest.CustomerProfile,
                    completionDate,
                    _companyId,
                    AppSession.UserId == Guid.Empty ? null : AppSession.UserId);
                if (!ownership.IsAccepted)
                {
                    // Saves even though the transfer was refused, so whatever the local transfer
                    // call tracked in the context is persisted while the interest itself stays
                    // unchanged.
                    await _database.SaveChangesAsync();
                    MessageBox.Show(
                        UiTranslator.Text("Der Weiterverkauf wurde blockiert. Die Eigentumsangaben sind nicht eindeutig; ein Prüfungsfall wurde für die Plattformverwaltung angelegt.") + Environment.NewLine + Environment.NewLine + ownership.Message,
                        UiTranslator.Text("Eigentumskonflikt"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
        }

        // Reached for ordinary status edits and for completions that passed every check above.
        interest.Status = status.Value;
        // Follow-up dates are cleared when completing or when the picker is empty, otherwise
        // stored in UTC.
        interest.NextFollowUpAtUtc = completingSale || FollowUpDatePicker.SelectedDate is null
            ? null
            : FollowUpDatePicker.SelectedDate.Value.ToUniversalTime();
        interest.FinalSalePrice = finalSalePrice;
        interest.CompletedAtUtc = completedAtUtc;
        interest.Notes = NotesTextBox.Text.Trim();
        interest.UpdatedAtUtc = DateTime.UtcNow;

        if (completingSale && interest.PropertyResaleOffer is not null)
        {
            // Percentage commission example: sale 1,000,000 at 2.5 gives 25,000; a fixed type uses
            // the value as is. Negative results are clamped to zero.
            var commission = interest.PropertyResaleOffer.BrokerageCommissionType == AdjustmentType.Percentage
                ? finalSalePrice!.Value * interest.PropertyResaleOffer.BrokerageCommissionValue / 100m
                : interest.PropertyResaleOffer.BrokerageCommissionValue;
            commission = Math.Max(0m, commission);
            interest.BrokerageCommissionAmount = commission;
            // Agent share is a percentage of the brokerage commission, e.g. 40 percent of 25,000
            // gives 10,000.
            interest.AgentCommissionAmount = commission * interest.PropertyResaleOffer.AgentSharePercent / 100m;
            // Deactivating the offer takes it out of active search, as the confirmation text told
            // the user.
            interest.PropertyResaleOffer.IsActive = false;
            interest.PropertyResaleOffer.UpdatedAtUtc = DateTime.UtcNow;

            // Every other interest in the same offer that is neither Completed nor Cancelled is
            // cancelled and loses its follow-up date.
            var otherInterests = await _database.ResaleOfferInterests
                .Where(item => item.PropertyResaleOfferId == interest.PropertyResaleOfferId
                    && item.Id != interest.Id
                    && item.Status != ResaleInterestStatus.Completed
                    && item.Status != ResaleInterestStatus.Cancelled)
                .ToListAsync();
            foreach (var other in otherInterests)
            {
                other.Status = ResaleInterestStatus.Cancelled;
                other.NextFollowUpAtUtc = null;
                other.UpdatedAtUtc = DateTime.UtcNow;
            }
        }

        // One save commits the interest, the offer and the cancelled interests together.
        await _database.SaveChangesAsync();
        if (completingSale && !wasAlreadyCompleted)
        {
            MessageBox.Show(
                UiTranslator.Text("Der Weiterverkauf wurde abgeschlossen und das Angebot deaktiviert."),
                UiTranslator.Text("Weiterverkauf abgeschlossen"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        // Setting DialogResult closes the dialog and reports a successful save to the caller.
        DialogResult = true;
    }

    private static bool TryParsePositiveDecimal(string? text, out decimal value)
    {
        // The UI culture is read first, so "1.5" can still parse where the comma is the decimal
        // separator. Zero and negative values are rejected.
        return DecimalInput.TryParse(text, UiTranslator.Culture, out value) && value > 0m;
    }

    /// <summary>
    /// ToString returns the translated label so the combo box shows it while the enum value drives
    /// the logic.
    /// </summary>
    private sealed record StatusOption(string Label, ResaleInterestStatus Value)
    {
        public override string ToString() => Label;
    }
}
