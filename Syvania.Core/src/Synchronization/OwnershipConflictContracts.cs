/*
 * Data contracts for changing an ownership conflict's status, resolving its owner, and reporting
 * the outcome. The `property:` target puts each StringLength limit on the generated property,
 * where DataAnnotations validation reads it.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// Notes default to an empty string, so callers may omit them.
/// </summary>
public sealed record OwnershipConflictStatusRequest(
    OwnershipConflictStatus Status,
    [property: StringLength(500)] string ResolutionNotes = "");

/// <summary>
/// The prior-owner fields are optional and default to empty strings, with a null acquisition date.
/// </summary>
public sealed record OwnershipConflictOwnerResolutionRequest(
    OwnershipConflictResolutionAction Action,
    Guid ResolutionOperationId,
    [property: StringLength(120)] string OwnerName,
    [property: StringLength(160)] string OwnerEmail,
    [property: StringLength(40)] string OwnerPhone,
    [property: StringLength(500)] string OwnerAddress,
    DateTime AcquiredAtUtc,
    OwnershipSourceType ConfirmedSourceType,
    Guid ConfirmedSourceEntityId,
    [property: StringLength(500)] string ResolutionNotes,
    [property: StringLength(120)] string PriorOwnerName = "",
    [property: StringLength(160)] string PriorOwnerEmail = "",
    [property: StringLength(40)] string PriorOwnerPhone = "",
    [property: StringLength(500)] string PriorOwnerAddress = "",
    DateTime? PriorAcquiredAtUtc = null);

/// <summary>
/// ResolvedAtUtc is nullable, so a conflict can be reported without a resolution time.
/// </summary>
public sealed record OwnershipConflictStatusResponse(
    Guid Id,
    OwnershipConflictStatus Status,
    DateTime? ResolvedAtUtc);
