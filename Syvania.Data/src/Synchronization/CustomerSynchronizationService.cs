/*
 * Synchronizes one company's customer profiles with a remote service in both directions. A round
 * pages through the server's customers, merges each one in its own database transaction, and marks
 * previously confirmed customers that the server no longer returned. It then uploads locally
 * changed customers in batches and records what the server accepted. A per-customer sync-state row
 * holds the agreed revision, the baseline JSON and any open conflict or error code; this row
 * decides what is pushed and what EntriesAsync reports. ResolveAsync settles a conflict, and it
 * shares a non-waiting per-company gate with SynchronizeAsync.
 */
using System.Collections.Concurrent;
using Syvania.Core.Entities;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Syvania.Data.Synchronization;

/// <summary>
/// databaseFactory is called once per unit of work and each context is disposed right after.
/// canSync is re-read before every network call and every commit, so revoking it stops a round at
/// the next check.
/// </summary>
public sealed class CustomerSynchronizationService(
    Func<ImmobilienDbContext> databaseFactory,
    ICustomerSyncTransport transport,
    Guid companyId,
    Func<bool> canSync)
{
    /// <summary>
    /// Static, so every instance in the process shares one semaphore per company; entries are added
    /// on demand and never removed.
    /// </summary>
    static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Gates = new();

    public IProgress<SynchronizationProgress>? Progress { get; init; }

    /// <summary>
    /// A company id of Guid.Empty is always refused, whatever canSync returns.
    /// </summary>
    void Authorize()
    {
        if (companyId == Guid.Empty || !canSync())
            throw new CustomerSyncException("customer_sync_denied");
    }

    /// <summary>
    /// The expected id is checked only when one is given. The revision must be exactly 64
    /// hexadecimal characters, and Data must be present and pass IsValid, because later steps
    /// dereference it with "!".
    /// </summary>
    void ValidateRemote(CustomerSnapshot? remote, Guid? id = null)
    {
        if (remote is null || remote.CompanyId != companyId || remote.Id == Guid.Empty ||
            (id.HasValue && remote.Id != id.Value) || remote.Data is null || !remote.Data.IsValid() ||
            remote.Revision is not { Length: 64 } || !remote.Revision.All(Uri.IsHexDigit))
            throw new CustomerSyncException("customer_sync_invalid");
    }

    /// <summary>
    /// Returns the stored row, or adds a new one to the context for this company. A row stored
    /// under another company is denied rather than reused.
    /// </summary>
    CustomerSyncState State(ImmobilienDbContext db, CustomerSyncState? state, Guid id)
    {
        if (state is not null && state.CompanyId != companyId)
            throw new CustomerSyncException("customer_sync_denied");
        if (state is null)
        {
            state = new CustomerSyncState { CustomerProfileId = id, CompanyId = companyId };
            db.CustomerSyncStates.Add(state);
        }
        return state;
    }

    /// <summary>
    /// After this call the server copy is the agreed baseline with no open conflict or error, so
    /// the record counts as confirmed while local data still serializes to this baseline.
    /// </summary>
    static void Checkpoint(CustomerSyncState state, CustomerSnapshot remote)
    {
        state.Revision = remote.Revision;
        state.BaselineJson = remote.Data!.Json();
        state.ConflictJson = null;
        state.ErrorCode = null;
    }

    /// <summary>
    /// One round: pull every server page and merge it, mark confirmed records the server no longer
    /// returns, then push local changes in batches and checkpoint what the server accepted. Shares
    /// the per-company gate with ResolveAsync; a second round answers busy at once.
    /// </summary>
    public async Task<CustomerSyncSummary> SynchronizeAsync(CancellationToken ct = default)
    {
        Authorize();
        SemaphoreSlim gate = Gates.GetOrAdd(companyId, _ => new SemaphoreSlim(1, 1));
        // A zero timeout never waits: if a round or a resolve already holds the gate, the method
        // returns a busy summary with zero counts and does not throw.
        if (!await gate.WaitAsync(0, ct))
            return new(0, 0, 0, 0, "customer_sync_busy");

        // These counts survive a failure, so a partly completed round still reports the work it
        // did.
        int downloaded = 0, uploaded = 0;
        string? error = null;
        try
        {
            // Collects every downloaded id; after the walk it serves as the complete set for the
            // absence check.
            var seen = new HashSet<Guid>();
            int offset = 0;
            while (true)
            {
                Progress?.Report(new(SynchronizationStage.Customers, downloaded, null, SynchronizationProgressUnit.Customers));
                Authorize();
                CustomerSyncPage page = await transport.DownloadCustomersAsync(offset, ct);
                // A further page must start exactly where this one ends, so pages neither overlap
                // nor skip records, and an empty page cannot promise more. The cap stops a server
                // that never ends the walk.
                if (page?.Customers is null || page.NextOffset is int next &&
                    (page.Customers.Count == 0 || next != offset + page.Customers.Count || next > 1_000_000))
                    throw new CustomerSyncException("customer_sync_invalid");
                // Each customer is merged and committed on its own, so merges done before a later
                // failure are kept.
                foreach (CustomerSnapshot remote in page.Customers)
                {
                    ValidateRemote(remote);
                    // A customer returned twice in one pull makes the whole pull untrustworthy.
                    if (!seen.Add(remote.Id))
                        throw new CustomerSyncException("customer_sync_invalid");
                    await MergeRemote(remote, ct);
                    downloaded++;
                    Progress?.Report(new(SynchronizationStage.Customers, downloaded, null, SynchronizationProgressUnit.Customers));
                }
                // A null NextOffset ends the walk. For example, offset 0 with 50 customers must
                // give NextOffset 50 or null.
                if (page.NextOffset is not int following)
                    break;
                offset = following;
            }

            // Declared outside the context block, so the upload runs after that context has been
            // disposed.
            CustomerChange[] changes;
            await using (ImmobilienDbContext db = databaseFactory())
            {
                // Only a complete pull says anything about absence: a state confirmed at least once
                // whose customer the server no longer returned is marked missing and not pushed.
                foreach (CustomerSyncState missing in await db.CustomerSyncStates
                    .Where(x => x.CompanyId == companyId && x.Revision != "").ToArrayAsync(ct))
                    if (!seen.Contains(missing.CustomerProfileId))
                        missing.ErrorCode = "customer_sync_missing";
                // The missing marks are saved only while syncing is still allowed.
                Authorize();
                await db.SaveChangesAsync(ct);

                // Read after the save, so the new missing marks filter the changes. For a customer
                // with no state row, every null-conditional test passes, so it is always sent with
                // revision "".
                var states = await db.CustomerSyncStates.AsNoTracking()
                    .Where(x => x.CompanyId == companyId)
                    .ToDictionaryAsync(x => x.CustomerProfileId, ct);
                // A change is sent when the local copy left its baseline and neither an open
                // conflict nor a missing mark waits for the user; a first upload expects "".
                changes = (await db.CustomerProfiles.AsNoTracking()
                        .Where(x => x.CompanyId == companyId).OrderBy(x => x.Id).ToArrayAsync(ct))
                    .Select(x => (Customer: x, State: states.GetValueOrDefault(x.Id), Data: CustomerData.From(x)))
                    .Where(x => x.State?.ConflictJson is null && x.State?.ErrorCode != "customer_sync_missing" &&
                        x.State?.BaselineJson != x.Data.Json())
                    .Select(x => new CustomerChange(x.Customer.Id, x.State?.Revision ?? "", x.Data))
                    .ToArray();
            }

            // Batches of 100; for example, 250 changes go out as [0..100), [100..200) and
            // [200..250).
            for (int start = 0; start < changes.Length; start += 100)
            {
                Progress?.Report(new(SynchronizationStage.Customers, start, changes.Length, SynchronizationProgressUnit.Customers));
                CustomerChange[] batch = changes[start..Math.Min(changes.Length, start + 100)];
                Authorize();
                CustomerPushResponse response = await transport.UploadCustomersAsync(new(batch), ct);
                // Checked again after the network call, because the response is about to be
                // written to the database.
                Authorize();
                // Every sent customer must be answered exactly once, and an answer needs an error
                // or the server's copy; a copy must be a valid snapshot of that customer.
                if (response?.Results is null || response.Results.Count != batch.Length ||
                    response.Results.Select(x => x?.Id).Distinct().Count() != batch.Length ||
                    response.Results.Any(x => x is null || batch.All(c => c.Id != x.Id) || x.Error is null && x.Customer is null))
                    throw new CustomerSyncException("customer_sync_invalid");
                foreach (CustomerPushResult result in response.Results)
                {
                    // A returned copy must be a valid snapshot whose id equals the result's id.
                    if (result.Customer is not null)
                        ValidateRemote(result.Customer, result.Id);
                    // Single finds exactly one match because the check above ensured that every
                    // result id occurs in the batch and that result ids are distinct.
                    await ApplyAcknowledgement(batch.Single(x => x.Id == result.Id), result, ct);
                    // Only results without an error count as uploaded; a rejected result still
                    // updates its state.
                    if (result.Error is null)
                        uploaded++;
                }
            }
            Progress?.Report(new(SynchronizationStage.Customers, changes.Length, changes.Length, SynchronizationProgressUnit.Customers));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (CustomerSyncException ex) { error = ex.Message; }
        catch (Exception) { error = "customer_sync_retry"; }
        finally { gate.Release(); }

        // Counts come from what is stored, so a failed round still reports the state it left.
        IReadOnlyList<CustomerSyncEntry> entries;
        // If the entries cannot be read, the pending and conflict counts are 0, and the round's
        // own error is preferred over the read error.
        try { entries = await EntriesAsync(ct); }
        catch (CustomerSyncException ex) { return new(uploaded, downloaded, 0, 0, error ?? ex.Message); }
        // Pending covers every status other than confirmed or conflict, so missing and server
        // error codes are counted here.
        return new(uploaded, downloaded,
            entries.Count(x => x.Status is not ("customer_sync_confirmed" or "customer_sync_conflict")),
            entries.Count(x => x.Status == "customer_sync_conflict"), error);
    }

    /// <summary>
    /// Merge rules: identical data is checkpointed. Local data still at its baseline with no open
    /// conflict takes the server copy. Local edits against a new revision, or with a conflict
    /// already open, store the newest server copy as the conflict. Local edits at the same revision
    /// are kept for upload.
    /// </summary>
    async Task MergeRemote(CustomerSnapshot remote, CancellationToken ct)
    {
        await using ImmobilienDbContext db = databaseFactory();

        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        Authorize();
        // Looked up by id alone, so a profile with the same id under another company is denied
        // rather than duplicated.
        CustomerProfile? local = await db.CustomerProfiles.SingleOrDefaultAsync(x =>
            x.Id == remote.Id, ct);
        if (local is not null && local.CompanyId != companyId)
            throw new CustomerSyncException("customer_sync_denied");
        CustomerSyncState state = State(db, await db.CustomerSyncStates.SingleOrDefaultAsync(x => x.CustomerProfileId == remote.Id, ct), remote.Id);

        if (local is null)
        {
            local = new()
            {
                Id = remote.Id,
                CompanyId = companyId,
                CreatedAtUtc = remote.CreatedAtUtc,
            };
            db.CustomerProfiles.Add(local);
            // UpdatedAtUtc is set after Apply, so the server's timestamp is the one stored.
            remote.Data!.Apply(local);
            local.UpdatedAtUtc = remote.UpdatedAtUtc;
            Checkpoint(state, remote);
        }
        else
        {
            var localData = CustomerData.From(local);
            if (localData == remote.Data)
                Checkpoint(state, remote);
            else if (state.ConflictJson is null && localData.Json() == state.BaselineJson)
            {
                remote.Data!.Apply(local);
                local.UpdatedAtUtc = remote.UpdatedAtUtc;
                Checkpoint(state, remote);
            }
            else if (state.Revision != remote.Revision || state.ConflictJson is not null)
            {
                // An existing conflict is overwritten with this newer server copy, so the user
                // always resolves against the latest one.
                state.ConflictJson = System.Text.Json.JsonSerializer.Serialize(remote);
                state.ErrorCode = "customer_sync_conflict";
            }
            // The server returns the record again at the agreed revision, so it is no longer missing
            // and local edits may be pushed against it.
            else if (state.ErrorCode == "customer_sync_missing")
                state.ErrorCode = null;
        }

        await db.SaveChangesAsync(ct);
        Authorize();
        // If Authorize throws here, the transaction is disposed without a commit and the saved
        // changes roll back.
        await tx.CommitAsync(ct);
    }

    async Task ApplyAcknowledgement(CustomerChange sent, CustomerPushResult result, CancellationToken ct)
    {
        await using ImmobilienDbContext db = databaseFactory();

        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        Authorize();
        // Filtered by company. A customer deleted locally since the snapshot is skipped, and
        // nothing is committed.
        CustomerProfile? local = await db.CustomerProfiles.SingleOrDefaultAsync(x =>
            x.Id == sent.Id && x.CompanyId == companyId, ct);
        if (local is null)
            return;
        CustomerSyncState state = State(db, await db.CustomerSyncStates.SingleOrDefaultAsync(x => x.CustomerProfileId == sent.Id, ct), sent.Id);

        if (result.Error is null && result.Customer is not null)
        {
            // Evaluated before Checkpoint. If the user edited the customer after the snapshot, the
            // edits are kept; they now differ from the new baseline and go out in the next round
            // against the returned revision.
            bool apply = CustomerData.From(local) == sent.Data;
            Checkpoint(state, result.Customer);
            if (apply)
            {
                result.Customer.Data!.Apply(local);
                local.UpdatedAtUtc = result.Customer.UpdatedAtUtc;
            }
        }
        else
        {
            // An error without a code means retry. A server copy sent with an error becomes an
            // open conflict for the user.
            state.ErrorCode = result.Error ?? "customer_sync_retry";
            if (result.Customer is not null)
                state.ConflictJson = System.Text.Json.JsonSerializer.Serialize(result.Customer);
        }

        await db.SaveChangesAsync(ct);
        Authorize();
        await tx.CommitAsync(ct);
    }

    public async Task<IReadOnlyList<CustomerSyncEntry>> EntriesAsync(CancellationToken ct = default)
    {
        Authorize();
        await using ImmobilienDbContext db = databaseFactory();

        CustomerProfile[] customers = await db.CustomerProfiles.AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .OrderBy(x => x.FullName)
            .ToArrayAsync(ct);

        var states = await db.CustomerSyncStates.AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .ToDictionaryAsync(x => x.CustomerProfileId, ct);

        // Status precedence: a stored conflict copy, then confirmed when local data serializes to
        // the baseline, then the stored error code, and otherwise pending, which includes
        // customers with no state row.
        return customers.Select(x =>
        {
            CustomerData local = CustomerData.From(x);
            states.TryGetValue(x.Id, out CustomerSyncState? state);
            CustomerSnapshot? remote = state?.ConflictJson is { } json
                ? System.Text.Json.JsonSerializer.Deserialize<CustomerSnapshot>(json)
                : null;

            return new CustomerSyncEntry(
                x.Id,
                x.FullName,
                local,
                remote,
                remote is not null ? "customer_sync_conflict" :
                    state?.BaselineJson == local.Json() ? "customer_sync_confirmed" :
                    state?.ErrorCode ?? "customer_sync_pending");
        }).ToArray();
    }

    public async Task ResolveAsync(CustomerSyncEntry displayed, bool useLocal, CancellationToken ct = default)
    {
        Authorize();
        // The same gate as SynchronizeAsync, but a held gate makes this method throw busy instead
        // of returning a summary.
        if (!await Gates.GetOrAdd(companyId, _ => new SemaphoreSlim(1, 1)).WaitAsync(0, ct))
            throw new CustomerSyncException("customer_sync_busy");

        try
        {
            await using ImmobilienDbContext db = databaseFactory();

            await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
            // SingleAsync throws when the customer or its state row is gone; the finally block
            // still frees the gate.
            CustomerProfile local = await db.CustomerProfiles.SingleAsync(x =>
                x.Id == displayed.Id && x.CompanyId == companyId, ct);

            CustomerSyncState state = await db.CustomerSyncStates.SingleAsync(x =>
                x.CustomerProfileId == displayed.Id && x.CompanyId == companyId, ct);

            CustomerSnapshot? remote = state.ConflictJson is { } json
                ? System.Text.Json.JsonSerializer.Deserialize<CustomerSnapshot>(json)
                : null;

            // Refuses when a sync changed the conflict copy or the local data after the user was
            // shown them, so the choice always applies to what was displayed.
            if (remote is null || displayed.Remote != remote ||
                displayed.Local != CustomerData.From(local))
                throw new CustomerSyncException("customer_sync_changed");

            ValidateRemote(remote);

            // Keeping local data still checkpoints to the server revision. The local copy then
            // differs from the new baseline and is pushed against that revision in the next round.
            if (!useLocal)
            {
                remote.Data!.Apply(local);
                local.UpdatedAtUtc = remote.UpdatedAtUtc;
            }

            Checkpoint(state, remote);

            await db.SaveChangesAsync(ct);
            Authorize();
            await tx.CommitAsync(ct);
        }
        finally
        {
            // The indexer finds the entry because GetOrAdd created it above and entries are never
            // removed.
            Gates[companyId].Release();
        }
    }
}
