/*
 * A real estate project that groups property units. It holds the developer and owner company,
 * visibility and global block settings, synchronization mode, source document path, location,
 * currency, construction dates and progress, maintenance fee and meter settings. It also holds
 * collections of translations, media files, progress reports and plan items.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class RealEstateProject : EntityBase
{
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(200)] public string DeveloperName { get; set; } = string.Empty;
    /// <summary>
    /// New projects default to the DeveloperManaged origin and to Shared synchronization.
    /// </summary>
    public ProjectOrigin Origin { get; set; } = ProjectOrigin.DeveloperManaged;
    /// <summary>
    /// The owner company is nullable, so a project can exist without an owning company.
    /// </summary>
    public Guid? OwnerCompanyId { get; set; }
    public Company? OwnerCompany { get; set; }
    /// <summary>
    /// IsPrivate, IsVisibleToAllBrokerages and IsGloballyBlocked are stored separately, and this
    /// class applies no rule between them.
    /// </summary>
    public bool IsPrivate { get; set; }
    public bool IsVisibleToAllBrokerages { get; set; }
    public bool IsGloballyBlocked { get; set; }
    /// <summary>
    /// The block time, blocking company and reason are separate fields that this class does not
    /// keep in step with IsGloballyBlocked.
    /// </summary>
    public DateTime? GloballyBlockedAtUtc { get; set; }
    public Guid? GloballyBlockedByCompanyId { get; set; }
    [MaxLength(1000)] public string GlobalBlockReason { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "und", the ISO 639 code for an undetermined language, until the reason's
    /// language is set.
    /// </summary>
    [MaxLength(10)] public string GlobalBlockReasonLanguageCode { get; set; } = "und";
    public SynchronizationMode SynchronizationMode { get; set; } = SynchronizationMode.Shared;
    [MaxLength(500)] public string SourceDocumentPath { get; set; } = string.Empty;
    [MaxLength(100)] public string Country { get; set; } = string.Empty;
    [MaxLength(100)] public string City { get; set; } = string.Empty;
    [MaxLength(150)] public string District { get; set; } = string.Empty;
    [MaxLength(500)] public string Address { get; set; } = string.Empty;
    [Required, MaxLength(3)] public string CurrencyCode { get; set; } = "EGP";
    [MaxLength(4000)] public string Description { get; set; } = string.Empty;
    public ProjectStatus Status { get; set; }
    public DateTime? ConstructionStartDate { get; set; }
    public DateTime? ExpectedCompletionDate { get; set; }
    /// <summary>
    /// A plain decimal, with no range set in this class.
    /// </summary>
    public decimal ConstructionProgressPercent { get; set; }
    /// <summary>
    /// The project states its maintenance fee as a percentage, whereas PropertyUnit stores a
    /// MaintenanceFee amount.
    /// </summary>
    public decimal? MaintenanceFeePercent { get; set; }
    public RecurringChargeFrequency MaintenanceFeeFrequency { get; set; }
    public MeterStatus ElectricityMeterStatus { get; set; }
    public decimal? ElectricityMeterInstallationCost { get; set; }
    public MeterStatus WaterMeterStatus { get; set; }
    public decimal? WaterMeterInstallationCost { get; set; }

    public ICollection<PropertyUnit> PropertyUnits { get; set; } = [];
    public ICollection<ProjectTranslation> Translations { get; set; } = [];
    public ICollection<ProjectMediaFile> MediaFiles { get; set; } = [];
    public ICollection<ProjectProgressReport> ProgressReports { get; set; } = [];
    public ICollection<ProjectProgressPlanItem> ProgressPlanItems { get; set; } = [];
}
