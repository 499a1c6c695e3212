/*
 * Derives a unit-group prefix from media paths under a layout folder, then uses it to match unit
 * numbers or to show a wildcard label. GetPrefix does all the parsing, and MatchesUnit and
 * DisplayText only read its result, treating an empty string as no match.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Picks unit-group style media from the Layout realm only: files named
/// <c>prefix(n)</c> with an alphabetical prefix, e.g. <c>Villa(1).pdf</c>, <c>VVL(10).pdf</c>.
/// </summary>
internal static class UnitGroupMediaMatcher
{
    /// <summary>
    /// The prefix must be letters only, followed by any count of digits in parentheses, with
    /// whitespace allowed around each part; "Villa 2" or "A1(3)" fail.
    /// </summary>
    private static readonly Regex LayoutFilePattern = new(
        @"^\s*(?<prefix>[A-Z]+)\s*\(\s*\d+\s*\)\s*$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string GetPrefix(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return string.Empty;
        }

        var normalized = relativePath.Replace('\\', '/');
        // After backslashes become slashes, "Docs\Layout\VVL(10).pdf" qualifies, but
        // "mylayout/VVL(10).pdf" does not.
        if (!normalized.StartsWith("layout/", StringComparison.OrdinalIgnoreCase)
            && !normalized.Contains("/layout/", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var fileName = Path.GetFileNameWithoutExtension(normalized);
        var match = LayoutFilePattern.Match(fileName);
        if (!match.Success)
        {
            return string.Empty;
        }

        // Upper-cased, so "villa(1)" gives "VILLA".
        return match.Groups["prefix"].Value.ToUpperInvariant();
    }

    public static bool MatchesUnit(string? relativePath, string? unitNumber)
    {
        var prefix = GetPrefix(relativePath);
        // This is a case-insensitive prefix test on the trimmed unit number: the prefix "VVL"
        // matches " vvl-12" and also any other unit starting with those letters, such as "VVLX1".
        return prefix.Length > 0
            && !string.IsNullOrWhiteSpace(unitNumber)
            && unitNumber.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    public static string DisplayText(string? relativePath)
    {
        var prefix = GetPrefix(relativePath);
        // For example, "Layout/VVL(10).pdf" shows "VVL*", and a path that does not match gives an
        // empty string.
        return prefix.Length > 0 ? prefix + "*" : string.Empty;
    }
}
