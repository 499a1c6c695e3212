/*
 * Describes a project update guarded by an expected revision, and its result.
 */
namespace Syvania.Core.Synchronization;
public sealed record PrivateInventoryChange(Guid Id,string ExpectedRevision,PrivateProjectData Data);
public sealed record PrivateInventoryResult(Guid Id,PrivateInventorySnapshot Project,string? Error=null);
/// <summary>
/// The exception message is the bare code.
/// </summary>
public sealed class PrivateInventoryException:Exception{public PrivateInventoryException(string code):base(code){}}
