/*
 * Immutable positional records for an ownership transfer request and its response, and for listing
 * ownership conflicts; they hold no logic.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// AcquiredAtUtc is a plain DateTime, so this record does not enforce that its Kind is UTC, unlike
/// the DateTimeOffset in the response.
/// </summary>
public sealed record OwnershipTransferRequest(
    Guid PropertyUnitId,
    Guid SourceEntityId,
    string CurrentOwnerName,
    Guid NewOwnerCustomerProfileId,
    string NewOwnerName,
    string NewOwnerEmail,
    string NewOwnerPhone,
    string NewOwnerAddress,
    DateTime AcquiredAtUtc);

public sealed record OwnershipTransferResponse(
    Guid PropertyOwnershipId,
    Guid PropertyUnitId,
    string OwnerName,
    long Revision,
    DateTimeOffset ServerTimeUtc,
    string Message);

public sealed record OwnershipConflictListResponse(
    IReadOnlyList<OwnershipConflictListItem> Conflicts);

/// <summary>
/// SourceType and SourceEntityId are optional trailing parameters, so callers that omit them get
/// ManualCorrection and Guid.Empty.
/// </summary>
public sealed record OwnershipConflictListItem(
    Guid Id,
    Guid PropertyUnitId,
    string ProjectName,
    string UnitNumber,
    string CurrentOwnerName,
    string ClaimedOwnerName,
    string ReportingCompanyName,
    string Reason,
    OwnershipConflictStatus Status,
    DateTime DetectedAtUtc,
    string ResolutionNotes,
    OwnershipSourceType SourceType = OwnershipSourceType.ManualCorrection,
    Guid SourceEntityId = default);
