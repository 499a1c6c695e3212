/*
 * Immutable positional record that carries one property unit's data for synchronization: identity
 * and location, areas, amenity flags, price and installment terms, fees, meter states, UTC
 * timestamps and its payment plans. Record equality compares every member by value, except
 * PaymentPlans, which is compared by list reference rather than by contents.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// The two trailing parameters are optional, so callers that leave them out get
/// GrossAreaSquareMeters null and AreaSchemaVersion 1.
/// </summary>
public sealed record PropertyUnitSyncItem(
    Guid Id,
    string UnitNumber,
    string? Building,
    string? ProjectPhase,
    int? Floor,
    PropertyType PropertyType,
    PropertyStatus Status,
    decimal LivingAreaSquareMeters,
    decimal? LandAreaSquareMeters,
    decimal? GardenAreaSquareMeters,
    decimal? RoofAreaSquareMeters,
    string? ViewDescription,
    int Bedrooms,
    int Bathrooms,
    bool HasBalcony,
    bool HasTerrace,
    bool HasGarden,
    bool HasPrivatePool,
    bool HasSharedPool,
    bool HasSeaView,
    bool HasPoolView,
    bool HasSeaAccess,
    bool HasPrivateBeach,
    bool HasElevator,
    bool IsTopFloor,
    bool HasWaterFilter,
    bool IsFurnished,
    decimal Price,
    string? CurrencyCode,
    decimal? DownPaymentPercent,
    int? InstallmentPeriodMonths,
    int? InstallmentIntervalMonths,
    decimal? CashDiscountPercent,
    DateTime? HandoverDate,
    decimal? MaintenanceFee,
    RecurringChargeFrequency MaintenanceFeeFrequency,
    MeterStatus ElectricityMeterStatus,
    decimal? ElectricityMeterInstallationCost,
    MeterStatus WaterMeterStatus,
    decimal? WaterMeterInstallationCost,
    string? Notes,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    IReadOnlyList<PaymentPlanSyncItem> PaymentPlans,
    decimal? GrossAreaSquareMeters = null,
    int AreaSchemaVersion = 1);
