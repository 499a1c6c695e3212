/*
 * Immutable positional records describe a reservation, including its nested company, customer,
 * user, history and payment items. A download response wraps a list of these reservations together
 * with a server timestamp.
 */
using System;
using System.Collections.Generic;
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// The nullable members (down payment, installment terms, discount, contract and commission dates,
/// reference, notes) may be null, while every other member is a constructor parameter. Record
/// equality compares the History and Payments lists by reference, not by their contents.
/// </summary>
public sealed record ReservationSyncItem(
    Guid Id,
    string ReferenceCode,
    ReservationCompanySyncItem BrokerageCompany,
    ReservationCustomerSnapshot Customer,
    Guid PropertyUnitId,
    PropertyStatus PropertyStatus,
    ReservationCompanySyncItem RequestedByCompany,
    ReservationUserSyncItem RequestedBy,
    ReservationStatus Status,
    DateTime StartsAtUtc,
    DateTime ExpiresAtUtc,
    decimal AgreedPriceEgp,
    decimal BrokerageCommissionEgp,
    decimal AgentCommissionEgp,
    decimal? DownPaymentPercent,
    int? InstallmentPeriodMonths,
    int? InstallmentIntervalMonths,
    decimal? CashDiscountPercent,
    DateTime? ContractSignedAtUtc,
    DateTime? BrokerageCommissionReceivedAtUtc,
    DateTime? AgentCommissionPaidAtUtc,
    string? ContractReference,
    string? Notes,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    IReadOnlyList<ReservationHistorySyncItem> History,
    IReadOnlyList<ReservationPaymentSyncItem> Payments);

/// <summary>
/// ServerTimeUtc is a DateTimeOffset, unlike the plain DateTime stamps inside each reservation.
/// </summary>
public sealed record ReservationDownloadResponse(
    DateTimeOffset ServerTimeUtc,
    IReadOnlyList<ReservationSyncItem> Reservations);
