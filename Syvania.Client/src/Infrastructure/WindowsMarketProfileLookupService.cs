namespace Syvania.Client.Infrastructure;

/// <summary>
/// Market defaults for the Windows client. The Egyptian pound is the home currency of the platform,
/// matching the "EGP" defaults on units, projects and resale offers.
/// </summary>
public static class WindowsMarketProfileLookupService
{
    public const string DefaultCurrencyCode = "EGP";

    /// <summary>
    /// Trims and upper-cases a currency code. Anything that is not three ASCII letters falls back to
    /// EGP, so a label never shows an empty or malformed code.
    /// </summary>
    public static string NormalizeCode(string? code)
    {
        var normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
        return normalized.Length == 3 && normalized.All(character => character is >= 'A' and <= 'Z')
            ? normalized
            : DefaultCurrencyCode;
    }
}
