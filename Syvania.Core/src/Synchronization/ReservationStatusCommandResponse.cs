using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// Respuesta tras ejecutar un comando de estado de reserva.
/// </summary>
public sealed record ReservationStatusCommandResponse(
    Guid ReservationId,
    string ReferenceCode,
    ReservationStatus Status,
    DateTime StartsAtUtc,
    DateTime ExpiresAtUtc,
    PropertyStatus PropertyStatus,
    DateTime? ContractSignedAtUtc,
    DateTime? BrokerageCommissionReceivedAtUtc,
    string Message);
