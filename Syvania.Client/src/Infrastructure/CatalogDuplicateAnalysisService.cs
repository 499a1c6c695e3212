/*
 * Defines the result shape of a catalog duplicate check: groups of matching project units, each
 * group carrying aggregated display text, a confidence, a reason and its member rows.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// MatchCount, Confidence and Reason are plain values supplied by whoever builds the group; nothing
/// here derives them from Members.
/// </summary>
public sealed record CatalogDuplicateGroup(
    string Key,
    string ProjectNames,
    string UnitNumbers,
    int MatchCount,
    string OwnerCompanies,
    string ActiveBrokerages,
    string Confidence,
    string Reason,
    IReadOnlyList<CatalogDuplicateMember> Members);

public sealed record CatalogDuplicateMember(
    Guid ProjectId,
    Guid PropertyUnitId,
    string ProjectName,
    string UnitNumber,
    string OwnerCompany,
    string Location,
    string Building,
    string PropertyType,
    decimal Area,
    int Bedrooms,
    int Bathrooms,
    decimal Price,
    string Currency,
    string Status,
    string ActiveBrokerages)
{
    public string Rooms => $"{Bedrooms} SZ / {Bathrooms} Bad";
    /// <summary>
    /// N0 gives group separators and no decimals under the current culture, so 250000 with "EUR"
    /// reads "250,000 EUR" in an English culture.
    /// </summary>
    public string PriceText => $"{Price:N0} {Currency}";
}
