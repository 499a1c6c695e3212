/*
 * A resale listing that a brokerage creates for a unit, holding seller contact details, asking
 * price and currency, brokerage commission, agent share percent, sharing and active flags, notes
 * and attached files.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class PropertyResaleOffer : EntityBase
{
    public Guid PropertyUnitId { get; set; }
    public PropertyUnit? PropertyUnit { get; set; }
    public Guid BrokerageCompanyId { get; set; }
    public Company? BrokerageCompany { get; set; }
    public Guid CreatedByUserAccountId { get; set; }
    public UserAccount? CreatedByUserAccount { get; set; }
    [Required, MaxLength(200)] public string SellerName { get; set; } = string.Empty;
    [MaxLength(320)] public string SellerEmail { get; set; } = string.Empty;
    [MaxLength(100)] public string SellerPhone { get; set; } = string.Empty;
    [MaxLength(500)] public string SellerAddress { get; set; } = string.Empty;
    public decimal AskingPrice { get; set; }
    /// <summary>
    /// A three-letter currency code that defaults to EGP, the ISO 4217 code for the Egyptian pound.
    /// </summary>
    [Required, MaxLength(3)] public string CurrencyCode { get; set; } = "EGP";
    /// <summary>
    /// BrokerageCommissionValue is read in the unit that this type selects, and new offers start as
    /// Percentage.
    /// </summary>
    public AdjustmentType BrokerageCommissionType { get; set; } = AdjustmentType.Percentage;
    public decimal BrokerageCommissionValue { get; set; }
    public decimal AgentSharePercent { get; set; }
    /// <summary>
    /// Sharing with partner brokerages starts off, while IsActive starts on.
    /// </summary>
    public bool IsSharedWithPartnerBrokerages { get; set; }
    public bool IsActive { get; set; } = true;
    [MaxLength(3000)] public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty collection, so files can be added to a new offer without a null check.
    /// </summary>
    public ICollection<ResaleOfferFile> Files { get; set; } = [];
}
