/*
 * Holds the fixed list of selectable themes and resolves theme ids against it without regard to
 * case. Each entry pairs an id with a resource key, a relative XAML dictionary path and three
 * preview color strings. TryGetTheme looks up one entry, and ResolveThemeIdOrDefault turns any
 * blank or unknown id into the default, so callers always get an id that exists in the list.
 */
namespace Syvania.Client.Infrastructure;

/// <summary>
/// ResourceDictionaryPath is relative to this assembly, and ThemeManager turns it into a pack URI.
/// The three preview values are color strings kept as text and are not parsed here.
/// </summary>
public sealed record SyvaniaThemeDefinition(
    string Id,
    string DisplayNameResourceKey,
    string ResourceDictionaryPath,
    string PreviewColor,
    string PreviewSecondaryColor,
    string PreviewAccentColor);

public static class SyvaniaThemeCatalog
{
    public static string DefaultThemeId => "SyvaniaClassic";

    /// <summary>
    /// Order matters: index 0 is the fallback that TryGetTheme returns on a miss, and its Id equals
    /// DefaultThemeId.
    /// </summary>
    public static IReadOnlyList<SyvaniaThemeDefinition> Themes { get; } =
    [
        new("SyvaniaClassic", "Theme.SyvaniaClassic", "Themes/Theme.SyvaniaClassic.xaml", "#F4EFE7", "#FFFDF9", "#082D50"),
        new("ExecutiveMidnight", "Theme.ExecutiveMidnight", "Themes/Theme.ExecutiveMidnight.xaml", "#0A1228", "#101B34", "#B97A43"),
        new("PearlAndSand", "Theme.PearlAndSand", "Themes/Theme.PearlAndSand.xaml", "#F7F1E4", "#FFFDF3", "#2A65A6"),
        new("NordicSlate", "Theme.NordicSlate", "Themes/Theme.NordicSlate.xaml", "#EDF2F7", "#FFFFFF", "#2D67A6"),
        new("MediterraneanAzure", "Theme.MediterraneanAzure", "Themes/Theme.MediterraneanAzure.xaml", "#EAF3FA", "#F4FBFF", "#1D6DA7"),
        new("EmeraldLedger", "Theme.EmeraldLedger", "Themes/Theme.EmeraldLedger.xaml", "#F2F8F2", "#F7FDF7", "#0E6B54"),
        new("GraphiteMonochrome", "Theme.GraphiteMonochrome", "Themes/Theme.GraphiteMonochrome.xaml", "#F3F4F6", "#FAFBFC", "#1F2937"),
        new("DesertGold", "Theme.DesertGold", "Themes/Theme.DesertGold.xaml", "#F5EAD8", "#FFF5E3", "#8A602C"),
        new("GlassHorizon", "Theme.GlassHorizon", "Themes/Theme.GlassHorizon.xaml", "#F2F6FF", "#FFFFFF", "#2F68B8"),
        new("NeonMirage", "Theme.NeonMirage", "Themes/Theme.NeonMirage.xaml", "#0A0F1F", "#101A2E", "#2B5CFF"),
        new("SelsavikSignature", "Selsavik Property · Trust First", "Themes/Theme.SelsavikSignature.xaml", "#FFF8EC", "#070604", "#C9A55B"),
        new("EltaFenSignature", "EltaFen · Signature", "Themes/Theme.EltaFenSignature.xaml", "#F8F5F0", "#14263D", "#D6AA63")
    ];

    /// <summary>
    /// This is a linear scan with OrdinalIgnoreCase, so "nordicslate" finds the NordicSlate entry
    /// and its own casing comes back in theme.Id. On a miss the out value is still set to the first
    /// entry rather than left empty.
    /// </summary>
    public static bool TryGetTheme(string themeId, out SyvaniaThemeDefinition theme)
    {
        foreach (var candidate in Themes)
        {
            if (string.Equals(candidate.Id, themeId, StringComparison.OrdinalIgnoreCase))
            {
                theme = candidate;
                return true;
            }
        }

        theme = Themes[0];
        return false;
    }

    /// <summary>
    /// For example, null, "  " or "Unknown" give "SyvaniaClassic", while "emeraldledger" gives
    /// "EmeraldLedger", so the result always has catalog casing.
    /// </summary>
    public static string ResolveThemeIdOrDefault(string? themeId)
    {
        return !string.IsNullOrWhiteSpace(themeId) && TryGetTheme(themeId, out var theme)
            ? theme.Id
            : DefaultThemeId;
    }
}
