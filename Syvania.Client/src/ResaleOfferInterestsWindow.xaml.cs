/*
 * Lists the interest records of one resale offer, limited to one brokerage company, reading them
 * from the EF database context without tracking. When the window has loaded, it reads the offer to
 * set the title and header text, then calls LoadAsync. LoadAsync queries the interests, turns them
 * into rows of localized, formatted strings, and fills the grid and the count summary. Opening a
 * row shows a modal editor that receives the same context, company, role and server client, and
 * the list reloads only when that editor returns true.
 */
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Input;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

/// <summary>
/// Zeigt alle Interessenten eines Resale-Angebots.
/// </summary>
public partial class ResaleOfferInterestsWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly Guid _offerId;
    private readonly SyvaniaServerClient _serverClient;

    public ResaleOfferInterestsWindow(
        ImmobilienDbContext database,
        Guid companyId,
        UserRole role,
        Guid offerId,
        SyvaniaServerClient serverClient)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _offerId = offerId;
        _serverClient = serverClient;
        InitializeComponent();
        // Reading is deferred to Loaded, after InitializeComponent has created the named controls
        // that the handlers write to.
        Loaded += InitializeWindow;
    }

    private async void InitializeWindow(object sender, RoutedEventArgs e)
    {
        // The offer is matched on company as well as id, so an offer belonging to another company
        // yields null and the title falls back to the generic text.
        var offer = await _database.PropertyResaleOffers
            .AsNoTracking()
            .Include(item => item.PropertyUnit)
            .FirstOrDefaultAsync(item => item.Id == _offerId && item.BrokerageCompanyId == _companyId);
        Title = offer is null ? UiTranslator.Text("Interessenten") : $"{offer.PropertyUnit?.UnitNumber} – {UiTranslator.Text("Interessenten")}";
        OfferInfoText.Text = offer?.PropertyUnit?.UnitNumber is { Length: > 0 }
            ? string.Format(UiTranslator.Text("Immobilienexposé {0}"), offer.PropertyUnit.UnitNumber)
            : UiTranslator.Text("Alle über das SyvaNia-Adressbuch zugelassenen Makler");
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var interests = await _database.ResaleOfferInterests
            .AsNoTracking()
            .Include(item => item.CustomerProfile)
            .Include(item => item.PropertyResaleOffer)
            .Where(item => item.PropertyResaleOfferId == _offerId
                && item.BrokerageCompanyId == _companyId)
            .OrderBy(item => item.Status == ResaleInterestStatus.Cancelled)
            .ThenBy(item => item.NextFollowUpAtUtc)
            .ThenByDescending(item => item.CreatedAtUtc)
            .ToListAsync();

        InterestsGrid.ItemsSource = interests.Select(item => new InterestListItem(
            item.Id,
            item.CustomerProfile?.FullName ?? string.Empty,
            ContactText(item.CustomerProfile),
            StatusText(item.Status),
            item.FinalSalePrice is null ? "–" : $"{item.FinalSalePrice:N0} {item.PropertyResaleOffer?.CurrencyCode ?? "EGP"}",
            item.CompletedAtUtc?.ToLocalTime().ToString("dd.MM.yyyy") ?? "–",
            item.NextFollowUpAtUtc?.ToLocalTime().ToString("dd.MM.yyyy") ?? "–",
            item.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy"))).ToList();
        SummaryText.Text = string.Format(UiTranslator.Text("{0} Interessenten"), interests.Count);
    }

    private static string ContactText(CustomerProfile? customer)
    {
        if (customer is null)
        {
            return string.Empty;
        }

        // Blank values are skipped, so a customer with only a phone gets just the phone, and one
        // with neither gets an empty string.
        return string.Join(" · ", new[] { customer.Email, customer.Phone }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Any status not listed, including Cancelled, falls through to the cancelled text.
    /// </summary>
    private static string StatusText(ResaleInterestStatus status) => UiTranslator.Text(status switch
    {
        ResaleInterestStatus.Interested => "Interessiert",
        ResaleInterestStatus.ViewingPlanned => "Besichtigung geplant",
        ResaleInterestStatus.OfferSubmitted => "Kaufangebot abgegeben",
        ResaleInterestStatus.Negotiation => "Verhandlung",
        ResaleInterestStatus.Completed => "Abgeschlossen",
        _ => "Abgebrochen"
    });

    private async void OpenInterest_Click(object sender, RoutedEventArgs e)
        => await OpenSelectedAsync();

    private async void InterestsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        => await OpenSelectedAsync();

    private async Task OpenSelectedAsync()
    {
        // Both the button and the double-click land here; without a selection, only a message is
        // shown.
        if (InterestsGrid.SelectedItem is not InterestListItem selected)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst einen Interessenten auswählen."));
            return;
        }

        var editor = new ResaleOfferInterestEditWindow(_database, _companyId, _role, selected.Id, _serverClient) { Owner = this };
        // The list reloads only on a true dialog result, so cancelling the editor keeps the
        // current rows.
        if (editor.ShowDialog() == true)
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Holds preformatted display strings plus the Id that is passed to the editor.
    /// </summary>
    private sealed record InterestListItem(
        Guid Id,
        string CustomerName,
        string Contact,
        string Status,
        string FinalSalePrice,
        string CompletedAt,
        string FollowUp,
        string CreatedAt);
}
