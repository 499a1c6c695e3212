/*
 * Holds one project's data as a record with init-only properties: ownership, visibility and
 * global-block fields, descriptive, status and fee details, timestamps, and nested unit and
 * broker-access items.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// As a positional record it gets value equality, but Units and BrokerAccesses are compared by
/// reference, so two items whose lists have the same contents in different list instances are not
/// equal.
/// </summary>
public sealed record ProjectSyncItem(
    Guid Id,
    Guid OwnerCompanyId,
    ProjectOrigin Origin,
    SynchronizationMode SynchronizationMode,
    bool IsPrivate,
    bool IsVisibleToAllBrokerages,
    bool IsGloballyBlocked,
    string GlobalBlockReason,
    string GlobalBlockReasonLanguageCode,
    DateTime? GloballyBlockedAtUtc,
    Guid? GloballyBlockedByCompanyId,
    string Name,
    string DeveloperName,
    string Country,
    string CurrencyCode,
    string? City,
    string? District,
    string? Address,
    string? Description,
    ProjectStatus Status,
    DateTime? ConstructionStartDate,
    DateTime? ExpectedCompletionDate,
    decimal ConstructionProgressPercent,
    decimal? MaintenanceFeePercent,
    RecurringChargeFrequency MaintenanceFeeFrequency,
    MeterStatus ElectricityMeterStatus,
    decimal? ElectricityMeterInstallationCost,
    MeterStatus WaterMeterStatus,
    decimal? WaterMeterInstallationCost,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    IReadOnlyList<PropertyUnitSyncItem> Units,
    IReadOnlyList<ProjectBrokerAccessSyncItem> BrokerAccesses
);
