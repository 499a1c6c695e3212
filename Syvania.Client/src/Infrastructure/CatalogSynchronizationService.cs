using Microsoft.EntityFrameworkCore;
using Syvania.Client.Security;
using Syvania.Core.Common;
using Syvania.Core.Entities;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Owner-of-record synchronization client.
/// One tenant upload, then company-scoped download.
/// </summary>
public sealed class CatalogSynchronizationService
{
    private readonly ImmobilienDbContext _database;
    private readonly SyvaniaServerClient _serverClient;

    public IProgress<SynchronizationProgress>? Progress { get; init; }

    public CatalogSynchronizationService(
        ImmobilienDbContext database,
        SyvaniaServerClient serverClient)
    {
        _database = database;
        _serverClient = serverClient;
    }

    public async Task<CatalogSynchronizationResult> SynchronizeAsync(
        Guid signedInCompanyId,
        CancellationToken cancellationToken = default)
    {
        // A failed or empty first download ends the run before any local data changes.
        Progress?.Report(new SynchronizationProgress(SynchronizationStage.CatalogDownload));
        var initialSnapshot = await _serverClient
            .DownloadCatalogAsync(cancellationToken);
        if (!initialSnapshot.IsSuccessful || initialSnapshot.Payload is null)
        {
            return CatalogSynchronizationResult.Failed(initialSnapshot.Detail);
        }

        Progress?.Report(new SynchronizationProgress(SynchronizationStage.Companies));
        await ApplyCompaniesAsync(
            initialSnapshot.Payload.Companies,
            cancellationToken);
        await CompanyDataTransferService.ApplyAsync(
            _database,
            initialSnapshot.Payload.CompanyDataTransfers,
            cancellationToken);

        var signedInCompany = await _database.Companies
            .AsNoTracking()
            .SingleOrDefaultAsync(
                item => item.Id == signedInCompanyId,
                cancellationToken);
        // Companies from the first snapshot are saved before this lookup. A company missing here
        // means the server did not supply it, and the run stops before any catalog data is sent.
        if (signedInCompany is null)
        {
            return CatalogSynchronizationResult.Failed(
                "The signed-in company is not available locally.");
        }

        var uploadedProjects = 0;
        var uploadedUnits = 0;

        // Brokerages are read-only — skip the catalog push for them.
        var pushedCatalog = false;
        // The company's stored type is combined with the session role, and this result decides
        // both the upload and the developer grants that are requested.
        var effectiveType = CompanyRolePolicy.EffectiveType(signedInCompany.Type, AppSession.Role);
        // Platform administrators never push, even when the company is a developer. Only an effective
        // Developer or DeveloperAndBrokerage type uploads, and brokerages download only.
        if (AppSession.Role != Syvania.Core.Enums.UserRole.PlatformAdministrator &&
            effectiveType is Core.Enums.CompanyType.Developer or Core.Enums.CompanyType.DeveloperAndBrokerage)
        {
            Progress?.Report(new SynchronizationProgress(SynchronizationStage.CatalogPrepareUpload));
            var upload = await CreateUploadAsync(
                signedInCompanyId,
                effectiveType,
                cancellationToken);

            Progress?.Report(new SynchronizationProgress(SynchronizationStage.CatalogUpload));
            var pushResult = await _serverClient.PushCatalogAsync(upload, cancellationToken);
            // A rejected push stops the run. Company data from the first snapshot stays saved, but
            // no catalog records are applied.
            if (!pushResult.IsSuccessful || pushResult.Payload is null)
            {
                return CatalogSynchronizationResult.Failed(pushResult.Detail);
            }

            uploadedProjects = pushResult.Payload.ProjectsAccepted;
            uploadedUnits    = pushResult.Payload.UnitsAccepted;
            pushedCatalog = true;
        }

        if (pushedCatalog)
        {
            Progress?.Report(new SynchronizationProgress(SynchronizationStage.CatalogDownload));
        }
        // Without a push, the first snapshot is reused, so the server is read only once. After a
        // push, the catalog is fetched again so locally applied records include what the server
        // accepted. Company data transfers are applied only from the first snapshot.
        var downloadResult = pushedCatalog
            ? await _serverClient.DownloadCatalogAsync(cancellationToken)
            : initialSnapshot;
        if (!downloadResult.IsSuccessful || downloadResult.Payload is null)
        {
            return CatalogSynchronizationResult.Failed(downloadResult.Detail);
        }

        // Companies from the first snapshot were already applied, so they are reapplied only when
        // a second download happened.
        if (pushedCatalog)
        {
            await ApplyCompaniesAsync(
                downloadResult.Payload.Companies,
                cancellationToken);
        }

        var receivedProjects = downloadResult.Payload.Projects.Count;
        var receivedUnits = downloadResult.Payload.Projects.Sum(project => project.Units.Count);
        Progress?.Report(new SynchronizationProgress(SynchronizationStage.CatalogSave));
        var applied = await ApplyDownloadAsync(
            downloadResult.Payload.Projects,
            signedInCompanyId,
            effectiveType,
            cancellationToken,
            retryAfterConcurrencyConflict: true);

        Progress?.Report(new SynchronizationProgress(
            SynchronizationStage.CatalogReady,
            applied,
            null,
            SynchronizationProgressUnit.Projects));
        return CatalogSynchronizationResult.Succeeded(
            uploadedProjects,
            uploadedUnits,
            receivedProjects,
            receivedUnits,
            downloadResult.Payload.ServerTimeUtc);
    }

