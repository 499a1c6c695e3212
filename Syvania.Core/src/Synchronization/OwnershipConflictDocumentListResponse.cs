/*
 * Wraps the read-only list of conflict document items returned as one response.
 */
namespace Syvania.Core.Synchronization;

public sealed record OwnershipConflictDocumentListResponse(
    IReadOnlyList<OwnershipConflictDocumentItem> Documents);
