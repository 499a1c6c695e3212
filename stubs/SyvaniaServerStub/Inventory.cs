using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Syvania.Core.Common;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;

namespace Syvania.ServerStub;

/// <summary>Catalog, catalog media, licences, match scores, platform workspace, customers and private inventory.</summary>
public static partial class Program
{
    /// <summary>Only the project list of a catalog push is read, so the second member (companies or
    /// developer company ids) does not matter here.</summary>
    public sealed record CatalogPush(List<ProjectSyncItem> Projects);

    internal static bool Visible(Caller c, ProjectSyncItem p) =>
        c.IsPlatformMember || p.OwnerCompanyId == c.Company.Id ||
        !p.IsPrivate && p.SynchronizationMode == SynchronizationMode.Shared &&
        (p.IsVisibleToAllBrokerages && CompanyRolePolicy.IsBrokerage(c.Company.Type)
         || p.BrokerAccesses.Any(a => a.BrokerageCompanyId == c.Company.Id && a.IsActive));

    internal static CompanySyncItem CompanyItem(Company c) =>
        new(c.Id, c.Name, c.Type, c.IsActive, c.IsDemoEnvironment, c.DemoExpiresAtUtc,
            c.BrandingMode != CompanyBrandingMode.Syvania || c.CustomLogoData is not null, c.BrandingMode,
            c.CustomLogoData, c.CustomLogoContentType, c.CreatedAtUtc, c.UpdatedAtUtc);

    internal static (ProjectSyncItem Project, PropertyUnitSyncItem Unit)? FindUnit(Guid unitId)
    {
        foreach (var p in S.Projects.Values)
            foreach (var u in p.Units)
                if (u.Id == unitId) return (p, u);
        return null;
    }

    internal static void SetUnitStatus(Guid unitId, PropertyStatus status)
    {
        if (FindUnit(unitId) is not { } found || found.Unit.Status == status) return;
        var units = found.Project.Units.Select(u => u.Id == unitId ? u with { Status = status, UpdatedAtUtc = Now } : u).ToArray();
        S.Projects[found.Project.Id] = found.Project with { Units = units, UpdatedAtUtc = Now };
    }

    internal static bool HasUnresolvedConflict(Guid unitId) =>
        S.Conflicts.Values.Any(c => c.Item.PropertyUnitId == unitId && OwnershipConflictStatusPolicy.IsUnresolved(c.Item.Status));

    /// <summary>A pushed unit keeps what the server knows: Blocked while an ownership conflict is open
    /// (OwnershipConflictStatusPolicy.Protect), Reserved while a reservation on it is active.</summary>
    static PropertyStatus ServerStatus(PropertyUnitSyncItem u)
    {
        var reserved = u.Status != PropertyStatus.Sold && S.Reservations.Values.Any(r => r.PropertyUnitId == u.Id
            && IsActiveReservation(r.Status) && r.ExpiresAtUtc > Now);
        return OwnershipConflictStatusPolicy.Protect(reserved ? PropertyStatus.Reserved : u.Status, HasUnresolvedConflict(u.Id));
    }

    /// <summary>A unit whose terms were published keeps its price terms and plans against a catalog push, as
    /// InventoryPricingPolicy.ApplyCatalogTerms keeps a centrally managed unit's.</summary>
    static PropertyUnitSyncItem CatalogTerms(ProjectSyncItem? old, PropertyUnitSyncItem u) =>
        S.PublishedUnits.Contains(u.Id) && old?.Units.FirstOrDefault(x => x.Id == u.Id) is { } kept
            ? u with { Price = kept.Price, CurrencyCode = kept.CurrencyCode, DownPaymentPercent = kept.DownPaymentPercent, InstallmentPeriodMonths = kept.InstallmentPeriodMonths,
                       InstallmentIntervalMonths = kept.InstallmentIntervalMonths, CashDiscountPercent = kept.CashDiscountPercent, PaymentPlans = kept.PaymentPlans }
            : u;

    internal static string UnitRevision(object unit) => Sha256Hex(JsonSerializer.Serialize(unit, unit.GetType(), Web));

    static RealEstateProject Entity(ProjectSyncItem p) =>
        new() { Id = p.Id, OwnerCompanyId = p.OwnerCompanyId, Origin = p.Origin, IsGloballyBlocked = p.IsGloballyBlocked, Status = p.Status };

    static PropertyStatus EffectiveStatus(ProjectSyncItem p, PropertyUnitSyncItem u) => InventoryPricingPolicy.EffectiveStatus(Entity(p), new PropertyUnit { Status = u.Status },
        S.Reservations.Values.Where(r => r.PropertyUnitId == u.Id).Select(r => r.Status), HasUnresolvedConflict(u.Id), S.Ownerships.ContainsKey(u.Id));

