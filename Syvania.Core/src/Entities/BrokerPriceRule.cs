/*
 * Describes a brokerage company's price markup, optionally tied to one project and to a validity
 * window with either end open, plus flags for whether its agents may see the developer price and
 * the company commission.
 */
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class BrokerPriceRule : EntityBase
{
    public Guid BrokerageCompanyId { get; set; }
    public Company? BrokerageCompany { get; set; }
    public Guid? RealEstateProjectId { get; set; }
    public RealEstateProject? RealEstateProject { get; set; }
    public AdjustmentType MarkupType { get; set; }
    public decimal MarkupValue { get; set; }
    public bool AgentsCanSeeDeveloperPrice { get; set; }
    public bool AgentsCanSeeCompanyCommission { get; set; }
    public DateTime? ValidFromUtc { get; set; }
    public DateTime? ValidUntilUtc { get; set; }
}
