namespace Syvania.Core.Synchronization;

/// <summary>
/// IsConsistent is carried as its own value beside the counts, so this record does not tie it to
/// any of them. Details is optional and defaults to null when omitted.
/// </summary>
public sealed record OwnershipIntegrityAuditResponse(
    DateTime CheckedAtUtc,
    bool IsConsistent,
    int OwnershipRecords,
    int HistoryEvents,
    int TotalConflicts,
    int OpenOrInReviewConflicts,
    int DuplicateCurrentOwnerships,
    int UnitsWithMultipleCompletedInitialSales,
    int SoldUnitsWithoutOwnership,
    int CompletedInitialSalesWithoutHistory,
    int CompletedResalesWithoutHistory,
    int HistoryWithoutCurrentOwnership,
    int RevisionMismatches,
    int CurrentSourcesWithoutHistory,
    IReadOnlyList<string> Findings,
    IReadOnlyList<OwnershipIntegrityFindingItem>? Details = null)
{
    /// <summary>
    /// The open and in-review conflicts the audit covers; empty when the server sends none.
    /// </summary>
    public IReadOnlyList<OwnershipConflictListItem> Conflicts { get; init; } = [];
}
