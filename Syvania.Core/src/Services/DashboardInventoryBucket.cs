/*
 * Dashboard inventory entry pairing a bucket key with its count and percentage.
 */
namespace Syvania.Core.Services;

public sealed record DashboardInventoryBucket(string Key, int Count, decimal Percentage);
