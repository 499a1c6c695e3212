/*
 * Sends locally recorded ownership conflicts that are still open or in review to the server, one
 * at a time in detection order, and returns one report item per conflict. For each conflict it
 * reports the case, copies any different status from the server into the local row, may mark the
 * unit Sold when that closes its last pending case, and then uploads the case's documents while it
 * stays unresolved. A failure never stops the loop: it becomes a message on that conflict's item.
 * The session's role and company decide which conflicts are included.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

internal static class OwnershipConflictSynchronizationService
{
    /// <summary>
    /// Runs the full synchronization and hands back only the report's FailedIds set, dropping the
    /// per-item details.
    /// </summary>
    public static async Task<HashSet<Guid>> UploadPendingAsync(
        ImmobilienDbContext database,
        SyvaniaServerClient serverClient,
        CancellationToken cancellationToken = default)
    {
        var report = await SynchronizeAsync(database, serverClient, cancellationToken);
        return report.FailedIds;
    }

    public static async Task<OwnershipSynchronizationReport> SynchronizeAsync(
        ImmobilienDbContext database,
        SyvaniaServerClient serverClient,
        CancellationToken cancellationToken = default)
    {
        // Platform administrators and employees get every company's conflicts. Anyone else gets
        // only conflicts their own company reported, and an empty company id matches nothing, so
        // such a session sends nothing.
        var showAll = Client.Security.AppSession.Role is Core.Enums.UserRole.PlatformAdministrator or Core.Enums.UserRole.PlatformEmployee;
        var companyId = Client.Security.AppSession.CompanyId;
        // AsNoTracking makes these rows detached snapshots, separate from any instance this
        // context already tracks, which is why the tracked entry is patched by hand further down.
        var conflicts = await database.OwnershipConflicts
            .AsNoTracking()
            .Include(i => i.PropertyUnit)
            .ThenInclude(i => i.RealEstateProject)
            .Where(i => i.Status == OwnershipConflictStatus.Open || i.Status == OwnershipConflictStatus.InReview)
            .Where(i => showAll || (companyId != Guid.Empty && i.ReportedByCompanyId == companyId))
            .OrderBy(i => i.DetectedAtUtc)
            .ToListAsync(cancellationToken);

        var items = new List<OwnershipSynchronizationItem>();
        foreach (var conflict in conflicts)
        {
            // Starts as the local status and is replaced only by a valid server answer, so an item
            // shows the local status when the call is skipped or fails.
            var status = conflict.Status;
            var messages = new List<string>();
            Guid? serverConflictId = null;
            // With no session nothing is sent, but the conflict still gets an item carrying a
            // message, so it is reported as failed rather than dropped.
            if (!serverClient.HasServerSession)
                messages.Add("session_invalid: No active server session.");
            else
            {
                var server = await serverClient.ReportOwnershipConflictAsync(
                    new OwnershipConflictReportRequest(
                        conflict.PropertyUnitId,
                        conflict.SourceType,
                        conflict.SourceEntityId,
                        conflict.ClaimedOwnerName,
                        conflict.ClaimedOwnerEmail,
                        conflict.Reason,
                        conflict.ReportedByCompanyId,
                        conflict.CurrentOwnerName,
                        conflict.CurrentOwnerEmail),
                    cancellationToken);
                // A response counts as confirmation only with a payload, a non-empty id and a
                // status that is a defined enum member. Anything else becomes a message built by
                // Describe with the fallback text.
                if (!server.IsSuccessful || server.Payload is null || server.Payload.Id == Guid.Empty || !Enum.IsDefined(server.Payload.Status))
                    messages.Add(Describe(server, "The server returned no ownership report confirmation."));
                else
                {
                    serverConflictId = server.Payload.Id;
                    status = server.Payload.Status;
                    if (status != conflict.Status)
                    {
                        // The status filter makes this a no-op if the row was already resolved
                        // locally while the upload ran, so a server answer never reopens a closed
                        // dispute. A closed status gets its resolution time, as the window's own close
                        // gives it, so the catalog synchronization stops holding the unit.
                        var now = DateTime.UtcNow;
                        // When the policy says the new status is resolved, ResolvedAtUtc is set to
                        // now. Otherwise it is cleared to null.
                        var closed = !Core.Common.OwnershipConflictStatusPolicy.IsUnresolved(status);
                        var updated = await database.OwnershipConflicts
                            .Where(i => i.Id == conflict.Id && (i.Status == OwnershipConflictStatus.Open || i.Status == OwnershipConflictStatus.InReview))
                            .ExecuteUpdateAsync(update => update.SetProperty(i => i.Status, status)
                                .SetProperty(i => i.ResolvedAtUtc, closed ? now : (DateTime?)null)
                                .SetProperty(i => i.UpdatedAtUtc, now), cancellationToken);
                        // As in the window, the unit is set to Sold only when no other open or
                        // in-review case remains for it and an ownership row exists.
                        if (updated > 0 && closed
                            && !await database.OwnershipConflicts.AnyAsync(i => i.PropertyUnitId == conflict.PropertyUnitId
                                && (i.Status == OwnershipConflictStatus.Open || i.Status == OwnershipConflictStatus.InReview), cancellationToken)
                            && await database.PropertyOwnerships.AnyAsync(i => i.PropertyUnitId == conflict.PropertyUnitId, cancellationToken))
                            await database.PropertyUnits.Where(i => i.Id == conflict.PropertyUnitId)
                                .ExecuteUpdateAsync(update => update.SetProperty(i => i.Status, PropertyStatus.Sold).SetProperty(i => i.UpdatedAtUtc, now), cancellationToken);
                        // ExecuteUpdateAsync writes straight to the database and bypasses the
                        // change tracker, so a tracked OwnershipConflict for this id would still
                        // hold the old status. The entry is patched only when its Status was not
                        // edited locally, so a pending user change is kept.
                        var tracked = database.ChangeTracker.Entries<OwnershipConflict>().FirstOrDefault(e => e.Entity.Id == conflict.Id);
                        if (updated > 0 && tracked is not null && !tracked.Property(i => i.Status).IsModified)
                        {
                            // Setting both current and original values, then clearing IsModified,
                            // means a later SaveChanges neither writes the old status back nor
                            // sees a change that is not there.
                            tracked.Property(i => i.Status).CurrentValue = status;
                            tracked.Property(i => i.Status).OriginalValue = status;
                            tracked.Property(i => i.Status).IsModified = false;
                        }
                    }
                    // Documents go up only while the server still treats the case as pending. A
                    // case that comes back closed gets no uploads.
                    if (status is OwnershipConflictStatus.Open or OwnershipConflictStatus.InReview)
                    {
                        var documents = await database.OwnershipConflictDocuments
                            .AsNoTracking()
                            .Where(d => d.OwnershipConflictId == conflict.Id)
                            .Select(d => new { d.Id, d.StoredFilePath, d.OriginalFileName })
                            .ToListAsync(cancellationToken);
                        // For resale conflicts, SourceEntityId is used as the resale offer id, and
                        // that offer's ownership-proof files are sent along with the conflict's
                        // own documents.
                        if (conflict.SourceType == OwnershipSourceType.Resale)
                        {
                            documents.AddRange(await database.ResaleOfferFiles
                                .AsNoTracking()
                                .Where(f => f.PropertyResaleOfferId == conflict.SourceEntityId && f.Category == PropertyFileCategory.OwnershipProof)
                                .Select(f => new { f.Id, f.StoredFilePath, f.OriginalFileName })
                                .ToListAsync(cancellationToken));
                        }
                        // DistinctBy keeps the first entry for each Id, so a file found in both
                        // lists is uploaded once. serverConflictId is always set in this branch,
                        // so .Value cannot throw.
                        foreach (var document in documents.DistinctBy(d => d.Id))
                        {
                            var upload = await serverClient.UploadOwnershipConflictDocumentAsync(
                                serverConflictId.Value,
                                document.Id,
                                ApplicationPaths.ResolveStoredFilePath(document.StoredFilePath),
                                document.OriginalFileName,
                                cancellationToken);
                            // A failed upload adds a message prefixed with the file name, and the
                            // remaining files are still tried.
                            if (!upload.IsSuccessful)
                                messages.Add($"{document.OriginalFileName}: {Describe(upload, "Document confirmation missing.")}");
                        }
                    }
                }
            }
            // Project name and unit number fall back to a dash when the navigation was not loaded.
            // The item counts as successful only when no messages were collected, and the messages
            // are joined with newlines.
            items.Add(new OwnershipSynchronizationItem(
                conflict.Id,
                conflict.PropertyUnitId,
                conflict.PropertyUnit?.RealEstateProject?.Name ?? "–",
                conflict.PropertyUnit?.UnitNumber ?? "–",
                conflict.Reason,
                status,
                messages.Count == 0,
                string.Join("\n", messages),
                serverConflictId));
        }
        return new OwnershipSynchronizationReport(items);
    }

    /// <summary>
    /// Builds a message from up to three parts. With StatusCode 0 and no error code or detail it is
    /// just the fallback. With StatusCode 500 and only a detail it becomes "HTTP 500 · " followed
    /// by that detail.
    /// </summary>
    private static string Describe<T>(ServerCatalogResult<T> result, string fallback) =>
        (result.StatusCode > 0 ? $"HTTP {result.StatusCode} · " : "")
        + (!string.IsNullOrWhiteSpace(result.ErrorCode) ? result.ErrorCode + ": " : "")
        + (!string.IsNullOrWhiteSpace(result.Detail) ? result.Detail : fallback);
}
