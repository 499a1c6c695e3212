namespace Syvania.Client;

/// <summary>
/// One record of the synchronization details. Target names the list that opens it ("projects",
/// "reservations", "customers", …); rows compare by value so an unchanged list is not rebound.
/// </summary>
public sealed record SynchronizationDetailRow(
    string Item,
    string Status,
    string Reason,
    string Reference,
    string TechnicalDetail,
    Guid? PropertyUnitId,
    string Target);
