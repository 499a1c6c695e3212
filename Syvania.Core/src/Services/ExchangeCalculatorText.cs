/*
 * Maps a text key and a language code to the display string the exchange calculator shows. One
 * static table holds an array of translations per key, and Get turns the language code into a
 * position in that array and reads the entry. The table is only read after type initialization.
 * Calls therefore need no particular order and share nothing but that read-only table.
 */
namespace Syvania.Core.Services;

/// <summary>
/// Localized copy for the exchange calculator. Returns the German text for any unsupported language.
/// </summary>
public static class ExchangeCalculatorText
{
 /// <summary>
 /// Each array holds exactly five entries in the fixed order German, English, Spanish, Russian,
 /// Arabic, matching the indices 0 to 4 that Get chooses. A shorter array would make Get throw
 /// IndexOutOfRangeException for the missing language. A new key therefore needs all five entries,
 /// and a new language needs an element in every array plus a switch arm. Keys use the default
 /// case-sensitive comparer, so "Title" does not find "title". The inputHint text comes back with
 /// its {0} placeholder intact and must be filled with the decimal separator through string.Format
 /// before display.
 /// </summary>
 private static readonly IReadOnlyDictionary<string, string[]> Text = new Dictionary<string, string[]>
 {
 ["title"] = new[] { "Währungsrechner", "Exchange Calculator", "Conversor de divisas", "Валютный калькулятор", "حاسبة العملات" },
 ["subtitle"] = new[] { "Online-Referenzkurse oder dein eigener Angebotskurs", "Online reference rates or your own offer rate", "Tipos de referencia online o tu propio tipo", "Онлайн-курсы или ваш курс для предложения", "أسعار مرجعية أونلاين أو سعر خاص بالعرض" },
 ["amount"] = new[] { "Betrag", "Amount", "Importe", "Сумма", "المبلغ" },
 ["from"] = new[] { "Von", "From", "De", "Из", "من" },
 ["to"] = new[] { "Nach", "To", "A", "В", "إلى" },
 ["swap"] = new[] { "Währungen tauschen", "Swap currencies", "Intercambiar divisas", "Поменять валюты", "بدّل العملات" },
 ["manual"] = new[] { "Manuellen Angebotskurs verwenden", "Use a manual offer rate", "Usar un tipo manual", "Использовать ручной курс", "استخدم سعر يدوي للعرض" },
 ["manualHint"] = new[] { "Nur für diese Berechnung. Beim Währungswechsel neu eingeben; Tauschen kehrt den Kurs um.", "For this calculation only. Re-enter after changing currencies; Swap inverts the rate.", "Solo para este cálculo. Vuelve a introducirlo al cambiar divisas; Intercambiar invierte el tipo.", "Только для этого расчёта. При смене валют введите заново; обмен местами инвертирует курс.", "للحسبة دي بس. دخل السعر تاني لو غيرت العملة؛ زر التبديل بيعكس السعر." },
 ["inputHint"] = new[] { "Dezimalzeichen: {0} · keine Tausendertrennzeichen", "Decimal separator: {0} · no thousands separators", "Separador decimal: {0} · sin separadores de miles", "Десятичный разделитель: {0} · без разделителей тысяч", "علامة الكسور: {0} · من غير فواصل الآلاف" },
 ["result"] = new[] { "Ergebnis", "Result", "Resultado", "Результат", "النتيجة" },
 ["refresh"] = new[] { "Online-Kurse aktualisieren", "Refresh online rates", "Actualizar tipos online", "Обновить онлайн-курсы", "حدّث الأسعار أونلاين" },
 ["loading"] = new[] { "Online-Kurse werden abgerufen …", "Fetching online rates …", "Consultando tipos online …", "Загрузка онлайн-курсов …", "جاري تحميل الأسعار أونلاين …" },
 ["online"] = new[] { "Frankfurter · Online-Referenzkurs", "Frankfurter · online reference rate", "Frankfurter · tipo de referencia online", "Frankfurter · справочный онлайн-курс", "Frankfurter · سعر مرجعي أونلاين" },
 ["saved"] = new[] { "Gespeicherter Online-Referenzkurs", "Saved online reference rate", "Tipo de referencia online guardado", "Сохранённый справочный онлайн-курс", "سعر مرجعي أونلاين محفوظ" },
 ["retrieved"] = new[] { "Abgerufen", "Retrieved", "Consultado", "Загружено", "وقت التحميل" },
 ["rateDate"] = new[] { "Kursdatum", "Rate date", "Fecha del tipo", "Дата курса", "تاريخ السعر" },
 ["unknownDate"] = new[] { "Kursdatum nicht gespeichert", "Rate date not stored", "Fecha del tipo no guardada", "Дата курса не сохранена", "تاريخ السعر مش محفوظ" },
 ["stale"] = new[] { "Älterer Kurs – vor Verwendung prüfen.", "Older rate — verify before use.", "Tipo antiguo: verificar antes de usar.", "Устаревший курс — проверьте перед использованием.", "السعر قديم — راجعه قبل الاستخدام." },
 ["offline"] = new[] { "Online-Abruf fehlgeschlagen. Vorhandene Kurse bleiben erhalten; ein manueller Kurs ist weiterhin möglich.", "Online refresh failed. Existing rates are retained; a manual rate is still available.", "Falló la actualización. Se conservan los tipos existentes; puedes usar un tipo manual.", "Не удалось обновить. Сохранённые курсы остаются; можно ввести курс вручную.", "تعذر التحديث أونلاين. الأسعار الموجودة لسه محفوظة وتقدر تدخل سعر يدوي." },
 ["unavailable"] = new[] { "Für dieses Paar ist kein Online-Kurs vorhanden. Aktualisieren oder einen manuellen Kurs eingeben.", "No online rate for this pair. Refresh or enter a manual rate.", "No hay tipo online para este par. Actualiza o introduce un tipo manual.", "Для этой пары нет онлайн-курса. Обновите или введите курс вручную.", "مفيش سعر أونلاين للعملتين دول. حدّث أو دخل السعر يدوي." },
 ["manualStatus"] = new[] { "Manueller Angebotskurs · kein Online-Kurs", "Manual offer rate · not an online rate", "Tipo manual · no es un tipo online", "Ручной курс · не онлайн-курс", "سعر عرض يدوي · مش سعر أونلاين" },
 ["identity"] = new[] { "Gleiche Währung: Kurs 1", "Same currency: rate 1", "Misma divisa: tipo 1", "Одинаковая валюта: курс 1", "نفس العملة: السعر ١" },
 ["invalidAmount"] = new[] { "Gültigen Betrag ab 0 ohne Tausendertrennzeichen eingeben.", "Enter a valid amount of 0 or more, without thousands separators.", "Introduce un importe válido desde 0, sin separadores de miles.", "Введите сумму от 0 без разделителей тысяч.", "دخل مبلغ صحيح من صفر وطالع من غير فواصل الآلاف." },
 ["invalidRate"] = new[] { "Gültigen Kurs größer als 0 ohne Tausendertrennzeichen eingeben.", "Enter a valid rate greater than 0, without thousands separators.", "Introduce un tipo válido mayor que 0, sin separadores de miles.", "Введите курс больше 0 без разделителей тысяч.", "دخل سعر صحيح أكبر من صفر من غير فواصل الآلاف." },
 ["tooLarge"] = new[] { "Betrag oder Kurs ist für diese Berechnung zu groß.", "The amount or rate is too large for this calculation.", "El importe o tipo es demasiado grande para este cálculo.", "Сумма или курс слишком велики для расчёта.", "المبلغ أو السعر أكبر من المسموح للحسبة دي." },
 ["notice"] = new[] { "Nur Orientierung, keine Echtzeit- oder Bankkurse. Gebühren und Aufschläge sind nicht enthalten. Immobilienpreise, Angebote und Verträge bleiben unverändert. Eingaben werden beim Schließen verworfen.", "For guidance only, not live or bank rates. Fees and markups are excluded. Property prices, offers and contracts are unchanged. Inputs are discarded on closing.", "Solo orientativo, no tipos en tiempo real ni bancarios. Sin comisiones ni recargos. No modifica precios, ofertas ni contratos. Los datos se descartan al cerrar.", "Только ориентир, не курсы в реальном времени или банковские курсы. Без комиссий и наценок. Цены, предложения и договоры не меняются. Ввод сбрасывается при закрытии.", "للاسترشاد بس، مش أسعار لحظية أو أسعار بنك. من غير رسوم أو زيادات. أسعار العقارات والعروض والعقود مش بتتغير. المدخلات بتتمسح لما تقفل." },
 ["help"] = new[] { "Hilfe", "Help", "Ayuda", "Справка", "مساعدة" },
 ["close"] = new[] { "Schließen", "Close", "Cerrar", "Закрыть", "إغلاق" }
 };

 /// <summary>
 /// An unknown key returns the key string itself, so a typo appears as raw key text in the UI
 /// rather than as an exception. A null key still throws ArgumentNullException from the dictionary
 /// lookup.
 /// </summary>
 public static string Get(string key, string language)
 {
 // Matching is exact and case-sensitive. "en" gives 1, but "EN" or "en-US" gives 0, and among
 // Arabic codes only "ar" and "ar-EG" reach 4, so "ar-SA" falls to German. A null language matches
 // the discard arm and also gives 0.
 var index = language switch { "en" => 1, "es" => 2, "ru" => 3, "ar" or "ar-EG" => 4, _ => 0 };
 // Example: Get("swap", "es") finds the array, takes index 2 and returns "Intercambiar divisas".
 // Get("swap", "fr") takes index 0 and returns "Währungen tauschen". Get("foo", "en") finds no
 // entry and returns "foo".
 return Text.TryGetValue(key, out var value) ? value[index] : key;
 }
}
