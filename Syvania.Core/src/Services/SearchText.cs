/*
 * Decides whether a free-text query matches a record's text fields. Normalize folds case, accents,
 * several Arabic-script letter variants and non-ASCII decimal digits. Tokens splits the result
 * into word and number tokens. Match requires each query token to equal or prefix some field
 * token, or failing that to be within a small edit distance, and reports whether any fuzzy hit was
 * needed.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Syvania.Core.Services;

/// <summary>Normalized, tokenized text search with tolerant word matching.</summary>
public static class SearchText
{
    public static string Normalize(string? value)
    {
        var output = new StringBuilder();
        var lower = (value ?? "").ToLowerInvariant()
            .Replace("ß", "ss").Replace("²", "2")
            .Normalize(NormalizationForm.FormD);
        foreach (var raw in lower)
        {
            // FormD splits accented letters into a base letter plus combining marks, so skipping
            // NonSpacingMark turns "é" into "e"; the tatweel is dropped too.
            if (CharUnicodeInfo.GetUnicodeCategory(raw) == UnicodeCategory.NonSpacingMark || raw is 'ـ') continue;
            var digit = (int)char.GetNumericValue(raw);
            // GetNumericValue gives -1 for non-numeric characters; the range check maps single
            // decimal digits from any script, such as Arabic-Indic ٣, to ASCII.
            if (char.IsDigit(raw) && digit is >= 0 and <= 9) output.Append((char)('0' + digit));
            else output.Append(raw switch { 'ى' or 'ی' => 'ي', 'ک' => 'ك', 'ة' => 'ه', _ => raw });
        }
        return output.ToString();
    }

    /// <summary>
    /// Commas become dots so "2,5" and "2.5" give the same token.
    /// </summary>
    public static string[] Tokens(string? text) => Regex.Matches(Normalize(text), @"\p{L}[\p{L}\d]*|\d+(?:[.,]\d+)?\p{L}*")
        .Select(match => match.Value.Replace(',', '.')).ToArray();

    public static TextSearchMatch Match(string? query, params string?[] fields)
    {
        var terms = Tokens(query);
        // Empty, over-40-token or over-400-character queries never match.
        if (terms.Length == 0 || terms.Length > 40 || (query?.Length ?? 0) > 400) return new(false, false);
        var words = fields.SelectMany(Tokens).Distinct().ToArray();
        var fuzzy = false;
        foreach (var term in terms)
        {
            if (words.Any(word => ExactToken(term, word))) continue;
            if (words.Any(word => IsCloseWord(term, word))) { fuzzy = true; continue; }
            return new(false, false);
        }
        return new(true, fuzzy);
    }

    public static bool ExactToken(string query, string word)
    {
        if (query == word) return true;
        // Any digit forces numeric comparison, so "2.50" equals "2.5"; tokens with letters fail
        // both parses and match only when identical.
        if (query.Any(char.IsDigit) || word.Any(char.IsDigit))
            return decimal.TryParse(query, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var qNumber)
                && decimal.TryParse(word, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var wNumber)
                && qNumber == wNumber;
        return query.Length >= 3 && word.StartsWith(query, StringComparison.Ordinal);
    }

    public static bool IsCloseWord(string a, string b)
    {
        if (a == b) return true;
        if (a.Length < 5 || b.Length < 4 || a.Length > 64 || b.Length > 64 ||
            a.Any(c => !char.IsLetter(c)) || b.Any(c => !char.IsLetter(c))) return false;
        // One edit is allowed, or two once both words have at least nine letters.
        var max = Math.Min(a.Length, b.Length) >= 9 ? 2 : 1;
        if (Math.Abs(a.Length - b.Length) > max) return false;
        // Optimal string alignment distance over three rolling rows: older is row i-1, previous is
        // row i-2 for transpositions, current is the row being filled. After the rotation at loop
        // end the finished row sits in older, so the result is read there.
        Span<int> rows = stackalloc int[(b.Length + 1) * 3];
        var previous = rows[..(b.Length + 1)];
        var older = rows.Slice(b.Length + 1, b.Length + 1);
        var current = rows.Slice((b.Length + 1) * 2, b.Length + 1);
        for (var j = 0; j <= b.Length; j++) older[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                current[j] = Math.Min(older[j] + 1, Math.Min(current[j - 1] + 1,
                    older[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1)));
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    current[j] = Math.Min(current[j], previous[j - 2] + 1);
            }
            var recycled = previous; previous = older; older = current; current = recycled;
        }
        return older[b.Length] <= max;
    }
}
