using System.Text.Json;
using System.Text.Json.Nodes;
using Syvania.Core.Common;
using Syvania.Core.Communication;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;

namespace Syvania.ServerStub;

/// <summary>Reservations, ownership (conflicts, documents, resolution, transfers, audit), resale sharing and resale drafts.</summary>
public static partial class Program
{
    static ReservationCompanySyncItem ReservationCompany(Company c) => new(c.Id, c.Name, c.Type, c.IsActive, c.CreatedAtUtc, c.UpdatedAtUtc);

    /// <summary>A hold blocks no sale (ReservationEditWindow): it is not active and does not reserve its unit.</summary>
    static bool IsActiveReservation(ReservationStatus s) => s is ReservationStatus.Requested or ReservationStatus.Confirmed;

    static Guid? UnitOwnerCompany(Guid unitId) => FindUnit(unitId)?.Project.OwnerCompanyId
        ?? S.PrivateProjects.Values.FirstOrDefault(p => p.Data.Units.Any(u => u.Id == unitId))?.CompanyId;

    /// <summary>Active reservations and holds past their expiry become Expired and free their unit.</summary>
    internal static void ExpireReservations()
    {
        var now = Now;
        foreach (var r in S.Reservations.Values.Where(r => (IsActiveReservation(r.Status) || r.Status == ReservationStatus.Held) && r.ExpiresAtUtc <= now).ToArray())
        {
            S.Reservations[r.Id] = r with
            {
                Status = ReservationStatus.Expired, PropertyStatus = PropertyStatus.Available, UpdatedAtUtc = now,
                History = r.History.Append(new ReservationHistorySyncItem(Guid.NewGuid(), null, "expired", now, $"{r.Status} -> Expired", now, now)).ToArray()
            };
            if (!S.Reservations.Values.Any(x => x.PropertyUnitId == r.PropertyUnitId && IsActiveReservation(x.Status)) && FindUnit(r.PropertyUnitId) is { Unit.Status: PropertyStatus.Reserved })
                SetUnitStatus(r.PropertyUnitId, PropertyStatus.Available);
        }
    }

    static bool SeesReservation(Caller c, ReservationSyncItem r) =>
        c.IsPlatformMember || r.BrokerageCompany.Id == c.Company.Id || r.RequestedByCompany.Id == c.Company.Id || UnitOwnerCompany(r.PropertyUnitId) == c.Company.Id;

    static (string Project, string Unit) UnitNames(Guid unitId)
    {
        if (FindUnit(unitId) is { } f) return (f.Project.Name, f.Unit.UnitNumber);
        var p = S.PrivateProjects.Values.FirstOrDefault(x => x.Data.Units.Any(u => u.Id == unitId));
        return p is null ? ("", "") : (p.Data.Name, p.Data.Units.First(u => u.Id == unitId).UnitNumber);
    }

    static bool SeesConflict(Caller c, ConflictState s) =>
        c.IsPlatformMember || s.ReportingCompanyId == c.Company.Id || UnitOwnerCompany(s.Item.PropertyUnitId) == c.Company.Id;

    static ConflictState VisibleConflict(Caller c, Guid id)
    {
        var state = S.Conflicts.GetValueOrDefault(id);
        if (state is null || !SeesConflict(c, state)) throw Err(404, "ownership_conflict_not_found");
        return state;
    }

    /// <summary>After a conflict closes, a unit held as Blocked goes back to Sold (with an owner) or Available.</summary>
    static void ReleaseUnit(Guid unitId)
    {
        if (HasUnresolvedConflict(unitId) || FindUnit(unitId) is not { Unit.Status: PropertyStatus.Blocked }) return;
        SetUnitStatus(unitId, S.Ownerships.ContainsKey(unitId) ? PropertyStatus.Sold : PropertyStatus.Available);
    }

    static Ownership SetOwner(Guid unitId, string name, string email, string phone, string address, DateTime acquired, OwnershipSourceType source, Guid sourceId, string action)
    {
        var ownership = S.Ownerships.GetValueOrDefault(unitId) ?? new Ownership { PropertyUnitId = unitId };
        ownership.OwnerName = name.Trim();
        ownership.OwnerEmail = email.Trim();
        ownership.OwnerPhone = phone.Trim();
        ownership.OwnerAddress = address.Trim();
        ownership.AcquiredAtUtc = Utc(acquired);
        ownership.SourceType = source;
        ownership.SourceEntityId = sourceId;
        ownership.Revision++;
        S.Ownerships[unitId] = ownership;
        S.OwnershipEvents.Add(new OwnershipEvent(unitId, ownership.Id, action, ownership.OwnerName, Now));
        return ownership;
    }