    /// <summary>The project's units as the price list shows them, each with the revision a publish must name.</summary>
    static InventoryPriceList PriceList(ProjectSyncItem p) => new(p.Id, p.Name, S.CompanyName(p.OwnerCompanyId), p.DeveloperName, Now,
        p.Units.OrderBy(u => u.Building).ThenBy(u => u.UnitNumber).Select(u => new InventoryUnit(u.Id, UnitRevision(u), u.UnitNumber, u.Building, u.ProjectPhase,
            u.PropertyType, u.Floor, u.Bedrooms, u.LivingAreaSquareMeters, u.ViewDescription, u.Price, u.CurrencyCode ?? p.CurrencyCode, EffectiveStatus(p, u),
            u.PaymentPlans.Select(x => new InventoryPlan(x.DownPaymentPercent, x.InstallmentPeriodMonths, x.InstallmentIntervalMonths, x.CashDiscountPercent)).ToArray(), false)).ToArray());

    internal sealed record Upload(IFormCollection Form, string? MetadataJson, string FileName, string ContentType, byte[] Bytes);

    /// <summary>Reads a multipart upload: the first file, and a JSON form field named "metadata" (or the
    /// first form field holding a JSON object).</summary>
    internal static async Task<Upload> ReadUpload(HttpContext ctx, string code, long maximumBytes)
    {
        if (!ctx.Request.HasFormContentType) throw Err(400, code, "multipart/form-data is expected.");
        var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
        var file = form.Files.FirstOrDefault() ?? throw Err(400, code, "The upload has no file.");
        if (file.Length <= 0) throw Err(400, code, "The file is empty.");
        if (file.Length > maximumBytes) throw Err(413, code.Replace("_invalid", "") + "_too_large", $"The file exceeds {maximumBytes} bytes.");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, ctx.RequestAborted);
        string? json = form.TryGetValue("metadata", out var m) ? m.ToString()
            : form.Select(f => f.Value.ToString()).FirstOrDefault(v => v.TrimStart().StartsWith('{'));
        return new Upload(form, json, Path.GetFileName(file.FileName), file.ContentType ?? "application/octet-stream", buffer.ToArray());
    }

    internal static T Metadata<T>(Upload upload, string code)
    {
        try { return JsonSerializer.Deserialize<T>(upload.MetadataJson ?? "", Web) ?? throw Err(400, code, "The metadata field is missing."); }
        catch (JsonException e) { throw Err(400, code, "The metadata field is not valid: " + e.Message); }
    }

    static void MapInventory(WebApplication app)
    {
        // ---- catalog ----
        app.MapGet("/api/catalog", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                ExpireReservations();
                var projects = S.Projects.Values.Where(p => Visible(caller, p)).OrderBy(p => p.Id).ToArray();
                return Ok(new CatalogSyncResponse(DateTimeOffset.UtcNow, projects, S.Companies.Values.Select(CompanyItem).ToArray(), Array.Empty<CompanyDataTransferSyncItem>()));
            }
        });

        app.MapPost("/api/catalog", async (HttpContext ctx) =>
        {
            var body = await Body<CatalogPush>(ctx, "catalog_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (body.Projects is null || body.Projects.Any(p => p is null || p.Id == Guid.Empty || p.Units is null || p.BrokerAccesses is null))
                    throw Err(400, "catalog_invalid", "Every project needs an id, a unit list and a broker access list.");
                foreach (var p in body.Projects)
                {
                    if (p.OwnerCompanyId != caller.Company.Id && !caller.IsPlatformAdmin) throw Err(403, "catalog_forbidden", $"Project {p.Id} belongs to another company.");
                    if (S.Projects.TryGetValue(p.Id, out var old) && old.OwnerCompanyId != p.OwnerCompanyId) throw Err(409, "catalog_owner_conflict", $"Project {p.Id} is owned by another company on the server.");
                    if (S.PrivateProjects.ContainsKey(p.Id)) throw Err(409, "catalog_owner_conflict", $"Project {p.Id} is a private inventory project.");
                }
                int projects = 0, units = 0;
                foreach (var p in body.Projects)
                {
                    // Last writer wins by UpdatedAtUtc; a unit with an unresolved ownership conflict stays blocked.
                    if (S.Projects.TryGetValue(p.Id, out var old) && old.UpdatedAtUtc > p.UpdatedAtUtc) continue;
                    var guarded = p with { Units = p.Units.Select(u => CatalogTerms(old, u) with { Status = ServerStatus(u) }).ToArray() };
                    S.Projects[p.Id] = guarded;
                    projects++;
                    units += p.Units.Count;
                }
                return Ok(new CatalogPushResponse(projects, units, DateTimeOffset.UtcNow));
            }
        });

        app.MapGet("/api/catalog/developer-companies", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                return Ok(S.Companies.Values.Where(c => c.Id != caller.Company.Id && c.IsActive && CompanyRolePolicy.IsDeveloper(c.Type))
                    .Select(c => c.Id).Order().ToArray());
            }
        });

        app.MapPost("/api/catalog/projects/{projectId:guid}/media", async (HttpContext ctx, Guid projectId) =>
        {
            var upload = await ReadUpload(ctx, "catalog_media_invalid", 40L * 1024 * 1024);
            var meta = Metadata<CatalogMediaUploadMetadata>(upload, "catalog_media_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                var project = S.Projects.GetValueOrDefault(projectId) ?? throw Err(404, "catalog_project_not_found");
                if (project.OwnerCompanyId != caller.Company.Id && !caller.IsPlatformAdmin) throw Err(403, "catalog_forbidden");
                if (meta.PropertyUnitId is { } unit && project.Units.All(u => u.Id != unit)) throw Err(400, "catalog_media_invalid", "The unit is not part of the project.");
                var hash = Sha256Hex(upload.Bytes);
                if (!string.IsNullOrEmpty(meta.ContentHash) && !string.Equals(meta.ContentHash, hash, StringComparison.OrdinalIgnoreCase))
                    throw Err(400, "catalog_media_hash_mismatch", "The file does not match its content hash.");
                var existing = S.CatalogMedia.Values.FirstOrDefault(m => m.Item.ProjectId == projectId &&
                    (meta.ClientMediaId is { } cid && m.Item.Id == cid || m.Sha256 == hash && m.Item.PropertyUnitId == meta.PropertyUnitId));
                if (existing is null)
                {
                    var category = meta.Category ?? (meta.PropertyFileCategory is { } pf ? CatalogMediaCategoryMapper.FromPropertyFileCategory(pf) : ProjectMediaCategory.Document);
                    var id = meta.ClientMediaId is { } c && c != Guid.Empty && !S.CatalogMedia.ContainsKey(c) ? c : Guid.NewGuid();
                    var contentType = PrivateMediaRules.ContentType(upload.FileName) ?? upload.ContentType;
                    var item = new CatalogMediaItem(id, projectId, meta.PropertyUnitId, category, upload.FileName, contentType, upload.Bytes.LongLength,
                        meta.IsCoverImage, meta.CapturedAtUtc, $"api/catalog/media/{id:D}/content", meta.RecognitionSummary ?? "");
                    S.CatalogMedia[id] = existing = new StoredFile<CatalogMediaItem>(item, upload.Bytes, hash);
                    return Ok(Response(existing, false, meta.ContentHash));
                }
                return Ok(Response(existing, true, meta.ContentHash));
            }

            // The hash is echoed as the client wrote it (it matched, ignoring case).
            static CatalogMediaUploadResponse Response(StoredFile<CatalogMediaItem> f, bool isExisting, string? clientHash) =>
                new(f.Item.Id, f.Item.ProjectId, f.Item.PropertyUnitId, f.Item.Category, f.Item.FileName, f.Item.ContentType, f.Item.FileSizeBytes,
                    string.IsNullOrEmpty(clientHash) ? f.Sha256 : clientHash, f.Item.IsCoverImage, isExisting, f.Item.DownloadPath);
        });

        app.MapGet("/api/catalog/media", (HttpContext ctx, Guid projectId, Guid? unitId) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                var project = S.Projects.GetValueOrDefault(projectId);
                if (project is null || !Visible(caller, project)) throw Err(404, "catalog_project_not_found");
                var items = S.CatalogMedia.Values.Select(m => m.Item)
                    .Where(m => m.ProjectId == projectId && (unitId is null || m.PropertyUnitId == unitId))
                    .OrderBy(m => m.FileName, StringComparer.OrdinalIgnoreCase).ToArray();
                return Ok(new CatalogMediaListResponse(DateTimeOffset.UtcNow, true, items));
            }
        });

        app.MapGet("/api/catalog/media/{id:guid}/content", (HttpContext ctx, Guid id) =>
        {
            lock (S.Gate)
            {
                var media = S.CatalogMedia.GetValueOrDefault(id) ?? throw Err(404, "catalog_media_not_found");
                var project = S.Projects.GetValueOrDefault(media.Item.ProjectId);
                if (project is null || !Visible(C(ctx), project)) throw Err(404, "catalog_media_not_found");
                return Results.File(media.Bytes, media.Item.ContentType, media.Item.FileName);
            }
        });

        // ---- inventory and price list (the client's InventoryPriceList / InventoryPriceRequest) ----
        app.MapGet("/api/catalog/projects/{projectId:guid}/inventory-prices", (HttpContext ctx, Guid projectId) =>
        {
            lock (S.Gate)
            {
                var project = S.Projects.GetValueOrDefault(projectId);
                if (project is null || !Visible(C(ctx), project)) throw Err(404, "catalog_project_not_found");
                ExpireReservations();
                return Ok(PriceList(project));
            }
        });

        app.MapPost("/api/catalog/projects/{projectId:guid}/inventory-prices", async (HttpContext ctx, Guid projectId) =>
        {
            var body = await Body<InventoryPriceRequest>(ctx, "inventory_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                var project = S.Projects.GetValueOrDefault(projectId);
                if (project is null || !Visible(caller, project)) throw Err(404, "catalog_project_not_found");
                if (!InventoryPricingPolicy.CanManage(caller.Company, caller.User.Role, Entity(project))
                    || LicenseAccessPolicy.Denial(caller.Company, caller.User.Role, caller.License, Now) is not null) throw Err(403, "inventory_forbidden");
                // The same rules as InventoryDraft.Change, and 1 to 500 units a publication; nothing is saved unless every change passes.
                if (body.Changes is not { Count: >= 1 and <= 500 } || body.Changes.Any(c => c is null || !InventoryPricingPolicy.ValidPrice(c.Price)
                    || c.Plans?.Count > 20 || c.Plans?.Any(p => p is null || !InventoryPricingPolicy.ValidPlan(p)) == true)) throw Err(400, "inventory_invalid");
                var units = project.Units.ToDictionary(u => u.Id);
                if (body.Changes.Any(c => !units.TryGetValue(c.UnitId, out var u) || UnitRevision(u) != c.Revision)) throw Err(409, "inventory_conflict");
                ExpireReservations();
                if (body.Changes.Any(c => EffectiveStatus(project, units[c.UnitId]) != PropertyStatus.Available)) throw Err(409, "inventory_not_available");
                foreach (var c in body.Changes)
                    units[c.UnitId] = units[c.UnitId] with
                    {
                        Price = c.Price, UpdatedAtUtc = Now,
                        PaymentPlans = c.Plans?.Select(p => new PaymentPlanSyncItem(Guid.NewGuid(), p.DownPaymentPercent, p.Months, p.IntervalMonths, p.DiscountPercent, Now, Now)).ToArray()
                                       ?? units[c.UnitId].PaymentPlans
                    };
                S.PublishedUnits.UnionWith(body.Changes.Select(c => c.UnitId));
                // A newer UpdatedAtUtc keeps older catalog pushes out; later ones keep the published terms (CatalogTerms).
                S.Projects[projectId] = project = project with { Units = project.Units.Select(u => units[u.Id]).ToArray(), UpdatedAtUtc = Now };
                return Ok(PriceList(project));
            }
        });

        // ---- licences (stored as pushed; the upsert rules mirror Data's CompanyLicenseSyncUpsertService) ----
        app.MapPost("/api/licenses/sync", async (HttpContext ctx) =>
        {
            var body = await Body<CompanyLicenseSyncRequest>(ctx, "license_payload_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (!caller.IsPlatformAdmin || !CompanyLicenseSyncPolicy.CanManage(caller.User.Role)) throw Err(403, "license_forbidden", "Only platform administrators push licences.");
                return Ok(SyncLicenses(caller, body));
            }
        });

        // ---- match scores ----
        app.MapPost("/api/search/match-scores", async (HttpContext ctx) =>
        {
            var body = await Body<PropertyMatchRequest>(ctx, "search_invalid");
            // Without advanced search in the licence matching is refused; platform staff need none.
            if (C(ctx) is { IsPlatformMember: false, License: not { IncludesAdvancedSearch: true } }) throw Err(403, "search_license_required", "Matching needs a licence that includes advanced search.");
            if (body.Items is null || body.Items.Count > 10_000) throw Err(400, "search_invalid", "1 to 10000 items are expected.");
            // Stand-in rule: any mismatch excludes; the score drops by the percentage over budget.
            return Ok(body.Items.Select(e =>
            {
                var over = Math.Max(0m, e?.BudgetOverPercent ?? 0m);
                var score = (int)Math.Clamp(100m - Math.Ceiling(over), 0m, 100m);
                return new PropertyMatchScore(score, e is not null && (e.Mismatches?.Count ?? 0) == 0 && score > 0);
            }).ToList());
        });

        MapWorkspace(app);
        MapCustomersAndPrivateInventory(app);
    }

    static CompanyLicenseSyncResponse SyncLicenses(Caller caller, CompanyLicenseSyncRequest request)
    {
        ApiException Invalid(string detail) => Err(400, "license_payload_invalid", detail);
        if (request.Licenses is null) throw Invalid("The license collection is required.");
        if (request.Licenses.Count > CompanyLicenseSyncPolicy.MaximumItemsPerRequest) throw Invalid("At most 500 licenses may be sent per request.");
        if (request.Licenses.Select(i => i.Id).Distinct().Count() != request.Licenses.Count) throw Invalid("A license id occurs more than once in the request.");
        if (request.Licenses.Select(i => i.CompanyId).Distinct().Count() != request.Licenses.Count) throw Invalid("A company occurs more than once in the request.");
        foreach (var item in request.Licenses)
        {
            var plan = item.PlanName?.Trim() ?? "";
            if (item.Id == Guid.Empty || item.CompanyId == Guid.Empty) throw Invalid("License id and company id are required.");
            if (plan.Length is < 1 or > 100) throw Invalid("The plan name must contain between 1 and 100 characters.");
            if (!Enum.IsDefined(item.Status) || !Enum.IsDefined(item.MaximumBrandingMode)) throw Invalid("License status or branding mode is invalid.");
            if (item.MaximumUsers is < 1 or > 100_000) throw Invalid("Maximum users must be between 1 and 100000.");
            if (item.StartsAtUtc == default || item.EndsAtUtc is { } end && Utc(end) < Utc(item.StartsAtUtc)) throw Invalid("The license end must not precede its start.");
        }
        var missing = request.Licenses.Select(i => i.CompanyId).Distinct().Where(id => !S.Companies.ContainsKey(id)).Order().ToArray();
        if (missing.Length > 0) throw Err(422, "license_company_unknown", $"{missing.Length} referenced companies are unknown in this environment: {string.Join(", ", missing)}.");
        foreach (var item in request.Licenses)
            if (S.Licenses.TryGetValue(item.Id, out var old) && old.CompanyId != item.CompanyId)
                throw Err(409, "license_tenant_conflict", $"License {item.Id} belongs to a different company.");
        int created = 0, updated = 0;
        foreach (var item in request.Licenses)
        {
            var isNew = !S.Licenses.TryGetValue(item.Id, out var license);
            if (!isNew && license!.UpdatedAtUtc > Utc(item.UpdatedAtUtc)) continue;
            license ??= new CompanyLicense { Id = item.Id };
            var before = isNew ? null : $"{license.PlanName} {license.Status} {license.StartsAtUtc:u}-{license.EndsAtUtc:u} users {license.MaximumUsers}";
            license.CompanyId = item.CompanyId;
            license.PlanName = item.PlanName!.Trim();
            license.Status = item.Status;
            license.StartsAtUtc = Utc(item.StartsAtUtc);
            license.EndsAtUtc = item.EndsAtUtc is { } e ? Utc(e) : null;
            license.MaximumUsers = item.MaximumUsers;
            license.IncludesPdfImport = item.IncludesPdfImport;
            license.IncludesCustomerManagement = item.IncludesCustomerManagement;
            license.IncludesAdvancedSearch = item.IncludesAdvancedSearch;
            license.IncludesForeignCurrencyPrices = item.IncludesForeignCurrencyPrices;
            license.MaximumBrandingMode = item.MaximumBrandingMode;
            license.CreatedAtUtc = item.CreatedAtUtc == default ? license.CreatedAtUtc : Utc(item.CreatedAtUtc);
            license.UpdatedAtUtc = item.UpdatedAtUtc == default ? Now : Utc(item.UpdatedAtUtc);
            S.Licenses[item.Id] = license;
            if (isNew) created++; else updated++;
            S.Audit(caller, "CompanyLicense", license.PlanName, isNew ? "Created" : "Updated", "License", before,
                $"{license.PlanName} {license.Status} {license.StartsAtUtc:u}-{license.EndsAtUtc:u} users {license.MaximumUsers}", license.CompanyId);
        }
        return new CompanyLicenseSyncResponse(request.Licenses.Count, created, updated, DateTimeOffset.UtcNow);
    }

    // ---- platform workspace (api/platform-workspace/...) ----

    static bool CanSeeCompany(Caller c, Guid companyId) =>
        c.IsPlatformAdmin || S.Assignments.TryGetValue((c.User.Id, companyId), out var a) && a.IsActive;

    static bool CanEditCompany(Caller c, Guid companyId) =>
        c.IsPlatformAdmin || S.Assignments.TryGetValue((c.User.Id, companyId), out var a) && a.IsActive && a.CanEdit;

    static Caller Member(HttpContext ctx)
    {
        var caller = C(ctx);
        if (!caller.IsPlatformMember) throw Err(403, "workspace_forbidden", "The platform workspace is for platform staff.");
        return caller;
    }

    static void MapWorkspace(WebApplication app)
    {
        const string W = "/api/platform-workspace/";

        app.MapGet(W + "companies", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = Member(ctx);
                return Ok(S.Companies.Values.Where(c => c.Type != CompanyType.PlatformOperator && CanSeeCompany(caller, c.Id))
                    .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(c => new WorkspaceCompany(c.Id, c.Name, CanEditCompany(caller, c.Id))).ToArray());
            }
        });

        app.MapGet(W + "drafts", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = Member(ctx);
                return Ok(S.WorkspaceDrafts.Values
                    .Where(d => caller.IsPlatformAdmin || d["createdByUserAccountId"]?.GetValue<Guid>() == caller.User.Id)
                    .Select(d => d.DeepClone()).ToArray());
            }
        });

        app.MapPut(W + "drafts", async (HttpContext ctx) =>
        {
            var node = await Body<JsonObject>(ctx, "workspace_invalid");
            WorkspaceDraft draft;
            try { draft = node.Deserialize<WorkspaceDraft>(Web) ?? throw Err(400, "workspace_invalid"); }
            catch (JsonException e) { throw Err(400, "workspace_invalid", e.Message); }
            lock (S.Gate)
            {
                var caller = Member(ctx);
                if (draft.Id == Guid.Empty || string.IsNullOrWhiteSpace(draft.CompanyName) || !Enum.IsDefined(draft.CompanyType))
                    throw Err(400, "workspace_invalid", "Id, company name and a defined company type are required.");
                var old = S.WorkspaceDrafts.GetValueOrDefault(draft.Id);
                var oldRevision = old?["revision"]?.GetValue<long>() ?? 0;
                if (draft.Revision != oldRevision) throw Err(409, "workspace_conflict", $"The draft is at revision {oldRevision}.");
                var creator = old?["createdByUserAccountId"]?.GetValue<Guid>() ?? caller.User.Id;
                if (!caller.IsPlatformAdmin && creator != caller.User.Id) throw Err(403, "workspace_forbidden");
                var stored = (JsonObject)node.DeepClone();
                stored["createdByUserAccountId"] = creator;
                stored["revision"] = oldRevision + 1;
                S.WorkspaceDrafts[draft.Id] = stored;
                return Results.NoContent();
            }
        });

        app.MapGet(W + "employees", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = Member(ctx);
                if (!caller.IsPlatformAdmin) throw Err(403, "workspace_forbidden");
                return Ok(S.Users.Values.Where(u => u.IsActive && S.Companies[u.CompanyId].Type == CompanyType.PlatformOperator && u.Role == UserRole.PlatformEmployee)
                    .OrderBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase).Select(u => new WorkspaceEmployee(u.Id, u.DisplayName)).ToArray());
            }
        });

        app.MapGet(W + "assignments/{userId:guid}", (HttpContext ctx, Guid userId) =>
        {
            lock (S.Gate)
            {
                var caller = Member(ctx);
                if (!caller.IsPlatformAdmin && userId != caller.User.Id) throw Err(403, "workspace_forbidden");
                return Ok(S.Assignments.Values.Where(a => a.UserAccountId == userId).OrderBy(a => S.CompanyName(a.CompanyId)).ToArray());
            }
        });

        app.MapPut(W + "assignments", async (HttpContext ctx) =>
        {
            var body = await Body<WorkspaceAssignment>(ctx, "workspace_invalid");
            lock (S.Gate)
            {
                var caller = Member(ctx);
                if (!caller.IsPlatformAdmin) throw Err(403, "workspace_forbidden");
                if (!S.Users.TryGetValue(body.UserAccountId, out var user) || user.Role != UserRole.PlatformEmployee) throw Err(400, "workspace_invalid", "The user is not a platform employee.");
                if (!S.Companies.TryGetValue(body.CompanyId, out var company) || company.Type == CompanyType.PlatformOperator) throw Err(400, "workspace_invalid", "Unknown company.");
                var key = (body.UserAccountId, body.CompanyId);
                var oldRevision = S.Assignments.GetValueOrDefault(key)?.Revision ?? 0;
                if (body.Revision != oldRevision) throw Err(409, "workspace_conflict", $"The assignment is at revision {oldRevision}.");
                S.Assignments[key] = body with { Revision = oldRevision + 1 };
                S.Audit(caller, "PlatformCompanyAssignment", user.DisplayName, oldRevision == 0 ? "Created" : "Updated", "CanEdit/IsActive", null, $"{body.CanEdit}/{body.IsActive}", company.Id);
                return Results.NoContent();
            }
        });

        app.MapPut(W + "companies/{companyId:guid}/units", async (HttpContext ctx, Guid companyId) =>
        {
            var edit = await Body<WorkspaceUnitEdit>(ctx, "workspace_invalid");
            lock (S.Gate)
            {
                var caller = Member(ctx);
                if (!CanEditCompany(caller, companyId)) throw Err(403, "workspace_forbidden");
                if (edit.Price <= 0 || edit.LivingAreaSquareMeters < 0 || edit.CurrencyCode is not { Length: 3 } || string.IsNullOrWhiteSpace(edit.Reason))
                    throw Err(400, "workspace_invalid", "Price, currency, area and a reason are required.");
                if (FindUnit(edit.Id) is { } found && found.Project.OwnerCompanyId == companyId)
                {
                    if (UnitRevision(found.Unit) != edit.Revision) throw Err(409, "workspace_conflict", "The unit changed since it was read.");
                    var unit = found.Unit with
                    {
                        Price = edit.Price, CurrencyCode = edit.CurrencyCode, LivingAreaSquareMeters = edit.LivingAreaSquareMeters,
                        GrossAreaSquareMeters = edit.GrossAreaSquareMeters, ViewDescription = edit.ViewDescription ?? "", Notes = edit.Notes ?? "", UpdatedAtUtc = Now
                    };
                    S.Projects[found.Project.Id] = found.Project with { Units = found.Project.Units.Select(u => u.Id == unit.Id ? unit : u).ToArray(), UpdatedAtUtc = Now };
                    S.Audit(caller, "PropertyUnit", $"{found.Project.Name} {unit.UnitNumber}", "Updated", "Price", found.Unit.Price.ToString(), unit.Price.ToString(), companyId);
                    return Results.NoContent();
                }
                var priv = S.PrivateProjects.Values.FirstOrDefault(p => p.CompanyId == companyId && p.Data.Units.Any(u => u.Id == edit.Id))
                           ?? throw Err(404, "workspace_unit_not_found");
                var oldUnit = priv.Data.Units.First(u => u.Id == edit.Id);
                if (UnitRevision(oldUnit) != edit.Revision) throw Err(409, "workspace_conflict", "The unit changed since it was read.");
                var newUnit = oldUnit with
                {
                    Price = edit.Price, CurrencyCode = edit.CurrencyCode, LivingAreaSquareMeters = edit.LivingAreaSquareMeters,
                    GrossAreaSquareMeters = edit.GrossAreaSquareMeters, ViewDescription = edit.ViewDescription ?? "", Notes = edit.Notes ?? ""
                };
                var data = priv.Data with { AreaSchemaVersion = Math.Max(priv.Data.AreaSchemaVersion, newUnit.GrossAreaSquareMeters is null ? 1 : 2), Units = priv.Data.Units.Select(u => u.Id == edit.Id ? newUnit : u).ToArray() };
                S.PrivateProjects[priv.Id] = PrivateSnapshot(priv.Id, priv.CompanyId, data, priv);
                S.Audit(caller, "PropertyUnit", $"{data.Name} {newUnit.UnitNumber}", "Updated", "Price", oldUnit.Price.ToString(), newUnit.Price.ToString(), companyId);
                return Results.NoContent();
            }
        });

        app.MapGet(W + "companies/{companyId:guid}/inventory", (HttpContext ctx, Guid companyId, int? offset) =>
        {
            lock (S.Gate)
            {
                var caller = Member(ctx);
                if (!CanSeeCompany(caller, companyId)) throw Err(403, "workspace_forbidden");
                var company = S.Companies.GetValueOrDefault(companyId) ?? throw Err(404, "workspace_company_not_found");
                var canEdit = CanEditCompany(caller, companyId);
                var all = S.Projects.Values.Where(p => p.OwnerCompanyId == companyId)
                    .Select(p => new CompanyInventoryPreviewProject(p.Id, p.IsPrivate, p.IsGloballyBlocked,
                        Map<PrivateProjectData>(p) with { AreaSchemaVersion = 2 }, canEdit, p.Units.ToDictionary(u => u.Id, u => UnitRevision(u))))
                    .Concat(S.PrivateProjects.Values.Where(p => p.CompanyId == companyId)
                        .Select(p => new CompanyInventoryPreviewProject(p.Id, true, p.IsGloballyBlocked, p.Data, canEdit, p.Data.Units.ToDictionary(u => u.Id, u => UnitRevision(u)))))
                    .OrderBy(p => p.Data.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id).ToArray();
                var start = Math.Max(0, offset ?? 0);
                return Ok(new CompanyInventoryPreviewPage(companyId, company.Name, DateTimeOffset.UtcNow, all.Skip(start).Take(10).ToArray(), Next(start, 10, all.Length)));
            }
        });
    }

    // ---- customers and private inventory (ICustomerSyncTransport, IPrivateInventoryTransport, IPrivateMediaTransport) ----

    internal static PrivateInventorySnapshot PrivateSnapshot(Guid id, Guid companyId, PrivateProjectData data, PrivateInventorySnapshot? old)
    {
        var updated = Now;
        var blocked = old?.IsGloballyBlocked ?? false;
        var reason = old?.GlobalBlockReason ?? "";
        var language = old?.GlobalBlockReasonLanguageCode ?? "und";
        // Same recipe as PrivateInventorySnapshot.From.
        var revision = Sha256Hex($"{id:D}|{companyId:D}|{updated.Ticks}|{PrivateInventoryRules.Content(data)}|{blocked}|{reason}|{language}");
        return new PrivateInventorySnapshot(id, companyId, revision, updated, data, blocked, reason, language);
    }

    static void MapCustomersAndPrivateInventory(WebApplication app)
    {
        app.MapGet("/api/customers", (HttpContext ctx, int? offset) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                var own = S.CustomerOrder.Select(id => S.Customers[id]).Where(c => c.CompanyId == caller.Company.Id).ToArray();
                var start = Math.Max(0, offset ?? 0);
                return Ok(new CustomerSyncPage(own.Skip(start).Take(100).ToArray(), Next(start, 100, own.Length)));
            }
        });

        app.MapPost("/api/customers", async (HttpContext ctx) =>
        {
            var body = await Body<CustomerPushRequest>(ctx, "customer_sync_invalid");
            if (body.Changes is null || body.Changes.Count > 500) throw Err(400, "customer_sync_invalid", "1 to 500 changes are expected.");
            lock (S.Gate)
            {
                var caller = C(ctx);
                var results = new List<CustomerPushResult>();
                foreach (var change in body.Changes)
                {
                    if (change is null || change.Id == Guid.Empty || change.Data is null || !change.Data.IsValid())
                    {
                        results.Add(new CustomerPushResult(change?.Id ?? Guid.Empty, null, "customer_sync_invalid"));
                        continue;
                    }
                    var old = S.Customers.GetValueOrDefault(change.Id);
                    if (old is not null && old.CompanyId != caller.Company.Id) { results.Add(new CustomerPushResult(change.Id, null, "customer_sync_denied")); continue; }
                    // An update of a record the server does not hold is answered as missing, not as a
                    // conflict without a server copy that the client could never resolve.
                    if (old is null && !string.IsNullOrEmpty(change.ExpectedRevision)) { results.Add(new CustomerPushResult(change.Id, null, "customer_sync_missing")); continue; }
                    if ((old?.Revision ?? "") != (change.ExpectedRevision ?? "")) { results.Add(new CustomerPushResult(change.Id, old, "customer_sync_conflict")); continue; }
                    var updated = Now;
                    // Same recipe as CustomerSnapshot.From.
                    var revision = Sha256Hex($"{change.Id:D}|{caller.Company.Id:D}|{updated.Ticks}|{change.Data.Json()}");
                    var snapshot = new CustomerSnapshot(change.Id, caller.Company.Id, revision, old?.CreatedAtUtc ?? updated, updated, change.Data);
                    if (old is null) S.CustomerOrder.Add(change.Id);
                    S.Customers[change.Id] = snapshot;
                    results.Add(new CustomerPushResult(change.Id, snapshot));
                }
                return Ok(new CustomerPushResponse(results));
            }
        });

        app.MapGet("/api/private-inventory", (HttpContext ctx, int? offset) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                var own = S.PrivateProjectOrder.Select(id => S.PrivateProjects[id]).Where(p => p.CompanyId == caller.Company.Id).ToArray();
                var start = Math.Max(0, offset ?? 0);
                // One project per page (PrivateInventorySynchronizationService expects exactly that).
                return Ok(new PrivateInventoryPage(own.Skip(start).Take(1).ToArray(), Next(start, 1, own.Length)));
            }
        });

        app.MapPost("/api/private-inventory", async (HttpContext ctx) =>
        {
            var change = await Body<PrivateInventoryChange>(ctx, "private_inventory_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (change.Id == Guid.Empty || change.Data is null || !PrivateInventoryRules.Valid(change.Data))
                    return Ok(new PrivateInventoryResult(change.Id, null!, "private_inventory_invalid"));
                var old = S.PrivateProjects.GetValueOrDefault(change.Id);
                if (old is not null && old.CompanyId != caller.Company.Id || S.Projects.ContainsKey(change.Id))
                    return Ok(new PrivateInventoryResult(change.Id, null!, old is null ? "private_inventory_duplicate" : "private_inventory_denied"));
                if ((old?.Revision ?? "") != (change.ExpectedRevision ?? ""))
                    return Ok(new PrivateInventoryResult(change.Id, old!, "private_inventory_conflict"));
                if (old?.IsGloballyBlocked == true)
                    return Ok(new PrivateInventoryResult(change.Id, old, "private_inventory_protected"));
                var snapshot = PrivateSnapshot(change.Id, caller.Company.Id, change.Data, old);
                if (old is null) S.PrivateProjectOrder.Add(change.Id);
                S.PrivateProjects[change.Id] = snapshot;
                return Ok(new PrivateInventoryResult(change.Id, snapshot));
            }
        });

        app.MapGet("/api/private-inventory/{projectId:guid}/media", (HttpContext ctx, Guid projectId, int? offset) =>
        {
            lock (S.Gate)
            {
                OwnPrivateProject(C(ctx), projectId);
                var files = S.PrivateMedia.GetValueOrDefault(projectId) ?? new();
                var start = Math.Max(0, offset ?? 0);
                return Ok(new PrivateMediaPage(files.Skip(start).Take(100).Select(f => f.Item).ToArray(), Next(start, 100, files.Count)));
            }
        });

        app.MapPost("/api/private-inventory/{projectId:guid}/media", async (HttpContext ctx, Guid projectId) =>
        {
            var upload = await ReadUpload(ctx, "private_inventory_invalid", PrivateMediaRules.MaximumBytes);
            var meta = Metadata<PrivateMediaMetadata>(upload, "private_inventory_invalid");
            lock (S.Gate)
            {
                var project = OwnPrivateProject(C(ctx), projectId);
                if (!PrivateMediaRules.ValidMetadata(meta)) throw Err(400, "private_inventory_invalid", "The media metadata is not valid.");
                if (meta.PropertyUnitId is { } unit && project.Data.Units.All(u => u.Id != unit)) throw Err(400, "private_inventory_invalid", "The unit is not part of the project.");
                var hash = Sha256Hex(upload.Bytes);
                if (upload.Bytes.LongLength != meta.FileSizeBytes || !string.Equals(hash, meta.ContentHash, StringComparison.OrdinalIgnoreCase))
                    throw Err(400, "private_inventory_invalid", "Size or hash of the file do not match the metadata.");
                if (!PrivateMediaRules.Signature(meta.OriginalFileName, upload.Bytes)) throw Err(400, "private_inventory_invalid", "The file content does not match its extension.");
                var files = S.PrivateMedia.TryGetValue(projectId, out var list) ? list : S.PrivateMedia[projectId] = new();
                if (files.FirstOrDefault(f => f.Item.Metadata.Id == meta.Id) is { } existing)
                {
                    if (!string.Equals(existing.Sha256, hash, StringComparison.OrdinalIgnoreCase)) throw Err(409, "private_inventory_duplicate", "Another file was stored under this id.");
                    return Ok(existing.Item);
                }
                if (S.PrivateMedia.Where(p => p.Key != projectId).Any(p => p.Value.Any(f => f.Item.Metadata.Id == meta.Id))) throw Err(409, "private_inventory_duplicate", "The media id is used by another project.");
                var item = new PrivateMediaItem(projectId, meta, PrivateMediaRules.ContentType(meta.OriginalFileName)!);
                files.Add(new StoredFile<PrivateMediaItem>(item, upload.Bytes, hash));
                return Ok(item);
            }
        });

        app.MapGet("/api/private-inventory/{projectId:guid}/media/{mediaId:guid}", (HttpContext ctx, Guid projectId, Guid mediaId) =>
        {
            lock (S.Gate)
            {
                OwnPrivateProject(C(ctx), projectId);
                var file = S.PrivateMedia.GetValueOrDefault(projectId)?.FirstOrDefault(f => f.Item.Metadata.Id == mediaId) ?? throw Err(404, "private_inventory_missing", "No such file for this project.");
                return Results.File(file.Bytes, file.Item.ContentType, file.Item.Metadata.OriginalFileName);
            }
        });
    }

    static PrivateInventorySnapshot OwnPrivateProject(Caller caller, Guid projectId)
    {
        var project = S.PrivateProjects.GetValueOrDefault(projectId);
        if (project is null || project.CompanyId != caller.Company.Id) throw Err(404, "private_inventory_denied", "No private project with this id for the company.");
        return project;
    }
}
