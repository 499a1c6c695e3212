/*
 * Immutable records carrying a project's unit price list and a batch of per-unit price changes;
 * they compare by value, but their list members compare by reference, so equal contents in
 * different lists are unequal.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

public sealed record InventoryUnit(
    Guid Id,
    string? Revision,
    string Number,
    string? Building,
    string? Phase,
    PropertyType Type,
    int? Floor,
    int Bedrooms,
    decimal Area,
    string? View,
    decimal Price,
    string Currency,
    PropertyStatus Status,
    IReadOnlyList<InventoryPlan> Plans,
    bool HasOtherCurrencyPrices);

public sealed record InventoryPriceList(
    Guid ProjectId,
    string Project,
    string Company,
    string Developer,
    DateTime AsOfUtc,
    IReadOnlyList<InventoryUnit> Units);

/// <summary>
/// Carries only the id, revision, price and plans of a unit, with no currency or status.
/// </summary>
public sealed record InventoryPriceChange(
    Guid UnitId,
    string? Revision,
    decimal Price,
    IReadOnlyList<InventoryPlan> Plans);

public sealed record InventoryPriceRequest(
    IReadOnlyList<InventoryPriceChange> Changes);