    private async Task ApplyCompaniesAsync(
        IReadOnlyList<CompanySyncItem>? companies,
        CancellationToken cancellationToken)
    {
        // A null list changes nothing and skips the save. An empty list still goes through a save.
        if (companies is null)
        {
            return;
        }

        foreach (var source in companies)
        {
            var target = await _database.Companies.SingleOrDefaultAsync(
                item => item.Id == source.Id,
                cancellationToken);
            if (target is null)
            {
                target = new Company { Id = source.Id };
                _database.Companies.Add(target);
            }
            else if (target.UpdatedAtUtc > source.UpdatedAtUtc)
            {
                continue;
            }

            target.Name = source.Name;
            target.Type = source.Type;
            target.IsActive = source.IsActive;
            target.IsDemoEnvironment = source.IsDemoEnvironment;
            target.DemoExpiresAtUtc = source.DemoExpiresAtUtc;
            target.BrandingMode = source.BrandingMode;
            target.CustomLogoData = source.CustomLogoData;
            target.CustomLogoContentType = source.CustomLogoContentType;
            target.CreatedAtUtc = source.CreatedAtUtc;
            target.UpdatedAtUtc = source.UpdatedAtUtc;
        }

        // A single save covers every company row, so the company data for one call is committed
        // together.
        await SaveAuthoritativeServerStateAsync(cancellationToken);
    }

