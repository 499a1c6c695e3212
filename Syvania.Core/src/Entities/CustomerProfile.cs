/*
 * Holds a company's customer record: contact details, currency, language and a set of property
 * search criteria. The criteria are optional numeric limits plus required-feature flags. Notes and
 * an active flag follow, and the profile's property selections and files sit in collections that
 * start empty.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class CustomerProfile : EntityBase
{
    public Guid CompanyId { get; set; }
    public Guid? RealEstateProjectId { get; set; }

    [Required]
    [MaxLength(200)]
    public string FullName { get; set; } = string.Empty;

    [MaxLength(200)]
    public string Email { get; set; } = string.Empty;

    [MaxLength(100)]
    public string Phone { get; set; } = string.Empty;

    [MaxLength(500)]
    public string CurrentAddress { get; set; } = string.Empty;

    /// <summary>
    /// A new profile defaults to "EUR" and to "en" unless these are set. Both are required and
    /// capped at 3 and 10 characters.
    /// </summary>
    [Required]
    [MaxLength(3)]
    public string CurrencyCode { get; set; } = "EUR";

    [Required]
    [MaxLength(10)]
    public string PreferredLanguageCode { get; set; } = "en";

    [MaxLength(150)]
    public string PreferredLocation { get; set; } = string.Empty;

    /// <summary>
    /// Each criterion from here to MinimumInstallmentMonths is nullable, so a profile can leave any
    /// of them unset instead of storing zero.
    /// </summary>
    public PropertyType? PropertyType { get; set; }
    public decimal? MaximumBudget { get; set; }
    public decimal? MinimumAreaSquareMeters { get; set; }
    public int? MinimumBedrooms { get; set; }

    public int? PreferredFloor { get; set; }
    public int? MinimumFloor { get; set; }
    public int? MaximumFloor { get; set; }
    /// <summary>
    /// This flag and every Requires flag below default to false on a new profile.
    /// </summary>
    public bool ExcludesTopFloor { get; set; }
    public bool RequiresElevator { get; set; }
    public int? MaximumFloorWithoutElevator { get; set; }
    public int? LatestHandoverYear { get; set; }
    public decimal? MaximumDownPaymentPercent { get; set; }
    public int? MinimumInstallmentMonths { get; set; }

    public bool RequiresSeaView { get; set; }
    public bool RequiresSeaAccess { get; set; }
    public bool RequiresPrivateBeach { get; set; }
    public bool RequiresPoolView { get; set; }
    public bool RequiresWaterFilter { get; set; }
    public bool RequiresFurnished { get; set; }
    public bool RequiresBalcony { get; set; }
    public bool RequiresTerrace { get; set; }
    public bool RequiresGarden { get; set; }
    public bool RequiresPool { get; set; }

    [MaxLength(3000)]
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// New profiles start active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Both collections start as empty lists, so a new profile can be added to without a null
    /// check.
    /// </summary>
    public ICollection<CustomerPropertySelection> PropertySelections { get; set; } = new List<CustomerPropertySelection>();
    public ICollection<CustomerFile> Files { get; set; } = new List<CustomerFile>();
}
