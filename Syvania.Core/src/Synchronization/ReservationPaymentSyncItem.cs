/*
 * Immutable record of one reservation payment that keeps the decimal amounts due and received side
 * by side; ReceivedAtUtc and Notes may be null.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization
{
    public sealed record ReservationPaymentSyncItem(
        Guid Id,
        int SequenceNumber,
        ReservationPaymentType Type,
        DateTime DueAtUtc,
        decimal AmountDueEgp,
        decimal AmountReceivedEgp,
        DateTime? ReceivedAtUtc,
        string? Notes,
        DateTime CreatedAtUtc,
        DateTime UpdatedAtUtc);
}
