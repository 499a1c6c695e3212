using System.Collections.Generic;

namespace Syvania.Client.Localization;

public static partial class UiTranslator
{
    /// <summary>
    /// German source text to a Arabic override. Empty for now, so Arabic falls back to English.
    /// </summary>
    private static class UiTranslationsAr
    {
        public static readonly IReadOnlyDictionary<string, string> Rows = new Dictionary<string, string>();
    }
}
