/*
 * Immutable record with value equality that carries a mobile client's data for creating a property
 * unit, keyed by a client-supplied Guid; nullable fields may be omitted.
 */
using System;
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

public sealed record MobilePropertyCreateRequest(
    Guid ClientUnitId,
    string UnitNumber,
    string? Building,
    string? ProjectPhase,
    int? Floor,
    PropertyType PropertyType,
    decimal LivingAreaSquareMeters,
    int Bedrooms,
    int Bathrooms,
    decimal Price,
    string CurrencyCode,
    decimal? DownPaymentPercent,
    int? InstallmentPeriodMonths,
    string? Notes,
    string? RecognitionSummary);
