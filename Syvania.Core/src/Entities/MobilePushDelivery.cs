/*
 * Holds one push message for a device registration, linked to a source history entry and a
 * property reservation. Status is a free string that starts as "Pending", with zero attempts, and
 * the record also keeps the send time and the last error.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class MobilePushDelivery : EntityBase
{
    public Guid MobilePushRegistrationId { get; set; }
    public Guid SourceHistoryEntryId { get; set; }
    public Guid PropertyReservationId { get; set; }
    [Required, MaxLength(80)] public string EventCode { get; set; } = string.Empty;
    /// <summary>
    /// The title falls back to "Syvania" when none is set.
    /// </summary>
    [Required, MaxLength(200)] public string Title { get; set; } = "Syvania";
    [Required, MaxLength(500)] public string Body { get; set; } = string.Empty;
    [Required, MaxLength(24)] public string Status { get; set; } = "Pending";
    public int Attempts { get; set; }
    /// <summary>
    /// Set to the construction time, so a new delivery's next attempt time is the moment it was
    /// created.
    /// </summary>
    public DateTime NextAttemptAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? SentAtUtc { get; set; }
    [MaxLength(1000)] public string LastError { get; set; } = string.Empty;
}
