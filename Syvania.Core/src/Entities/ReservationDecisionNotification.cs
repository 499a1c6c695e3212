/*
 * A notice to one user in a company about a status decision on a reservation. It points at the
 * history entry it came from and records when it was presented and read.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class ReservationDecisionNotification : EntityBase
{
    public Guid PropertyReservationId { get; set; }
    public PropertyReservation? PropertyReservation { get; set; }
    public Guid SourceHistoryEntryId { get; set; }
    public Guid CompanyId { get; set; }
    public Guid RecipientUserAccountId { get; set; }
    public ReservationStatus DecisionStatus { get; set; }
    public DateTime DecisionAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Both times start null and are set separately, so a notice can be presented without being
    /// read.
    /// </summary>
    public DateTime? PresentedAtUtc { get; set; }
    public DateTime? ReadAtUtc { get; set; }
    [MaxLength(1000)] public string Reason { get; set; } = string.Empty;
}
