/*
 * Turns an image of a unit floor plan or price sheet into a structured UnitLayoutRecognition by
 * running local text recognition on the file and then pattern-matching the flattened text.
 * RecognizeAsync is the only entry point that reads a file: it extracts layout facts (type, floor,
 * rooms, areas), payment terms (plan years, down payment and maintenance percentages, installment
 * interval) and every large number, then passes the numbers to InferPaymentAmounts. That method
 * works out which number is the price and which is the installment. BuildSummary renders the
 * result as one German-labelled line. Serialize writes a finished recognition as JSON.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Syvania.Core.Enums;

namespace Syvania.Client.Infrastructure;

internal static class UnitLayoutImageRecognizer
{
    public static async Task<UnitLayoutRecognition?> RecognizeAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var rawText = await LocalDocumentTextRecognizer.RecognizeAsync(filePath, cancellationToken);
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return null;
        }

        // All whitespace, line breaks included, is collapsed to single spaces, so a phrase split
        // across lines such as "built up\narea" still matches the patterns below.
        var text = Regex.Replace(rawText, @"\s+", " ").Trim();
        var typeCode = Group(text, @"\bTYPE\s+(?<value>[A-Z]|11)\b");
        // A type read as "11" is reported as "H"; any other single letter is kept, uppercased by
        // Group.
        if (typeCode == "11")
        {
            typeCode = "H";
        }

        var floor = DetectFloor(text);
        var bedrooms = DetectCount(text, "bedroom");
        var bathrooms = DetectCount(text, "bathroom");
        // A studio forces zero bedrooms even if a bedroom count was matched above.
        if (Contains(text, "studio"))
        {
            bedrooms = 0;
        }

        var area = NumberAfter(text, @"built[\s-]*up[\s-]*area\s*(?<value>\d{2,4})");
        var garden = NumberAfter(text, @"(?:garden|carden)\s*area\s*(?<value>\d{1,4})");
        var roof = NumberAfter(text, @"roof\s*area\s*(?<value>\d{1,4})");
        var pool = NumberAfter(text, @"(?:private\s*)?pool\s*area\s*(?<value>\d{1,4})");
        var years = IntegerAfter(text, @"payment\s*plan\s*(?<value>\d{1,2})\s*years?");
        var downPercent = DecimalBefore(text, @"(?<value>\d{1,2}(?:[.,]\d+)?)\s*%\s*down\s*payment");
        var maintenancePercent = DecimalBefore(text, @"(?<value>\d{1,2}(?:[.,]\d+)?)\s*%\s*maintenance");
        // Quarterly is checked first, so text naming both intervals yields 3; with neither, the
        // interval stays null and the installment count later falls back to 24.
        var installmentIntervalMonths = Contains(text, "quarterly installment") ? 3 :
            Contains(text, "monthly installment") ? 1 :
            (int?)null;
        var paymentAmounts = InferPaymentAmounts(Amounts(text), years, downPercent, maintenancePercent, installmentIntervalMonths);
        var propertyType = DetectPropertyType(text, bedrooms);
        var summary = BuildSummary(typeCode, floor, area, garden, roof, bedrooms, bathrooms, paymentAmounts.UnitPrice, downPercent, years, maintenancePercent, installmentIntervalMonths, paymentAmounts.InstallmentAmount);
        // Nothing is returned unless at least one of type, floor, built-up area or price was
        // found; bedrooms, percentages or garden area alone are not enough.
        if (typeCode.Length == 0 && !area.HasValue && paymentAmounts.UnitPrice is null && floor.Length == 0)
        {
            return null;
        }

        return new UnitLayoutRecognition(
            typeCode,
            floor,
            propertyType,
            bedrooms,
            bathrooms,
            area,
            garden,
            roof,
            pool,
            paymentAmounts.UnitPrice,
            "EGP",
            years,
            downPercent,
            maintenancePercent,
            installmentIntervalMonths,
            paymentAmounts.InstallmentAmount,
            summary,
            text);
    }

    public static string Serialize(UnitLayoutRecognition recognition) => JsonSerializer.Serialize(recognition);

    private static string DetectFloor(string text)
    {
        // Order matters: "first & second floor" must be tested before "second floor", which it
        // contains, and the first phrase found wins, so "ground floor" beats every other floor.
        if (Contains(text, "ground floor")) return "Ground floor";
        if (Contains(text, "first & second floor") || Contains(text, "first and second floor")) return "First and second floor";
        if (Contains(text, "first floor")) return "First floor";
        if (Contains(text, "second floor")) return "Second floor";
        if (Contains(text, "third floor")) return "Third floor";
        return string.Empty;
    }

    private static int? DetectCount(string text, string noun)
    {
        // Accepts a word from one to five or a single digit from 0 to 5, then optional hyphens or
        // spaces, then the noun with an optional plural s; "three-bedroom" gives 3 and "2
        // bathrooms" gives 2.
        var match = Regex.Match(text, @"\b(?<value>one|two|three|four|five|[0-5])[-\s]*" + noun + @"s?\b", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        return match.Groups["value"].Value.ToLowerInvariant() switch
        {
            "one" => 1,
            "two" => 2,
            "three" => 3,
            "four" => 4,
            "five" => 5,
            var raw when int.TryParse(raw, out var value) => value,
            _ => null
        };
    }

    private static PropertyType? DetectPropertyType(string text, int? bedrooms)
    {
        // The first keyword found decides the type, so a penthouse text that also mentions villa
        // stays Penthouse; without any keyword, a known bedroom count implies Apartment.
        if (Contains(text, "penthouse")) return PropertyType.Penthouse;
        if (Contains(text, "studio")) return PropertyType.Studio;
        if (Contains(text, "villa")) return PropertyType.Villa;
        if (Contains(text, "townhouse")) return PropertyType.Townhouse;
        return bedrooms.HasValue ? PropertyType.Apartment : null;
    }

    /// <summary>
    /// Collects money-like numbers, written either with comma thousands groups ("3,250,000") or as
    /// five or more plain digits, keeps those of at least 50,000, and returns them distinct and
    /// ascending so the last one is the largest.
    /// </summary>
    private static List<decimal> Amounts(string text) => Regex.Matches(text, @"(?<!\d)(?<value>\d{1,3}(?:,\d{3})+|\d{5,})(?!\d)")
        .Select(match => ParseDecimal(match.Groups["value"].Value))
        .Where(value => value >= 50_000)
        .Distinct()
        .OrderBy(value => value)
        .ToList();

    private static PaymentAmounts InferPaymentAmounts(
        IReadOnlyList<decimal> amounts,
        int? years,
        decimal? downPercent,
        decimal? maintenancePercent,
        int? intervalMonths)
    {
        if (amounts.Count == 0)
        {
            return new PaymentAmounts(null, null);
        }

        // The largest amount counts as the stated price only if it reaches 3,000,000.
        var explicitPrice = amounts.LastOrDefault() >= 3_000_000 ? amounts.Last() : (decimal?)null;
        // Missing terms default to 15 % down, 10 % maintenance and 24 installments; 8 years paid
        // quarterly gives 8 * 12 / 3 = 32 installments.
        var downRatio = (downPercent ?? 15m) / 100m;
        var maintenanceRatio = (maintenancePercent ?? 10m) / 100m;
        var financedRatio = 1m - downRatio;
        var installmentCount = years.HasValue && intervalMonths.HasValue
            ? years.Value * 12 / intervalMonths.Value
            : 24;

        if (amounts.Count == 1 && explicitPrice.HasValue)
        {
            return new PaymentAmounts(Math.Round(explicitPrice.Value, 0, MidpointRounding.AwayFromZero), null);
        }

        // A single amount below the price threshold is read as the installment: 100,000 over 32
        // installments with 15 % down gives 100,000 * 32 / 0.85 ≈ 3,764,706 as the price.
        if (amounts.Count == 1 && weCanInfer())
        {
            var installment = amounts[0];
            return new PaymentAmounts(
                Math.Round(installment * installmentCount / financedRatio, 0, MidpointRounding.AwayFromZero),
                installment);
        }

        var candidates = new List<decimal>();
        if (explicitPrice.HasValue)
        {
            candidates.Add(explicitPrice.Value);
        }

        // Every non-price amount proposes three prices: the price it would imply if it were the
        // down payment, the maintenance fee or one installment.
        foreach (var amount in amounts.Where(amount => amount != explicitPrice))
        {
            if (downRatio > 0)
            {
                candidates.Add(amount / downRatio);
            }

            if (maintenanceRatio > 0)
            {
                candidates.Add(amount / maintenanceRatio);
            }

            if (financedRatio > 0 && installmentCount > 0)
            {
                candidates.Add(amount * installmentCount / financedRatio);
            }
        }

        // Each candidate is scored by summing, over the non-price amounts, the smallest relative
        // error across the three roles, plus twice its distance from the stated price. OrderBy is
        // stable, so among equal scores the earlier candidate wins, and a lone amount is then read
        // as the down payment.
        var bestCandidate = candidates
            .Select(candidate => new
            {
                Value = candidate,
                Error = amounts
                    .Where(amount => amount != explicitPrice)
                    .Sum(amount => Math.Min(
                        RelativeError(amount, candidate * downRatio),
                        Math.Min(
                            RelativeError(amount, candidate * maintenanceRatio),
                            RelativeError(amount, candidate * financedRatio / installmentCount)))) + (explicitPrice.HasValue ? RelativeError(explicitPrice.Value, candidate) * 2 : 0m)
            })
            .OrderBy(candidate => candidate.Error)
            .ThenBy(candidate => Math.Abs(candidate.Value - (explicitPrice ?? candidate.Value)))
            .First()
            .Value;
        var expectedInstallment = bestCandidate * financedRatio / installmentCount;
        // The installment is the amount nearest the expected installment for the chosen price, and
        // it is dropped if it is more than 8 % off.
        decimal? installmentAmount = amounts
            .OrderBy(amount => RelativeError(amount, expectedInstallment))
            .FirstOrDefault();
        if (installmentAmount <= 0 || RelativeError(installmentAmount.Value, expectedInstallment) > 0.08m)
        {
            installmentAmount = null;
        }

        return new PaymentAmounts(Math.Round(bestCandidate, 0, MidpointRounding.AwayFromZero), installmentAmount);

        bool weCanInfer() => years.HasValue && intervalMonths.HasValue && financedRatio > 0 && installmentCount > 0;
    }

    private sealed record PaymentAmounts(decimal? UnitPrice, decimal? InstallmentAmount);

    /// <summary>
    /// The error is relative to the expected value; an expected value of zero scores
    /// decimal.MaxValue, so that role can never be the closest match.
    /// </summary>
    private static decimal RelativeError(decimal actual, decimal expected) =>
        expected == 0 ? decimal.MaxValue : Math.Abs(actual - expected) / expected;

    private static string BuildSummary(
        string typeCode,
        string floor,
        decimal? area,
        decimal? garden,
        decimal? roof,
        int? bedrooms,
        int? bathrooms,
        decimal? price,
        decimal? downPercent,
        int? years,
        decimal? maintenancePercent,
        int? installmentIntervalMonths,
        decimal? installmentAmount)
    {
        var parts = new List<string>();
        if (typeCode.Length > 0) parts.Add($"Type {typeCode}");
        if (floor.Length > 0) parts.Add(floor);
        // "0.#" prints at most one decimal place, so 112.25 m² shows as 112.3 m².
        if (area.HasValue) parts.Add($"{area:0.#} m² BUA");
        if (garden.HasValue) parts.Add($"Garden {garden:0.#} m²");
        if (roof.HasValue) parts.Add($"Roof {roof:0.#} m²");
        if (bedrooms.HasValue) parts.Add($"{bedrooms} SZ");
        if (bathrooms.HasValue) parts.Add($"{bathrooms} Bad");
        if (price.HasValue) parts.Add($"ca. {price.Value:N0} EGP");
        // This part is printed when either value is known, so a missing one leaves an empty slot,
        // as in " % / 7 Jahre".
        if (downPercent.HasValue || years.HasValue) parts.Add($"{downPercent:0.#} % / {years} Jahre");
        if (installmentAmount.HasValue)
        {
            var interval = installmentIntervalMonths switch
            {
                1 => "monatlich",
                3 => "vierteljährlich",
                null => "Rate",
                _ => $"alle {installmentIntervalMonths} Monate"
            };
            parts.Add($"{interval}: {installmentAmount.Value:N0} EGP");
        }

        if (maintenancePercent.HasValue) parts.Add($"Instandhaltung {maintenancePercent:0.#} %");
        // The "N0" amounts above follow the current culture's digit grouping, while the parts
        // themselves are joined with a middle dot.
        return string.Join(" · ", parts);
    }

    private static bool Contains(string text, string value) => text.Contains(value, StringComparison.OrdinalIgnoreCase);

    private static string Group(string text, string pattern)
    {
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        // Because the match ignores case, "type b" also matches, and its value is uppercased to
        // "B".
        return match.Success ? match.Groups["value"].Value.ToUpperInvariant() : string.Empty;
    }

    private static decimal? NumberAfter(string text, string pattern)
    {
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        return match.Success ? ParseDecimal(match.Groups["value"].Value) : null;
    }

    private static int? IntegerAfter(string text, string pattern)
    {
        var value = NumberAfter(text, pattern);
        // The cast truncates any fraction, though the only caller's pattern captures whole digits
        // only.
        return value.HasValue ? (int)value.Value : null;
    }

    private static decimal? DecimalBefore(string text, string pattern)
    {
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        // A decimal comma is turned into a point first, so "7,5 %" parses as 7.5 and not as 75
        // once ParseDecimal strips commas.
        return match.Success ? ParseDecimal(match.Groups["value"].Value.Replace(",", ".")) : null;
    }

    /// <summary>
    /// Commas are removed as thousands separators and the Arabic decimal separator becomes a point
    /// before an invariant-culture parse; unparsable text yields 0, which Amounts then filters out.
    /// </summary>
    private static decimal ParseDecimal(string value) => decimal.TryParse(value.Replace(",", string.Empty).Replace("٫", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var result)
        ? result
        : 0m;
}
