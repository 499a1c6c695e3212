using System.Globalization;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Reads a typed amount. The culture without group separators is tried first, then the invariant
/// culture, so "1.5" is still 1.5 where the comma is the decimal separator; values with the
/// culture's group separators are accepted last.
/// </summary>
internal static class DecimalInput
{
    public static bool TryParse(string? text, CultureInfo culture, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, culture, out value)
        || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value)
        || decimal.TryParse(text, NumberStyles.Number, culture, out value);
}
