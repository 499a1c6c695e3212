/*
 * Holds resale offers that are shared between brokerages, a page of them for transfer, and a check
 * that accepts a share change only when each of its fields is within set limits.
 */
using System.Text.Json.Serialization;

namespace Syvania.Core.Synchronization;

public sealed record ResaleSharedOffer(Guid Id, Guid CompanyId, string Company, long Revision,
    ResalePublicData Property, ResaleAudience Audience, Guid[] Brokerages, bool CanManage, DateTime UpdatedAtUtc)
{
    /// <summary>
    /// Names of the partner brokerages the offer is shared with, for display; Brokerages holds
    /// their ids.
    /// </summary>
    public string[] Partners { get; init; } = [];
}

/// <summary>
/// The attributes fix the JSON names as items and nextOffset, whatever naming policy the serializer
/// uses.
/// </summary>
public sealed record ResaleSharedPage([property: JsonPropertyName("items")] ResaleSharedOffer[] Items,
    [property: JsonPropertyName("nextOffset")] int? NextOffset);

public static class ResaleSharingRules
{
    /// <summary>
    /// Null fails. Prices need at most two decimals: 12.345 rounds to 12.34 and is rejected.
    /// SelectedBrokerages requires a non-empty list, and any other audience requires an empty one.
    /// The list holds at most 500 distinct non-empty ids.
    /// </summary>
    public static bool Valid(ResaleShareChange? value) =>
        value is { Revision: >= 0, Brokerages: not null } &&
        value.OfferId != Guid.Empty && value.PropertyUnitId != Guid.Empty && Enum.IsDefined(value.Audience) &&
        value.AskingPrice is > 0 and <= 9_999_999_999.99m && decimal.Round(value.AskingPrice, 2) == value.AskingPrice &&
        value.Currency is "EGP" or "EUR" or "GBP" or "USD" or "CHF" or "AED" or "SAR" or "RUB" &&
        value.Brokerages.Length <= 500 && value.Brokerages.All(x => x != Guid.Empty) &&
        value.Brokerages.Distinct().Count() == value.Brokerages.Length && value.ClaimedSellerName is null or { Length: <= 200 }
        && (value.ClaimedSellerName is null || !value.ClaimedSellerName.Contains('\0')) &&
        (value.Audience == ResaleAudience.SelectedBrokerages) == (value.Brokerages.Length > 0);
}

/// <summary>
/// Only Id is required, and each other field defaults to null.
/// </summary>
public sealed record ReservationCustomerSyncItem(Guid Id, string? FullName = null, string? Email = null, string? Phone = null,
    string? CurrentAddress = null, string? CurrencyCode = null, string? PreferredLanguageCode = null);
