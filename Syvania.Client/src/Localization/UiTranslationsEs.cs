using System.Collections.Generic;

namespace Syvania.Client.Localization;

public static partial class UiTranslator
{
    /// <summary>
    /// German source text to a Spanish override. Empty for now, so Spanish falls back to English.
    /// Spanish overrides are checked before the main table.
    /// </summary>
    private static class UiTranslationsEs
    {
        public static readonly IReadOnlyDictionary<string, string> Rows = new Dictionary<string, string>();
    }
}