    private async Task<CatalogSyncRequest> CreateUploadAsync(
        Guid companyId,
        Core.Enums.CompanyType companyType,
        CancellationToken cancellationToken)
    {
        // When this company develops on behalf of brokerages, the tenant push
        // carries those broker access rows, and the developers' project/unit
        // edit grants arrive so the partner's shared units stay editable.
        var developerCompanyIds =
            companyType == Core.Enums.CompanyType.DeveloperAndBrokerage
                ? await _serverClient.GetDeveloperCompanyIdsAsync(cancellationToken)
                : Array.Empty<Guid>();

        // Only projects owned by this company are uploaded, so this list never picks up shared
        // partner projects.
        var projects = await _database.RealEstateProjects
            .AsNoTracking()
            .Include(p => p.PropertyUnits).ThenInclude(u => u.PaymentPlans)
            .Where(p => p.OwnerCompanyId == companyId)
            .OrderBy(p => p.Id)
            .ToListAsync(cancellationToken);

        var projectIds = projects.Select(p => p.Id).ToArray();
        var unitIds    = projects.SelectMany(p => p.PropertyUnits).Select(u => u.Id).ToArray();

        var accessQuery = _database.ProjectBrokerAccesses.AsNoTracking()
            .Where(a => projectIds.Contains(a.RealEstateProjectId));
        if (developerCompanyIds.Length > 0)
        {
            // Developer tenants push partner brokerage grants for the shared
            // catalog plus broker-company grants for the developer's own
            // brokerage projects.
            accessQuery = accessQuery.Where(a =>
                developerCompanyIds.Contains(a.BrokerageCompanyId) ||
                a.BrokerageCompanyId == companyId);
        }
        else
        {
            accessQuery = accessQuery.Where(a => a.BrokerageCompanyId == companyId);
        }

        var accesses = await accessQuery.ToListAsync(cancellationToken);

        // Mirror the server's conflict barrier so a converted Available unit
        // whose conflict is not yet resolved cannot be re-broadcast.
        var unresolvedConflictUnitIds = unitIds.Length == 0
            ? new HashSet<Guid>()
            : await _database.OwnershipConflicts
                .AsNoTracking()
                .Where(r => r.ResolvedAtUtc == null &&
                            unitIds.Contains(r.PropertyUnitId))
                .Select(r => r.PropertyUnitId)
                .ToHashSetAsync(cancellationToken);

        return new CatalogSyncRequest(
            projects.Select(project => ToSyncItem(
                project,
                accesses.Where(access => access.RealEstateProjectId == project.Id),
                unresolvedConflictUnitIds)).ToArray(),
            DeveloperCompanyIds: developerCompanyIds.ToArray());
    }

