/*
 * Records that a brokerage company registered a customer for a real estate project, and optionally
 * for one unit. It holds a reference code, an event type and a protection window. Status starts at
 * PendingConfirmation, and the confirming user and time stay null until set.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class CustomerProtectionRegistration : EntityBase
{
    public Guid BrokerageCompanyId { get; set; }
    public Company BrokerageCompany { get; set; } = null!;
    public Guid CustomerProfileId { get; set; }
    public CustomerProfile CustomerProfile { get; set; } = null!;
    public Guid RealEstateProjectId { get; set; }
    public RealEstateProject RealEstateProject { get; set; } = null!;
    public Guid? PropertyUnitId { get; set; }
    public PropertyUnit? PropertyUnit { get; set; }
    public Guid RegisteredByUserAccountId { get; set; }
    public UserAccount RegisteredByUserAccount { get; set; } = null!;
    public CustomerProtectionEventType EventType { get; set; }
    [Required, MaxLength(30)] public string ReferenceCode { get; set; } = string.Empty;
    public CustomerProtectionStatus Status { get; set; } = CustomerProtectionStatus.PendingConfirmation;
    public Guid? ConfirmedByUserAccountId { get; set; }
    public DateTime? ConfirmedAtUtc { get; set; }
    public DateTime ContactOccurredAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Computed at construction and not from ContactOccurredAtUtc. An entity created on day 0 whose
    /// contact date is then set to day -10 still ends on day 180.
    /// </summary>
    public DateTime ProtectedUntilUtc { get; set; } = DateTime.UtcNow.AddDays(180);
    [MaxLength(1500)] public string Notes { get; set; } = string.Empty;
}
