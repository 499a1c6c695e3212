/*
 * Immutable records carry reservation commands: a create request with unit, customer, hold flag,
 * dates and EGP amounts; a response with the resulting status and a message; and a status-change
 * request.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// Payment-plan and discount fields are nullable, so a request can omit them.
/// </summary>
public sealed record ReservationCreateRequest(
    Guid ReservationId,
    string ReferenceCode,
    Guid BrokerageCompanyId,
    Guid PropertyUnitId,
    ReservationCustomerSyncItem Customer,
    bool IsHold,
    DateTime StartsAtUtc,
    DateTime ExpiresAtUtc,
    decimal AgreedPriceEgp,
    decimal BrokerageCommissionEgp,
    decimal AgentCommissionEgp,
    decimal? DownPaymentPercent,
    int? InstallmentPeriodMonths,
    int? InstallmentIntervalMonths,
    decimal? CashDiscountPercent,
    string? Notes);

public sealed record ReservationCommandResponse(
    Guid ReservationId,
    string ReferenceCode,
    ReservationStatus Status,
    DateTime StartsAtUtc,
    DateTime ExpiresAtUtc,
    string Message);

/// <summary>
/// Because ExtendByDays and Reason have defaults, a caller can pass only TargetStatus.
/// </summary>
public sealed record ReservationStatusCommandRequest(
    ReservationStatus TargetStatus,
    int ExtendByDays = 0,
    string Reason = "");