    // Tolerant readers for bodies whose Core records drift from what the client sends.
    static JsonNode? Prop(JsonObject o, params string[] names)
    {
        foreach (var name in names)
            foreach (var p in o)
                if (string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase) && p.Value is not null) return p.Value;
        return null;
    }

    static string Str(JsonObject o, params string[] names) => Prop(o, names) is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    static Guid Gid(JsonObject o, params string[] names) => Prop(o, names) is JsonValue v && v.TryGetValue<Guid>(out var g) ? g : Guid.Empty;
    static int? Int(JsonObject o, params string[] names) => Prop(o, names) is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
    static DateTime? Date(JsonObject o, params string[] names) => Prop(o, names) is JsonValue v && v.TryGetValue<DateTime>(out var d) ? d : null;

    static void MapDeals(WebApplication app)
    {
        // ---- reservations ----
        app.MapGet("/api/reservations", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                ExpireReservations();
                return Ok(new ReservationDownloadResponse(DateTimeOffset.UtcNow,
                    S.Reservations.Values.Where(r => SeesReservation(caller, r)).OrderBy(r => r.CreatedAtUtc).ToArray()));
            }
        });

        app.MapPost("/api/reservations", async (HttpContext ctx) =>
        {
            var r = await Body<ReservationCreateRequest>(ctx, "reservation_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                ExpireReservations();
                if (r.ReservationId == Guid.Empty || r.PropertyUnitId == Guid.Empty || r.Customer is null || r.Customer.Id == Guid.Empty
                    || string.IsNullOrWhiteSpace(r.ReferenceCode) || r.ReferenceCode.Length > 64 || Utc(r.ExpiresAtUtc) <= Utc(r.StartsAtUtc)
                    || r.AgreedPriceEgp <= 0 || r.BrokerageCommissionEgp < 0 || r.AgentCommissionEgp < 0)
                    throw Err(422, "reservation_invalid", "Ids, reference, customer, a positive price and an expiry after the start are required.");
                if (S.Reservations.TryGetValue(r.ReservationId, out var known))
                {
                    if (known.BrokerageCompany.Id != r.BrokerageCompanyId || known.PropertyUnitId != r.PropertyUnitId) throw Err(409, "reservation_id_conflict", "This reservation id is already used.");
                    return Ok(new ReservationCommandResponse(known.Id, known.ReferenceCode, known.Status, known.StartsAtUtc, known.ExpiresAtUtc, "The reservation was already recorded."));
                }
                if (r.BrokerageCompanyId != caller.Company.Id && !caller.IsPlatformMember) throw Err(403, "reservation_forbidden", "Reservations are made for the own company.");
                var brokerage = S.Companies.GetValueOrDefault(r.BrokerageCompanyId) ?? throw Err(422, "reservation_invalid", "Unknown brokerage company.");
                var found = FindUnit(r.PropertyUnitId) ?? throw Err(422, "reservation_unit_unknown", "The unit is not in the server catalog; synchronize the catalog first.");
                if (!Visible(caller, found.Project)) throw Err(403, "reservation_forbidden", "The unit is not shared with this company.");
                if (HasUnresolvedConflict(r.PropertyUnitId)) throw Err(409, "reservation_unit_blocked", "The unit has an open ownership conflict.");
                if (found.Unit.Status != PropertyStatus.Available || S.Reservations.Values.Any(x => x.PropertyUnitId == r.PropertyUnitId && IsActiveReservation(x.Status) && x.ExpiresAtUtc > Now))
                    throw Err(409, "reservation_unit_unavailable", "The unit is not available.");
                var customer = S.Customers.GetValueOrDefault(r.Customer.Id)?.Data;
                var now = Now;
                var status = r.IsHold ? ReservationStatus.Held : ReservationStatus.Requested;
                var item = new ReservationSyncItem(r.ReservationId, r.ReferenceCode.Trim(), ReservationCompany(brokerage),
                    new ReservationCustomerSnapshot(r.Customer.Id, brokerage.Id, r.Customer.FullName ?? customer?.FullName ?? "", r.Customer.Email ?? customer?.Email ?? "",
                        r.Customer.Phone ?? customer?.Phone ?? "", r.Customer.CurrentAddress ?? customer?.CurrentAddress ?? "",
                        r.Customer.CurrencyCode ?? customer?.CurrencyCode ?? "EGP", r.Customer.PreferredLanguageCode ?? customer?.PreferredLanguageCode ?? "en", now, now),
                    r.PropertyUnitId, r.IsHold ? PropertyStatus.Available : PropertyStatus.Reserved, ReservationCompany(caller.Company),
                    new ReservationUserSyncItem(caller.User.Id, caller.Company.Id, caller.User.DisplayName, caller.User.Email, caller.User.Role, caller.User.IsActive, caller.User.CreatedAtUtc, caller.User.UpdatedAtUtc),
                    status, Utc(r.StartsAtUtc), Utc(r.ExpiresAtUtc), r.AgreedPriceEgp, r.BrokerageCommissionEgp, r.AgentCommissionEgp,
                    r.DownPaymentPercent, r.InstallmentPeriodMonths, r.InstallmentIntervalMonths, r.CashDiscountPercent,
                    null, null, null, null, r.Notes, now, now,
                    [new ReservationHistorySyncItem(Guid.NewGuid(), caller.User.Id, "created", now, status.ToString(), now, now)], []);
                S.Reservations[item.Id] = item;
                if (!r.IsHold) SetUnitStatus(r.PropertyUnitId, PropertyStatus.Reserved);
                S.Audit(caller, "PropertyReservation", item.ReferenceCode, "Created", "Status", null, status.ToString());
                return Ok(new ReservationCommandResponse(item.Id, item.ReferenceCode, item.Status, item.StartsAtUtc, item.ExpiresAtUtc, "The reservation was recorded."));
            }
        });

        app.MapPost("/api/reservations/{id:guid}/status", async (HttpContext ctx, Guid id) =>
        {
            var body = await Body<ReservationStatusCommandRequest>(ctx, "reservation_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                ExpireReservations();
                var r = S.Reservations.GetValueOrDefault(id);
                if (r is null || !SeesReservation(caller, r)) throw Err(404, "reservation_not_found");
                if (!Enum.IsDefined(body.TargetStatus) || body.ExtendByDays is < 0 or > 90 || (body.Reason?.Length ?? 0) > 1000) throw Err(422, "reservation_invalid");
                var isOwner = caller.IsPlatformMember || UnitOwnerCompany(r.PropertyUnitId) == caller.Company.Id;
                var isBrokerage = caller.IsPlatformMember || r.BrokerageCompany.Id == caller.Company.Id;
                var target = body.TargetStatus;
                var extend = target == r.Status && body.ExtendByDays > 0;
                // The developer reopens an expired request by extending it, confirmed again (ReservationsWindow.Extend_Click).
                var reopen = extend && r.Status == ReservationStatus.Expired && isOwner;
                if (reopen) target = ReservationStatus.Confirmed;
                var allowed = extend && (IsActiveReservation(r.Status) || reopen) || (r.Status, target) switch
                {
                    (ReservationStatus.Held, ReservationStatus.Requested) => isBrokerage,
                    (ReservationStatus.Requested or ReservationStatus.Held, ReservationStatus.Confirmed or ReservationStatus.Rejected) => isOwner,
                    (ReservationStatus.Requested or ReservationStatus.Held or ReservationStatus.Confirmed, ReservationStatus.Cancelled) => isOwner || isBrokerage,
                    (ReservationStatus.Requested or ReservationStatus.Held or ReservationStatus.Confirmed, ReservationStatus.Expired) => isOwner || isBrokerage,
                    (ReservationStatus.Confirmed, ReservationStatus.Completed) => isOwner,
                    _ => false
                };
                if (!allowed)
                {
                    // A change the owner side could make is refused as forbidden, anything else as an invalid transition.
                    var possibleForOwner = !isOwner && (r.Status, target) is (ReservationStatus.Requested or ReservationStatus.Held, ReservationStatus.Confirmed or ReservationStatus.Rejected) or (ReservationStatus.Confirmed, ReservationStatus.Completed);
                    throw possibleForOwner ? Err(403, "reservation_forbidden", $"Only the unit's owner company changes {r.Status} to {target}.")
                        : Err(409, "reservation_status_invalid", $"{r.Status} cannot change to {target}.");
                }
                var now = Now;
                // A hold reserved no unit, so its end leaves the unit as it is (ReservationsWindow.SetInactiveStatusAsync).
                var holdEnds = r.Status == ReservationStatus.Held && target is ReservationStatus.Rejected or ReservationStatus.Cancelled or ReservationStatus.Expired;
                var unitStatus = holdEnds ? FindUnit(r.PropertyUnitId)?.Unit.Status ?? r.PropertyStatus : target switch
                {
                    ReservationStatus.Completed => PropertyStatus.Sold,
                    ReservationStatus.Rejected or ReservationStatus.Cancelled or ReservationStatus.Expired => PropertyStatus.Available,
                    _ => PropertyStatus.Reserved
                };
                var updated = r with
                {
                    Status = target,
                    PropertyStatus = unitStatus,
                    ExpiresAtUtc = extend ? (r.ExpiresAtUtc > now ? r.ExpiresAtUtc : now).AddDays(body.ExtendByDays) : r.ExpiresAtUtc,
                    ContractSignedAtUtc = target == ReservationStatus.Completed ? now : r.ContractSignedAtUtc,
                    UpdatedAtUtc = now,
                    History = r.History.Append(new ReservationHistorySyncItem(Guid.NewGuid(), caller.User.Id, extend ? "extended" : target.ToString(), now,
                        (extend ? $"+{body.ExtendByDays} days" : $"{r.Status} -> {target}") + (string.IsNullOrWhiteSpace(body.Reason) ? "" : ": " + body.Reason.Trim()), now, now)).ToArray()
                };
                S.Reservations[id] = updated;
                if (!holdEnds && !(unitStatus == PropertyStatus.Available && S.Reservations.Values.Any(x => x.Id != id && x.PropertyUnitId == r.PropertyUnitId && IsActiveReservation(x.Status))))
                    SetUnitStatus(r.PropertyUnitId, OwnershipConflictStatusPolicy.Protect(unitStatus, HasUnresolvedConflict(r.PropertyUnitId)));
                if (target == ReservationStatus.Completed && !S.Ownerships.ContainsKey(r.PropertyUnitId))
                    SetOwner(r.PropertyUnitId, r.Customer.FullName, r.Customer.Email, r.Customer.Phone, r.Customer.CurrentAddress, now, OwnershipSourceType.InitialSale, r.Id, "initial_sale");
                S.Audit(caller, "PropertyReservation", r.ReferenceCode, extend ? "Extended" : "StatusChanged", extend ? "ExpiresAtUtc" : "Status",
                    extend ? r.ExpiresAtUtc.ToString("u") : r.Status.ToString(), extend ? updated.ExpiresAtUtc.ToString("u") : target.ToString(), r.BrokerageCompany.Id);
                return Ok(new ReservationStatusCommandResponse(id, updated.ReferenceCode, updated.Status, updated.StartsAtUtc, updated.ExpiresAtUtc, updated.PropertyStatus,
                    updated.ContractSignedAtUtc, updated.BrokerageCommissionReceivedAtUtc, extend ? "The reservation was extended." : "The status was changed."));
            }
        });

        app.MapPut("/api/reservations/{id:guid}/financials", async (HttpContext ctx, Guid id) =>
        {
            var body = await Body<ReservationFinancialSyncRequest>(ctx, "reservation_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                ExpireReservations();
                var r = S.Reservations.GetValueOrDefault(id);
                if (r is null || !SeesReservation(caller, r)) throw Err(404, "reservation_not_found", "The server has no such reservation.");
                var payments = body.Payments ?? [];
                if (payments.Any(p => p is null || p.Id == Guid.Empty || !Enum.IsDefined(p.Type) || p.AmountDueEgp < 0 || p.AmountReceivedEgp < 0)
                    || payments.Select(p => p.Id).Distinct().Count() != payments.Count)
                    throw Err(422, "reservation_invalid", "Payments need distinct ids, a defined type and non-negative amounts.");
                var updated = r with
                {
                    Payments = payments.OrderBy(p => p.SequenceNumber).ToArray(),
                    BrokerageCommissionReceivedAtUtc = body.BrokerageCommissionReceivedAtUtc is { } b ? Utc(b) : null,
                    AgentCommissionPaidAtUtc = body.AgentCommissionPaidAtUtc is { } a ? Utc(a) : null,
                    UpdatedAtUtc = Now
                };
                S.Reservations[id] = updated;
                return Ok(new ReservationFinancialSyncResponse(id, updated.BrokerageCommissionReceivedAtUtc, updated.AgentCommissionPaidAtUtc, updated.Payments, DateTimeOffset.UtcNow, "Financial data stored."));
            }
        });

        MapOwnership(app);
        MapResale(app);
    }

    static void MapOwnership(WebApplication app)
    {
        app.MapGet("/api/ownership/conflicts", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                return Ok(new OwnershipConflictListResponse(S.Conflicts.Values.Where(c => SeesConflict(caller, c))
                    .Select(c => c.Item).OrderByDescending(c => c.DetectedAtUtc).ToArray()));
            }
        });

        app.MapPost("/api/ownership/conflicts", async (HttpContext ctx) =>
        {
            var r = await Body<OwnershipConflictReportRequest>(ctx, "ownership_conflict_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (r.PropertyUnitId == Guid.Empty || !Enum.IsDefined(r.SourceType) || string.IsNullOrWhiteSpace(r.ClaimedOwnerName)
                    || r.ClaimedOwnerName.Length > 120 || (r.Reason?.Length ?? 0) > 2000)
                    throw Err(422, "ownership_conflict_invalid", "Unit, source type and the claimed owner's name are required.");
                var same = S.Conflicts.Values.Where(c => c.Item.PropertyUnitId == r.PropertyUnitId && c.Item.SourceType == r.SourceType
                    && c.Item.SourceEntityId == r.SourceEntityId).OrderByDescending(c => c.Item.DetectedAtUtc).ToArray();
                // The report is idempotent: an open conflict for the same source, or a decided one for the same claim,
                // is answered with its id and status, so the reporting client learns a decision instead of reopening it.
                var known = same.FirstOrDefault(c => OwnershipConflictStatusPolicy.IsUnresolved(c.Item.Status))
                    ?? same.FirstOrDefault(c => string.Equals(c.Item.ClaimedOwnerName, r.ClaimedOwnerName.Trim(), StringComparison.OrdinalIgnoreCase));
                if (known is not null) return Ok(new OwnershipConflictReportResponse(known.Item.Id, known.Item.Status, false, "The conflict was already reported."));
                var (project, unit) = UnitNames(r.PropertyUnitId);
                var current = S.Ownerships.GetValueOrDefault(r.PropertyUnitId)?.OwnerName ?? r.ReportedCurrentOwnerName ?? "";
                var state = new ConflictState
                {
                    ReportingCompanyId = caller.Company.Id,
                    Item = new OwnershipConflictListItem(Guid.NewGuid(), r.PropertyUnitId, project, unit, current, r.ClaimedOwnerName.Trim(), caller.Company.Name,
                        r.Reason?.Trim() ?? "", OwnershipConflictStatus.Open, Now, "", r.SourceType, r.SourceEntityId)
                };
                S.Conflicts[state.Item.Id] = state;
                SetUnitStatus(r.PropertyUnitId, PropertyStatus.Blocked);
                S.Audit(caller, "OwnershipConflict", $"{project} {unit}".Trim(), "Reported", "ClaimedOwnerName", current, state.Item.ClaimedOwnerName);
                return Ok(new OwnershipConflictReportResponse(state.Item.Id, state.Item.Status, true, "The conflict was recorded."));
            }
        });

        app.MapGet("/api/ownership/conflicts/{id:guid}/documents", (HttpContext ctx, Guid id) =>
        {
            lock (S.Gate)
            {
                var docs = VisibleConflict(C(ctx), id).Documents.Select(d => d.Item).ToArray();
                return Ok(new { documents = docs });
            }
        });

        app.MapPost("/api/ownership/conflicts/{id:guid}/documents", async (HttpContext ctx, Guid id) =>
        {
            var upload = await ReadUpload(ctx, "ownership_document_invalid", 25L * 1024 * 1024);
            var documentId = Guid.TryParse(upload.Form["documentId"].ToString(), out var d) ? d : Guid.Empty;
            if (documentId == Guid.Empty) throw Err(400, "ownership_document_invalid", "The form field documentId is required.");
            lock (S.Gate)
            {
                var caller = C(ctx);
                var state = VisibleConflict(caller, id);
                var hash = Sha256Hex(upload.Bytes);
                if (state.Documents.FirstOrDefault(x => x.Item.DocumentId == documentId) is { } existing)
                {
                    if (existing.Sha256 != hash) throw Err(409, "ownership_document_conflict", "Another file was stored under this document id.");
                    return Ok(existing.Item);
                }
                if (state.Documents.Count >= 20) throw Err(413, "ownership_document_limit", "At most 20 documents per conflict.");
                var item = new OwnershipConflictDocumentItem(documentId, upload.FileName, upload.Bytes.LongLength, Now);
                state.Documents.Add(new StoredFile<OwnershipConflictDocumentItem>(item, upload.Bytes, hash));
                return Ok(item);
            }
        });

        app.MapGet("/api/ownership/conflicts/{id:guid}/documents/{documentId:guid}", (HttpContext ctx, Guid id, Guid documentId) =>
        {
            lock (S.Gate)
            {
                var doc = VisibleConflict(C(ctx), id).Documents.FirstOrDefault(x => x.Item.DocumentId == documentId) ?? throw Err(404, "ownership_document_not_found");
                return Results.File(doc.Bytes, PrivateMediaRules.ContentType(doc.Item.OriginalFileName) ?? "application/octet-stream", doc.Item.OriginalFileName);
            }
        });

        app.MapPut("/api/ownership/conflicts/{id:guid}/status", async (HttpContext ctx, Guid id) =>
        {
            var body = await Body<OwnershipConflictStatusRequest>(ctx, "ownership_conflict_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                var state = VisibleConflict(caller, id);
                if (!Enum.IsDefined(body.Status) || (body.ResolutionNotes?.Length ?? 0) > 500) throw Err(422, "ownership_conflict_invalid");
                if (!caller.IsPlatformMember && UnitOwnerCompany(state.Item.PropertyUnitId) != caller.Company.Id) throw Err(403, "ownership_forbidden", "Only the unit's owner company or platform staff decide conflicts.");
                if (!OwnershipConflictStatusPolicy.IsUnresolved(state.Item.Status)) throw Err(409, "ownership_conflict_closed", "The conflict is already closed.");
                var old = state.Item.Status;
                state.Item = state.Item with { Status = body.Status, ResolutionNotes = body.ResolutionNotes?.Trim() ?? "" };
                state.ResolvedAtUtc = OwnershipConflictStatusPolicy.IsUnresolved(body.Status) ? null : Now;
                ReleaseUnit(state.Item.PropertyUnitId);
                S.Audit(caller, "OwnershipConflict", $"{state.Item.ProjectName} {state.Item.UnitNumber}".Trim(), "StatusChanged", "Status", old.ToString(), body.Status.ToString());
                return Ok(new OwnershipConflictStatusResponse(id, state.Item.Status, state.ResolvedAtUtc));
            }
        });

        app.MapPost("/api/ownership/conflicts/{id:guid}/owner-resolution", async (HttpContext ctx, Guid id) =>
        {
            // Read as JSON: a member the client leaves empty falls back to the case or the registered owner.
            var o = await Body<JsonObject>(ctx, "ownership_conflict_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                var state = VisibleConflict(caller, id);
                var operation = Gid(o, "resolutionOperationId");
                if (operation != Guid.Empty && state.Resolutions.TryGetValue(operation, out var done)) return Ok(done.DeepClone());
                if (!caller.IsPlatformMember && UnitOwnerCompany(state.Item.PropertyUnitId) != caller.Company.Id) throw Err(403, "ownership_forbidden", "Only the unit's owner company or platform staff decide conflicts.");
                if (!OwnershipConflictStatusPolicy.IsUnresolved(state.Item.Status)) throw Err(409, "ownership_conflict_closed", "The conflict is already closed.");
                var action = Int(o, "action") is { } a && Enum.IsDefined((OwnershipConflictResolutionAction)a) ? (OwnershipConflictResolutionAction)a : OwnershipConflictResolutionAction.ConfirmRegisteredOwner;
                var current = S.Ownerships.GetValueOrDefault(state.Item.PropertyUnitId);
                var expected = Str(o, "priorOwnerName");
                if (expected.Length > 0 && current is not null && !string.Equals(expected.Trim(), current.OwnerName, StringComparison.OrdinalIgnoreCase))
                    throw Err(409, "ownership_changed", "The registered owner changed on the server.");
                var name = Str(o, "ownerName");
                if (name.Length == 0) name = action == OwnershipConflictResolutionAction.AcceptClaimedOwner ? state.Item.ClaimedOwnerName : current?.OwnerName ?? state.Item.CurrentOwnerName;
                if (string.IsNullOrWhiteSpace(name) || name.Length > 120) throw Err(422, "ownership_conflict_invalid", "The confirmed owner's name is required.");
                var notes = Str(o, "resolutionNotes");
                var sourceType = Int(o, "confirmedSourceType") is { } st && Enum.IsDefined((OwnershipSourceType)st) ? (OwnershipSourceType)st : OwnershipSourceType.ManualCorrection;
                var sourceId = Gid(o, "confirmedSourceEntityId") is var sid && sid != Guid.Empty ? sid : state.Item.SourceEntityId;
                var acquired = Date(o, "acquiredAtUtc") ?? current?.AcquiredAtUtc ?? Now;
                var ownership = SetOwner(state.Item.PropertyUnitId, name,
                    Str(o, "ownerEmail") is { Length: > 0 } e ? e : current?.OwnerEmail ?? "",
                    Str(o, "ownerPhone") is { Length: > 0 } p ? p : current?.OwnerPhone ?? "",
                    Str(o, "ownerAddress") is { Length: > 0 } ad ? ad : current?.OwnerAddress ?? "",
                    acquired, sourceType, sourceId, "conflict_resolution");
                var resolvedAt = Now;
                state.Item = state.Item with { Status = OwnershipConflictStatus.Resolved, ResolutionNotes = notes, CurrentOwnerName = ownership.OwnerName };
                state.ResolvedAtUtc = resolvedAt;
                ReleaseUnit(state.Item.PropertyUnitId);
                var response = Node(new OwnershipConflictOwnerResolutionResponse(id, OwnershipConflictStatus.Resolved, ownership.Id, ownership.PropertyUnitId,
                    ownership.OwnerName, ownership.OwnerEmail, ownership.OwnerPhone, ownership.OwnerAddress, ownership.AcquiredAtUtc, ownership.SourceType,
                    ownership.SourceEntityId, ownership.Revision, resolvedAt, "The owner was confirmed.", notes));
                if (operation != Guid.Empty) state.Resolutions[operation] = response;
                S.Audit(caller, "PropertyOwnership", $"{state.Item.ProjectName} {state.Item.UnitNumber}".Trim(), "ConflictResolved", "OwnerName", current?.OwnerName, ownership.OwnerName);
                return Ok(response.DeepClone());
            }
        });

        app.MapGet("/api/ownership/audit", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                var conflicts = S.Conflicts.Values.Where(c => SeesConflict(caller, c)).Select(c => c.Item).OrderByDescending(c => c.DetectedAtUtc).ToArray();
                var soldWithout = S.Projects.Values.SelectMany(p => p.Units.Select(u => (p, u)))
                    .Where(x => x.u.Status == PropertyStatus.Sold && !S.Ownerships.ContainsKey(x.u.Id) && (caller.IsPlatformMember || x.p.OwnerCompanyId == caller.Company.Id)).ToArray();
                var sourcesWithout = S.Ownerships.Values.Where(o => !S.OwnershipEvents.Any(e => e.OwnershipId == o.Id)).ToArray();
                var details = soldWithout.Select(x => new OwnershipIntegrityFindingItem("sold_without_ownership", x.u.Id, x.p.Name, x.u.UnitNumber, "The unit is sold but has no registered owner.")).ToArray();
                var open = conflicts.Count(c => OwnershipConflictStatusPolicy.IsUnresolved(c.Status));
                var response = Node(new OwnershipIntegrityAuditResponse(Now, soldWithout.Length == 0 && sourcesWithout.Length == 0,
                    S.Ownerships.Count, S.OwnershipEvents.Count, conflicts.Length, open, 0, 0, soldWithout.Length, 0, 0, 0, 0, sourcesWithout.Length,
                    details.Select(d => $"{d.ProjectName} {d.UnitNumber}: {d.Description}").ToArray(), details));
                return Ok(response);
            }
        });

        app.MapPost("/api/ownership/transfers", async (HttpContext ctx) =>
        {
            var r = await Body<OwnershipTransferRequest>(ctx, "ownership_transfer_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (caller.User.Role == UserRole.ReadOnly) throw Err(403, "ownership_forbidden");
                if (r.PropertyUnitId == Guid.Empty || string.IsNullOrWhiteSpace(r.NewOwnerName) || r.NewOwnerName.Length > 120 || r.AcquiredAtUtc == default)
                    throw Err(422, "ownership_transfer_invalid", "Unit, new owner's name and acquisition date are required.");
                if (UnitOwnerCompany(r.PropertyUnitId) is null) throw Err(422, "ownership_unit_unknown", "The unit is not known to the server.");
                if (HasUnresolvedConflict(r.PropertyUnitId)) throw Err(409, "ownership_conflict_open", "The unit has an open ownership conflict.");
                var current = S.Ownerships.GetValueOrDefault(r.PropertyUnitId);
                if (current is not null && current.SourceEntityId == r.SourceEntityId && current.SourceType == OwnershipSourceType.Resale
                    && string.Equals(current.OwnerName, r.NewOwnerName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Ok(new OwnershipTransferResponse(current.Id, current.PropertyUnitId, current.OwnerName, current.Revision, DateTimeOffset.UtcNow, "The transfer was already recorded."));
                if (current is not null && !string.Equals(current.OwnerName, r.CurrentOwnerName?.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw Err(409, "ownership_owner_mismatch", $"The registered owner is '{current.OwnerName}'.");
                var before = current?.OwnerName;
                var ownership = SetOwner(r.PropertyUnitId, r.NewOwnerName, r.NewOwnerEmail ?? "", r.NewOwnerPhone ?? "", r.NewOwnerAddress ?? "", r.AcquiredAtUtc, OwnershipSourceType.Resale, r.SourceEntityId, "resale");
                SetUnitStatus(r.PropertyUnitId, PropertyStatus.Sold);
                S.Audit(caller, "PropertyOwnership", string.Join(' ', UnitNames(r.PropertyUnitId)).Trim(), "Transferred", "OwnerName", before, ownership.OwnerName);
                return Ok(new OwnershipTransferResponse(ownership.Id, ownership.PropertyUnitId, ownership.OwnerName, ownership.Revision, DateTimeOffset.UtcNow, "The ownership was transferred."));
            }
        });
    }

    // ---- resale sharing and drafts ----

    static bool SeesOffer(Caller c, SharedOffer o) =>
        o.CompanyId == c.Company.Id || c.IsPlatformMember || o.Change.Audience switch
        {
            ResaleAudience.AllBrokerages => CompanyRolePolicy.IsBrokerage(c.Company.Type),
            ResaleAudience.SelectedBrokerages => o.Change.Brokerages.Contains(c.Company.Id),
            _ => false
        };

    static JsonObject OfferView(Caller c, SharedOffer o)
    {
        var unit = FindUnit(o.Change.PropertyUnitId);
        var property = new ResalePublicData(o.Change.PropertyUnitId, unit?.Project.Name ?? "", unit?.Unit.UnitNumber ?? "", unit?.Project.City ?? "",
            unit?.Unit.LivingAreaSquareMeters ?? 0, unit?.Unit.Bedrooms ?? 0, unit?.Unit.Bathrooms ?? 0, o.Change.AskingPrice, o.Change.Currency);
        var mine = o.CompanyId == c.Company.Id;
        var node = Node(new ResaleSharedOffer(o.Change.OfferId, o.CompanyId, S.CompanyName(o.CompanyId), o.Revision, property, o.Change.Audience,
            mine ? o.Change.Brokerages : [], mine, o.UpdatedAtUtc));
        // Partner names, which the client reads.
        node["partners"] = JsonSerializer.SerializeToNode(mine ? o.Change.Brokerages.Select(b => S.CompanyName(b)).ToArray() : Array.Empty<string>(), Web);
        return node;
    }

    static bool Connected(Guid a, Guid b) => S.Connections.Values.Any(x => x.Status == ConnectionStatus.Accepted &&
        (x.FromCompanyId == a && x.ToCompanyId == b || x.FromCompanyId == b && x.ToCompanyId == a));

    static bool CanEditDrafts(Caller c, Guid companyId) => c.Company.Id == companyId && c.User.Role != UserRole.ReadOnly || CanEditCompany(c, companyId) && c.IsPlatformMember;

    static void MapResale(WebApplication app)
    {
        app.MapGet("/api/resale-shares", (HttpContext ctx, int? offset) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                var all = S.SharedOffers.Values.Where(o => SeesOffer(caller, o)).OrderByDescending(o => o.UpdatedAtUtc).ThenBy(o => o.Change.OfferId).ToArray();
                var start = Math.Max(0, offset ?? 0);
                var items = new JsonArray(all.Skip(start).Take(50).Select(o => (JsonNode)OfferView(caller, o)).ToArray());
                return Ok(new JsonObject { ["items"] = items, ["nextOffset"] = Next(start, 50, all.Length) });
            }
        });

        app.MapGet("/api/resale-shares/partners", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                // Partners are the other brokerages; "selected" means an accepted company connection exists.
                return Ok(S.Companies.Values.Where(c => c.Id != caller.Company.Id && c.IsActive && CompanyRolePolicy.IsBrokerage(c.Type))
                    .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(c => new { id = c.Id, companyName = c.Name, selectedForSharing = Connected(caller.Company.Id, c.Id) }).ToArray());
            }
        });

        app.MapGet("/api/resale-shares/{id:guid}", (HttpContext ctx, Guid id) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                var offer = S.SharedOffers.GetValueOrDefault(id);
                if (offer is null || !SeesOffer(caller, offer)) throw Err(404, "resale_sharing_not_found");
                return Ok(OfferView(caller, offer));
            }
        });

        app.MapPut("/api/resale-shares/{id:guid}", async (HttpContext ctx, Guid id) =>
        {
            var change = await Body<ResaleShareChange>(ctx, "resale_sharing_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (change.OfferId != id || !ResaleSharingRules.Valid(change)) throw Err(400, "resale_sharing_invalid", "The share does not pass the sharing rules.");
                if (caller.User.Role == UserRole.ReadOnly || !CompanyRolePolicy.IsBrokerage(caller.Company.Type)) throw Err(403, "resale_sharing_forbidden");
                if (change.Brokerages.Any(b => !S.Companies.TryGetValue(b, out var c) || !CompanyRolePolicy.IsBrokerage(c.Type) || b == caller.Company.Id))
                    throw Err(400, "resale_sharing_invalid", "Every selected brokerage must be another known brokerage.");
                var old = S.SharedOffers.GetValueOrDefault(id);
                if (old is not null && old.CompanyId != caller.Company.Id) throw Err(403, "resale_sharing_forbidden");
                if ((old?.Revision ?? 0) != change.Revision) throw Err(409, "resale_sharing_conflict", $"The share is at revision {old?.Revision ?? 0}.");
                if (S.SharedOffers.Values.Any(o => o.Change.OfferId != id && o.Change.PropertyUnitId == change.PropertyUnitId))
                    throw Err(409, "resale_sharing_duplicate", "This unit is already shared by another offer.");
                if (change.ClaimedSellerName is { Length: > 0 } seller && S.Ownerships.TryGetValue(change.PropertyUnitId, out var owner)
                    && !string.Equals(owner.OwnerName, seller.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw Err(409, "resale_sharing_ownership", "The seller is not the registered owner of the unit.");
                var offer = old ?? new SharedOffer { CompanyId = caller.Company.Id };
                offer.Change = change;
                offer.Revision = (old?.Revision ?? 0) + 1;
                offer.UpdatedAtUtc = Now;
                S.SharedOffers[id] = offer;
                return Results.NoContent();
            }
        });

        app.MapDelete("/api/resale-shares/{id:guid}", (HttpContext ctx, Guid id) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                // Withdrawing an offer that was never shared succeeds, so the client's local change can go on.
                if (S.SharedOffers.TryGetValue(id, out var offer))
                {
                    if (offer.CompanyId != caller.Company.Id) throw Err(403, "resale_sharing_forbidden");
                    S.SharedOffers.Remove(id);
                }
                return Results.NoContent();
            }
        });

        app.MapGet("/api/resale-drafts", (HttpContext ctx, Guid? companyId, int? offset) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                var company = companyId ?? caller.Company.Id;
                if (company != caller.Company.Id && !CanSeeCompany(caller, company)) throw Err(403, "resale_draft_forbidden");
                var all = S.ResaleDraftOrder.Select(id => S.ResaleDrafts[id]).Where(d => d.CompanyId == company).ToArray();
                var start = Math.Max(0, offset ?? 0);
                return Ok(new ResaleDraftPage(all.Skip(start).Take(50).ToArray(), Next(start, 50, all.Length), CanEditDrafts(caller, company)));
            }
        });

        app.MapPost("/api/resale-drafts", async (HttpContext ctx) =>
        {
            if (ctx.Request.ContentLength > ResaleDraftRules.MaximumRequestBytes) throw Err(413, "resale_draft_too_large");
            var change = await Body<ResaleDraftChange>(ctx, "resale_draft_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (!ResaleDraftRules.Valid(change)) throw Err(400, "resale_draft_invalid", "The draft does not pass the draft rules.");
                if (!CanEditDrafts(caller, change.CompanyId)) throw Err(403, "resale_draft_forbidden");
                var old = S.ResaleDrafts.GetValueOrDefault(change.Id);
                if (old is not null && old.CompanyId != change.CompanyId) throw Err(403, "resale_draft_forbidden");
                if ((old?.Revision ?? 0) != change.Revision) throw Err(409, "resale_draft_conflict", $"The draft is at revision {old?.Revision ?? 0}.");
                if (S.ResaleDrafts.Values.Any(d => d.Id != change.Id && d.CompanyId == change.CompanyId && d.SourceKey == change.SourceKey))
                    throw Err(409, "resale_draft_duplicate", "Another draft has this source key.");
                var snapshot = new ResaleDraftSnapshot(change.Id, change.CompanyId, change.SourceKey, change.Revision + 1, change.Data);
                if (old is null) S.ResaleDraftOrder.Add(change.Id);
                S.ResaleDrafts[change.Id] = snapshot;
                return Ok(snapshot);
            }
        });
    }
}
