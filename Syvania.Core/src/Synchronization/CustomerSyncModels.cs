/*
 * Holds the records exchanged when customer profiles are synchronized. Snapshots carry a revision
 * hash, and pulls return them in pages. Pushed changes each name the revision they expect, and
 * each push result returns either a snapshot or an error string.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
namespace Syvania.Core.Synchronization;

public sealed record CustomerSnapshot(
    Guid Id, Guid CompanyId, string Revision,
    DateTime CreatedAtUtc, DateTime UpdatedAtUtc, CustomerData Data)
{
    /// <summary>
    /// Local values are converted to UTC, while Unspecified and Utc values are only relabeled as
    /// UTC, keeping the same clock time.
    /// </summary>
    public static DateTime Utc(DateTime value) => value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    public static CustomerSnapshot From(Entities.CustomerProfile x)
    {
        var d = CustomerData.From(x); var u = Utc(x.UpdatedAtUtc);
        // The revision is a SHA-256 hex string over the id, the company, the UTC update ticks and
        // the data's JSON, so a change to any of these gives a new revision.
        var r = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{x.Id:D}|{x.CompanyId:D}|{u.Ticks}|{d.Json()}")));
        return new(x.Id, x.CompanyId, r, Utc(x.CreatedAtUtc), u, d);
    }
}
public sealed record CustomerSyncPage(IReadOnlyList<CustomerSnapshot> Customers, int? NextOffset);
public sealed record CustomerChange(Guid Id, string ExpectedRevision, CustomerData Data);
public sealed record CustomerPushRequest(IReadOnlyList<CustomerChange> Changes);
public sealed record CustomerPushResult(Guid Id, CustomerSnapshot? Customer, string? Error = null);
public sealed record CustomerPushResponse(IReadOnlyList<CustomerPushResult> Results);
public sealed class CustomerSyncException(string code) : Exception(code);
