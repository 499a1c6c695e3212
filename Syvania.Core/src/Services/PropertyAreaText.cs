/*
 * Builds the display text for a property's living and gross areas, and assembles the combined area
 * help. Summary formats both values with the caller's culture. Help joins this file's area
 * guidance with the price-per-area and editor help texts in a fixed order.
 */
using System.Globalization;

namespace Syvania.Core.Services;

public static class PropertyAreaText
{
    public static string Summary(
        decimal living,
        decimal? gross,
        string language,
        CultureInfo? culture = null)
    {
        // A null culture falls back to the thread's current culture, which sets the decimal
        // separator: 85.5 prints as "85,5" under German.
        culture ??= CultureInfo.CurrentCulture;
        var parts = new System.Collections.Generic.List<string>();
        // Zero or negative living area is left out. "0.##" keeps at most two decimals and drops
        // trailing zeros, so 85.50 becomes "85.5".
        if (living > 0) parts.Add(living.ToString("0.##", culture) + " m²");
        // Gross area appears only when it is present and positive, with a localized label and no
        // unit. For example, living 85.5 and gross 110 give "85.5 m² · <label>: 110".
        if (gross is > 0) parts.Add(
            PrivateInventoryFieldText.Get("GrossAreaSquareMeters", language) +
            ": " + gross.Value.ToString("0.##", culture));
        // When neither area is shown, the result is a dash rather than an empty string.
        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }

    /// <summary>
    /// The sections are separated by blank lines, in the order area, price per area, editor help.
    /// </summary>
    public static string Help(string language) =>
        AreaHelp(language) + "\n\n" + PropertyPricePerArea.Help(language) +
        "\n\n" + PropertyEditorText.Get("help", language);

    private static string AreaHelp(string language) => language switch
    {
        "de" => "Wohnfläche und Bruttofläche sind getrennte Angaben in m². Unbekannte Werte leer lassen; mindestens eine positive Fläche ist erforderlich. Bruttofläche wird nie automatisch in Wohnfläche umgerechnet. Flächenfilter beziehen sich weiterhin auf die Wohnfläche. Windows kann beide Angaben bearbeiten; Android zeigt sie in den Immobiliendetails. Der private Firmenabgleich bleibt Windows vorbehalten. Vor Bearbeitung von Bruttoflächen die beteiligten PCs aktualisieren.",
        "es" => "La superficie habitable y la bruta son campos separados en m². Deja vacíos los valores desconocidos; se requiere al menos una superficie positiva. No se convierte automáticamente. Los filtros usan la superficie habitable. Windows permite editar ambas; Android las muestra en los detalles. El inventario privado solo se sincroniza en Windows. Actualiza los PCs antes de editar superficies brutas.",
        "ru" => "Жилая и общая площадь — отдельные поля в м². Неизвестное оставляйте пустым; нужна хотя бы одна положительная площадь. Автопересчёта нет. Фильтры используют жилую площадь. Windows редактирует оба поля, Android показывает их в карточке. Частный каталог синхронизируется только в Windows. Обновите ПК перед редактированием общей площади.",
        "ar" or "ar-EG" => "مساحة السكن والمساحة الإجمالية خانتين منفصلتين بالمتر المربع. سيب القيمة المجهولة فاضية؛ لازم مساحة واحدة على الأقل أكبر من صفر. مفيش تحويل تلقائي من الإجمالية لمساحة السكن. فلاتر المساحة بتستخدم مساحة السكن. ويندوز بيعدّل الاتنين وأندرويد بيعرضهم في تفاصيل العقار. مزامنة مخزون الشركة الخاص لويندوز بس. حدّث أجهزة الكمبيوتر قبل تعديل المساحة الإجمالية.",
        _ => "Living and gross area are separate values in m². Leave unknown values blank; at least one positive area is required. Gross area is never automatically converted to living area. Area filters still use living area. Windows edits both values; Android displays them in property details. Private company sync remains Windows-only. Update participating PCs before editing gross areas."
    };
}
