/*
 * Finds catalog property units that are very likely recorded more than once. It loads every
 * project with its owner company and units, the active brokerage companies and the broker access
 * grants valid right now. Each unit becomes a candidate keyed by its normalized project name and
 * unit number, and candidates sharing both keys are grouped. Within a group every pair is checked
 * with CompareCoreData. Only units in at least one strong pair are reported, and only when two or
 * more remain. Each group carries display texts for names, owners, location and brokerage
 * visibility.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Findet sehr starke Dubletten: normalisierter Projektname und normalisierte
/// Bezeichnung identisch sowie mindestens zwei unabhängige übereinstimmende
/// Merkmale. Das verhindert aggressives Zusammenführen unterschiedlicher Einheiten.
/// </summary>
public static class CatalogDuplicateDetector
{
    /// <summary>
    /// Reads the whole catalog into memory without change tracking. All grouping and scoring then
    /// happens in LINQ to Objects.
    /// </summary>
    public static async Task<IReadOnlyList<CatalogDuplicateGroup>> DetectAsync(
        ImmobilienDbContext database,
        CancellationToken cancellationToken = default)
    {
        // One captured instant is used for both bounds of every access window, so all grants are
        // judged against the same time.
        var nowUtc = DateTime.UtcNow;

        // The includes are needed because later steps read OwnerCompany for the owner text and
        // PropertyUnits to build candidates.
        var projects = await database.RealEstateProjects
            .AsNoTracking()
            .Include(project => project.OwnerCompany)
            .Include(project => project.PropertyUnits)
            .OrderBy(project => project.Name)
            .ToListAsync(cancellationToken);

        var activeBrokerages = await database.Companies
            .AsNoTracking()
            .Where(company => (company.Type == CompanyType.Brokerage
                || company.Type == CompanyType.DeveloperAndBrokerage)
                && company.IsActive)
            .OrderBy(company => company.Name)
            .ToListAsync(cancellationToken);

        // Resolves access grants to names. A grant pointing to a company outside this active
        // brokerage set resolves to no name and is dropped.
        var brokeragesById = activeBrokerages.ToDictionary(company => company.Id);

        // Both window bounds are inclusive, and a missing bound leaves that side open.
        var activeAccesses = await database.ProjectBrokerAccesses
            .AsNoTracking()
            .Where(access => access.IsActive
                && !access.IsBlockedByBrokerage
                && (!access.ValidFromUtc.HasValue || access.ValidFromUtc <= nowUtc)
                && (!access.ValidUntilUtc.HasValue || access.ValidUntilUtc >= nowUtc))
            .ToListAsync(cancellationToken);

        // Indexing the lookup with a project that has no grants yields an empty sequence instead
        // of throwing.
        var accessesByProject = activeAccesses.ToLookup(access => access.RealEstateProjectId);

        // Units whose project name or unit number normalizes to empty are dropped, so blank values
        // never group together. Normalize keeps only letters and digits, so the "|" separator
        // cannot occur inside either part. For example, "Palm Residence"/"A-101" and "palm
        // residence"/"A101" both become "palmresidence|a101".
        var duplicates = projects
            .SelectMany(project => project.PropertyUnits.Select(unit => new Candidate(
                project,
                unit,
                Normalize(project.Name),
                Normalize(unit.UnitNumber),
                ActiveBrokerageNames(
                    project,
                    activeBrokerages,
                    brokeragesById,
                    accessesByProject[project.Id]))))
            .Where(item => item.ProjectKey.Length > 0 && item.UnitKey.Length > 0)
            .GroupBy(item => item.ProjectKey + "|" + item.UnitKey)
            .Where(group => group.Count() > 1);

        var result = new List<CatalogDuplicateGroup>();

        foreach (var duplicateIdentity in duplicates)
        {
            var candidates = duplicateIdentity.ToList();
            var matchedIds = new HashSet<Guid>();
            var reasons = new HashSet<string>(StringComparer.Ordinal);
            var bestScore = 0;

            // Compares every pair in the group. Matching is not transitive: if A–B and B–C are
            // strong but A–C is not, all three are still reported. bestScore is the highest score
            // of any strong pair, and reasons are the union over strong pairs.
            for (var leftIndex = 0; leftIndex < candidates.Count - 1; leftIndex++)
            {
                for (var rightIndex = leftIndex + 1; rightIndex < candidates.Count; rightIndex++)
                {
                    var comparison = CompareCoreData(
                        candidates[leftIndex],
                        candidates[rightIndex]);

                    if (!comparison.IsStrongMatch)
                    {
                        continue;
                    }

                    matchedIds.Add(candidates[leftIndex].Unit.Id);
                    matchedIds.Add(candidates[rightIndex].Unit.Id);
                    bestScore = Math.Max(bestScore, comparison.Score);
                    foreach (var reason in comparison.Reasons)
                    {
                        reasons.Add(reason);
                    }
                }
            }

            var matchedMembers = candidates
                .Where(item => matchedIds.Contains(item.Unit.Id))
                .OrderBy(item => item.Project.Name)
                .ThenBy(item => item.Unit.UnitNumber)
                .ToList();

            // Skips groups where the identical keys were not backed by any strong pair.
            if (matchedMembers.Count < 2)
            {
                continue;
            }

            // The owner text falls back to the trimmed developer name, then to the placeholder.
            var members = matchedMembers.Select(item => new CatalogDuplicateMember(
                    item.Project.Id,
                    item.Unit.Id,
                    item.Project.Name,
                    item.Unit.UnitNumber,
                    item.Project.OwnerCompany?.Name
                        ?? (item.Project.DeveloperName.Trim() is { Length: > 0 }
                            ? item.Project.DeveloperName.Trim()
                            : "Nicht zugeordnet"),
                    Location(item.Project),
                    item.Unit.Building,
                    item.Unit.PropertyType.ToString(),
                    item.Unit.LivingAreaSquareMeters,
                    item.Unit.Bedrooms,
                    item.Unit.Bathrooms,
                    item.Unit.Price,
                    item.Unit.CurrencyCode,
                    item.Unit.Status.ToString(),
                    BrokerageText(item.ActiveBrokerages)))
                .ToList();

            var projectNames = JoinDistinct(members.Select(item => item.ProjectName));
            var unitNumbers = JoinDistinct(members.Select(item => item.UnitNumber));
            var ownerCompanies = JoinDistinct(members.Select(item => item.OwnerCompany));
            // Joins the raw names rather than each member's BrokerageText, so the per-member
            // placeholder is not mixed into the group text.
            var activeBrokerageText = JoinDistinct(
                matchedMembers.SelectMany(item => item.ActiveBrokerages));
            if (string.IsNullOrWhiteSpace(activeBrokerageText))
            {
                activeBrokerageText = "Keine aktive Maklerfreigabe";
            }

            // The key is the normalized "project|unit" identity. The score label is out of the six
            // compared features.
            result.Add(new CatalogDuplicateGroup(
                duplicateIdentity.Key,
                projectNames,
                unitNumbers,
                matchedMembers.Count,
                ownerCompanies,
                activeBrokerageText,
                $"Sehr starker Treffer ({bestScore}/6)",
                "Normalisierter Projektname und normalisierte Einheit sind identisch; "
                    + string.Join(", ", reasons)
                    + ".",
                members));
        }

        return result
            .OrderBy(group => group.ProjectNames)
            .ThenBy(group => group.UnitNumbers)
            .ToList();
    }

    /// <summary>
    /// Runs the full detection and returns only the number of groups.
    /// </summary>
    public static async Task<int> CountAsync(
        ImmobilienDbContext database,
        CancellationToken cancellationToken = default)
        => (await DetectAsync(database, cancellationToken)).Count;

    /// <summary>
    /// A pair is strong when the property type matches and at least one of area, room profile,
    /// price or building also matches. Location only adds to the score and can never make a pair
    /// strong by itself with the type. For example, same type and same city scores 2 but is not
    /// strong. Reasons are collected for every pair, but DetectAsync only uses those of strong
    /// pairs.
    /// </summary>
    private static CoreComparison CompareCoreData(Candidate left, Candidate right)
    {
        var reasons = new List<string>();
        var hasPropertyType = left.Unit.PropertyType == right.Unit.PropertyType;
        // The tolerance is the larger of 2 m² and 3 % of the larger area. For 80 vs 82, the
        // tolerance is max(2, 2.46) = 2.46 and the difference is 2, so this matches.
        var hasArea = ClosePositiveValues(
            left.Unit.LivingAreaSquareMeters,
            right.Unit.LivingAreaSquareMeters,
            absoluteTolerance: 2.0m,
            relativeTolerance: 0.03m);
        // Requires at least one bedroom or bathroom, so two units both recorded as 0/0 do not
        // count as agreeing.
        var hasRoomProfile = left.Unit.Bedrooms + left.Unit.Bathrooms > 0
            && left.Unit.Bedrooms == right.Unit.Bedrooms
            && left.Unit.Bathrooms == right.Unit.Bathrooms;
        // The currency must match, ignoring case. The price tolerance is the larger of 1000 and 3
        // %. For 250000 vs 257000, the tolerance is 7710 and the difference is 7000, so this
        // matches.
        var hasPrice = string.Equals(
                left.Unit.CurrencyCode,
                right.Unit.CurrencyCode,
                StringComparison.OrdinalIgnoreCase)
            && ClosePositiveValues(
                left.Unit.Price,
                right.Unit.Price,
                absoluteTolerance: 1000.00m,
                relativeTolerance: 0.03m);
        var hasBuilding = SameMeaningfulText(left.Unit.Building, right.Unit.Building);
        var hasLocation = SameLocation(left.Project, right.Project);

        var additionalMatches = new[]
            {
                hasPropertyType,
                hasArea,
                hasRoomProfile,
                hasPrice,
                hasBuilding,
                hasLocation
            }
            .Count(value => value);
        var isStrongMatch = hasPropertyType && (hasArea || hasRoomProfile || hasPrice || hasBuilding)
            && additionalMatches >= 2;

        if (hasPropertyType) reasons.Add("Immobilientyp");
        if (hasArea) reasons.Add("Fläche");
        if (hasRoomProfile) reasons.Add("Zimmer/Bäder");
        if (hasPrice) reasons.Add("Preis");
        if (hasBuilding) reasons.Add("Gebäude");
        if (hasLocation) reasons.Add("Standort");

        return new CoreComparison(isStrongMatch, additionalMatches, reasons);
    }

    /// <summary>
    /// Zero or negative values never match, so units with missing figures do not agree by accident.
    /// </summary>
    private static bool ClosePositiveValues(
        decimal left,
        decimal right,
        decimal absoluteTolerance,
        decimal relativeTolerance)
    {
        if (left <= 0m || right <= 0m)
        {
            return false;
        }

        var tolerance = Math.Max(
            absoluteTolerance,
            Math.Max(left, right) * relativeTolerance);
        return Math.Abs(left - right) <= tolerance;
    }

    /// <summary>
    /// Texts that are empty after normalization never count as equal.
    /// </summary>
    private static bool SameMeaningfulText(string? left, string? right)
    {
        var normalizedLeft = Normalize(left);
        var normalizedRight = Normalize(right);
        return normalizedLeft.Length > 0 && normalizedLeft == normalizedRight;
    }

    /// <summary>
    /// Either the same city or the same district is enough.
    /// </summary>
    private static bool SameLocation(RealEstateProject left, RealEstateProject right)
    {
        var sameCity = SameMeaningfulText(left.City, right.City);
        var sameDistrict = SameMeaningfulText(left.District, right.District);
        return sameCity || sameDistrict;
    }

    /// <summary>
    /// Private projects show no brokerages. Projects visible to all list every active brokerage.
    /// Otherwise only the granted companies found in brokeragesById are listed. Names are
    /// deduplicated ignoring case in the current culture and then sorted.
    /// </summary>
    private static IReadOnlyList<string> ActiveBrokerageNames(
        RealEstateProject project,
        IReadOnlyList<Company> activeBrokerages,
        IReadOnlyDictionary<Guid, Company> brokeragesById,
        IEnumerable<ProjectBrokerAccess> accesses)
    {
        if (project.IsPrivate)
        {
            return Array.Empty<string>();
        }

        if (project.IsVisibleToAllBrokerages)
        {
            return activeBrokerages
                .Select(company => company.Name)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name)
                .ToList();
        }

        return accesses
            .Select(access => brokeragesById.GetValueOrDefault(access.BrokerageCompanyId)?.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Cast<string>()
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name)
            .ToList();
    }

    /// <summary>
    /// Joins city and district with a comma, skipping blank parts.
    /// </summary>
    private static string Location(RealEstateProject project)
        => string.Join(", ", new[] { project.City, project.District }
            .Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Returns the placeholder when no names remain.
    /// </summary>
    private static string BrokerageText(IEnumerable<string> names)
    {
        var value = JoinDistinct(names);
        return string.IsNullOrWhiteSpace(value) ? "Keine aktive Maklerfreigabe" : value;
    }

    /// <summary>
    /// Trims the values, deduplicates them ignoring case while keeping the first spelling seen,
    /// sorts them and joins them with commas. Blank input yields an empty string.
    /// </summary>
    private static string JoinDistinct(IEnumerable<string> values)
        => string.Join(", ", values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value));

    /// <summary>
    /// Lowercases the text, removes diacritics by decomposing to FormD and dropping non-spacing
    /// marks, and keeps only letters and digits. For example, " Casa Élan-2 " becomes "casaelan2".
    /// </summary>
    internal static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        var normalized = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        foreach (var character in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Carries the precomputed keys and brokerage names so each unit is normalized once.
    /// </summary>
    private sealed record Candidate(
        RealEstateProject Project,
        PropertyUnit Unit,
        string ProjectKey,
        string UnitKey,
        IReadOnlyList<string> ActiveBrokerages);

    /// <summary>
    /// Score counts the matching features among the six, from 0 to 6.
    /// </summary>
    private sealed record CoreComparison(
        bool IsStrongMatch,
        int Score,
        IReadOnlyList<string> Reasons);
}