    private async Task<int> ApplyDownloadAsync(
        IReadOnlyList<ProjectSyncItem> incomingProjects,
        Guid signedInCompanyId,
        Core.Enums.CompanyType companyType,
        CancellationToken cancellationToken,
        bool retryAfterConcurrencyConflict = true)
    {
        // Each page of 25 projects is saved on its own. For example, 60 incoming projects give
        // saves after 25, 50 and 60. If a later page fails, the earlier pages stay committed.
        const int pageSize = 25;
        var incomingIds     = incomingProjects.Select(p => p.Id).ToHashSet();
        var incomingUnitIds = incomingProjects.SelectMany(p => p.Units).Select(u => u.Id).ToHashSet();

        // Only projects named in the payload are loaded. Local projects the server omits are left
        // untouched rather than deleted.
        var existingProjects = await _database.RealEstateProjects
            .Include(p => p.PropertyUnits).ThenInclude(u => u.PaymentPlans)
            .Where(p => incomingIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, cancellationToken);
        var existingAccesses = await _database.ProjectBrokerAccesses
            .Where(a => incomingIds.Contains(a.RealEstateProjectId))
            .ToListAsync(cancellationToken);

        // Strict record integrity: a unit whose ownership conflict is
        // unresolved keeps its protected status regardless of what the
        // server supplies.
        var unresolvedConflictUnitIds = incomingUnitIds.Count == 0
            ? new HashSet<Guid>() :
            await _database.OwnershipConflicts
                .AsNoTracking()
                .Where(r =>
                    r.ResolvedAtUtc == null &&
                    incomingUnitIds.Contains(r.PropertyUnitId))
                .Select(r => r.PropertyUnitId)
                .ToHashSetAsync(cancellationToken);

        try
        {
            // Apply in pages of projects, saving after each page.
            for (var start = 0; start < incomingProjects.Count; start += pageSize)
            {
                var page = incomingProjects.Skip(start).Take(pageSize);
                foreach (var source in page)
                {
                    // Units that are new to this project are attached through the project's
                    // collection, so they are saved with it.
                    var target = existingProjects.TryGetValue(source.Id, out var existing)
                        ? existing
                        : new RealEstateProject
                        {
                            Id = source.Id,
                            PropertyUnits = []
                        };

                    ApplyProject(source, target);
                    // A project is added only when it was not preloaded. Its fields are filled
                    // before Add, so it enters tracking complete.
                    if (!existingProjects.ContainsKey(source.Id))
                    {
                        _database.RealEstateProjects.Add(target);
                    }

                    foreach (var unitItem in source.Units)
                    {
                        var unit = target.PropertyUnits.FirstOrDefault(existing =>
                            existing.Id == unitItem.Id);
                        if (unit is null)
                        {
                            unit = new PropertyUnit { Id = unitItem.Id };
                            target.PropertyUnits.Add(unit);
                        }

                        // The status passes through the ownership conflict policy, so a server
                        // status cannot override a unit whose local review is still open.
                        ApplyUnit(unitItem, unit, unresolvedConflictUnitIds.Contains(unitItem.Id));

                        var retainedPlanIds = unitItem.PaymentPlans
                            .Select(p => p.Id)
                            .ToHashSet();
                        // Payment plans the server no longer lists for this unit are deleted. An
                        // empty plan list removes all of the unit's plans.
                        _database.PropertyPaymentPlans.RemoveRange(
                            unit.PaymentPlans.Where(p => !retainedPlanIds.Contains(p.Id)));

                        foreach (var planItem in unitItem.PaymentPlans)
                        {
                            var plan = unit.PaymentPlans.FirstOrDefault(existing =>
                                existing.Id == planItem.Id);
                            if (plan is null)
                            {
                                plan = new PropertyPaymentPlan { Id = planItem.Id };
                                unit.PaymentPlans.Add(plan);
                            }

                            ApplyPaymentPlan(planItem, plan);
                        }
                    }

                    var retainedAccessIds = source.BrokerAccesses
                        .Select(access => access.Id)
                        .ToHashSet();
                    // Stale grants are taken out of the shared list as well as deleted. Otherwise
                    // a later lookup by id could reuse a row that is already marked for deletion.
                    var staleAccesses = existingAccesses
                        .Where(access =>
                            access.RealEstateProjectId == source.Id &&
                            !retainedAccessIds.Contains(access.Id))
                        .ToArray();
                    _database.ProjectBrokerAccesses.RemoveRange(staleAccesses);
                    foreach (var staleAccess in staleAccesses)
                    {
                        existingAccesses.Remove(staleAccess);
                    }

                    foreach (var accessItem in source.BrokerAccesses)
                    {
                        var access = existingAccesses.FirstOrDefault(existing =>
                            existing.Id == accessItem.Id);
                        if (access is null)
                        {
                            access = new ProjectBrokerAccess { Id = accessItem.Id };
                            _database.ProjectBrokerAccesses.Add(access);
                            // New grants join the shared list, so a repeated access id in the
                            // payload updates the same row instead of inserting it twice.
                            existingAccesses.Add(access);
                        }

                        ApplyBrokerAccess(accessItem, access);
                    }
                }

                await SaveAuthoritativeServerStateAsync(cancellationToken);
            }
        }
        catch (DbUpdateConcurrencyException) when (retryAfterConcurrencyConflict)
        {
            foreach (var entry in _database.ChangeTracker.Entries().ToArray())
            {
                entry.State = EntityState.Detached;
            }

            return await ApplyDownloadAsync(
                incomingProjects,
                signedInCompanyId,
                companyType,
                cancellationToken,
                retryAfterConcurrencyConflict: false);
        }

        // This counts incoming projects, not saved rows or pages. An empty payload yields 0; the
        // figure is reported as progress only.
        return incomingProjects.Count;
    }

    /// <summary>
    /// Live same-id conflict sync can briefly race. The server is authoritative; refresh
    /// changed rows, keep created rows, then retry the shared confirmation save.
    /// </summary>
    private async Task SaveAuthoritativeServerStateAsync(CancellationToken cancellationToken)
    {
        const int maximumAttempts = 3;
        for (var attempt = 0; attempt < maximumAttempts; attempt++)
        {
            try
            {
                await _database.SaveChangesAsync(cancellationToken);
                return;
            }
            catch (DbUpdateConcurrencyException exception) when (attempt < maximumAttempts - 1)
            {
                foreach (var entry in exception.Entries)
                {
                    var databaseValues = await entry.GetDatabaseValuesAsync(cancellationToken);
                    // A null result means the row no longer exists. A pending delete has nothing
                    // left to remove, so it is detached. Any other change is re-inserted as a new
                    // row so the server's record is kept.
                    if (databaseValues is null)
                    {
                        entry.State = entry.State == EntityState.Deleted
                            ? EntityState.Detached
                            : EntityState.Added;
                        continue;
                    }

                    entry.OriginalValues.SetValues(databaseValues);
                }
            }
        }
    }

