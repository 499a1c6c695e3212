/*
 * Carries a down payment percent, two month counts and an optional discount percent.
 */
namespace Syvania.Core.Synchronization;

public sealed record InventoryPlan(decimal DownPaymentPercent, int Months,
    int IntervalMonths, decimal? DiscountPercent);
