/*
 * Picks a contact's next due date: none when inactive or blocked, then agreed date, then contact
 * task, then the monthly interval.
 */
namespace Syvania.Core.Crm;
public static class CrmContactPolicy
{
    public const int IntervalDays = 30;
    public static DateTime? Due(bool active, bool blocked, bool monthly, DateTime created, DateTime? lastContact, DateTime? resumed, DateTime? agreed, DateTime? contactTask)
    {
        if (!active || blocked) return null;
        if (agreed is not null) return agreed;
        if (contactTask is not null) return contactTask;
        if (!monthly) return null;
        // Contacts on or before creation count as none; a null resumed compares false and keeps
        // the anchor.
        var due = lastContact is null || lastContact <= created ? created : lastContact.Value;
        if (resumed > due) due = resumed.Value;
        return due.AddDays(IntervalDays);
    }
}
