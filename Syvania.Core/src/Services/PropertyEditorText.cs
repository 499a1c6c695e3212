/*
 * Holds the Windows property editor's messages and help text in five languages and resolves them
 * by key and language code. Get maps the code to an array slot and reads the table. When no entry
 * exists it returns the key itself, so a missing text appears as its raw key instead of failing.
 */
namespace Syvania.Core.Services;

public static class PropertyEditorText
{
    /// <summary>
    /// Unlike PrivateInventoryText.Get, there is no second table to fall back to: an unknown key
    /// such as "saveFailed" comes back unchanged.
    /// </summary>
    public static string Get(string key, string language)
    {
        // Slots are German 0, English 1, Spanish 2, Russian 3, Arabic 4. Only the exact codes
        // listed match, so "de-AT", "EN" or null all yield English.
        var index = language switch
        {
            "de" => 0,
            "es" => 2,
            "ru" => 3,
            "ar" or "ar-EG" => 4,
            _ => 1
        };
        // The returned text is not formatted. "rateMissing" keeps its {0} and {1} placeholders, so
        // callers must pass it to string.Format with two arguments. With "EGP" and "USD", the
        // English text starts "No valid exchange rate for EGP → USD".
        return Texts.TryGetValue(key, out var values) ? values[index] : key;
    }

    /// <summary>
    /// Declared after Get, but as a static field initializer it runs before the class is first
    /// used, so Get never sees it unset. Every array holds five entries in the slot order above; a
    /// shorter array would throw IndexOutOfRangeException for the missing languages. The ordinal
    /// comparer makes keys case-sensitive, so "Help" misses "help" and comes back as "Help".
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Texts =
        new(System.StringComparer.Ordinal)
        {
            ["invalidAmount"] = new[] { "Bitte zuerst einen gültigen Preis eingeben. Die Währung wurde nicht geändert.", "Enter a valid price first. Currency was not changed.", "Introduce un precio válido. La divisa no cambió.", "Сначала введите корректную цену. Валюта не изменена.", "دخل سعر صحيح الأول. العملة ما اتغيرتش." },
            ["rateMissing"] = new[] { "Für {0} → {1} fehlt ein gültiger Wechselkurs. Betrag und Währung bleiben unverändert. Kurse können in der Immobilienübersicht unter Wechselkurse gepflegt werden.", "No valid exchange rate for {0} → {1}. Amount and currency remain unchanged. Manage rates via Exchange rates in the property list.", "Falta un tipo válido de {0} → {1}. Importe y divisa no cambian. Gestiona tipos en la lista de inmuebles.", "Нет допустимого курса {0} → {1}. Сумма и валюта не изменены. Курсы доступны в списке объектов.", "مفيش سعر صرف صالح من {0} لـ {1}. المبلغ والعملة زي ما هما. تقدر تضبط الأسعار من أسعار الصرف في قايمة العقارات." },
            ["loadFailed"] = new[] { "Die Immobilie konnte nicht vollständig geladen werden. Speichern ist gesperrt. Bitte schließen und erneut öffnen; bleibt der Fehler bestehen, die Verwaltung informieren.", "The property could not be fully loaded. Saving is disabled. Close and reopen; contact administration if it persists.", "No se pudo cargar todo el inmueble. Guardar deshabilitado. Cierra y abre de nuevo; avisa a administración si persiste.", "Объект загружен не полностью. Сохранение отключено. Закройте и откройте снова; при повторении сообщите администрации.", "العقار ما اتحملش بالكامل. الحفظ مقفول. اقفل وافتح تاني؛ لو المشكلة مستمرة بلغ الإدارة." },
            ["help"] = new[] { "Windows-Immobilienbearbeitung: Beim Öffnen erscheinen gespeicherter Betrag und zugehörige Währung unverändert, auch ohne Wechselkurs. Speichern behält diese Währung bei; es gibt keine pauschale Umrechnung nach EGP. Nur ein ausdrücklich gewählter Währungswechsel rechnet den Preis mit einem gültigen hinterlegten Kurs um. Ohne Kurs bleiben Betrag und Währung erhalten und ein Hinweis erscheint. Preis/m² verwendet dieselbe Währung und die genannte Flächenart. Zentral gepflegte Preise und schreibgeschützte Ansichten bleiben geschützt.", "Windows property editor: Opening preserves the stored amount and currency, even without exchange rates. Saving keeps that currency; there is no automatic normalization to EGP. Only an explicit currency switch converts the price using a valid saved rate. Without a rate, amount and currency remain unchanged and a notice appears. Price/m² uses the same currency and stated area basis. Central pricing and read-only restrictions remain enforced.", "Editor de inmuebles Windows: conserva importe y divisa al abrir y guardar, sin normalizar a EGP. Solo el cambio explícito convierte con un tipo válido guardado. Sin tipo conserva ambos valores y avisa. Precio/m² usa la misma divisa y superficie indicada. Precios centrales y solo lectura siguen protegidos.", "Редактор Windows сохраняет исходную сумму и валюту при открытии и сохранении, без автоматического перевода в EGP. Только явная смена валюты выполняет пересчёт по допустимому сохранённому курсу. Без курса значения сохраняются и появляется уведомление. Цена/м² использует ту же валюту и указанный тип площади. Ограничения центральных цен и чтения действуют.", "تعديل العقار في ويندوز بيحافظ على المبلغ وعملته عند الفتح والحفظ، من غير تحويل تلقائي للجنيه. التحويل بيحصل بس لما تختار تغيير العملة وبسعر محفوظ صالح. من غير سعر، القيم بتفضل زي ما هي وبيظهر تنبيه. السعر للمتر بنفس العملة ونوع المساحة المحدد. صلاحيات القراءة والأسعار المركزية لسه محمية." }
        };
}
