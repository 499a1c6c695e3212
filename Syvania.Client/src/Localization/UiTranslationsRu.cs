using System.Collections.Generic;

namespace Syvania.Client.Localization;

public static partial class UiTranslator
{
    /// <summary>
    /// German source text to a Russian override. Empty for now, so Russian falls back to English.
    /// </summary>
    private static class UiTranslationsRu
    {
        public static readonly IReadOnlyDictionary<string, string> Rows = new Dictionary<string, string>();
    }
}
