/*
 * Immutable access entry for one brokerage company, with active and blocked flags and a price
 * adjustment.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// The block reason, its language code, the block time and both validity bounds are nullable.
/// </summary>
public sealed record ProjectBrokerAccessSyncItem(Guid Id, Guid BrokerageCompanyId, bool IsActive, bool IsBlockedByBrokerage, string? BrokerageBlockReason, string? BrokerageBlockReasonLanguageCode, DateTime? BrokerageBlockedAtUtc, AdjustmentType PriceAdjustmentType, decimal PriceAdjustmentValue, DateTime? ValidFromUtc, DateTime? ValidUntilUtc, DateTime CreatedAtUtc, DateTime UpdatedAtUtc);
