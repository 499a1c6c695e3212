namespace Syvania.Core.Synchronization;

/// <summary>
/// Solicitação do aplicativo desktop para sincronizar os dados financeiros de uma reserva.
/// O comando de execução é identificado pelo ReservationId na rota HTTP.
/// </summary>
public sealed record ReservationFinancialSyncRequest(
    IReadOnlyList<ReservationPaymentSyncItem> Payments,
    DateTime? BrokerageCommissionReceivedAtUtc,
    DateTime? AgentCommissionPaidAtUtc);

/// <summary>
/// Estado financeiro definitivo devolvido pelo aplicativo web após a sincronização da reserva.
/// </summary>
public sealed record ReservationFinancialSyncResponse(
    Guid ReservationId,
    DateTime? BrokerageCommissionReceivedAtUtc,
    DateTime? AgentCommissionPaidAtUtc,
    IReadOnlyList<ReservationPaymentSyncItem> Payments,
    DateTimeOffset ServerTimeUtc,
    string? Message);
