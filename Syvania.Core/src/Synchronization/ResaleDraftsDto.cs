/*
 * Checks whether a resale draft change may be accepted, returning false at the first failed rule
 * rather than reporting which rule failed. Identifiers, revision and source key are checked first,
 * then each text field of the draft data, its numeric ranges, decimal precision and currency code.
 * Last comes a size cap on the data's JSON form.
 */
using System.Text.Json;

namespace Syvania.Core.Synchronization;

public static class ResaleDraftRules
{
    public const int MaximumRequestBytes = 65_536;

    public static bool Valid(ResaleDraftChange? c)
    {
        const int maximumCommissionPercent = 100;
        // The source key must be 1–160 characters drawn only from ASCII letters, digits, '-', '.'
        // and '_'; "lot_12.a" passes, while "lot 12" fails on the space.
        if (
            c is null
            || c.Id == Guid.Empty
            || c.CompanyId == Guid.Empty
            || c.Revision < 0
            || c.SourceKey is null
            || c.SourceKey.Length is < 1 or > 160
            || c.SourceKey.Any(x =>
                !char.IsAsciiLetterOrDigit(x) && x is not '-' and not '.' and not '_'
            )
            || c.Data is not { } d
        )
            return false;
        // Null is rejected here, so every field checked with Text must be present, though only
        // Title must also be non-blank.
        static bool Text(string? s, int max) =>
            s is not null && s.Length <= max && !s.Contains('\0', StringComparison.Ordinal);
        // A null amount passes; otherwise it must be positive, within max and have at most two
        // decimals: 12.345 rounds to 12.35, which differs, so it fails.
        static bool Amount(decimal? v, decimal max) =>
            v is null || v > 0 && v <= max && Math.Round(v.Value, 2) == v;
        var ok =
            !string.IsNullOrWhiteSpace(d.Title)
            && Text(d.Title, 250)
            && Text(d.Location, 500)
            && Text(d.SellerName, 200)
            && Text(d.SellerContact, 500)
            && Text(d.SourceDescription, 500)
            && Text(d.SourceText, 8_000)
            && Text(d.Notes, 4_000)
            && Enum.IsDefined(d.AreaBasis)
            && (d.ReportedAreaSquareMeters.HasValue || d.AreaBasis == ResaleAreaBasis.Unspecified)
            && Amount(d.ReportedAreaSquareMeters, 1_000_000)
            && Amount(d.AskingPrice, 9_999_999_999.99m);
        ok =
            ok
            && d.CurrencyCode
                is "EGP"
                    or "EUR"
                    or "GBP"
                    or "USD"
                    or "CHF"
                    or "AED"
                    or "SAR"
            && (
                d.CommissionPercent is null
                || (
                    d.CommissionPercent >= 0
                    && d.CommissionPercent <= maximumCommissionPercent
                    && Math.Round(d.CommissionPercent.Value, 2) == d.CommissionPercent
                )
            )
            && (d.Bedrooms is null or (>= 0 and <= 100))
            && (d.Bathrooms is null or (>= 0 and <= 100))
            && (d.Floor is null or (>= -10 and <= 300));
        // The limit is on the length of the JSON string in characters, not on its size in bytes.
        return ok && JsonSerializer.Serialize(d).Length <= 24_000;
    }
}

public sealed record ResaleDraftPage(
    IReadOnlyList<ResaleDraftSnapshot> Items,
    int? NextOffset,
    bool CanEdit
);
