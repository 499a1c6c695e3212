/*
 * Captures a PropertyUnit's editable fields as an immutable record and writes them back. From
 * copies each value out of the entity, passes the handover date through
 * PrivateInventoryRules.Calendar, and turns the unit's payment plans into PrivatePlanData sorted
 * by Id. Apply does the reverse for the scalar fields onto an existing entity and routes the date
 * through the same Calendar call. It leaves that entity's Id and payment plans as they were.
 */
using Syvania.Core.Entities;
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// Init-only properties fix each snapshot once it is built, so a changed copy needs a
/// with-expression. Record equality compares the scalar members by value, but PaymentPlans compares
/// as a list reference.
/// </summary>
public sealed record PrivateUnitData
{
    /// <summary>
    /// The string members default to an empty string rather than null, so a record built without
    /// them still hands Apply non-null text.
    /// </summary>
    public string UnitNumber { get; init; } = "";
    public string Building { get; init; } = "";
    public string ProjectPhase { get; init; } = "";
    /// <summary>
    /// Floor and the optional areas, payment terms, fees and costs are nullable and are copied as
    /// null in both directions; null is never turned into zero here.
    /// </summary>
    public int? Floor { get; init; }
    public PropertyType PropertyType { get; init; }
    public PropertyStatus Status { get; init; }
    public decimal LivingAreaSquareMeters { get; init; }
    public decimal? GrossAreaSquareMeters { get; init; }
    public decimal? LandAreaSquareMeters { get; init; }
    public decimal? GardenAreaSquareMeters { get; init; }
    public decimal? RoofAreaSquareMeters { get; init; }
    public string ViewDescription { get; init; } = "";
    public int Bedrooms { get; init; }
    public int Bathrooms { get; init; }
    public bool HasBalcony { get; init; }
    public bool HasTerrace { get; init; }
    public bool HasGarden { get; init; }
    public bool HasPrivatePool { get; init; }
    public bool HasSharedPool { get; init; }
    public bool HasSeaView { get; init; }
    public bool HasPoolView { get; init; }
    public bool HasSeaAccess { get; init; }
    public bool HasPrivateBeach { get; init; }
    public bool HasElevator { get; init; }
    public bool IsTopFloor { get; init; }
    public bool HasWaterFilter { get; init; }
    public bool IsFurnished { get; init; }
    public decimal Price { get; init; }
    public string CurrencyCode { get; init; } = "";
    public decimal? DownPaymentPercent { get; init; }
    public int? InstallmentPeriodMonths { get; init; }
    public int? InstallmentIntervalMonths { get; init; }
    public decimal? CashDiscountPercent { get; init; }
    /// <summary>
    /// Stored already passed through PrivateInventoryRules.Calendar by From, not as the raw entity
    /// value.
    /// </summary>
    public DateTime? HandoverDate { get; init; }
    public decimal? MaintenanceFee { get; init; }
    public RecurringChargeFrequency MaintenanceFeeFrequency { get; init; }
    public MeterStatus ElectricityMeterStatus { get; init; }
    public decimal? ElectricityMeterInstallationCost { get; init; }
    public MeterStatus WaterMeterStatus { get; init; }
    public decimal? WaterMeterInstallationCost { get; init; }
    public string Notes { get; init; } = "";
    /// <summary>
    /// From reads Id from the entity, but Apply never writes it back, so applying a snapshot to
    /// another unit keeps that unit's own Id.
    /// </summary>
    public Guid Id { get; init; }
    /// <summary>
    /// Defaults to an empty collection. From fills it with an array ordered by plan Id, so the
    /// order does not depend on the entity's collection order. For example, plans whose Ids sort as
    /// B then A come out as A, B.
    /// </summary>
    public IReadOnlyList<PrivatePlanData> PaymentPlans { get; init; } = [];

