using System.Collections.Concurrent;
using Syvania.Core.Entities;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Syvania.Data.Synchronization;

public sealed class CustomerSynchronizationService(
    Func<ImmobilienDbContext> databaseFactory,
    ICustomerSyncTransport transport,
    Guid companyId,
    Func<bool> canSync)
{
    static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Gates = new();

    public IProgress<SynchronizationProgress>? Progress { get; init; }

    void Authorize()
    {
        if (companyId == Guid.Empty || !canSync())
            throw new CustomerSyncException("customer_sync_denied");
    }

    void ValidateRemote(CustomerSnapshot? remote, Guid? id = null)
    {
        // Revision must be 64 hex digits; the snapshot must belong to this company and, when an id
        // is given, to that customer.
        if (remote is null || remote.CompanyId != companyId || remote.Id == Guid.Empty ||
            (id.HasValue && remote.Id != id.Value) || remote.Data is null || !remote.Data.IsValid() ||
            remote.Revision is not { Length: 64 } || !remote.Revision.All(Uri.IsHexDigit))
            throw new CustomerSyncException("customer_sync_invalid");
    }

    CustomerSyncState State(ImmobilienDbContext db, CustomerSyncState? state, Guid id)
    {
        // A sync state belonging to another company is never reused or overwritten; a missing
        // state is created for this company and tracked, to be saved with the caller's changes.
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
    /// Marks the remote copy as the agreed baseline and clears any conflict and error, so the entry
    /// then counts as confirmed.
    /// </summary>
    static void Checkpoint(CustomerSyncState state, CustomerSnapshot remote)
    {
        state.Revision = remote.Revision;
        state.BaselineJson = remote.Data!.Json();
        state.ConflictJson = null;
        state.ErrorCode = null;
    }

    async Task MergeRemote(CustomerSnapshot remote, CancellationToken ct)
    {
        await using ImmobilienDbContext db = databaseFactory();

        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        Authorize();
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
                state.ConflictJson = System.Text.Json.JsonSerializer.Serialize(remote);
                state.ErrorCode = "customer_sync_conflict";
            }
        }

        await db.SaveChangesAsync(ct);
        // Permission is checked again just before commit, so a permission lost during the work
        // rolls the transaction back, since disposing it uncommitted discards the saved changes.
        Authorize();
        await tx.CommitAsync(ct);
    }

    async Task ApplyAcknowledgement(CustomerChange sent, CustomerPushResult result, CancellationToken ct)
    {
        await using ImmobilienDbContext db = databaseFactory();

        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        Authorize();
        CustomerProfile? local = await db.CustomerProfiles.SingleOrDefaultAsync(x =>
            x.Id == sent.Id && x.CompanyId == companyId, ct);
        if (local is null)
            return;
        CustomerSyncState state = State(db, await db.CustomerSyncStates.SingleOrDefaultAsync(x => x.CustomerProfileId == sent.Id, ct), sent.Id);

        if (result.Error is null && result.Customer is not null)
        {
            // Compare before the checkpoint moves the baseline: the server's confirmed copy
            // replaces local only if local still holds exactly what was sent, so edits made during
            // the push survive and later show as pending.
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
            // A failure without an error code is stored as a retry; a server copy returned with it
            // becomes the conflict to resolve.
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
        // A zero timeout makes a second resolve for the same company fail at once with busy
        // instead of queueing; gates are shared across instances through the static dictionary.
        if (!await Gates.GetOrAdd(companyId, _ => new SemaphoreSlim(1, 1)).WaitAsync(0, ct))
            throw new CustomerSyncException("customer_sync_busy");

        try
        {
            await using ImmobilienDbContext db = databaseFactory();

            await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
            CustomerProfile local = await db.CustomerProfiles.SingleAsync(x =>
                x.Id == displayed.Id && x.CompanyId == companyId, ct);

            CustomerSyncState state = await db.CustomerSyncStates.SingleAsync(x =>
                x.CustomerProfileId == displayed.Id && x.CompanyId == companyId, ct);

            CustomerSnapshot? remote = state.ConflictJson is { } json
                ? System.Text.Json.JsonSerializer.Deserialize<CustomerSnapshot>(json)
                : null;

            // The user decided on the entry they were shown; if the stored conflict or the local
            // record changed since then, the decision is refused instead of being applied to
            // different data.
            if (remote is null || displayed.Remote != remote ||
                displayed.Local != CustomerData.From(local))
                throw new CustomerSyncException("customer_sync_changed");

            ValidateRemote(remote);

            // Keeping local changes only moves the baseline to the server copy, so the local edits
            // show as pending and are sent next.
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
            // Reached only after the wait succeeded, so each release matches one acquisition.
            Gates[companyId].Release();
        }
    }
}
