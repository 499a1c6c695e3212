/*
 * Immutable records carrying catalog data for synchronization: a request sends projects with
 * optional companies and developer ids, a response returns server time, projects, optional
 * companies and company data transfers, and a push response reports accepted counts.
 */
using System;
using System.Collections.Generic;
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// DeveloperCompanyIds names the developers a Both-type tenant works for; their broker access
/// rows travel in Projects.
/// </summary>
public sealed record CatalogSyncRequest(
    IReadOnlyList<ProjectSyncItem> Projects,
    IReadOnlyList<CompanySyncItem>? Companies = null,
    IReadOnlyList<Guid>? DeveloperCompanyIds = null);

public sealed record CatalogSyncResponse(
    DateTimeOffset ServerTimeUtc,
    IReadOnlyList<ProjectSyncItem> Projects,
    IReadOnlyList<CompanySyncItem>? Companies = null,
    IReadOnlyList<CompanyDataTransferSyncItem>? CompanyDataTransfers = null);

/// <summary>
/// Marks one entity, named by type and id, as moved from PreviousCompanyId to CompanyId at
/// OccurredAtUtc.
/// </summary>
public sealed record CompanyDataTransferSyncItem(
    string EntityType,
    Guid EntityId,
    Guid PreviousCompanyId,
    Guid CompanyId,
    DateTime OccurredAtUtc);

/// <summary>
/// Company snapshot whose optional custom logo travels as raw bytes with its content type.
/// </summary>
public sealed record CompanySyncItem(
    Guid Id,
    string Name,
    CompanyType Type,
    bool IsActive,
    bool IsDemoEnvironment,
    DateTime? DemoExpiresAtUtc,
    bool BrandingConfigured,
    CompanyBrandingMode BrandingMode,
    byte[]? CustomLogoData,
    string? CustomLogoContentType,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);

/// <summary>
/// Counts of projects and units accepted from a push, with the server's time.
/// </summary>
public sealed record CatalogPushResponse(
    int ProjectsAccepted,
    int UnitsAccepted,
    DateTimeOffset ServerTimeUtc);
