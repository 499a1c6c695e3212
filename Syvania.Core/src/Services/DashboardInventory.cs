/*
 * Tallies each distinct property unit across the given projects into status buckets and counts the
 * units held for import review. Available units in globally blocked or brokerage-blocked projects
 * are counted as blocked. The bucket keys are the same strings DashboardText uses as entry keys.
 */
using Syvania.Core.Entities;
using Syvania.Core.Enums;

namespace Syvania.Core.Services;

public sealed record DashboardInventory(int Total, IReadOnlyList<DashboardInventoryBucket> Buckets, int ImportReviewCount = 0)
{
    public static DashboardInventory FromVisibleProjects(IEnumerable<RealEstateProject> projects, IReadOnlySet<Guid>? brokerageBlockedProjects = null)
    {
        string[] order = ["available", "reserved", "sold", "blocked", "unavailable", "unknown"];
        var counts = order.ToDictionary(k => k, _ => 0);
        var seen = new HashSet<Guid>();
        int reviewCount = 0;
        foreach (var project in projects)
            foreach (var unit in project.PropertyUnits)
            {
                // A unit listed under several projects is counted once, under the first project
                // that lists it.
                if (!seen.Add(unit.Id)) continue;
                if (PropertyReviewStatus.IsImportReview(unit.Status, unit.Notes)) reviewCount++;
                // Example: an Available unit whose project Id is in brokerageBlockedProjects goes
                // to "blocked"; with a null set, only IsGloballyBlocked can reclassify it.
                string key = unit.Status switch
                {
                    PropertyStatus.Available => project.IsGloballyBlocked || (brokerageBlockedProjects?.Contains(project.Id) ?? false) ? "blocked" : "available",
                    PropertyStatus.Reserved => "reserved",
                    PropertyStatus.Sold => "sold",
                    PropertyStatus.Blocked => "blocked",
                    PropertyStatus.Unavailable => "unavailable",
                    _ => "unknown"
                };
                counts[key]++;
            }
        int total = counts.Values.Sum();
        // "unknown" appears only when nonzero. Percentages stay unrounded (1 of 3 gives 33.33…),
        // and zero units yields 0 rather than a division error.
        return new DashboardInventory(total, order.Where(k => k != "unknown" || counts[k] > 0)
            .Select(k => new DashboardInventoryBucket(k, counts[k], total == 0 ? 0 : 100m * counts[k] / total)).ToArray(), reviewCount);
    }

    /// <summary>
    /// Out-of-range values such as 120 or -5 become null instead of being clamped.
    /// </summary>
    public static decimal? ValidProgress(decimal value) => value is >= 0 and <= 100 ? value : null;
}
