/*
 * Imports mapped table rows as customer profiles of one company. PreviewAsync loads that company's
 * existing profiles untracked and passes them to CustomerImport.Preview. CommitAsync reruns that
 * preview inside a serializable transaction, then adds and saves only the selected rows. Authorize
 * is checked again after each await, because canWrite is a delegate evaluated on every call.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Import;
using Syvania.Data.Persistence;

namespace Syvania.Data.Import;

public sealed class CustomerImportService(
    ImmobilienDbContext database, Guid companyId, UserRole role, Func<bool> canWrite)
{
    /// <summary>
    /// Throws "denied" unless a company is set, the role is BrokerageAdministrator and canWrite
    /// returns true at this moment.
    /// </summary>
    private void Authorize()
    {
        if (companyId == Guid.Empty || role is not UserRole.BrokerageAdministrator || !canWrite())
            throw new CustomerImportException("denied");
    }

    public async Task<IReadOnlyList<CustomerImportRow>> PreviewAsync(
        CustomerImportTable table, IReadOnlyList<CustomerImportField> mapping,
        CustomerImportOptions options)
    {
        Authorize();
        var existing = await database.CustomerProfiles.AsNoTracking()
            .Where(c => c.CompanyId == companyId).ToListAsync();
        Authorize();
        return CustomerImport.Preview(table, mapping, options, existing);
    }

    public async Task<int> CommitAsync(
        CustomerImportTable table, IReadOnlyList<CustomerImportField> mapping,
        CustomerImportOptions options, IReadOnlyCollection<int> selectedRows)
    {
        Authorize();
        // Rejects an empty selection and duplicates: {3, 3} has Count 2 but only one distinct
        // value.
        if (selectedRows.Count == 0 || (selectedRows.Count != selectedRows.Distinct().Count()))
            throw new CustomerImportException("selectionError");
        // Refuses to run while the context tracks other changes, since SaveChangesAsync below
        // would otherwise write them inside the import transaction.
        if (database.ChangeTracker.HasChanges())
            throw new CustomerImportException("pendingChanges");
        await using IDbContextTransaction transaction =
            await database.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        var added = new List<CustomerProfile>();
        try
        {
            var validated = (await PreviewAsync(table, mapping, options))
                .Where(r => selectedRows.Contains(r.Number)).ToArray();
            // Each selected number must still appear in the fresh preview and be importable; a row
            // that vanished or became invalid since the user's preview fails the whole commit.
            if (validated.Length != selectedRows.Count || validated.Any(r => !r.CanImport))
                throw new CustomerImportException("previewChanged");
            Authorize();
            foreach (var row in validated)
            {
                var customer = row.Values.ToCustomer(companyId);
                database.CustomerProfiles.Add(customer);
                added.Add(customer);
            }
            await database.SaveChangesAsync();
            Authorize();
            await transaction.CommitAsync();
            return added.Count;
        }
        catch
        {
            try
            {
                await transaction.RollbackAsync();
            }
            finally
            {
                // Detaching the added profiles keeps a later SaveChangesAsync on this context from
                // writing them, even if the rollback itself throws.
                foreach (var customer in added)
                    database.Entry(customer).State = EntityState.Detached;
            }
            throw;
        }
    }
}
