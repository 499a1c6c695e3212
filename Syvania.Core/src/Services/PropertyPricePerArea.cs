/*
 * Derives display-only price-per-square-metre figures and their localized label and help text.
 * Calculate is the single rate rule. Summary calls it once for living area and once for gross
 * area, and formats each non-null result with the culture's N2 pattern. Label and Help supply
 * matching text chosen by language code.
 */
using System.Globalization;

namespace Syvania.Core.Services;

/// <summary>Shared display-only area valuation. It never changes the stored total or buyer totals.</summary>
public static class PropertyPricePerArea
{
    /// <summary>
    /// Yields null unless both price and area are positive, so a zero, negative or missing area
    /// never causes a division. The rate is rounded to two places with midpoints away from zero:
    /// 1,000,000 / 120 gives 8333.33, and 1 / 8 = 0.125 gives 0.13.
    /// </summary>
    public static decimal? Calculate(decimal price, decimal? area) =>
        price > 0 && area is > 0 ? decimal.Round(price / area.Value, 2, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// Language codes match exactly and case-sensitively, so "ar-EG" shares the Arabic text and any
    /// unlisted code gets English.
    /// </summary>
    public static string Label(string language, bool customer = false) => language switch
    {
        "de" => customer ? "Kundenpreis / m²" : "Preis / m²",
        "ar" or "ar-EG" => customer ? "سعر العميل / م²" : "السعر / م²",
        "es" => customer ? "Precio cliente / m²" : "Precio / m²",
        "ru" => customer ? "Цена клиента / м²" : "Цена / м²",
        _ => customer ? "Customer price / m²" : "Price / m²",
    };

    public static string Summary(decimal price, decimal living, decimal? gross, string currency, string language, CultureInfo? culture = null)
    {
        // With no culture given, the thread's current culture decides the group and decimal
        // separators in the N2 output.
        culture ??= CultureInfo.CurrentCulture;
        // A blank currency short-circuits before any rate is computed, so no unit-less figure is
        // shown.
        if (string.IsNullOrWhiteSpace(currency)) return "—";
        // The living rate is always listed before the gross rate, one per line; "—" is returned
        // when neither area gives a rate. Example: price 500000, living 100, gross 125, currency
        // EUR, en-US gives "5,000.00 EUR/m² · living area" and "4,000.00 EUR/m² · gross area".
        var values = new List<string>();
        var livingRate = Calculate(price, living);
        if (livingRate is not null) values.Add(livingRate.Value.ToString("N2", culture) + " " + currency + "/m² · " + (language == "de" ? "Wohnfläche" : language is "ar" or "ar-EG" ? "مساحة السكن" : language == "es" ? "superficie habitable" : language == "ru" ? "жилая площадь" : "living area"));
        var grossRate = Calculate(price, gross);
        if (grossRate is not null) values.Add(grossRate.Value.ToString("N2", culture) + " " + currency + "/m² · " + (language == "de" ? "Bruttofläche" : language is "ar" or "ar-EG" ? "المساحة الإجمالية" : language == "es" ? "superficie bruta" : language == "ru" ? "общая площадь" : "gross area"));
        return values.Count == 0 ? "—" : string.Join("\n", values);
    }

    /// <summary>
    /// Only German and Arabic have their own cases, so "es" and "ru" receive the English text here,
    /// unlike in Label.
    /// </summary>
    public static string Help(string language) => language switch
    {
        "de" => "Preis/m² = angezeigter Gesamtpreis geteilt durch die ausdrücklich genannte Wohn- oder Bruttofläche. Sind beide Flächen bekannt, erscheinen beide Werte getrennt. Ohne gültigen Preis oder Fläche erscheint —. Die Immobilienliste verwendet den angezeigten Kundenpreis in dessen Währung, die Bearbeitung den dort eingegebenen Preis. Die Anzeige wird bei Preis-, Flächen- oder Währungsänderung neu berechnet; sie ändert den Gesamtpreis nicht. Barzahlungsrabatt und zusätzliche Gebühren werden nicht automatisch abgezogen oder addiert. Quellenwerte bleiben in den Notizen und Originalunterlagen nachvollziehbar.",
        "ar" or "ar-EG" => "السعر للمتر المربع هو السعر الإجمالي المعروض مقسوم على مساحة السكن أو المساحة الإجمالية المذكورة بوضوح. لو الاتنين معروفين، كل قيمة بتظهر لوحدها. من غير سعر ومساحة صحيحين بيظهر —. قائمة العقارات بتستخدم سعر العميل والعملة المعروضين، وشاشة التعديل بتستخدم السعر المُدخل. القيمة بتتحدث مع تغيير السعر أو المساحة أو العملة، من غير تغيير السعر الإجمالي. خصم الكاش والرسوم الإضافية مش بيتحسبوا تلقائياً. قيم المصدر محفوظة في الملاحظات والمستندات الأصلية.",
        _ => "Price/m² is the displayed total divided by the explicitly labelled living or gross area. If both areas are known, both rates appear separately. Missing or invalid price/area shows —. The property list uses the displayed customer price and currency; the editor uses its entered price. Values recalculate when price, area or currency changes without changing the total. Cash discounts and additional fees are not automatically applied. Source rates remain traceable in notes and original documents.",
    };
}
