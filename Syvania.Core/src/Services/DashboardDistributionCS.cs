/*
 * Turns projects into dashboard chart rows, with labels from DashboardText. Locations counts
 * property units per city, keeping at most five cities plus rows for other and missing cities.
 * Stages counts projects per status.
 */
using Syvania.Core.Entities;
using Syvania.Core.Enums;

namespace Syvania.Core.Services;

public sealed record DashboardDistributionRow(string Label, int Count);

public static class DashboardDistribution
{
    public static IReadOnlyList<DashboardDistributionRow> Locations(IEnumerable<RealEstateProject> projects, string language)
    {
        // Cities that differ only in case merge, keeping the first spelling seen.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var units = new HashSet<Guid>();
        var missing = 0;
        foreach (var project in projects.DistinctBy(p => p.Id))
        {
            // A unit Id already counted under an earlier project adds nothing, so each unit counts
            // once. Projects repeated with the same Id are dropped by DistinctBy.
            var weight = project.PropertyUnits.Count(u => units.Add(u.Id));
            if (string.IsNullOrWhiteSpace(project.City)) { missing += weight; continue; }
            var city = project.City.Trim();
            if (weight > 0) counts[city] = counts.GetValueOrDefault(city) + weight;
        }
        // Larger counts come first, and ties sort by city name. With seven cities, the two
        // smallest are summed into one other row.
        var ordered = counts.OrderByDescending(p => p.Value).ThenBy(p => p.Key).ToArray();
        var rows = ordered.Take(5).Select(p => new DashboardDistributionRow(p.Key, p.Value)).ToList();
        if (ordered.Length > 5) rows.Add(new DashboardDistributionRow(DashboardText.Get("otherLocations", language), ordered.Skip(5).Sum(p => p.Value)));
        if (missing > 0) rows.Add(new DashboardDistributionRow(DashboardText.Get("locationMissing", language), missing));
        return rows;
    }

    public static IReadOnlyList<DashboardDistributionRow> Stages(IEnumerable<RealEstateProject> projects, string language) =>
        projects.DistinctBy(p => p.Id).GroupBy(p => p.Status).OrderBy(g => (int)g.Key)
            .Select(g => new DashboardDistributionRow(DashboardText.Get(Enum.IsDefined(g.Key) ? "stage" + g.Key : "unknown", language), g.Count())).ToArray();
}