    private static ProjectSyncItem ToSyncItem(
        RealEstateProject project,
        IEnumerable<ProjectBrokerAccess> brokerAccesses,
        IReadOnlySet<Guid> unresolvedConflictUnitIds) =>
        new(
            project.Id,
            project.OwnerCompanyId ?? Guid.Empty,
            project.Origin,
            project.SynchronizationMode,
            project.IsPrivate,
            project.IsVisibleToAllBrokerages,
            project.IsGloballyBlocked,
            project.GlobalBlockReason,
            project.GlobalBlockReasonLanguageCode,
            project.GloballyBlockedAtUtc,
            project.GloballyBlockedByCompanyId,
            project.Name,
            project.DeveloperName,
            project.Country,
            project.CurrencyCode,
            project.City,
            project.District,
            project.Address,
            project.Description,
            project.Status,
            project.ConstructionStartDate,
            project.ExpectedCompletionDate,
            project.ConstructionProgressPercent,
            project.MaintenanceFeePercent,
            project.MaintenanceFeeFrequency,
            project.ElectricityMeterStatus,
            project.ElectricityMeterInstallationCost,
            project.WaterMeterStatus,
            project.WaterMeterInstallationCost,
            project.CreatedAtUtc,
            project.UpdatedAtUtc,
            project.PropertyUnits.Select(unit => new PropertyUnitSyncItem(
                unit.Id,
                unit.UnitNumber,
                unit.Building,
                unit.ProjectPhase,
                unit.Floor,
                unit.PropertyType,
                OwnershipConflictStatusPolicy.Protect(
                    unit.Status,
                    unresolvedConflictUnitIds.Contains(unit.Id)),
                unit.LivingAreaSquareMeters,
                unit.LandAreaSquareMeters,
                unit.GardenAreaSquareMeters,
                unit.RoofAreaSquareMeters,
                unit.ViewDescription,
                unit.Bedrooms,
                unit.Bathrooms,
                unit.HasBalcony,
                unit.HasTerrace,
                unit.HasGarden,
                unit.HasPrivatePool,
                unit.HasSharedPool,
                unit.HasSeaView,
                unit.HasPoolView,
                unit.HasSeaAccess,
                unit.HasPrivateBeach,
                unit.HasElevator,
                unit.IsTopFloor,
                unit.HasWaterFilter,
                unit.IsFurnished,
                unit.Price,
                unit.CurrencyCode,
                unit.DownPaymentPercent,
                unit.InstallmentPeriodMonths,
                unit.InstallmentIntervalMonths,
                unit.CashDiscountPercent,
                unit.HandoverDate,
                unit.MaintenanceFee,
                unit.MaintenanceFeeFrequency,
                unit.ElectricityMeterStatus,
                unit.ElectricityMeterInstallationCost,
                unit.WaterMeterStatus,
                unit.WaterMeterInstallationCost,
                unit.Notes,
                unit.CreatedAtUtc,
                unit.UpdatedAtUtc,
                unit.PaymentPlans.Select(plan => new PaymentPlanSyncItem(
                    plan.Id,
                    plan.DownPaymentPercent,
                    plan.InstallmentPeriodMonths,
                    plan.InstallmentIntervalMonths,
                    plan.CashDiscountPercent,
                    plan.CreatedAtUtc,
                    plan.UpdatedAtUtc)).ToList(),
                unit.GrossAreaSquareMeters,
                2)).ToList(),
            brokerAccesses.Select(access => new ProjectBrokerAccessSyncItem(
                access.Id,
                access.BrokerageCompanyId,
                access.IsActive,
                access.IsBlockedByBrokerage,
                access.BrokerageBlockReason,
                access.BrokerageBlockReasonLanguageCode,
                access.BrokerageBlockedAtUtc,
                access.PriceAdjustmentType,
                access.PriceAdjustmentValue,
                access.ValidFromUtc,
                access.ValidUntilUtc,
                access.CreatedAtUtc,
                access.UpdatedAtUtc)).ToList());

