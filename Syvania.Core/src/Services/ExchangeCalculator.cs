/*
 * Converts amounts among EUR, EGP, USD and GBP using EGP as the pivot currency. SavedOnlineRates
 * reduces stored rows to the newest Frankfurter-sourced EGP quote per currency, TryRate derives a
 * cross rate from two such quotes, and TryConvert applies it. TryRate, TryConvert and TryInverse
 * report decimal overflow as false instead of throwing.
 */
using Syvania.Core.Entities;
using System.Globalization;

namespace Syvania.Core.Services;

public sealed record ExchangeReferenceRate(string Currency, decimal EgpPerUnit, DateTime RetrievedAtUtc, DateOnly? RateDate);

public static class ExchangeCalculator
{
    public static readonly string[] Currencies = ["EUR", "EGP", "USD", "GBP"];
    public static CultureInfo Culture(string language) => CultureInfo.GetCultureInfo(language switch { "de" => "de-DE", "es" => "es-ES", "ru" => "ru-RU", "ar" or "ar-EG" => "ar-EG", _ => "en-GB" });
    /// <summary>
    /// Arabic-Indic (U+0660–0669) and Extended Arabic-Indic (U+06F0–06F9) digits are mapped to
    /// ASCII first. Thousands separators and exponents are rejected, and negatives parse but return
    /// false, leaving the negative number in value.
    /// </summary>
    public static bool TryParse(string text, CultureInfo culture, out decimal value)
        => decimal.TryParse(
            string.Concat(text.Trim().Select(c =>
                c is >= '\u0660' and <= '\u0669' ? (char)('0' + c - '\u0660')
                : c is >= '\u06F0' and <= '\u06F9' ? (char)('0' + c - '\u06F0')
                : c)),
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            culture, out value) && value >= 0;
    /// <summary>
    /// A row qualifies only if it quotes a listed non-EGP currency against EGP with a positive rate
    /// and a set retrieval time. RateDate is left null.
    /// </summary>
    public static IReadOnlyList<ExchangeReferenceRate> SavedOnlineRates(IEnumerable<CurrencyExchangeRate> rows)
        => rows.Where(r => r.BaseCurrencyCode == "EGP" && r.QuoteCurrencyCode != "EGP" && Currencies.Contains(r.QuoteCurrencyCode)
            && r.BaseUnitsPerQuoteUnit > 0 && r.Source.StartsWith("Frankfurter", StringComparison.Ordinal) && r.RetrievedAtUtc != default)
            .GroupBy(r => r.QuoteCurrencyCode).Select(g => g.OrderByDescending(r => r.RetrievedAtUtc).First())
            .Select(r => new ExchangeReferenceRate(r.QuoteCurrencyCode, r.BaseUnitsPerQuoteUnit, r.RetrievedAtUtc, null)).ToArray();
    /// <summary>
    /// Example: EUR at 50 EGP and USD at 47 EGP give a EUR→USD rate of 50/47 ≈ 1.0638. Unlisted
    /// codes (matched case-sensitively) or a missing quote return false with rate 0.
    /// </summary>
    public static bool TryRate(string source, string target, IReadOnlyList<ExchangeReferenceRate> rates, out decimal rate)
    {
        rate = 0;
        if (!Currencies.Contains(source) || !Currencies.Contains(target)) return false;
        if (source == target) { rate = 1; return true; }
        decimal sourceEgp = source == "EGP" ? 1 : rates.FirstOrDefault(r => r.Currency == source)?.EgpPerUnit ?? 0;
        decimal targetEgp = target == "EGP" ? 1 : rates.FirstOrDefault(r => r.Currency == target)?.EgpPerUnit ?? 0;
        if (sourceEgp <= 0 || targetEgp <= 0) return false;
        // A quotient too small for decimal rounds to zero, so the positivity check rejects it.
        try { rate = sourceEgp / targetEgp; return rate > 0; }
        catch (OverflowException) { return false; }
    }
    public static bool TryConvert(decimal amount, decimal rate, out decimal result)
    {
        result = 0;
        if (amount < 0 || rate <= 0) return false;
        // Rounds to two decimals with halves away from zero, so 10.005 becomes 10.01.
        try { result = decimal.Round(amount * rate, 2, MidpointRounding.AwayFromZero); return true; }
        catch (OverflowException) { return false; }
    }
    public static bool TryInverse(decimal rate, out decimal inverse)
    {
        inverse = 0;
        if (rate <= 0) return false;
        // A very large rate gives an inverse that rounds to zero, which returns false.
        try { inverse = 1m / rate; return inverse > 0; }
        catch (OverflowException) { return false; }
    }
}
