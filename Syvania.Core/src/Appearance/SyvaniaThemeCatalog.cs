using System;
using System.Collections.Generic;
using System.Linq;

namespace Syvania.Core.Appearance;

public sealed record SyvaniaThemeDefinition(string Id, string DisplayName);

/// <summary>
/// Canonical Syvania themes. Complete palettes and typography are supplied by
/// each platform user-interface; the cloud preference persists only this
/// closed identifier and rejects arbitrary remote values.
/// </summary>
public static class SyvaniaThemeCatalog
{
    /// <summary>
    /// Used as the fallback by Resolve, so it must stay present in Themes.
    /// </summary>
    public const string DefaultThemeId = "SyvaniaClassic";

    public static IReadOnlyList<SyvaniaThemeDefinition> Themes { get; } =
    [
        new(DefaultThemeId, "Syvania Classic"),
        new("ExecutiveMidnight", "Executive Midnight"),
        new("PearlAndSand", "Pearl & Sand"),
        new("NordicSlate", "Nordic Slate"),
        new("MediterraneanAzure", "Mediterranean Azure"),
        new("EmeraldLedger", "Emerald Ledger"),
        new("GraphiteMonochrome", "Graphite Monochrome"),
        new("DesertGold", "Desert Gold"),
        new("GlassHorizon", "Glass Horizon"),
        new("NeonMirage", "Neon Mirage"),
    ];

    /// <summary>A built-in theme or an official company design id.</summary>
    public static bool IsKnown(string? themeId) =>
        !string.IsNullOrWhiteSpace(themeId) &&
        (Themes.Any(theme => string.Equals(theme.Id, themeId, StringComparison.OrdinalIgnoreCase)) ||
         CompanyDesignCatalog.Find(themeId) is not null);

    /// <summary>
    /// Resolve a stale, altered, or renamed theme to a valid palette before
    /// rendering. Preferences are personal; companies may add branding, but
    /// complete visual identities remain the closed Syvania catalog.
    /// </summary>
    public static string Resolve(string? themeId) =>
        Themes.FirstOrDefault(theme => string.Equals(theme.Id, themeId, StringComparison.OrdinalIgnoreCase))?.Id
        ?? CompanyDesignCatalog.Find(themeId ?? "")?.Id
        ?? DefaultThemeId;

    /// <summary>The company's server-selected, policy-authorized theme wins;
    /// otherwise the employee's personal choice applies, with the complete
    /// Syvania Classic palette as the safe fallback. A malformed or unknown
    /// company value also falls back instead of granting arbitrary theme names.</summary>
    public static string ResolveEffective(string? preferredThemeId, string? companyThemeId) =>
        IsKnown(companyThemeId) ? Resolve(companyThemeId) : Resolve(preferredThemeId);
}
