/*
 * Carries the outcome of an ownership check: accepted with its ownership, a conflict with the
 * conflict id, or rejected with a message.
 */
using Syvania.Core.Entities;

namespace Syvania.Data.Ownership;

public sealed record OwnershipDecision(bool IsAccepted, bool IsConflict, PropertyOwnership? Ownership, Guid? ConflictId, string Message)
{
    /// <summary>
    /// Accepted results carry an empty message.
    /// </summary>
    public static OwnershipDecision Accepted(PropertyOwnership ownership) => new(true, false, ownership, null, string.Empty);
    public static OwnershipDecision Conflict(Guid conflictId, string message) => new(false, true, null, conflictId, message);
    public static OwnershipDecision Rejected(string message) => new(false, false, null, null, message);
}
