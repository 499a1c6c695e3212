/*
 * Immutable payment plan record with percentages, installment months, an optional cash discount
 * and UTC timestamps.
 */
namespace Syvania.Core.Synchronization;

public sealed record PaymentPlanSyncItem(Guid Id, decimal DownPaymentPercent, int InstallmentPeriodMonths, int InstallmentIntervalMonths, decimal? CashDiscountPercent, DateTime CreatedAtUtc, DateTime UpdatedAtUtc);
