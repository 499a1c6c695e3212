/*
 * Carries one ownership conflict as an immutable positional record, pairing string fields for the
 * server, claimed and local owner with Raw-prefixed local values, typed local acquisition data,
 * the server conflict id, and proof and history lists.
 */
using System.Text.Json;
using Syvania.Core.Enums;
using Syvania.Shared;

namespace Syvania.Client;

/// <summary>
/// The record's generated equality compares Proofs and History by reference, so two instances
/// holding separate lists with equal contents are not equal.
/// </summary>
public sealed record OwnershipConflictDetails(
    string DetectedAt,
    string Status,
    string ProjectName,
    string UnitNumber,
    string PropertyStatus,
    string ServerOwnerDisplay,
    string RawServerOwnerName,
    string ServerOwnerEmail,
    string ClaimedOwnerName,
    string ClaimedOwnerEmail,
    string ReportingCompany,
    string Source,
    string SourceEntityId,
    string Reason,
    string ResolutionNotes,
    string LocalOwnerName,
    string LocalOwnerEmail,
    string LocalOwnerPhone,
    string LocalOwnerAddress,
    string LocalAcquiredAt,
    string LocalRevision,
    string LocalSource,
    string LocalComparison,
    string RawLocalOwnerName,
    string RawLocalOwnerEmail,
    string RawLocalOwnerPhone,
    string RawLocalOwnerAddress,
    DateTime? LocalAcquiredAtUtc,
    OwnershipSourceType? LocalSourceType,
    Guid? LocalSourceEntityId,
    Guid ServerConflictId,
    IReadOnlyList<OwnershipProofDetails> Proofs,
    IReadOnlyList<OwnershipHistoryDetails> History);
