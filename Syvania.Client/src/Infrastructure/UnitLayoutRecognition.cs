/*
 * Holds one immutable set of values read from a unit layout, including optional property, area,
 * price and payment-plan details plus a summary and the raw text.
 */
namespace Syvania.Client.Infrastructure;

/// <summary>
/// Every member except Summary and RawOcrText is nullable and may be left null.
/// </summary>
internal sealed record UnitLayoutRecognition(
    string? TypeCode,
    string? FloorLabel,
    Syvania.Core.Enums.PropertyType? PropertyType,
    int? Bedrooms,
    int? Bathrooms,
    decimal? BuiltUpAreaSquareMeters,
    decimal? GardenAreaSquareMeters,
    decimal? RoofAreaSquareMeters,
    decimal? PrivatePoolAreaSquareMeters,
    decimal? UnitPrice,
    string? CurrencyCode,
    int? PaymentPlanYears,
    decimal? DownPaymentPercent,
    decimal? MaintenancePercent,
    int? InstallmentIntervalMonths,
    decimal? InstallmentAmount,
    string Summary,
    string RawOcrText);
