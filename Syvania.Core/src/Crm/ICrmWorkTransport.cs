/*
 * Declares asynchronous CRM operations: a summary for a UTC day range, the team, offset-paged
 * customers, tasks and activities, a single customer lookup, and saving a command that returns an
 * acknowledgment.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Syvania.Core.Crm;

public interface ICrmWorkTransport
{
    Task<CrmSummary> GetCrmSummaryAsync(DateTime dayStartUtc, DateTime dayEndUtc, CancellationToken ct = default);
    Task<IReadOnlyList<CrmMember>> GetCrmTeamAsync(CancellationToken ct = default);
    Task<CrmPage<CrmCustomerRow>> GetCrmCustomersAsync(int offset, CancellationToken ct = default);
    Task<CrmCustomerRow> GetCrmCustomerAsync(Guid id, CancellationToken ct = default);
    Task<CrmPage<CrmTaskRow>> GetCrmTasksAsync(string view, int offset, Guid? customerId = null, CancellationToken ct = default);
    Task<CrmPage<CrmActivityRow>> GetCrmActivitiesAsync(Guid customerId, int offset, CancellationToken ct = default);
    Task<CrmAck> SaveCrmCommandAsync(CrmCommand command, CancellationToken ct = default);
    
    /// <summary>
    /// The default body lets implementers omit this method. It returns a faulted task instead of
    /// throwing synchronously, so the CrmException with code server_update surfaces only when the
    /// returned task is awaited or inspected.
    /// </summary>
    Task<CrmPage<CrmCustomerRow>> GetCrmDueFollowUpsAsync(int offset, CancellationToken ct = default)
    {
        return Task.FromException<CrmPage<CrmCustomerRow>>(new CrmException("server_update"));
    }
}
