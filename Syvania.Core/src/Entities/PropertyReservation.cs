/*
 * A brokerage's reservation of a unit for a customer, holding a reference code, status, time
 * window, agreed price and commissions in EGP, optional payment-plan terms, contract and
 * commission dates, history entries and payments.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class PropertyReservation : EntityBase
{
    public Guid BrokerageCompanyId { get; set; }
    public Company? BrokerageCompany { get; set; }
    public Guid CustomerProfileId { get; set; }
    public CustomerProfile? CustomerProfile { get; set; }
    public Guid PropertyUnitId { get; set; }
    public PropertyUnit? PropertyUnit { get; set; }
    public Guid RequestedByUserAccountId { get; set; }
    public UserAccount? RequestedByUserAccount { get; set; }
    [Required, MaxLength(30)] public string ReferenceCode { get; set; } = string.Empty;
    /// <summary>
    /// New reservations start in the Requested status.
    /// </summary>
    public ReservationStatus Status { get; set; } = ReservationStatus.Requested;
    public DateTime StartsAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Initializers run in declaration order, and each reads the clock separately. A reservation
    /// created at 10:00 UTC on the 1st therefore starts then and expires at about 10:00 UTC on the
    /// 8th.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; } = DateTime.UtcNow.AddDays(7);
    public decimal AgreedPriceEgp { get; set; }
    public decimal BrokerageCommissionEgp { get; set; }
    public decimal AgentCommissionEgp { get; set; }
    /// <summary>
    /// Nullable copies of the payment-plan terms, so a reservation can carry no plan terms at all.
    /// </summary>
    public decimal? DownPaymentPercent { get; set; }
    public int? InstallmentPeriodMonths { get; set; }
    public int? InstallmentIntervalMonths { get; set; }
    public decimal? CashDiscountPercent { get; set; }
    [MaxLength(100)] public string ContractReference { get; set; } = string.Empty;
    /// <summary>
    /// These three times start null, and each is stored independently of the others.
    /// </summary>
    public DateTime? ContractSignedAtUtc { get; set; }
    public DateTime? BrokerageCommissionReceivedAtUtc { get; set; }
    public DateTime? AgentCommissionPaidAtUtc { get; set; }
    [MaxLength(1500)] public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Both collections start empty, so entries can be added to a new reservation without a null
    /// check.
    /// </summary>
    public ICollection<ReservationHistoryEntry> History { get; set; } = [];
    public ICollection<ReservationPayment> Payments { get; set; } = [];
}
