/*
 * One page of project snapshots, with an optional offset for the next page.
 */
namespace Syvania.Core.Synchronization;
public sealed record PrivateInventoryPage(IReadOnlyList<PrivateInventorySnapshot> Projects, int? NextOffset);
