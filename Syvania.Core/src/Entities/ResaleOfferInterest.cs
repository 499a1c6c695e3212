/*
 * A brokerage's interest in a resale offer on behalf of a customer, tracked through a status that
 * starts at Interested. It also holds a follow-up date, notes, and the final sale price,
 * completion time, and commission amounts with their settlement times.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class ResaleOfferInterest : EntityBase
{
    public Guid PropertyResaleOfferId { get; set; }
    public PropertyResaleOffer? PropertyResaleOffer { get; set; }
    public Guid BrokerageCompanyId { get; set; }
    public Company? BrokerageCompany { get; set; }
    public Guid CustomerProfileId { get; set; }
    public CustomerProfile? CustomerProfile { get; set; }
    public Guid CreatedByUserAccountId { get; set; }
    public UserAccount? CreatedByUserAccount { get; set; }
    public ResaleInterestStatus Status { get; set; } = ResaleInterestStatus.Interested;
    /// <summary>
    /// The follow-up time is nullable, so an interest can have no follow-up scheduled.
    /// </summary>
    public DateTime? NextFollowUpAtUtc { get; set; }
    [MaxLength(3000)] public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// All sale outcome fields are nullable and stay null until set, unlike the non-nullable
    /// commission amounts on PropertyReservation.
    /// </summary>
    public decimal? FinalSalePrice { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public decimal? BrokerageCommissionAmount { get; set; }
    public decimal? AgentCommissionAmount { get; set; }
    public DateTime? BrokerageCommissionReceivedAtUtc { get; set; }
    public DateTime? AgentCommissionPaidAtUtc { get; set; }
}
