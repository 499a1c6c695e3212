namespace Syvania.Core.Entities;
/// <summary>Customer synchronisation marker coupled to the received baseline.</summary>
public sealed class CustomerSyncState
{
    public Guid CustomerProfileId { get; set; }
    public Guid CompanyId { get; set; }
    public string Revision { get; set; } = "";
    /// <summary>
    /// The snapshot the Revision refers to; the two must be written together or later conflicts are
    /// judged against the wrong base.
    /// </summary>
    public string BaselineJson { get; set; } = "";
    public string? ConflictJson { get; set; }
    public string? ErrorCode { get; set; }
}
