/*
 * Decides whether two catalog projects are the same project entered twice, strongly enough to
 * block one of them. FindBlockingMatch checks cheap project-level evidence first: equal normalized
 * names and no clearly conflicting country or city. It then needs at least one unit pair that
 * UnitsStronglyMatch accepts, and a commercial link between the projects. Every text comparison
 * goes through NormalizeKey, so accents, case, spaces and punctuation never decide a match.
 */
using System.Globalization;
using System.Text;

namespace Syvania.Core.Services;

public sealed record CatalogProjectFingerprint(
    Guid Id,
    Guid OwnerCompanyId,
    string Name,
    string Country,
    string City,
    IReadOnlyList<CatalogUnitFingerprint> Units,
    IReadOnlySet<Guid> ActiveBrokerageIds);

public sealed record CatalogDuplicateMatch(
    string LeftProjectName,
    string RightProjectName,
    string UnitNumber);

/// <summary>
/// Strong duplicate evidence. Shared project text alone is intentionally not blocking because a
/// legitimate phase, tower or second project can reuse a marketing name.
/// </summary>
public static class CatalogDuplicatePolicy
{
    public static CatalogDuplicateMatch? FindBlockingMatch(
        CatalogProjectFingerprint left,
        CatalogProjectFingerprint right)
    {
        // Names are compared as keys, so "Résidence-Sol" and "residence sol" both become
        // "RESIDENCESOL" and count as equal.
        if (!NormalizeKey(left.Name).Equals(NormalizeKey(right.Name), StringComparison.Ordinal)
            || LocationsClearlyDiffer(left, right))
        {
            return null;
        }

        // Takes the first left unit that has any strongly matching unit on the right; the returned
        // match reports that left unit's number.
        var leftUnit = left.Units.FirstOrDefault(leftUnit =>
            right.Units.Any(rightUnit => UnitsStronglyMatch(leftUnit, rightUnit)));
        if (leftUnit is null)
        {
            return null;
        }

        // Identical units only block when the projects share an owner company or at least one
        // active brokerage; otherwise unrelated companies may list look-alike units.
        var commercial = left.OwnerCompanyId == right.OwnerCompanyId
            || left.ActiveBrokerageIds.Intersect(right.ActiveBrokerageIds).Any();
        return commercial
            ? new CatalogDuplicateMatch(left.Name, right.Name, leftUnit.UnitNumber)
            : null;
    }

    public static bool UnitsStronglyMatch(CatalogUnitFingerprint left, CatalogUnitFingerprint right)
    {
        if (!NormalizeKey(left.UnitNumber).Equals(NormalizeKey(right.UnitNumber), StringComparison.Ordinal)
            || left.PropertyType != right.PropertyType
            || left.Bedrooms != right.Bedrooms
            || left.Bathrooms != right.Bathrooms
            || !left.CurrencyCode.Equals(right.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The tolerance is relative to the larger price. For 200000 and 200900 the ratio is 900 /
        // 200900 ≈ 0.0045, which matches; 201100 gives ≈ 0.0055 and fails. Zero or negative prices
        // match only when exactly equal.
        var priceMatches = left.Price == right.Price
            || (left.Price > 0 && right.Price > 0
                && Math.Abs(left.Price - right.Price) / Math.Max(left.Price, right.Price) <= 0.005m);
        // Area uses an absolute tolerance: 80.0 and 80.5 match, 80.0 and 80.6 do not.
        var areaMatches = left.LivingAreaSquareMeters == right.LivingAreaSquareMeters
            || (left.LivingAreaSquareMeters > 0 && right.LivingAreaSquareMeters > 0
                && Math.Abs(left.LivingAreaSquareMeters - right.LivingAreaSquareMeters) <= 0.5m);
        return priceMatches && areaMatches;
    }

    public static string NormalizeKey(string value)
    {
        // Null becomes empty. FormD splits "é" into "e" plus a combining mark, so the loop can
        // drop the mark and keep "E".
        var decomposed = (value ?? string.Empty).Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            // Anything that is not a letter or digit is dropped, so "Tower-A 2" and "tower a2"
            // give the same key "TOWERA2".
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToUpperInvariant(character));
            }
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// A blank country or city on either side never counts as a conflict. A difference in country
    /// alone or in city alone is enough to rule out a duplicate.
    /// </summary>
    private static bool LocationsClearlyDiffer(
        CatalogProjectFingerprint left,
        CatalogProjectFingerprint right) =>
        (!string.IsNullOrWhiteSpace(left.Country) && !string.IsNullOrWhiteSpace(right.Country)
            && !NormalizeKey(left.Country).Equals(NormalizeKey(right.Country), StringComparison.Ordinal))
        || (!string.IsNullOrWhiteSpace(left.City) && !string.IsNullOrWhiteSpace(right.City)
            && !NormalizeKey(left.City).Equals(NormalizeKey(right.City), StringComparison.Ordinal));
}
