/*
 * Keyed by project and company, it keeps a revision string and the baseline JSON. Its conflict
 * JSON and error code stay null until set.
 */
namespace Syvania.Core.Entities;
/// <summary>Private-project synchronisation marker coupled to the received baseline.</summary>
public sealed class PrivateInventorySyncState
{
    public Guid ProjectId { get; set; }
    public Guid CompanyId { get; set; }
    public string Revision { get; set; } = "";
    public string BaselineJson { get; set; } = "";
    public string? ConflictJson { get; set; }
    public string? ErrorCode { get; set; }
}
