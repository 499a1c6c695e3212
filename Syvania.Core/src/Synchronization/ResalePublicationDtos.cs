/*
 * Immutable records for resale publication: a share change tied to an offer, unit and revision, a
 * partner's id and name, and the unit data shown publicly.
 */
namespace Syvania.Core.Synchronization;

/// <summary>
/// ClaimedSellerName may be left out and is then null.
/// </summary>
public sealed record ResaleShareChange(
    Guid OfferId,
    Guid PropertyUnitId,
    long Revision,
    decimal AskingPrice,
    string Currency,
    ResaleAudience Audience,
    Guid[] Brokerages,
    string? ClaimedSellerName = null
);

public sealed record ResalePartner(Guid Id, string Name);

public sealed record ResalePublicData(
    Guid PropertyUnitId,
    string Project,
    string Unit,
    string City,
    decimal Area,
    int Bedrooms,
    int Bathrooms,
    decimal AskingPrice,
    string Currency
);
