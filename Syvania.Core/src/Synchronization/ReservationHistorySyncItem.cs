/*
 * Immutable record of one history event; the changing user ID may be null.
 */
namespace Syvania.Core.Synchronization
{
    public sealed record ReservationHistorySyncItem(
        Guid Id,
        Guid? ChangedByUserAccountId,
        string EventCode,
        DateTime OccurredAtUtc,
        string Details,
        DateTime CreatedAtUtc,
        DateTime UpdatedAtUtc);
}
