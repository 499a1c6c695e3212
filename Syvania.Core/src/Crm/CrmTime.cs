/*
 * Converts zone-local times to UTC: TryUtc checks a date plus an HH:mm time and refuses skipped or
 * repeated times, and Day gives the UTC bounds of a local day.
 */
using System.Globalization;

namespace Syvania.Core.Crm;

public static class CrmTime
{
    public static bool TryUtc(DateTime? date, string? time, TimeZoneInfo zone, out DateTime utc)
    {
        utc = default;
        if (date is null || !TimeOnly.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) return false;
        var local = DateTime.SpecifyKind(date.Value.Date + parsed.ToTimeSpan(), DateTimeKind.Unspecified);
        // Times skipped or repeated by a clock change have no single UTC instant, so they fail
        // like out-of-range years.
        if (local.Year < 2000 || local.Year > 2100 || zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local)) return false;
        utc = TimeZoneInfo.ConvertTimeToUtc(local, zone);
        return true;
    }

    public static (DateTime FromUtc, DateTime ToUtc) Day(DateTime localDate, TimeZoneInfo zone)
    {
        DateTime Boundary(DateTime day)
        {
            var local = DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified);
            while (zone.IsInvalidTime(local)) local = local.AddMinutes(1);
            // Subtracting the largest offset picks the earlier of the two UTC instants.
            return zone.IsAmbiguousTime(local) ? DateTime.SpecifyKind(local - zone.GetAmbiguousTimeOffsets(local).Max(), DateTimeKind.Utc) : TimeZoneInfo.ConvertTimeToUtc(local, zone);
        }
        // Ends at the next day's start, so 23- or 25-hour days are covered exactly.
        return (Boundary(localDate), Boundary(localDate.AddDays(1)));
    }
}
