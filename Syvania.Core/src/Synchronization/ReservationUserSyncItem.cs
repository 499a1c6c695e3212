using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// Usuario externo autorizado a actuar dentro del alcance de una reserva.
/// </summary>
public sealed record ReservationUserSyncItem(
    Guid Id,
    Guid CompanyId,
    string DisplayName,
    string Email,
    UserRole Role,
    bool IsActive,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
