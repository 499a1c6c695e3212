/*
 * Immutable records hold one ownership synchronization outcome per property unit, and a report
 * that collects them and derives the ids of failed items.
 */
using Syvania.Core.Enums;

namespace Syvania.Client.Infrastructure;

public sealed record OwnershipSynchronizationItem(
    Guid Id,
    Guid PropertyUnitId,
    string Project,
    string Unit,
    string Reason,
    OwnershipConflictStatus Status,
    bool IsSuccessful,
    string Detail,
    Guid? ServerId);

public sealed record OwnershipSynchronizationReport(IReadOnlyList<OwnershipSynchronizationItem> Items)
{
    /// <summary>
    /// Rebuilt on every access; duplicate ids collapse into one entry.
    /// </summary>
    public HashSet<Guid> FailedIds => Items.Where(i => !i.IsSuccessful).Select(i => i.Id).ToHashSet();
}
