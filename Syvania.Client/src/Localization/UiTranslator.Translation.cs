/*
 * Declares a private record holding English text with optional Russian and Arabic variants.
 */
namespace Syvania.Client.Localization;

public static partial class UiTranslator
{
    private sealed record Translation(string English, string? Russian = null, string? Arabic = null);
}
