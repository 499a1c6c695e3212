/*
 * A single sellable unit inside a real estate project. It holds the unit's place in the project,
 * type and status, areas, room counts, amenity and view flags, price with currency and optional
 * plan terms, handover date, maintenance fee, and meter details. It also owns collections of
 * payment plans, files and prices in other currencies, each starting empty.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class PropertyUnit : EntityBase
{
    public Guid RealEstateProjectId { get; set; }
    public RealEstateProject? RealEstateProject { get; set; }
    /// <summary>
    /// Unit number is the only required text field; building and phase may stay empty.
    /// </summary>
    [Required, MaxLength(100)] public string UnitNumber { get; set; } = string.Empty;
    [MaxLength(100)] public string Building { get; set; } = string.Empty;
    [MaxLength(100)] public string ProjectPhase { get; set; } = string.Empty;
    /// <summary>
    /// Floor is nullable, so a unit can have no floor recorded.
    /// </summary>
    public int? Floor { get; set; }
    public PropertyType PropertyType { get; set; }
    public PropertyStatus Status { get; set; }
    /// <summary>
    /// Living area always holds a value, while the other areas are nullable, so null means not
    /// recorded rather than zero.
    /// </summary>
    public decimal LivingAreaSquareMeters { get; set; }
    public decimal? GrossAreaSquareMeters { get; set; }
    public decimal? LandAreaSquareMeters { get; set; }
    public decimal? GardenAreaSquareMeters { get; set; }
    public decimal? RoofAreaSquareMeters { get; set; }
    public int Bedrooms { get; set; }
    public int Bathrooms { get; set; }
    public bool HasBalcony { get; set; }
    public bool HasTerrace { get; set; }
    public bool HasGarden { get; set; }
    public bool HasPrivatePool { get; set; }
    public bool HasSharedPool { get; set; }
    [MaxLength(200)] public string ViewDescription { get; set; } = string.Empty;
    public bool HasSeaView { get; set; }
    public bool HasPoolView { get; set; }
    public bool HasSeaAccess { get; set; }
    public bool HasPrivateBeach { get; set; }
    public bool HasElevator { get; set; }
    public bool IsTopFloor { get; set; }
    public bool HasWaterFilter { get; set; }
    public bool IsFurnished { get; set; }
    /// <summary>
    /// Price is read in the unit's own CurrencyCode, which defaults to EGP.
    /// </summary>
    public decimal Price { get; set; }
    [Required, MaxLength(3)] public string CurrencyCode { get; set; } = "EGP";
    /// <summary>
    /// These unit-level plan terms are nullable, unlike those in PropertyPaymentPlan, so a unit may
    /// carry no terms of its own besides its PaymentPlans collection.
    /// </summary>
    public decimal? DownPaymentPercent { get; set; }
    public int? InstallmentPeriodMonths { get; set; }
    public int? InstallmentIntervalMonths { get; set; }
    public decimal? CashDiscountPercent { get; set; }
    public DateTime? HandoverDate { get; set; }
    /// <summary>
    /// The fee is nullable but its frequency is not, so a frequency is stored even when no fee is
    /// set. The same holds for each meter status and its installation cost below.
    /// </summary>
    public decimal? MaintenanceFee { get; set; }
    public RecurringChargeFrequency MaintenanceFeeFrequency { get; set; }
    public MeterStatus ElectricityMeterStatus { get; set; }
    public decimal? ElectricityMeterInstallationCost { get; set; }
    public MeterStatus WaterMeterStatus { get; set; }
    public decimal? WaterMeterInstallationCost { get; set; }
    [MaxLength(3000)] public string Notes { get; set; } = string.Empty;

    public ICollection<PropertyPaymentPlan> PaymentPlans { get; set; } = [];
    public ICollection<PropertyFile> Files { get; set; } = [];
    /// <summary>
    /// Prices in other currencies are kept here, separate from Price and CurrencyCode.
    /// </summary>
    public ICollection<PropertyCurrencyPrice> CurrencyPrices { get; set; } = [];
}
