using Syvania.Client.Infrastructure;

namespace Syvania.Client.Localization;

/// <summary>The interface languages the client offers; any other code is shown in English.</summary>
public static class ClientLocalizationCatalog
{
    public static string Normalize(string? code) => UiLanguagePreferences.Known(code) ?? "en";
}
