/*
 * Records that report a private inventory sync result and pair a project's local data with its
 * remote snapshot.
 */
using Syvania.Core.Synchronization;

namespace Syvania.Data.Synchronization;

public sealed record PrivateInventorySummary(int Uploaded, int Downloaded, int Pending, int Conflicts, string? Error = null)
{
    /// <summary>
    /// Upload and download counts don't affect success.
    /// </summary>
    public bool IsSuccessful => Error == null && Pending == 0 && Conflicts == 0;
}
public sealed record PrivateInventoryEntry(Guid Id, string Name, PrivateProjectData? Local,
    PrivateInventorySnapshot? Remote, string Status);
