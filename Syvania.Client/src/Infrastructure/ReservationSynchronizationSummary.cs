/*
 * Holds the outcome of one reservation synchronization run as an immutable record: pending,
 * accepted and rejected counts, plus optional download and financial counts, server time, success
 * flag and detail text.
 */
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using Syvania.Core.Common;
using Syvania.Core.Entities;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Only the first three counts are required; the rest default to zero, the default timestamp,
/// success true and empty detail.
/// </summary>
public sealed record ReservationSynchronizationSummary(
    int PendingCount,
    int AcceptedCount,
    int RejectedCount,
    int DownloadedCount = 0,
    int SynchronizedFinancialCount = 0,
    DateTimeOffset ServerTimeUtc = default,
    bool IsSuccessful = true,
    string Detail = "");
