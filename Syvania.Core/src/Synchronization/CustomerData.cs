/*
 * Carries a customer profile's fields as an immutable record for synchronization. From copies a
 * CustomerProfile into a record, and Apply writes the record's values back onto a profile. IsValid
 * checks the record's values, and Json and Parse turn it into JSON text and back. Json first trims
 * the trailing zeros of three decimal fields, so equal amounts always produce the same text.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.Json;
using Syvania.Core.Entities;
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// The initializer defaults matter when parsing: a JSON payload that leaves out a property keeps
/// that default, so a missing IsActive reads as true and a missing CurrencyCode reads as "EUR".
/// </summary>
public sealed record CustomerData
{
    public string FullName { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";
    public string CurrentAddress { get; init; } = "";
    public string CurrencyCode { get; init; } = "EUR";
    public string PreferredLanguageCode { get; init; } = "en";
    public string PreferredLocation { get; init; } = "";
    public Guid? RealEstateProjectId { get; init; }
    public PropertyType? PropertyType { get; init; }
    public decimal? MaximumBudget { get; init; }
    public decimal? MinimumAreaSquareMeters { get; init; }
    public int? MinimumBedrooms { get; init; }
    public int? PreferredFloor { get; init; }
    public int? MinimumFloor { get; init; }
    public int? MaximumFloor { get; init; }
    public bool ExcludesTopFloor { get; init; }
    public bool RequiresElevator { get; init; }
    public int? MaximumFloorWithoutElevator { get; init; }
    public int? LatestHandoverYear { get; init; }
    public decimal? MaximumDownPaymentPercent { get; init; }
    public int? MinimumInstallmentMonths { get; init; }
    public bool RequiresSeaView { get; init; }
    public bool RequiresSeaAccess { get; init; }
    public bool RequiresPrivateBeach { get; init; }
    public bool RequiresPoolView { get; init; }
    public bool RequiresWaterFilter { get; init; }
    public bool RequiresFurnished { get; init; }
    public bool RequiresBalcony { get; init; }
    public bool RequiresTerrace { get; init; }
    public bool RequiresGarden { get; init; }
    public bool RequiresPool { get; init; }
    public string Notes { get; init; } = "";
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// Copies every property one to one, so From followed by Apply on the same profile leaves its
    /// values unchanged.
    /// </summary>
    public static CustomerData From(CustomerProfile x) => new()
    {
        FullName = x.FullName,
        Email = x.Email,
        Phone = x.Phone,
        CurrentAddress = x.CurrentAddress,
        CurrencyCode = x.CurrencyCode,
        PreferredLanguageCode = x.PreferredLanguageCode,
        PreferredLocation = x.PreferredLocation,
        RealEstateProjectId = x.RealEstateProjectId,
        PropertyType = x.PropertyType,
        MaximumBudget = x.MaximumBudget,
        MinimumAreaSquareMeters = x.MinimumAreaSquareMeters,
        MinimumBedrooms = x.MinimumBedrooms,
        PreferredFloor = x.PreferredFloor,
        MinimumFloor = x.MinimumFloor,
        MaximumFloor = x.MaximumFloor,
        ExcludesTopFloor = x.ExcludesTopFloor,
        RequiresElevator = x.RequiresElevator,
        MaximumFloorWithoutElevator = x.MaximumFloorWithoutElevator,
        LatestHandoverYear = x.LatestHandoverYear,
        MaximumDownPaymentPercent = x.MaximumDownPaymentPercent,
        MinimumInstallmentMonths = x.MinimumInstallmentMonths,
        RequiresSeaView = x.RequiresSeaView,
        RequiresSeaAccess = x.RequiresSeaAccess,
        RequiresPrivateBeach = x.RequiresPrivateBeach,
        RequiresPoolView = x.RequiresPoolView,
        RequiresWaterFilter = x.RequiresWaterFilter,
        RequiresFurnished = x.RequiresFurnished,
        RequiresBalcony = x.RequiresBalcony,
        RequiresTerrace = x.RequiresTerrace,
        RequiresGarden = x.RequiresGarden,
        RequiresPool = x.RequiresPool,
        Notes = x.Notes,
        IsActive = x.IsActive
    };

    /// <summary>
    /// Overwrites every property on the target, nulls included, so a record with a null
    /// MaximumBudget clears the profile's budget rather than keeping it. Apply does no checking of
    /// its own, and IsValid is what inspects these values.
    /// </summary>
    public void Apply(CustomerProfile x)
    {
        x.FullName = FullName;
        x.Email = Email;
        x.Phone = Phone;
        x.CurrentAddress = CurrentAddress;
        x.CurrencyCode = CurrencyCode;
        x.PreferredLanguageCode = PreferredLanguageCode;
        x.PreferredLocation = PreferredLocation;
        x.RealEstateProjectId = RealEstateProjectId;
        x.PropertyType = PropertyType;
        x.MaximumBudget = MaximumBudget;
        x.MinimumAreaSquareMeters = MinimumAreaSquareMeters;
        x.MinimumBedrooms = MinimumBedrooms;
        x.PreferredFloor = PreferredFloor;
        x.MinimumFloor = MinimumFloor;
        x.MaximumFloor = MaximumFloor;
        x.ExcludesTopFloor = ExcludesTopFloor;
        x.RequiresElevator = RequiresElevator;
        x.MaximumFloorWithoutElevator = MaximumFloorWithoutElevator;
        x.LatestHandoverYear = LatestHandoverYear;
        x.MaximumDownPaymentPercent = MaximumDownPaymentPercent;
        x.MinimumInstallmentMonths = MinimumInstallmentMonths;
        x.RequiresSeaView = RequiresSeaView;
        x.RequiresSeaAccess = RequiresSeaAccess;
        x.RequiresPrivateBeach = RequiresPrivateBeach;
        x.RequiresPoolView = RequiresPoolView;
        x.RequiresWaterFilter = RequiresWaterFilter;
        x.RequiresFurnished = RequiresFurnished;
        x.RequiresBalcony = RequiresBalcony;
        x.RequiresTerrace = RequiresTerrace;
        x.RequiresGarden = RequiresGarden;
        x.RequiresPool = RequiresPool;
        x.Notes = Notes;
        x.IsActive = IsActive;
    }

    /// <summary>
    /// Rejects control characters but keeps tab, LF and CR, so multi-line Notes pass while a NUL or
    /// escape character fails.
    /// </summary>
    static bool Forbidden(char c) => char.IsControl(c) && c is not ('\t' or '\n' or '\r');

    public bool IsValid()
    {
        // JSON can set a string to an explicit null despite the non-null initializers, and the Any
        // checks below would throw on null, so such records are rejected here first.
        if (FullName is null || Email is null || Phone is null || CurrentAddress is null ||
            CurrencyCode is null || PreferredLanguageCode is null || PreferredLocation is null ||
            Notes is null) return false;
        // Applies the values to a throwaway profile so that the validation attributes declared on
        // CustomerProfile can be checked. Passing true makes the Validator check every property,
        // not only the required ones.
        var candidate = new CustomerProfile(); Apply(candidate);
        // After the attribute check, each nullable number is tested only when it has a value.
        // Decimals must fit their ranges and have at most two decimal places: 12.50 passes, but
        // 12.345 fails because decimal.Round gives 12.34. The floor bounds are compared only when
        // both are set, so MinimumFloor 5 with MaximumFloor 3 fails. CurrencyCode must be exactly
        // three ASCII capitals: "EUR" passes, "eur" or "EURO" fails.
        return Validator.TryValidateObject(candidate, new ValidationContext(candidate), [], true) &&
            !string.IsNullOrWhiteSpace(FullName) && !FullName.Any(Forbidden) &&
            !Email.Any(Forbidden) && !Phone.Any(Forbidden) &&
            !CurrentAddress.Any(Forbidden) && !CurrencyCode.Any(Forbidden) &&
            !PreferredLanguageCode.Any(Forbidden) && !PreferredLocation.Any(Forbidden) &&
            !Notes.Any(Forbidden) && (PropertyType is null || Enum.IsDefined(PropertyType.Value)) &&
            (MaximumBudget is null || MaximumBudget is >= 0 and <= 9999999999999999.99m) &&
            (MinimumAreaSquareMeters is null || MinimumAreaSquareMeters is >= 0 and <= 99999999.99m) &&
            (MaximumDownPaymentPercent is null || MaximumDownPaymentPercent is >= 0 and <= 100m) &&
            ((MaximumBudget is null || decimal.Round(MaximumBudget.Value, 2) == MaximumBudget) &&
             (MinimumAreaSquareMeters is null || decimal.Round(MinimumAreaSquareMeters.Value, 2) == MinimumAreaSquareMeters) &&
             (MaximumDownPaymentPercent is null || decimal.Round(MaximumDownPaymentPercent.Value, 2) == MaximumDownPaymentPercent)) &&
            (MinimumBedrooms is null || MinimumBedrooms is >= 0 and <= 1000) &&
            (MinimumInstallmentMonths is null || MinimumInstallmentMonths is >= 0 and <= 1200) &&
            (LatestHandoverYear is null || LatestHandoverYear is >= 1900 and <= 9999) &&
            (MinimumFloor is null || MaximumFloor is null || MinimumFloor <= MaximumFloor) &&
            CurrencyCode.Length == 3 && CurrencyCode.All(c => c is >= 'A' and <= 'Z');
    }

    /// <summary>
    /// The G29 format drops trailing zeros, and parsing that text back gives the smallest scale.
    /// For example, 12.50m becomes "12.5" and then 12.5m, which serializes as 12.5.
    /// </summary>
    static decimal? Canonical(decimal? value) => value is null ? null :
        decimal.Parse(value.Value.ToString("G29", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    /// <summary>
    /// The with expression serializes a canonicalized copy, so the record itself keeps the scale of
    /// its decimals.
    /// </summary>
    public string Json() => JsonSerializer.Serialize(this with
    {
        MaximumBudget = Canonical(MaximumBudget),
        MinimumAreaSquareMeters = Canonical(MinimumAreaSquareMeters),
        MaximumDownPaymentPercent = Canonical(MaximumDownPaymentPercent)
    });
    /// <summary>
    /// Deserialize returns null only for the JSON literal null, which is turned into this
    /// exception. Malformed JSON throws from the serializer instead. The result is not validated,
    /// so its strings may be null until IsValid is called.
    /// </summary>
    public static CustomerData Parse(string json) => JsonSerializer.Deserialize<CustomerData>(json) ??
        throw new InvalidDataException("customer_sync_invalid");
}
