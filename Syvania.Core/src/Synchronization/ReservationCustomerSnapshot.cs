/*
 * Immutable value record of one customer's identity, contact details, address, currency and
 * language preferences, plus creation and update timestamps.
 */
namespace Syvania.Core.Synchronization
{
    public sealed record ReservationCustomerSnapshot(
        Guid Id,
        Guid CompanyId,
        string FullName,
        string Email,
        string Phone,
        string CurrentAddress,
        string CurrencyCode,
        string PreferredLanguageCode,
        DateTime CreatedAtUtc,
        DateTime UpdatedAtUtc);
}
