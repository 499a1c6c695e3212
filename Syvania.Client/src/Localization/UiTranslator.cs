/*
 * Translates the UI strings of a WPF window into the current language and sets its reading
 * direction. Text looks a source string up in a main translation table plus per-language override
 * tables and falls back to English or the source itself. Apply then walks the window's logical and
 * visual trees, replacing string titles, headers, contents, column headers and tooltips in place.
 * Combo box text is left untouched.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syvania.Client.Localization;

public static partial class UiTranslator
{
    private static readonly IReadOnlyDictionary<string, Translation> Translations = UiTranslations.Rows;
    private static readonly IReadOnlyDictionary<string, string> RussianOverrides = UiTranslationsRu.Rows;
    private static readonly IReadOnlyDictionary<string, string> ArabicOverrides = UiTranslationsAr.Rows;
    private static readonly IReadOnlyDictionary<string, string> SpanishOverrides = UiTranslationsEs.Rows;

    /// <summary>
    /// Maps the current language code to a formatting culture, so "ar-EG" keeps Egypt while plain
    /// "ar" becomes ar-SA, and any unlisted code gets en-US.
    /// </summary>
    public static System.Globalization.CultureInfo Culture => MainWindow.CurrentLanguageCode switch
    {
        "de" => System.Globalization.CultureInfo.GetCultureInfo("de-DE"),
        "es" => System.Globalization.CultureInfo.GetCultureInfo("es-ES"),
        "ru" => System.Globalization.CultureInfo.GetCultureInfo("ru-RU"),
        "ar-EG" => System.Globalization.CultureInfo.GetCultureInfo("ar-EG"),
        "ar" => System.Globalization.CultureInfo.GetCultureInfo("ar-SA"),
        _ => System.Globalization.CultureInfo.GetCultureInfo("en-US")
    };

    public static string Text(string? source)
    {
        return Text(source, MainWindow.CurrentLanguageCode);
    }

    /// <summary>
    /// Blank input and the "de" code return the source as it stands. A source missing from the main
    /// table is also returned unchanged, so unknown strings stay readable rather than becoming
    /// empty.
    /// </summary>
    public static string Text(string? source, string languageCode)
    {
        if (string.IsNullOrWhiteSpace(source) || languageCode == "de")
        {
            return ApplyBrand(source);
        }

        // Spanish overrides are checked before the main table, so a Spanish entry works even for a
        // string with no Translation row.
        if (languageCode == "es" && SpanishOverrides.TryGetValue(source, out var spanish))
        {
            return ApplyBrand(spanish);
        }

        if (!Translations.TryGetValue(source, out var translation))
        {
            return ApplyBrand(source);
        }

        // Each language prefers its own column, then its override table, then English. For
        // example, "ru" with a null Russian value and no override yields translation.English.
        // Unlisted codes always get English.
        var text = languageCode switch
        {
            "ru" => translation.Russian
                ?? RussianOverrides.GetValueOrDefault(source)
                ?? translation.English,
            "ar" or "ar-EG" => translation.Arabic
                ?? ArabicOverrides.GetValueOrDefault(source)
                ?? translation.English,
            "es" => SpanishOverrides.GetValueOrDefault(source) ?? translation.English,
            _ => translation.English
        };

        return ApplyBrand(text);
    }

    /// <summary>
    /// Passes the text through unchanged, so a null source comes back as null.
    /// </summary>
    private static string ApplyBrand(string? text)
    {
        return text!;
    }

    public static void Apply(Window window)
    {
        window.Title = Text(window.Title);
        window.FlowDirection = MainWindow.CurrentLanguageCode is "ar" or "ar-EG"
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        // A fresh visited set per call keeps one window's walk from being skipped by an earlier
        // one.
        TranslateTree(window, []);
    }

    private static void TranslateTree(DependencyObject element, HashSet<DependencyObject> visited)
    {
        // Logical and visual trees overlap, so the same element is often reached twice; without
        // this check its already translated string would be looked up again.
        if (!visited.Add(element))
        {
            return;
        }

        switch (element)
        {
            case TextBlock textBlock when !IsInsideComboBox(textBlock):
                textBlock.Text = Text(textBlock.Text);
                break;
            // HeaderedContentControl derives from ContentControl, so it must come first. When its
            // header is not a string this case fails and the ContentControl case still translates
            // its content.
            case HeaderedContentControl headered when headered.Header is string header:
                headered.Header = Text(header);
                if (headered.Content is string headeredContent)
                {
                    headered.Content = Text(headeredContent);
                }

                break;
            case HeaderedItemsControl headered when headered.Header is string header:
                headered.Header = Text(header);
                break;
            case ContentControl control when control.Content is string content:
                control.Content = Text(content);
                break;
        }

        if (element is DataGrid dataGrid)
        {
            foreach (DataGridColumn column in dataGrid.Columns)
            {
                if (column.Header is string header)
                {
                    column.Header = Text(header);
                }
            }
        }

        if (element is FrameworkElement frameworkElement && frameworkElement.ToolTip is string toolTip)
        {
            frameworkElement.ToolTip = Text(toolTip);
        }

        foreach (var childObject in LogicalTreeHelper.GetChildren(element))
        {
            if (childObject is DependencyObject child)
            {
                TranslateTree(child, visited);
            }
        }

        // VisualTreeHelper accepts only Visual or Visual3D, so content elements such as Run stop
        // after their logical children.
        if (element is not Visual and not System.Windows.Media.Media3D.Visual3D)
        {
            return;
        }

        var visualChildren = VisualTreeHelper.GetChildrenCount(element);
        for (var i = 0; i < visualChildren; i++)
        {
            TranslateTree(VisualTreeHelper.GetChild(element, i), visited);
        }
    }

    /// <summary>
    /// Climbs parents until it reaches a ComboBox or ComboBoxItem, so text generated inside a combo
    /// box's template is found too.
    /// </summary>
    private static bool IsInsideComboBox(DependencyObject element)
    {
        var parent = element;
        while (parent is not null)
        {
            if (parent is ComboBox or ComboBoxItem)
            {
                return true;
            }

            parent = GetParent(parent);
        }

        return false;
    }

    /// <summary>
    /// Prefers the visual parent, then the logical parent, then the templated parent. This lets
    /// template parts still reach their owning control.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject element)
    {
        if (element is Visual or System.Windows.Media.Media3D.Visual3D)
        {
            var visualParent = VisualTreeHelper.GetParent(element);
            if (visualParent is not null)
            {
                return visualParent;
            }
        }

        switch (element)
        {
            case FrameworkElement frameworkElement:
                return frameworkElement.Parent ?? frameworkElement.TemplatedParent;
            case FrameworkContentElement frameworkContentElement:
                return frameworkContentElement.Parent;
            default:
                return LogicalTreeHelper.GetParent(element);
        }
    }
}
