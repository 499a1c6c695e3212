/*
 * One logged event on a reservation, identified by an event code of up to 80 characters, with its
 * time, the optional user who made the change, and details.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class ReservationHistoryEntry : EntityBase
{
    public Guid PropertyReservationId { get; set; }
    public PropertyReservation? PropertyReservation { get; set; }
    /// <summary>
    /// The changing user is nullable, so entries can be logged with no user attached.
    /// </summary>
    public Guid? ChangedByUserAccountId { get; set; }
    public UserAccount? ChangedByUserAccount { get; set; }
    [Required, MaxLength(80)] public string EventCode { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; } = DateTime.UtcNow;
    [MaxLength(1000)] public string Details { get; set; } = string.Empty;
}
