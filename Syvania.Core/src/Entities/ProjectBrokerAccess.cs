/*
 * Links a brokerage company to a real estate project. It holds a brokerage-side block with its
 * time, reason and reason language, a price adjustment type and value, an optional validity window
 * and an active flag.
 */
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class ProjectBrokerAccess : EntityBase
{
    public Guid RealEstateProjectId { get; set; }
    public RealEstateProject RealEstateProject { get; set; } = null!;

    public Guid BrokerageCompanyId { get; set; }
    public Company BrokerageCompany { get; set; } = null!;

    public bool IsBlockedByBrokerage { get; set; }

    public DateTime? BrokerageBlockedAtUtc { get; set; }

    public string BrokerageBlockReason { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "und", the ISO 639 code for an undetermined language.
    /// </summary>
    public string BrokerageBlockReasonLanguageCode { get; set; } = "und";

    public AdjustmentType PriceAdjustmentType { get; set; }

    public decimal PriceAdjustmentValue { get; set; }

    /// <summary>
    /// Both bounds are nullable, so either one can be left unset.
    /// </summary>
    public DateTime? ValidFromUtc { get; set; }

    public DateTime? ValidUntilUtc { get; set; }

    public bool IsActive { get; set; } = true;
}
