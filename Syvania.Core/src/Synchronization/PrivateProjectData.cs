/*
 * Copies a project's private fields between a RealEstateProject entity and this record. From reads
 * an entity and its units, taking the units in Id order. Apply writes the project's scalar values
 * back onto an existing entity but leaves its units alone. Both directions pass the two
 * construction dates through PrivateInventoryRules.Calendar.
 */
using Syvania.Core.Enums;
using Syvania.Core.Entities;

namespace Syvania.Core.Synchronization;

/// <summary>The private details of one project together with its units.</summary>
public sealed record PrivateProjectData
{
    /// <summary>
    /// Defaults to 1, but From always sets 2, and Apply never reads it.
    /// </summary>
    public int AreaSchemaVersion { get; init; } = 1;
    /// <summary>
    /// The string fields start empty, so an instance built without them holds "" rather than null.
    /// </summary>
    public string Name { get; init; } = "";
    public string DeveloperName { get; init; } = "";
    public string Country { get; init; } = "";
    public string CurrencyCode { get; init; } = "";
    public string City { get; init; } = "";
    public string District { get; init; } = "";
    public string Address { get; init; } = "";
    public string Description { get; init; } = "";
    public ProjectStatus Status { get; init; }
    public DateTime? ConstructionStartDate { get; init; }
    public DateTime? ExpectedCompletionDate { get; init; }
    public decimal ConstructionProgressPercent { get; init; }
    public decimal? MaintenanceFeePercent { get; init; }
    public RecurringChargeFrequency MaintenanceFeeFrequency { get; init; }
    public MeterStatus ElectricityMeterStatus { get; init; }
    public decimal? ElectricityMeterInstallationCost { get; init; }
    public MeterStatus WaterMeterStatus { get; init; }
    public decimal? WaterMeterInstallationCost { get; init; }
    /// <summary>
    /// Defaults to an empty list; From fills it, but Apply does not write units back.
    /// </summary>
    public IReadOnlyList<PrivateUnitData> Units { get; init; } = [];

    /// <summary>
    /// Units are sorted by Id before conversion, so the same units always come out in the same
    /// order, whatever order PropertyUnits yields.
    /// </summary>
    public static PrivateProjectData From(RealEstateProject x) => new()
    {
        AreaSchemaVersion = 2,
        Name = x.Name,
        DeveloperName = x.DeveloperName,
        Country = x.Country,
        CurrencyCode = x.CurrencyCode,
        City = x.City,
        District = x.District,
        Address = x.Address,
        Description = x.Description,
        Status = x.Status,
        ConstructionStartDate = PrivateInventoryRules.Calendar(x.ConstructionStartDate),
        ExpectedCompletionDate = PrivateInventoryRules.Calendar(x.ExpectedCompletionDate),
        ConstructionProgressPercent = x.ConstructionProgressPercent,
        MaintenanceFeePercent = x.MaintenanceFeePercent,
        MaintenanceFeeFrequency = x.MaintenanceFeeFrequency,
        ElectricityMeterStatus = x.ElectricityMeterStatus,
        ElectricityMeterInstallationCost = x.ElectricityMeterInstallationCost,
        WaterMeterStatus = x.WaterMeterStatus,
        WaterMeterInstallationCost = x.WaterMeterInstallationCost,
        Units = x.PropertyUnits.OrderBy(u => u.Id).Select(PrivateUnitData.From).ToArray()
    };

    /// <summary>
    /// Overwrites each listed field on x, so a null fee percent or meter cost clears the entity's
    /// value.
    /// </summary>
    public void Apply(RealEstateProject x)
    {
        x.Name = Name;
        x.DeveloperName = DeveloperName;
        x.Country = Country;
        x.CurrencyCode = CurrencyCode;
        x.City = City;
        x.District = District;
        x.Address = Address;
        x.Description = Description;
        x.Status = Status;
        // Dates go through Calendar again here, so values set directly on the record are treated
        // the same as those produced by From.
        x.ConstructionStartDate = PrivateInventoryRules.Calendar(ConstructionStartDate);
        x.ExpectedCompletionDate = PrivateInventoryRules.Calendar(ExpectedCompletionDate);
        x.ConstructionProgressPercent = ConstructionProgressPercent;
        x.MaintenanceFeePercent = MaintenanceFeePercent;
        x.MaintenanceFeeFrequency = MaintenanceFeeFrequency;
        x.ElectricityMeterStatus = ElectricityMeterStatus;
        x.ElectricityMeterInstallationCost = ElectricityMeterInstallationCost;
        x.WaterMeterStatus = WaterMeterStatus;
        x.WaterMeterInstallationCost = WaterMeterInstallationCost;
    }
}
