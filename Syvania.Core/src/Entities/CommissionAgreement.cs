/*
 * Records a commission deal between a developer company and a brokerage company, optionally for
 * one project, with the commission's type and value, an agent share percentage, a required start
 * time and an optional end time.
 */
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class CommissionAgreement : EntityBase
{
    public Guid DeveloperCompanyId { get; set; }
    public Guid BrokerageCompanyId { get; set; }
    public Guid? RealEstateProjectId { get; set; }
    public AdjustmentType BrokerageCommissionType { get; set; }
    public decimal BrokerageCommissionValue { get; set; }
    public decimal AgentSharePercent { get; set; }
    public DateTime ValidFromUtc { get; set; }
    public DateTime? ValidUntilUtc { get; set; }
}
