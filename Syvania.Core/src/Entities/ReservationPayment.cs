/*
 * One scheduled payment on a reservation, ordered by sequence number, with its type, due date,
 * amounts due and received in EGP, receipt time and notes.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class ReservationPayment : EntityBase
{
    public Guid PropertyReservationId { get; set; }
    public PropertyReservation? PropertyReservation { get; set; }
    /// <summary>
    /// The sequence number is a plain int, and this class sets no uniqueness rule for it.
    /// </summary>
    public int SequenceNumber { get; set; }
    public ReservationPaymentType Type { get; set; }
    public DateTime DueAtUtc { get; set; }
    public decimal AmountDueEgp { get; set; }
    /// <summary>
    /// The due and received amounts are stored separately, so a partial receipt can be recorded
    /// against the amount due.
    /// </summary>
    public decimal AmountReceivedEgp { get; set; }
    public DateTime? ReceivedAtUtc { get; set; }
    [MaxLength(500)] public string Notes { get; set; } = string.Empty;
}
