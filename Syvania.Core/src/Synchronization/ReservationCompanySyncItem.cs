using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// Empresa visible para un usuario externo vinculado a una reserva.
/// </summary>
public sealed record ReservationCompanySyncItem(
    Guid Id,
    string Name,
    CompanyType Type,
    bool IsActive,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
