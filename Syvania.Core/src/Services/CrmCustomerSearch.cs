/*
 * Filters CRM customers by a free-text query. Every whitespace-separated term must appear in one
 * of six normalized profile fields; a phone-like term may instead match on digits inside the phone
 * number. A null or blank query matches every customer.
 */
using System.Globalization;
using System.Text;

using Syvania.Core.Entities;

namespace Syvania.Core.Services;

/// <summary>Local, predictable search used by the table CRM. It intentionally promises no fuzzy ranking.</summary>
public static class CrmCustomerSearch
{
    public static bool Matches(CustomerProfile customer, string? query)
    {
        // Normalize applies compatibility folding (FormKC), upper-cases and collapses whitespace
        // runs into single spaces, so fields and terms compare on equal footing.
        var terms = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0)
        {
            return true;
        }
        var fields = new[]
        {
            customer.FullName, customer.Email, customer.Phone, customer.CurrentAddress,
            customer.PreferredLocation, customer.Notes
        }.Select(Normalize).ToArray();
        var phoneDigits = Digits(customer.Phone);
        return terms.All(term =>
        {
            if (fields.Any(value => value.Contains(term, StringComparison.Ordinal)))
            {
                return true;
            }
            // Only terms made of digits and + ( ) - . / get the digit fallback. For example,
            // "030-123" becomes "030123" and is searched inside the phone digits. Fewer than three
            // digits never match this way.
            if (!term.All(character => char.IsDigit(character) || "+()-./".Contains(character)))
            {
                return false;
            }
            var digits = Digits(term);
            return digits.Length >= 3 && phoneDigits.Contains(digits, StringComparison.Ordinal);
        });
    }

    private static string Normalize(string? value) =>
        string.Join(" ", (value ?? "").Normalize(NormalizationForm.FormKC).ToUpperInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// GetNumericValue turns any Unicode decimal digit, such as Arabic-Indic digits, into its ASCII
    /// form, so differently written numbers compare equal.
    /// </summary>
    private static string Digits(string value) =>
        string.Concat(value.Where(char.IsDigit).Select(character =>
            char.GetNumericValue(character).ToString(CultureInfo.InvariantCulture)));
}