    private static void ApplyProject(
        ProjectSyncItem source,
        RealEstateProject target)
    {
        target.OwnerCompanyId = source.OwnerCompanyId;
        target.Origin = source.Origin;
        target.SynchronizationMode = source.SynchronizationMode;
        target.IsPrivate = source.IsPrivate;
        target.IsVisibleToAllBrokerages = source.IsVisibleToAllBrokerages;
        target.IsGloballyBlocked = source.IsGloballyBlocked;
        target.GlobalBlockReason = source.GlobalBlockReason;
        target.GlobalBlockReasonLanguageCode = source.GlobalBlockReasonLanguageCode;
        target.GloballyBlockedAtUtc = source.GloballyBlockedAtUtc;
        target.GloballyBlockedByCompanyId = source.GloballyBlockedByCompanyId;
        target.Name = source.Name;
        target.DeveloperName = source.DeveloperName;
        target.Country = source.Country;
        target.CurrencyCode = source.CurrencyCode;
        target.City = source.City;
        target.District = source.District;
        target.Address = source.Address;
        target.Description = source.Description;
        target.Status = source.Status;
        target.ConstructionStartDate = source.ConstructionStartDate;
        target.ExpectedCompletionDate = source.ExpectedCompletionDate;
        target.ConstructionProgressPercent = source.ConstructionProgressPercent;
        target.MaintenanceFeePercent = source.MaintenanceFeePercent;
        target.MaintenanceFeeFrequency = source.MaintenanceFeeFrequency;
        target.ElectricityMeterStatus = source.ElectricityMeterStatus;
        target.ElectricityMeterInstallationCost = source.ElectricityMeterInstallationCost;
        target.WaterMeterStatus = source.WaterMeterStatus;
        target.WaterMeterInstallationCost = source.WaterMeterInstallationCost;
        target.CreatedAtUtc = source.CreatedAtUtc;
        target.UpdatedAtUtc = source.UpdatedAtUtc;
    }

    private static void ApplyUnit(
        PropertyUnitSyncItem source,
        PropertyUnit target,
        bool hasUnresolvedOwnershipConflict)
    {
        target.UnitNumber = source.UnitNumber;
        target.Building = source.Building;
        target.ProjectPhase = source.ProjectPhase;
        target.Floor = source.Floor;
        target.PropertyType = source.PropertyType;
        target.Status = OwnershipConflictStatusPolicy.Protect(
            source.Status,
            hasUnresolvedOwnershipConflict);
        target.LivingAreaSquareMeters = source.LivingAreaSquareMeters;
        // The gross area is copied only from area schema 2 or later. Payloads from older schemas
        // leave the locally stored gross area as it is.
        if (source.AreaSchemaVersion >= 2)
        {
            target.GrossAreaSquareMeters = source.GrossAreaSquareMeters;
        }
        target.LandAreaSquareMeters = source.LandAreaSquareMeters;
        target.GardenAreaSquareMeters = source.GardenAreaSquareMeters;
        target.RoofAreaSquareMeters = source.RoofAreaSquareMeters;
        target.ViewDescription = source.ViewDescription;
        target.Bedrooms = source.Bedrooms;
        target.Bathrooms = source.Bathrooms;
        target.HasBalcony = source.HasBalcony;
        target.HasTerrace = source.HasTerrace;
        target.HasGarden = source.HasGarden;
        target.HasPrivatePool = source.HasPrivatePool;
        target.HasSharedPool = source.HasSharedPool;
        target.HasSeaView = source.HasSeaView;
        target.HasPoolView = source.HasPoolView;
        target.HasSeaAccess = source.HasSeaAccess;
        target.HasPrivateBeach = source.HasPrivateBeach;
        target.HasElevator = source.HasElevator;
        target.IsTopFloor = source.IsTopFloor;
        target.HasWaterFilter = source.HasWaterFilter;
        target.IsFurnished = source.IsFurnished;
        target.Price = source.Price;
        target.CurrencyCode = source.CurrencyCode;
        target.DownPaymentPercent = source.DownPaymentPercent;
        target.InstallmentPeriodMonths = source.InstallmentPeriodMonths;
        target.InstallmentIntervalMonths = source.InstallmentIntervalMonths;
        target.CashDiscountPercent = source.CashDiscountPercent;
        target.HandoverDate = source.HandoverDate;
        target.MaintenanceFee = source.MaintenanceFee;
        target.MaintenanceFeeFrequency = source.MaintenanceFeeFrequency;
        target.ElectricityMeterStatus = source.ElectricityMeterStatus;
        target.ElectricityMeterInstallationCost = source.ElectricityMeterInstallationCost;
        target.WaterMeterStatus = source.WaterMeterStatus;
        target.WaterMeterInstallationCost = source.WaterMeterInstallationCost;
        target.Notes = source.Notes;
        target.CreatedAtUtc = source.CreatedAtUtc;
        target.UpdatedAtUtc = source.UpdatedAtUtc;
    }