    /// <summary>
    /// Reads every listed property of x, so x and its PaymentPlans collection must both be
    /// non-null. Each plan is converted by PrivatePlanData.From after sorting.
    /// </summary>
    public static PrivateUnitData From(PropertyUnit x) => new()
    {
        UnitNumber = x.UnitNumber,
        Building = x.Building,
        ProjectPhase = x.ProjectPhase,
        Floor = x.Floor,
        PropertyType = x.PropertyType,
        Status = x.Status,
        LivingAreaSquareMeters = x.LivingAreaSquareMeters,
        GrossAreaSquareMeters = x.GrossAreaSquareMeters,
        LandAreaSquareMeters = x.LandAreaSquareMeters,
        GardenAreaSquareMeters = x.GardenAreaSquareMeters,
        RoofAreaSquareMeters = x.RoofAreaSquareMeters,
        ViewDescription = x.ViewDescription,
        Bedrooms = x.Bedrooms,
        Bathrooms = x.Bathrooms,
        HasBalcony = x.HasBalcony,
        HasTerrace = x.HasTerrace,
        HasGarden = x.HasGarden,
        HasPrivatePool = x.HasPrivatePool,
        HasSharedPool = x.HasSharedPool,
        HasSeaView = x.HasSeaView,
        HasPoolView = x.HasPoolView,
        HasSeaAccess = x.HasSeaAccess,
        HasPrivateBeach = x.HasPrivateBeach,
        HasElevator = x.HasElevator,
        IsTopFloor = x.IsTopFloor,
        HasWaterFilter = x.HasWaterFilter,
        IsFurnished = x.IsFurnished,
        Price = x.Price,
        CurrencyCode = x.CurrencyCode,
        DownPaymentPercent = x.DownPaymentPercent,
        InstallmentPeriodMonths = x.InstallmentPeriodMonths,
        InstallmentIntervalMonths = x.InstallmentIntervalMonths,
        CashDiscountPercent = x.CashDiscountPercent,
        HandoverDate = PrivateInventoryRules.Calendar(x.HandoverDate),
        MaintenanceFee = x.MaintenanceFee,
        MaintenanceFeeFrequency = x.MaintenanceFeeFrequency,
        ElectricityMeterStatus = x.ElectricityMeterStatus,
        ElectricityMeterInstallationCost = x.ElectricityMeterInstallationCost,
        WaterMeterStatus = x.WaterMeterStatus,
        WaterMeterInstallationCost = x.WaterMeterInstallationCost,
        Notes = x.Notes,
        Id = x.Id,
        PaymentPlans = x.PaymentPlans.OrderBy(p => p.Id).Select(PrivatePlanData.From).ToArray()
    };

    /// <summary>
    /// Overwrites the entity's scalar fields in place and returns nothing. Id and PaymentPlans are
    /// not touched, so plan changes are not carried by this call.
    /// </summary>
    public void Apply(PropertyUnit x)
    {
        x.UnitNumber = UnitNumber;
        x.Building = Building;
        x.ProjectPhase = ProjectPhase;
        x.Floor = Floor;
        x.PropertyType = PropertyType;
        x.Status = Status;
        x.LivingAreaSquareMeters = LivingAreaSquareMeters;
        x.GrossAreaSquareMeters = GrossAreaSquareMeters;
        x.LandAreaSquareMeters = LandAreaSquareMeters;
        x.GardenAreaSquareMeters = GardenAreaSquareMeters;
        x.RoofAreaSquareMeters = RoofAreaSquareMeters;
        x.ViewDescription = ViewDescription;
        x.Bedrooms = Bedrooms;
        x.Bathrooms = Bathrooms;
        x.HasBalcony = HasBalcony;
        x.HasTerrace = HasTerrace;
        x.HasGarden = HasGarden;
        x.HasPrivatePool = HasPrivatePool;
        x.HasSharedPool = HasSharedPool;
        x.HasSeaView = HasSeaView;
        x.HasPoolView = HasPoolView;
        x.HasSeaAccess = HasSeaAccess;
        x.HasPrivateBeach = HasPrivateBeach;
        x.HasElevator = HasElevator;
        x.IsTopFloor = IsTopFloor;
        x.HasWaterFilter = HasWaterFilter;
        x.IsFurnished = IsFurnished;
        x.Price = Price;
        x.CurrencyCode = CurrencyCode;
        x.DownPaymentPercent = DownPaymentPercent;
        x.InstallmentPeriodMonths = InstallmentPeriodMonths;
        x.InstallmentIntervalMonths = InstallmentIntervalMonths;
        x.CashDiscountPercent = CashDiscountPercent;
        // The date goes through the same Calendar call used in From. A value read out by From and
        // applied back therefore passes through it twice.
        x.HandoverDate = PrivateInventoryRules.Calendar(HandoverDate);
        x.MaintenanceFee = MaintenanceFee;
        x.MaintenanceFeeFrequency = MaintenanceFeeFrequency;
        x.ElectricityMeterStatus = ElectricityMeterStatus;
        x.ElectricityMeterInstallationCost = ElectricityMeterInstallationCost;
        x.WaterMeterStatus = WaterMeterStatus;
        x.WaterMeterInstallationCost = WaterMeterInstallationCost;
        x.Notes = Notes;
    }
}
