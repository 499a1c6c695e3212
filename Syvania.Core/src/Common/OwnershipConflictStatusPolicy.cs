/*
 * Open and in-review ownership conflicts count as unresolved, and an unresolved conflict overrides
 * any requested property status.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Common;

public static class OwnershipConflictStatusPolicy
{
    public static bool IsUnresolved(OwnershipConflictStatus status) =>
        status is OwnershipConflictStatus.Open or OwnershipConflictStatus.InReview;

    /// <summary>
    /// Without a conflict, the requested status passes through unchanged.
    /// </summary>
    public static PropertyStatus Protect(PropertyStatus requestedStatus, bool hasUnresolvedConflict) =>
        hasUnresolvedConflict ? PropertyStatus.Blocked : requestedStatus;
}