    private static void ApplyPaymentPlan(
        PaymentPlanSyncItem source,
        PropertyPaymentPlan target)
    {
        target.DownPaymentPercent = source.DownPaymentPercent;
        target.InstallmentPeriodMonths = source.InstallmentPeriodMonths;
        target.InstallmentIntervalMonths = source.InstallmentIntervalMonths;
        target.CashDiscountPercent = source.CashDiscountPercent;
        target.CreatedAtUtc = source.CreatedAtUtc;
        target.UpdatedAtUtc = source.UpdatedAtUtc;
    }

    private static void ApplyBrokerAccess(
        ProjectBrokerAccessSyncItem source,
        ProjectBrokerAccess target)
    {
        target.BrokerageCompanyId = source.BrokerageCompanyId;
        target.IsActive = source.IsActive;
        target.IsBlockedByBrokerage = source.IsBlockedByBrokerage;
        target.BrokerageBlockReason = source.BrokerageBlockReason;
        target.BrokerageBlockReasonLanguageCode = source.BrokerageBlockReasonLanguageCode;
        target.BrokerageBlockedAtUtc = source.BrokerageBlockedAtUtc;
        target.PriceAdjustmentType = source.PriceAdjustmentType;
        target.PriceAdjustmentValue = source.PriceAdjustmentValue;
        target.ValidFromUtc = source.ValidFromUtc;
        target.ValidUntilUtc = source.ValidUntilUtc;
        target.CreatedAtUtc = source.CreatedAtUtc;
        target.UpdatedAtUtc = source.UpdatedAtUtc;
    }
}

// Older copy of the result type; the one in the build is the record in CatalogSynchronizationResult.cs.
#if false
/// <summary>
/// Failed results carry only Detail, with every count left at zero and no server time. Succeeded
/// results leave Detail null.
/// </summary>
public sealed class CatalogSynchronizationResult
{
    private CatalogSynchronizationResult()
    {
    }

    public bool IsSuccessful { get; private init; }

    public string? Detail { get; private init; }

    public int UploadedProjects { get; private init; }

    public int UploadedUnits { get; private init; }

    public int ReceivedProjects { get; private init; }

    public int ApplyBatchCount { get; private init; }

    public DateTime? ServerTimeUtc { get; private init; }

    public static CatalogSynchronizationResult Succeeded(
        int uploadedProjects,
        int uploadedUnits,
        int receivedProjects,
        int applyBatchCount,
        DateTime? serverTimeUtc) => new()
    {
        IsSuccessful = true,
        UploadedProjects = uploadedProjects,
        UploadedUnits = uploadedUnits,
        ReceivedProjects = receivedProjects,
        ApplyBatchCount = applyBatchCount,
        ServerTimeUtc = serverTimeUtc
    };

    public static CatalogSynchronizationResult Failed(string? detail) => new()
    {
        IsSuccessful = false,
        Detail = detail
    };
}
#endif
