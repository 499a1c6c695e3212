/*
 * Value-compared record of a catalog unit's number, type, area, rooms and priced currency.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Services;

public sealed record CatalogUnitFingerprint(
    string UnitNumber,
    PropertyType PropertyType,
    decimal LivingAreaSquareMeters,
    int Bedrooms,
    int Bathrooms,
    decimal Price,
    string CurrencyCode);
