/*
 * Reconciles a company's private projects between the local database and a remote store through
 * IPrivateInventoryTransport. It pulls every remote snapshot first and then uploads local edits.
 * For each project, a sync state row keeps the last agreed revision, a canonical JSON baseline of
 * the content, a held remote conflict copy and an error code; comparing current content with that
 * baseline decides which side changed. SynchronizeAsync calls Merge for each downloaded snapshot
 * and Acknowledge for each upload answer, EntriesAsync derives display statuses from the same
 * rows, and ResolveAsync settles a held conflict. A static per-company semaphore allows one
 * synchronization or resolution at a time in the process, and each write step runs inside
 * PrivateInventoryLocalGate and a transaction.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;

namespace Syvania.Data.Synchronization;

/// <summary>Pull-first, per-project private inventory reconciliation with conflict tracking.</summary>
public sealed class PrivateInventorySynchronizationService
{
    /// <summary>
    /// Static, so every instance in the process shares it, with one slot per company. Callers take
    /// it with a zero timeout, so a second run is refused rather than queued.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Gates = new();
    private readonly Func<ImmobilienDbContext> _factory;
    private readonly IPrivateInventoryTransport _transport;
    private readonly Guid _company;
    private readonly Func<bool> _canRead;
    private readonly Func<bool> _canWrite;
    private readonly Func<CancellationToken, Task>? _synchronizeMedia;
    public PrivateInventorySynchronizationService(Func<ImmobilienDbContext> factory, IPrivateInventoryTransport transport, Guid company, Func<bool> canRead, Func<bool> canWrite, Func<CancellationToken, Task>? synchronizeMedia = null)
    { _factory = factory; _transport = transport; _company = company; _canRead = canRead; _canWrite = canWrite; _synchronizeMedia = synchronizeMedia; }
    public IProgress<SynchronizationProgress>? Progress { get; init; }
    /// <summary>
    /// Reads the permission callbacks on every call. It is repeated between awaits and right before
    /// commits, so access lost mid-run stops the work before anything further is stored.
    /// </summary>
    private void Authorize(bool write = false)
    { if (_company == Guid.Empty || !_canRead() || (write && !_canWrite())) throw new PrivateInventoryException("private_inventory_denied"); }
    private static string Json(PrivateProjectData data) => PrivateInventoryRules.Content(data);
    /// <summary>
    /// A snapshot passes only when it belongs to this company and matches the expected id if one is
    /// given. Its data must satisfy the rules, the block reason must fit within 1000 characters and
    /// its language code within 10, and the revision must be exactly 64 hex digits.
    /// </summary>
    private void Validate(PrivateInventorySnapshot? s, Guid? id = null)
    { if (s is null || s.Id == Guid.Empty || s.CompanyId != _company || id is not null && s.Id != id || !PrivateInventoryRules.Valid(s.Data) || !(s.GlobalBlockReason?.Length <= 1000) || !(s.GlobalBlockReasonLanguageCode?.Length <= 10) || s.Revision?.Length != 64 || !s.Revision.All(Uri.IsHexDigit)) throw new PrivateInventoryException("private_inventory_invalid"); }
    /// <summary>
    /// Loads the project's sync state or adds a fresh row to the context, which the caller's
    /// SaveChangesAsync then stores. A row owned by another company is refused.
    /// </summary>
    private async Task<PrivateInventorySyncState> State(ImmobilienDbContext db, Guid id, CancellationToken ct)
    {
        var state = await db.PrivateInventorySyncStates.SingleOrDefaultAsync(s => s.ProjectId == id, ct);
        if (state is not null && state.CompanyId != _company) throw new PrivateInventoryException("private_inventory_denied");
        if (state is null) { state = new() { ProjectId = id, CompanyId = _company }; db.PrivateInventorySyncStates.Add(state); }
        return state;
    }
    /// <summary>
    /// Marks the snapshot as the agreed point: its revision and canonical content become the
    /// baseline, and any held conflict or error is cleared.
    /// </summary>
    private static void Checkpoint(PrivateInventorySyncState state, PrivateInventorySnapshot s)
    { state.Revision = s.Revision; state.BaselineJson = Json(s.Data); state.ConflictJson = null; state.ErrorCode = null; }
    public async Task<PrivateInventorySummary> SynchronizeAsync(CancellationToken ct = default)
    {
        Authorize();
        var busy = Gates.GetOrAdd(_company, _ => new(1, 1));
        // If another run for this company holds the slot, this returns an empty summary carrying
        // the busy code instead of waiting.
        if (!await busy.WaitAsync(0, ct)) return new(0, 0, 0, 0, "private_inventory_busy");
        var pulled = 0;
        var uploaded = 0;
        string? transient = null;
        try
        {
            var seen = new HashSet<Guid>();
            var cursor = 0;
            // Pages are walked by position: each page holds at most one project and must name
            // cursor + 1 as its next offset, or none to finish. For example, offsets 0, 1 and 2,
            // with no next offset on the third page, pull three projects and leave cursor at 0,
            // which ends the loop.
            do
            {
                Progress?.Report(new(SynchronizationStage.PrivateDownload, pulled));
                Authorize();
                var page = await _transport.DownloadPrivateInventoryAsync(cursor, ct);
                if (page.Projects is null || page.Projects.Count > 1 || page.NextOffset is int to && to != cursor + 1) throw new PrivateInventoryException("private_inventory_invalid");
                foreach (var remote in page.Projects)
                {
                    Validate(remote);
                    // The same id appearing twice in one run rejects the whole download.
                    if (!seen.Add(remote.Id)) throw new PrivateInventoryException("private_inventory_invalid");
                    await Merge(remote, ct);
                    pulled++;
                    Progress?.Report(new(SynchronizationStage.PrivateDownload, pulled));
                    if (Progress is not null) await Task.Yield();
                }
                cursor = page.NextOffset ?? 0;
                // Caps the walk at 100,000 pages.
                if (cursor > 100_000) throw new PrivateInventoryException("private_inventory_invalid");
            } while (cursor > 0);
            await using (var prepare = _factory())
            {
                // Only states with a recorded revision have been synchronized before. Any of these
                // whose project was absent from this download is flagged missing, which also keeps
                // it from being uploaded below.
                var states = await prepare.PrivateInventorySyncStates.Where(s => s.CompanyId == _company && s.Revision != "").ToArrayAsync(ct);
                foreach (var missing in states.Where(s => seen.Contains(s.ProjectId) == false)) missing.ErrorCode = "private_inventory_missing";
                Authorize();
                await prepare.SaveChangesAsync(ct);
            }
            // Uploads run only with write permission; without it, the run ends after the pull and
            // the media step.
            if (_canWrite())
            {
                await using var db = _factory();
                var ids = await PrivateInventoryStore.Owned(db, _company).AsNoTracking().Select(p => p.Id).ToArrayAsync(ct);
                var done = 0;
                foreach (var id in ids)
                {
                    Progress?.Report(new(SynchronizationStage.PrivateUpload, done++, ids.Length));
                    Authorize(true);
                    PrivateInventoryChange? sent = null;
                    // A short-lived context reads the project and its state untracked, so no
                    // context stays open across the network upload.
                    await using (var read = _factory())
                    {
                        var project = await PrivateInventoryStore.Owned(read, _company).AsNoTracking().SingleAsync(p => p.Id == id, ct);
                        var st = await read.PrivateInventorySyncStates.AsNoTracking().SingleOrDefaultAsync(s => s.ProjectId == id, ct);
                        var data = PrivateProjectData.From(project);
                        // Sends only when no conflict is held, the project is not flagged missing
                        // and its content differs from the baseline. An empty revision goes as
                        // null. A project with no state row has a null baseline and is therefore
                        // sent.
                        if (st?.ConflictJson is null && st?.ErrorCode != "private_inventory_missing" && st?.BaselineJson != Json(data)) sent = new(id, string.IsNullOrEmpty(st?.Revision) ? null : st.Revision, data);
                    }
                    if (sent is not null)
                    {
                        var result = await _transport.UploadPrivateInventoryAsync(sent, ct);
                        Authorize(true);
                        // An answer must carry the same id and either an error or a project.
                        if (result.Id != id || result.Error is null && result.Project is null) throw new PrivateInventoryException("private_inventory_invalid");
                        if (result.Project is not null) Validate(result.Project, id);
                        await Acknowledge(sent, result, ct);
                        // Rejected uploads still reach Acknowledge so their error is recorded, but
                        // only successes are counted.
                        if (result.Error is null) uploaded++;
                    }
                }
                Progress?.Report(new(SynchronizationStage.PrivateUpload, done, ids.Length));
            }
            // Runs inside the try, so a media failure is reported like any other failure.
            if (_synchronizeMedia is not null) await _synchronizeMedia(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (PrivateInventoryException ex) { transient = ex.Message; }
        catch (Exception) { transient = "private_inventory_retry"; }
        finally { busy.Release(); }
        // Cancellation requested through ct propagates. A PrivateInventoryException becomes the
        // summary's code, and any other failure becomes the retry code. Counts come from
        // EntriesAsync after the slot is released, so they cover every owned project, not only
        // those this run touched.
        var entries = await EntriesAsync(ct);
        // The third figure counts every status other than confirmed and conflict, so stored error
        // codes such as missing are counted there together with pending.
        return new(uploaded, pulled, entries.Count(e => e.Status is not ("private_inventory_confirmed" or "private_inventory_conflict")), entries.Count(e => e.Status == "private_inventory_conflict"), transient);
    }
    /// <summary>
    /// Three-way merge of one remote snapshot against local content and the stored baseline, in its
    /// own transaction that commits after a final read permission check.
    /// </summary>
    private async Task Merge(PrivateInventorySnapshot remote, CancellationToken ct)
    {
        using var gate = await PrivateInventoryLocalGate.EnterAsync(ct);
        await using var db = _factory();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        Authorize();
        var local = await PrivateInventoryStore.Query(db).SingleOrDefaultAsync(p => p.Id == remote.Id, ct);
        // An existing row that the rules do not treat as managed by this company is refused.
        if (local is not null && !PrivateInventoryRules.Managed(local, _company)) throw new PrivateInventoryException("private_inventory_denied");
        var state = await State(db, remote.Id, ct);
        // A project absent locally is created from the snapshot and checkpointed at once.
        if (local is null)
        {
        local = PrivateInventoryStore.Create(remote.Id, _company);
            db.RealEstateProjects.Add(local);
            await PrivateInventoryStore.Apply(db, local, remote.Data, ct);
            local.UpdatedAtUtc = remote.UpdatedAtUtc;
            Checkpoint(state, remote);
        }
        else
        {
            // The branches run in order. Identical content only re-checkpoints. If local content
            // is untouched since the baseline and no conflict is held, the remote data is taken. A
            // new remote revision, or a conflict already held, stores the snapshot as a conflict
            // and keeps local data. Otherwise the remote is unchanged, local edits wait for
            // upload, and a missing flag is cleared. Example: with baseline B and local B, remote
            // R is copied locally; with local L and the remote still at the stored revision, L is
            // kept.
            var localJson = Json(PrivateProjectData.From(local));
            if (localJson == Json(remote.Data)) Checkpoint(state, remote);
            else if (state.ConflictJson is null && localJson == state.BaselineJson)
            {
                await PrivateInventoryStore.Apply(db, local, remote.Data, ct);
                local.UpdatedAtUtc = remote.UpdatedAtUtc;
                Checkpoint(state, remote);
            }
            else if (state.Revision != remote.Revision || state.ConflictJson is not null) { state.ConflictJson = JsonSerializer.Serialize(remote); state.ErrorCode = "private_inventory_conflict"; }
            else if (state.ErrorCode == "private_inventory_missing") state.ErrorCode = null;
        }
        // Restrictions from the snapshot are applied in every branch, including when its data is
        // only held as a conflict.
        remote.ApplyRestrictions(local);
        await db.SaveChangesAsync(ct);
        Authorize();
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Records the remote's answer to one upload, under the local gate and in a transaction checked
    /// for write permission.
    /// </summary>
    private async Task Acknowledge(PrivateInventoryChange sent, PrivateInventoryResult result, CancellationToken ct)
    {
        using var gate = await PrivateInventoryLocalGate.EnterAsync(ct);
        await using var db = _factory();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        Authorize(true);
        var local = await PrivateInventoryStore.Owned(db, _company).SingleOrDefaultAsync(p => p.Id == sent.Id, ct);
        // A project deleted locally during the upload is skipped, and the transaction is discarded
        // without a commit.
        if (local is null) return;
        var state = await State(db, sent.Id, ct);
        // On success, the server's snapshot becomes the baseline. Its data replaces local content
        // only when local content still equals what was sent. Edits made during the upload
        // therefore survive, differ from the new baseline and are uploaded on the next run. On
        // failure, the error is stored (defaulting to retry), and any project returned with it is
        // held as a conflict.
        if (result.Error is null && result.Project is not null)
        {
            var unchanged = Json(PrivateProjectData.From(local)) == Json(sent.Data);
            Checkpoint(state, result.Project);
            result.Project.ApplyRestrictions(local);
            if (unchanged) { await PrivateInventoryStore.Apply(db, local, result.Project.Data, ct); local.UpdatedAtUtc = result.Project.UpdatedAtUtc; }
        }
        else { state.ErrorCode = result.Error ?? "private_inventory_retry"; if (result.Project is not null) state.ConflictJson = JsonSerializer.Serialize(result.Project); }
        await db.SaveChangesAsync(ct);
        Authorize(true);
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Lists owned projects by name with a status. A held conflict wins, then a stored error code,
    /// then confirmed when content equals the baseline. Everything else is pending, including
    /// projects with no state row.
    /// </summary>
    public async Task<IReadOnlyList<PrivateInventoryEntry>> EntriesAsync(CancellationToken ct = default)
    {
        Authorize();
        await using var db = _factory();
        var projects = await PrivateInventoryStore.Owned(db, _company).AsNoTracking().OrderBy(p => p.Name).ToArrayAsync(ct);
        var states = await db.PrivateInventorySyncStates.AsNoTracking().Where(s => s.CompanyId == _company).ToDictionaryAsync(s => s.ProjectId, ct);
        return projects.Select(p =>
        {
            var data = PrivateProjectData.From(p);
            states.TryGetValue(p.Id, out var s);
            var remote = s?.ConflictJson is { } j ? JsonSerializer.Deserialize<PrivateInventorySnapshot>(j) : null;
            return new PrivateInventoryEntry(p.Id, p.Name, data, remote, remote is not null ? "private_inventory_conflict" : s?.ErrorCode ?? (s?.BaselineJson == Json(data) ? "private_inventory_confirmed" : "private_inventory_pending"));
        }).ToArray();
    }
    /// <summary>
    /// Moves an owned PrivateLocal project into CompanyPrivate mode. The project must be of private
    /// brokerage origin, not visible to all brokerages, not globally blocked, and have no broker
    /// access rows; otherwise the move is denied.
    /// </summary>
    public async Task EnableAsync(Guid projectId, CancellationToken ct = default)
    {
        using var stopped = await PrivateInventoryLocalGate.EnterAsync(ct);
        Authorize(true);
        await using var db = _factory();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // SingleAsync throws when the id is unknown.
        var project = await db.RealEstateProjects.SingleAsync(p => p.Id == projectId, ct);
        if (project.OwnerCompanyId != _company || project.Origin != ProjectOrigin.BrokeragePrivate || !project.IsPrivate || project.IsVisibleToAllBrokerages || project.IsGloballyBlocked || project.SynchronizationMode != SynchronizationMode.PrivateLocal) throw new PrivateInventoryException("private_inventory_denied");
        if (await db.ProjectBrokerAccesses.AnyAsync(a => a.RealEstateProjectId == project.Id, ct)) throw new PrivateInventoryException("private_inventory_denied");
        project.SynchronizationMode = SynchronizationMode.CompanyPrivate;
        project.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        Authorize(true);
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Lists this company's projects still in PrivateLocal mode, ordered by name. These are the
    /// candidates for EnableAsync, which additionally checks blocking and broker access.
    /// </summary>
    public async Task<IReadOnlyList<(Guid Id, string Name)>> LocalProjectsAsync(CancellationToken ct = default)
    {
        Authorize();
        await using var db = _factory();
        var projects = await db.RealEstateProjects.AsNoTracking().Where(p => p.OwnerCompanyId == _company && p.Origin == ProjectOrigin.BrokeragePrivate && p.IsPrivate && !p.IsVisibleToAllBrokerages && p.SynchronizationMode == SynchronizationMode.PrivateLocal).OrderBy(p => p.Name).ToArrayAsync(ct);
        return projects.Select(x => (x.Id, x.Name)).ToArray();
    }
    /// <summary>
    /// Settles a held conflict. Keeping local content needs write permission, since that content is
    /// uploaded later; taking the remote needs only read permission.
    /// </summary>
    public async Task ResolveAsync(PrivateInventoryEntry displayed, bool useLocal, CancellationToken ct = default)
    {
        Authorize(useLocal);
        var busy = Gates.GetOrAdd(_company, _ => new(1, 1));
        // Unlike in SynchronizeAsync, a busy slot here raises an exception.
        if (!await busy.WaitAsync(0, ct)) throw new PrivateInventoryException("private_inventory_busy");
        try
        {
            using var stopped = await PrivateInventoryLocalGate.EnterAsync(ct);
            await using var db = _factory();
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            var local = await PrivateInventoryStore.Owned(db, _company).SingleAsync(p => p.Id == displayed.Id, ct);
            var state = await State(db, local.Id, ct);
            var remote = state.ConflictJson is { } j ? JsonSerializer.Deserialize<PrivateInventorySnapshot>(j) : null;
            // Both the held conflict's revision and the current local content must equal what the
            // caller displayed. Otherwise the choice was made on stale data and is refused as
            // changed.
            if (remote is null || displayed.Remote?.Revision != remote.Revision || PrivateInventorySynchronizationService.Json(displayed.Local) != PrivateInventorySynchronizationService.Json(PrivateProjectData.From(local))) throw new PrivateInventoryException("private_inventory_changed");
            Validate(remote, local.Id);
            remote.ApplyRestrictions(local);
            if (!useLocal) { await PrivateInventoryStore.Apply(db, local, remote.Data, ct); local.UpdatedAtUtc = remote.UpdatedAtUtc; }
            // Checkpointing in both cases matters. With useLocal, the baseline becomes the remote
            // content at the remote revision, so local content now differs from it. The next run
            // then uploads the local content against that revision instead of raising the conflict
            // again.
            Checkpoint(state, remote);
            await db.SaveChangesAsync(ct);
            Authorize(useLocal);
            await tx.CommitAsync(ct);
        }
        finally { busy.Release(); }
    }
}
