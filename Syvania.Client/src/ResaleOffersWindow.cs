/*
 * Lists a brokerage company's resale offers from the local database and lets users open, create,
 * toggle and share them with partner brokerages through the server client. LoadAsync builds each
 * grid row by combining three queries: the offers themselves, the offer ids with a completed
 * interest, and the resale ids with an open or in-review ownership conflict. After the edit window
 * closes, the list reloads only when its dialog result is true, while the interests window and a
 * toggle always reload. Sharing is hidden and refused unless the role is Agent and readOnlyDrafts
 * is false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Localization;
using Syvania.Client.Infrastructure;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;
using Syvania.Core.Entities;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;

namespace Syvania.Client;

public partial class ResaleOffersWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly SyvaniaServerClient _serverClient;
    /// <summary>
    /// When true, the share button is hidden and ShareOffer_Click returns at once; the flag is also
    /// passed on to the drafts window.
    /// </summary>
    private readonly bool _readOnlyDrafts;
    /// <summary>
    /// Only the Agent role may share or toggle offers; other roles still see the list, and the role
    /// itself is passed on to the edit and interests windows.
    /// </summary>
    private bool CanEdit => _role == UserRole.Agent;

    public ResaleOffersWindow(
        ImmobilienDbContext database,
        Guid companyId,
        UserRole role,
        SyvaniaServerClient serverClient,
        bool readOnlyDrafts = false)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _serverClient = serverClient;
        _readOnlyDrafts = readOnlyDrafts;
        InitializeComponent();
        SharedOffersButton.Content = ResaleSharingText.Get("title", MainWindow.CurrentLanguageCode);
        ShareOfferButton.Content = ResaleSharingText.Get("share", MainWindow.CurrentLanguageCode);
        // Hiding the button is not the only guard, because ShareOffer_Click checks the same
        // conditions again before doing anything.
        ShareOfferButton.Visibility = CanEdit && !_readOnlyDrafts ? Visibility.Visible : Visibility.Collapsed;
        DraftsButton.Content = ResaleDraftText.Get("title", MainWindow.CurrentLanguageCode);
        // Data is loaded by the Loaded handler rather than in the constructor, because the load is
        // asynchronous and a constructor cannot await it.
        Loaded += InitializeWindow;
    }

    private void OpenDrafts_Click(object sender, RoutedEventArgs e)
    {
        new ResaleDraftsWindow(
            _serverClient,
            _companyId,
            MainWindow.CurrentLanguageCode,
            _readOnlyDrafts) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// ConfigureAwait(true) keeps each continuation on the UI thread, which LoadAsync needs because
    /// it sets the grid and summary text.
    /// </summary>
    private async void InitializeWindow(object sender, RoutedEventArgs e) => await LoadAsync().ConfigureAwait(true);

    private async Task LoadAsync()
    {
        // Active offers come first because descending order puts true before false, then rows are
        // sorted by project name and unit number within each group.
        var offers = await _database.PropertyResaleOffers.AsNoTracking()
            .Include(item => item.PropertyUnit).ThenInclude(unit => unit.RealEstateProject)
            .Where(item => item.BrokerageCompanyId == _companyId)
            .OrderByDescending(item => item.IsActive).ThenBy(item => item.PropertyUnit.RealEstateProject.Name)
            .ThenBy(item => item.PropertyUnit.UnitNumber).ToListAsync().ConfigureAwait(true);
        // An offer counts as sold when any interest for it in this company has status Completed;
        // the hash set keeps the per-row lookups below cheap.
        var soldOfferIds = (await _database.ResaleOfferInterests.AsNoTracking()
            .Where(item => item.BrokerageCompanyId == _companyId
                && item.Status == ResaleInterestStatus.Completed)
            .Select(item => item.PropertyResaleOfferId)
            .Distinct().ToListAsync().ConfigureAwait(true)).ToHashSet();
        // This query filters only on a resale source type and an open or in-review status, not on
        // the company.
        var ownershipReviewOfferIds = (await _database.OwnershipConflicts.AsNoTracking()
            .Where(item => item.SourceType == OwnershipSourceType.Resale
                && (item.Status == OwnershipConflictStatus.Open
                    || item.Status == OwnershipConflictStatus.InReview))
            .Select(item => item.SourceEntityId).Distinct().ToListAsync().ConfigureAwait(true)).ToHashSet();
        // The status label follows a fixed precedence: sold, then ownership review, then active or
        // inactive, so an inactive offer with a completed interest shows the sold label. A missing
        // unit or project yields empty strings instead of an exception.
        OffersGrid.ItemsSource = offers.Select(item => new OfferListItem(
            item.Id,
            soldOfferIds.Contains(item.Id),
            item.PropertyUnit?.RealEstateProject?.Name ?? string.Empty,
            item.PropertyUnit?.UnitNumber ?? string.Empty,
            item.PropertyUnit?.RealEstateProject?.City ?? string.Empty,
            item.SellerName,
            $"{item.AskingPrice:N0} {item.CurrencyCode}",
            item.BrokerageCommissionType == AdjustmentType.Percentage
                ? $"{item.BrokerageCommissionValue:0.##} %"
                : $"{item.BrokerageCommissionValue:N0} {item.CurrencyCode}",
            UiTranslator.Text(soldOfferIds.Contains(item.Id)
                ? "Verkauft"
                : ownershipReviewOfferIds.Contains(item.Id)
                    ? "Eigentumsprüfung offen"
                    : item.IsActive ? "Aktiv" : "Inaktiv")))
            .ToList();
        SummaryText.Text = string.Format(UiTranslator.Text("{0} Weiterverkaufsangebote"), offers.Count);
    }

    private void SharedOffers_Click(object sender, RoutedEventArgs e)
    {
        new SharedResalesWindow(_serverClient) { Owner = this }.ShowDialog();
    }

    private async void ShareOffer_Click(object sender, RoutedEventArgs e)
    {
        // Sold rows are refused here as well as rows from a read-only or non-Agent window.
        if (!CanEdit || _readOnlyDrafts || OffersGrid.SelectedItem is not OfferListItem selected
            || selected.IsSold)
            return;
        try
        {
            // The offer is read again with the company filter because the grid row may be stale. A
            // missing, inactive or conflicted offer throws, and so does any other failure, which
            // all end in the same generic error message.
            var offer = await _database.PropertyResaleOffers.AsNoTracking()
                .Include(x => x.PropertyUnit).ThenInclude(x => x.RealEstateProject)
                .SingleOrDefaultAsync(x => x.Id == selected.Id && x.BrokerageCompanyId == _companyId);
            if (offer is not { IsActive: true }
                || await _database.OwnershipConflicts.AnyAsync(x => x.SourceEntityId == offer.Id
                    && (x.Status == OwnershipConflictStatus.Open
                        || x.Status == OwnershipConflictStatus.InReview)))
                throw new InvalidOperationException();
            // The share carries the revision of the server's current share; an offer not shared yet
            // starts at 0.
            long revision = 0;
            // Only the not-found code is swallowed; any other sharing error reaches the outer
            // catch.
            try { revision = (await _serverClient.GetSharedResaleAsync(offer.Id)).Revision; }
            catch (ResaleSharingException exception) when (exception.Code == "resale_sharing_not_found") { }
            var unit = offer.PropertyUnit;
            (await _database.PropertyResaleOffers.SingleAsync(x => x.Id == offer.Id))
                .IsSharedWithPartnerBrokerages = true;
            await _database.SaveChangesAsync();
            var company = await _database.Companies.Where(x => x.Id == _companyId).Select(x => x.Name).SingleAsync();
            // Only public unit and price data goes into the share; the seller name is handed to
            // the sharing window separately, and the audience is all brokerages with an empty id
            // list.
            var share = new ResaleSharedOffer(
                offer.Id,
                _companyId,
                company,
                revision,
                new ResalePublicData(
                    unit.Id,
                    unit.RealEstateProject.Name,
                    unit.UnitNumber,
                    unit.RealEstateProject.City,
                    unit.LivingAreaSquareMeters,
                    unit.Bedrooms,
                    unit.Bathrooms,
                    offer.AskingPrice,
                    offer.CurrencyCode),
                ResaleAudience.AllBrokerages,
                Array.Empty<Guid>(),
                true,
                offer.UpdatedAtUtc);
            new ResaleSharingWindow(_serverClient, share, true, offer.SellerName) { Owner = this }.ShowDialog();
        }
        catch
        {
            MessageBox.Show(this, ResaleSharingText.Get("error", MainWindow.CurrentLanguageCode), Title);
        }
    }

    private async void NewOffer_Click(object sender, RoutedEventArgs e)
    {
        // A null offer id opens the edit window for a new offer.
        if (new ResaleOfferEditWindow(_database, _companyId, _role, null, _serverClient) { Owner = this }.ShowDialog() == true)
            await LoadAsync().ConfigureAwait(true);
    }

    private async void EditOffer_Click(object sender, RoutedEventArgs e) => await OpenSelectedAsync().ConfigureAwait(true);

    private async void OpenInterests_Click(object sender, RoutedEventArgs e)
    {
        if (OffersGrid.SelectedItem is not OfferListItem item)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst ein Weiterverkaufsangebot auswählen."));
            return;
        }

        // The list reloads whatever the interests window returns, since a completed interest
        // changes the row's sold state and status.
        new ResaleOfferInterestsWindow(_database, _companyId, _role, item.Id, _serverClient) { Owner = this }.ShowDialog();
        await LoadAsync().ConfigureAwait(true);
    }

    private async void OffersGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        await OpenSelectedAsync().ConfigureAwait(true);

    private async Task OpenSelectedAsync()
    {
        if (OffersGrid.SelectedItem is not OfferListItem item)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst ein Weiterverkaufsangebot auswählen."));
            return;
        }

        if (new ResaleOfferEditWindow(_database, _companyId, _role, item.Id, _serverClient) { Owner = this }.ShowDialog() == true)
            await LoadAsync().ConfigureAwait(true);
    }

    private async void ToggleOffer_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit || OffersGrid.SelectedItem is not OfferListItem item)
            return;

        // Sold offers cannot be toggled in either direction.
        if (item.IsSold)
        {
            MessageBox.Show(UiTranslator.Text("Abgeschlossene Weiterverkäufe können nicht erneut aktiviert werden."));
            return;
        }
        // This query is tracked, unlike those in LoadAsync, so the changes below are written by
        // SaveChangesAsync.
        var offer = await _database.PropertyResaleOffers.SingleOrDefaultAsync(value =>
            value.Id == item.Id && value.BrokerageCompanyId == _companyId).ConfigureAwait(true);
        if (offer is null) return;
        try
        {
            // Whenever the offer is marked shared, the server withdrawal runs first, whatever the
            // toggle direction; if it fails, the method returns before any local change.
            if (offer.IsSharedWithPartnerBrokerages)
                await _serverClient.WithdrawSharedResaleAsync(offer.Id);
        }
        catch
        {
            MessageBox.Show(this, ResaleSharingText.Get("error", MainWindow.CurrentLanguageCode), Title);
            return;
        }
        offer.IsActive = !offer.IsActive;
        offer.UpdatedAtUtc = DateTime.UtcNow;
        await _database.SaveChangesAsync().ConfigureAwait(true);
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A display-only row whose texts are already formatted; IsSold is kept so the share and toggle
    /// handlers can refuse sold offers without another query.
    /// </summary>
    private sealed record OfferListItem(
        Guid Id,
        bool IsSold,
        string ProjectName,
        string UnitNumber,
        string City,
        string SellerName,
        string AskingPrice,
        string Commission,
        string Status);
}
