using System.Globalization;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// The interface language: the choice saved in ui-language.txt, else the system's language, else
/// English. Only en, de, es, ar-EG, ar and ru are returned.
/// </summary>
public static class UiLanguagePreferences
{
    private static readonly string[] Codes = ["en", "de", "es", "ar-EG", "ar", "ru"];

    public static string GetSystemDefault()
    {
        try
        {
            if (File.Exists(ApplicationPaths.LanguagePreferencePath)
                && Known(File.ReadAllText(ApplicationPaths.LanguagePreferencePath).Trim()) is { } saved)
                return saved;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        var culture = CultureInfo.CurrentUICulture;
        return Known(culture.Name) ?? Known(culture.TwoLetterISOLanguageName) ?? "en";
    }

    public static void Save(string code)
    {
        if (Known(code) is not { } known) return;
        Directory.CreateDirectory(Path.GetDirectoryName(ApplicationPaths.LanguagePreferencePath)!);
        File.WriteAllText(ApplicationPaths.LanguagePreferencePath, known);
    }

    internal static string? Known(string? code) =>
        Codes.FirstOrDefault(item => string.Equals(item, code, StringComparison.OrdinalIgnoreCase));
}
