/*
 * Holds a record for payment plan amounts and a lookup that returns inventory and price-list
 * interface text in one of five languages. InventoryText.Get picks a five-entry array by the text
 * key, then picks one entry by the language code. Unknown keys and unknown languages both fall
 * back rather than fail: an unknown key gets a generic "action not confirmed" message, and an
 * unknown language gets English. The two types share no state. The record only carries values;
 * nothing in this file computes or reads them.
 */
using System.Text.Json;
using Syvania.Core.Enums;

namespace Syvania.Core.Services;

/// <summary>
/// A positional record, so each value is an init-only property and equality compares all five
/// values. For example, two instances with the same AfterDiscount, DownPayment, Count,
/// RegularInstallment and LastInstallment are Equal and give the same hash code. The money values
/// are decimal, so amounts such as 0.10 keep exact base-10 digits rather than binary
/// approximations. Count is an int. LastInstallment is its own field, so nothing here assumes it
/// equals RegularInstallment.
/// </summary>
public sealed record InventoryPlanAmounts(
    decimal AfterDiscount,
    decimal DownPayment,
    int Count,
    decimal RegularInstallment,
    decimal LastInstallment);

/// <summary>
/// A stateless static lookup with no caching and no shared fields, so it can be called from any
/// thread. Every call builds a fresh array for the matched key and returns one string from it.
/// Callers pass both the text key and a language code on each call. The keys cover labels, hints,
/// confirmations, status and unit type names, and error codes such as inventory_conflict or
/// session_invalid. This lets a code returned elsewhere be turned into readable text directly.
/// </summary>
public static class InventoryText
{
    /// <summary>
    /// The result comes in two steps: first the key chooses a row of translations, then the
    /// language chooses a column within that row. Neither step throws for an unmatched input,
    /// because both switches end in a discard arm. For example, Get("Sold", "fr") misses every
    /// language arm, takes index 1 and returns "Sold". Get("unknown_code", "de") takes the default
    /// row and returns its German entry at index 0.
    /// </summary>
    public static string Get(string key, string language)
    {
        var values = key switch
        {
            "share" => new[] { "Preisliste teilen", "Share price list", "Compartir precios", "Поделиться прайс-листом", "مشاركة قايمة الأسعار" },
            "sharePdf" => new[] { "PDF teilen · WhatsApp / E-Mail …", "Share PDF · WhatsApp / email …", "Compartir PDF · WhatsApp / correo …", "Отправить PDF · WhatsApp / почта …", "مشاركة PDF · واتساب / إيميل …" },
            "selectVisible" => new[] { "Alle gefilterten verfügbaren Einheiten auswählen", "Select all filtered available units", "Seleccionar disponibles filtradas", "Выбрать все доступные результаты", "اختار كل الوحدات المتاحة في نتائج الفلتر" },
            "clearSelection" => new[] { "Auswahl aufheben", "Clear selection", "Quitar selección", "Снять выделение", "إلغاء الاختيار" },
            "selected" => new[] { "Ausgewählt", "Selected", "Seleccionadas", "Выбрано", "مختار" },
            "drafts" => new[] { "Entwürfe", "Drafts", "Borradores", "Черновики", "مسودات" },
            "more" => new[] { "Weitere Einheiten anzeigen", "Show more units", "Mostrar más unidades", "Показать ещё объекты", "عرض وحدات أكتر" },
            "before" => new[] { "Vorher", "Before", "Antes", "До", "قبل" },
            "after" => new[] { "Nachher", "After", "Después", "После", "بعد" },
            "outputLanguage" => new[] { "Ausgabesprache", "Output language", "Idioma de salida", "Язык документа", "لغة الملف" },
            "mobileSelection" => new[] { "Bitte 1–500 verfügbare Einheiten mit den Kästchen auswählen.", "Select 1–500 available units using the checkboxes.", "Selecciona de 1 a 500 unidades disponibles.", "Отметьте от 1 до 500 доступных объектов.", "اختار من 1 لـ 500 وحدة متاحة بعلامة صح." },
            "fxHint" => new[] { "Weitere Währungspreise bleiben unverändert.", "Other currency prices remain unchanged.", "Otros precios en moneda no cambian.", "Цены в других валютах не меняются.", "أسعار العملات التانية مش بتتغير." },
            "title" => new[] { "Bestand und Preisliste", "Inventory and price list", "Inventario y precios", "Объекты и прайс-лист", "الوحدات وقايمة الأسعار" },
            "centralHint" => new[] { "Preise und Zahlungspläne zentral ändern: Projekte → Projekt öffnen → Bestand und Preisliste. Hier bleiben diese Werte unverändert.", "Change prices and payment plans centrally: Projects → open project → Inventory and price list. These values remain unchanged here.", "Cambia precios y planes en Proyectos → proyecto → Inventario y precios. Aquí no se modifican.", "Цены и планы: Проекты → проект → Объекты и прайс-лист. Здесь они не меняются.", "عدّل الأسعار والخطط مركزياً: المشروعات ← المشروع ← الوحدات وقايمة الأسعار. هنا القيم دي مش بتتغيّر." },
            "search" => new[] { "Einheit, Gebäude, Phase, Aussicht suchen", "Find unit, building, phase, view", "Buscar unidad, edificio, fase, vista", "Номер, корпус, этап, вид", "دوّر بالوحدة أو المبنى أو المرحلة أو الإطلالة" },
            "all" => new[] { "Alle Status", "All statuses", "Todos los estados", "Все статусы", "كل الحالات" },
            "Available" => new[] { "Verfügbar", "Available", "Disponible", "Доступно", "متاح" },
            "Reserved" => new[] { "Reserviert", "Reserved", "Reservado", "Забронировано", "محجوز" },
            "Sold" => new[] { "Verkauft", "Sold", "Vendido", "Продано", "مباع" },
            "Blocked" => new[] { "Gesperrt", "Blocked", "Bloqueado", "Заблокировано", "موقوف" },
            "Unavailable" => new[] { "Nicht verfügbar", "Unavailable", "No disponible", "Недоступно", "غير متاح" },
            "unit" => new[] { "Einheit", "Unit", "Unidad", "Объект", "الوحدة" },
            "type" => new[] { "Typ", "Type", "Tipo", "Тип", "النوع" },
            "Apartment" => new[] { "Apartment", "Apartment", "Apartamento", "Квартира", "شقة" },
            "Studio" => new[] { "Studio", "Studio", "Estudio", "Студия", "استوديو" },
            "Penthouse" => new[] { "Penthouse", "Penthouse", "Ático", "Пентхаус", "بنتهاوس" },
            "Duplex" => new[] { "Duplex", "Duplex", "Dúplex", "Дуплекс", "دوبلكس" },
            "Villa" => new[] { "Villa", "Villa", "Villa", "Вилла", "فيلا" },
            "Townhouse" => new[] { "Reihenhaus", "Townhouse", "Casa adosada", "Таунхаус", "تاون هاوس" },
            "Chalet" => new[] { "Chalet", "Chalet", "Chalet", "Шале", "شاليه" },
            "CommercialUnit" => new[] { "Gewerbeeinheit", "Commercial unit", "Local comercial", "Коммерческий объект", "وحدة تجارية" },
            "Land" => new[] { "Grundstück", "Land", "Terreno", "Земля", "أرض" },
            "building" => new[] { "Gebäude / Phase", "Building / phase", "Edificio / fase", "Корпус / этап", "المبنى / المرحلة" },
            "area" => new[] { "Fläche / BUA m²", "Area / BUA m²", "Superficie / BUA m²", "Площадь / BUA м²", "المساحة / BUA م²" },
            "floor" => new[] { "Etage", "Floor", "Planta", "Этаж", "الدور" },
            "bedrooms" => new[] { "Schlafzimmer", "Bedrooms", "Dormitorios", "Спальни", "غرف النوم" },
            "view" => new[] { "Aussicht", "View", "Vista", "Вид", "الإطلالة" },
            "status" => new[] { "Status", "Status", "Estado", "Статус", "الحالة" },
            "price" => new[] { "Listenpreis", "List price", "Precio de lista", "Цена по прайсу", "السعر الأساسي" },
            "draftPrice" => new[] { "Neuer Preis", "New price", "Nuevo precio", "Новая цена", "السعر الجديد" },
            "currency" => new[] { "Währung", "Currency", "Moneda", "Валюта", "العملة" },
            "plans" => new[] { "Zahlungspläne", "Payment plans", "Planes de pago", "Планы оплаты", "خطط الدفع" },
            "editPlans" => new[] { "Zahlungspläne für Auswahl", "Payment plans for selection", "Planes para la selección", "Планы для выбранных", "خطط الدفع للوحدات المختارة" },
            "percent" => new[] { "Preisänderung in % (z. B. 5 oder -3)", "Price change % (e.g. 5 or -3)", "Cambio % (p. ej. 5 o -3)", "Изменение % (например, 5 или -3)", "تغيير السعر % (مثلاً 5 أو -3)" },
            "apply" => new[] { "Auf Auswahl anwenden", "Apply to selection", "Aplicar a selección", "Применить к выбранным", "طبّق على الاختيار" },
            "save" => new[] { "Prüfen und freigeben", "Review and publish", "Revisar y publicar", "Проверить и утвердить", "راجع واعتمد" },
            "refresh" => new[] { "Neu laden", "Reload", "Recargar", "Обновить", "تحديث" },
            "preview" => new[] { "Kundenliste / PDF / Drucken", "Customer list / PDF / Print", "Lista / PDF / Imprimir", "Список / PDF / Печать", "قايمة العميل / PDF / طباعة" },
            "csv" => new[] { "Kundenliste als CSV", "Customer list as CSV", "Lista de clientes CSV", "Список клиентов CSV", "قايمة العميل CSV" },
            "help" => new[] { "Hilfe", "Help", "Ayuda", "Справка", "مساعدة" },
            "close" => new[] { "Schließen", "Close", "Cerrar", "Закрыть", "إغلاق" },
            "cancel" => new[] { "Abbrechen", "Cancel", "Cancelar", "Отмена", "إلغاء" },
            "add" => new[] { "Plan hinzufügen", "Add plan", "Añadir plan", "Добавить план", "إضافة خطة" },
            "remove" => new[] { "Plan entfernen", "Remove plan", "Eliminar plan", "Удалить план", "حذف الخطة" },
            "down" => new[] { "Anzahlung %", "Down payment %", "Entrada %", "Первый взнос %", "المقدم %" },
            "months" => new[] { "Laufzeit Monate", "Term in months", "Plazo en meses", "Срок в месяцах", "المدة بالشهور" },
            "interval" => new[] { "Ratenabstand Monate", "Interval in months", "Intervalo en meses", "Интервал в месяцах", "الفاصل بين الأقساط بالشهور" },
            "discount" => new[] { "Rabatt %", "Discount %", "Descuento %", "Скидка %", "الخصم %" },
            "net" => new[] { "Nach Rabatt", "After discount", "Tras descuento", "После скидки", "بعد الخصم" },
            "deposit" => new[] { "Anzahlung", "Down payment", "Entrada", "Первый взнос", "المقدم" },
            "instalment" => new[] { "Rate", "Instalment", "Cuota", "Платёж", "القسط" },
            "last" => new[] { "Letzte Rate", "Last instalment", "Última cuota", "Последний платёж", "آخر قسط" },
            "checkPlans" => new[] { "Zahlungsbedingungen bitte bestätigen", "Please confirm payment terms", "Confirme las condiciones", "Уточните условия оплаты", "لازم تأكيد شروط الدفع" },
            "asof" => new[] { "Serverstand (UTC)", "Server snapshot (UTC)", "Datos del servidor (UTC)", "Данные сервера (UTC)", "بيانات السيرفر (UTC)" },
            "loading" => new[] { "Serverdaten werden geladen …", "Loading server data …", "Cargando datos …", "Загрузка данных …", "جاري تحميل بيانات السيرفر …" },
            "saved" => new[] { "Auf dem Server gespeichert. Andere Ansichten beim nächsten Abgleich aktualisieren.", "Saved on the server. Refresh other views by synchronizing.", "Guardado en servidor. Sincroniza las demás vistas.", "Сохранено на сервере. Синхронизируйте другие экраны.", "اتحفظ على السيرفر. اعمل مزامنة عشان تحدّث الشاشات التانية." },
            "draftHint" => new[] { "Nur verfügbare Einheiten bearbeiten. Änderungen bleiben Entwurf bis zur Freigabe. Reservierungen und Vertragsbeträge bleiben unverändert.", "Edit available units only. Changes stay drafts until published. Reservations and agreed contract amounts remain unchanged.", "Edita solo unidades disponibles. Los cambios son borradores hasta publicarlos; contratos y reservas no cambian.", "Редактируются только доступные объекты. До утверждения это черновик; бронирования и суммы договоров не меняются.", "عدّل الوحدات المتاحة بس. التغييرات مسودة لحد الاعتماد؛ الحجوزات ومبالغ العقود مش بتتغير." },
            "exportHint" => new[] { "Kundenexport: nur verfügbare Treffer mit gültigem Preis; alle Zahlungspläne. Frischer Serverstand, keine internen Notizen oder Provisionen. Fremdwährungspreise werden nicht automatisch neu berechnet.", "Customer export: available matches with valid prices and all payment plans. Fresh server snapshot; no private notes or commissions. Other currency prices are not recalculated automatically.", "Exportación: resultados disponibles con precio válido y todos los planes. Sin notas privadas ni comisiones. Otras monedas no se recalculan.", "Экспорт: доступные результаты с корректной ценой и все планы оплаты. Без частных заметок и комиссий. Цены в других валютах не пересчитываются.", "التصدير للعميل: النتائج المتاحة بسعر صحيح وكل خطط الدفع. من السيرفر مباشرة، من غير ملاحظات خاصة أو عمولات. أسعار العملات التانية مش بتتحدث تلقائياً." },
            "disclaimer" => new[] { "Momentaufnahme, keine Reservierung. Verfügbarkeit und Konditionen vor Abschluss bestätigen. Zusätzliche Kosten sind nicht eingerechnet. Flächen können BUA sein.", "Snapshot, not a reservation. Confirm availability and terms before contracting. Additional costs are not included. Areas may be BUA.", "Instantánea, no reserva. Confirme disponibilidad y condiciones. No incluye gastos adicionales. La superficie puede ser BUA.", "Снимок данных, не бронь. Уточните наличие и условия перед договором. Дополнительные расходы не включены. Площадь может быть BUA.", "دي نسخة من البيانات مش حجز. أكد التوافر والشروط قبل التعاقد. المصاريف الإضافية مش محسوبة. المساحة ممكن تكون BUA." },
            "selection" => new[] { "Bitte verfügbare Zeilen auswählen (Strg/Shift für mehrere).", "Select available rows (Ctrl/Shift for multiple).", "Selecciona filas disponibles (Ctrl/Mayús).", "Выберите доступные строки (Ctrl/Shift).", "اختار الصفوف المتاحة (Ctrl/Shift لاختيار أكتر من واحد)." },
            "pending" => new[] { "Erst Entwürfe freigeben oder mit Neu laden verwerfen.", "Publish drafts first, or discard them using Reload.", "Publica o descarta los borradores con Recargar.", "Сначала утвердите черновики или сбросьте их обновлением.", "اعتمد المسودات الأول أو الغيها بالتحديث." },
            "discard" => new[] { "Ungespeicherte Entwürfe verwerfen?", "Discard unsaved drafts?", "¿Descartar borradores?", "Сбросить несохранённые черновики?", "تلغي المسودات اللي لسه ماتحفظتش؟" },
            "confirm" => new[] { "Diese Änderungen jetzt auf dem Server freigeben?", "Publish these changes on the server now?", "¿Publicar estos cambios en el servidor?", "Утвердить эти изменения на сервере?", "تعتمد التغييرات دي على السيرفر دلوقتي؟" },
            "noChanges" => new[] { "Keine Änderungen vorhanden.", "No changes to publish.", "No hay cambios.", "Изменений нет.", "مفيش تغييرات." },
            "empty" => new[] { "Keine verfügbaren Treffer mit gültigem Preis.", "No available matches with valid prices.", "Sin resultados disponibles con precio válido.", "Нет доступных результатов с корректной ценой.", "مفيش نتائج متاحة بسعر صحيح." },
            "replacePlans" => new[] { "Ersetzt alle Zahlungspläne der ausgewählten Einheiten. Leere Liste entfernt alle Pläne. Beträge werden je Einheit berechnet; Ratenrhythmus nicht raten.", "Replaces every payment plan of selected units. An empty list removes all plans. Amounts are calculated per unit; never guess the interval.", "Sustituye todos los planes seleccionados. Una lista vacía los elimina. No adivines intervalos.", "Заменяет все планы выбранных объектов; пустой список удаляет их. Не угадывайте интервал.", "بيستبدل كل خطط الوحدات المختارة. القايمة الفاضية بتمسح الخطط. المبالغ حسب كل وحدة؛ ماتخمّنش مواعيد الأقساط." },
            "inventory_invalid" => new[] { "Eingaben prüfen: Preis > 0, höchstens 2 Nachkommastellen; Prozente 0–100 (Rabatt < 100), positive Laufzeit, ganzzahlige Anzahl Raten. Höchstens 500 Einheiten / 20 Pläne je Freigabe.", "Check values: price > 0, up to 2 decimal places; percentages 0–100 (discount < 100), positive term, whole number of instalments. Maximum 500 units / 20 plans per publication.", "Revisa precios, porcentajes y número entero de cuotas; máximo 500 unidades / 20 planes.", "Проверьте цены, проценты и целое число платежей; максимум 500 объектов / 20 планов.", "راجع الأسعار والنسب وعدد الأقساط الصحيح؛ أقصى عدد 500 وحدة و20 خطة." },
            "inventory_conflict" or "inventory_price_conflict" => new[] { "Der Bestand wurde inzwischen geändert. Neu laden und Entwürfe erneut prüfen; nichts wurde teilweise gespeichert.", "Inventory changed meanwhile. Reload and review drafts again; no partial save was made.", "Los datos cambiaron. Recarga y revisa; no se guardó parcialmente.", "Данные изменились. Обновите и проверьте заново; частичного сохранения нет.", "البيانات اتغيّرت. حدّث وراجع المسودات تاني؛ مفيش حفظ جزئي." },
            "inventory_not_available" => new[] { "Eine ausgewählte Einheit ist nicht mehr verfügbar. Bitte neu laden.", "A selected unit is no longer available. Reload first.", "Una unidad ya no está disponible. Recarga.", "Выбранный объект уже недоступен. Обновите.", "في وحدة مختارة مبقتش متاحة. حدّث الأول." },
            "inventory_forbidden" => new[] { "Nur der verwaltende Bauträger mit gültiger Lizenz oder Syvania-Admins dürfen diese Preisliste verwalten.", "Only the managing developer with a valid licence or Syvania administrators may manage this list.", "Solo el promotor autorizado con licencia o administradores de Syvania.", "Только застройщик с лицензией или администраторы Syvania.", "المطور المسؤول بترخيص ساري أو أدمن Syvania بس يقدروا يديروا القايمة." },
            "inventory_test_view" => new[] { "Bitte die Kunden-Testansicht verlassen. Dort werden keine echten Preise freigegeben.", "Leave the customer test view first. It cannot publish real prices.", "Sal de la vista de prueba del cliente.", "Выйдите из тестового режима клиента.", "اخرج من عرض تجربة العميل الأول." },
            "inventory_server_update" => new[] { "Diese Funktion benötigt das passende Server-Update; sie ist hier noch nicht erreichbar.", "This feature requires the matching server update; it is not available here yet.", "Esta función requiere actualizar el servidor.", "Для этой функции нужно обновление сервера.", "الميزة دي محتاجة تحديث السيرفر المناسب." },
            "session_invalid" => new[] { "Bitte online anmelden.", "Please sign in online.", "Inicia sesión en línea.", "Войдите с подключением к серверу.", "سجّل دخول وأنت متصل بالسيرفر." },
            _ => new[] { "Aktion nicht bestätigt. Verbindung prüfen und neu laden, bevor du erneut speicherst.", "Action not confirmed. Check the connection and reload before saving again.", "Acción no confirmada. Comprueba conexión y recarga.", "Действие не подтверждено. Проверьте связь и обновите.", "العملية مش مؤكدة. راجع الاتصال وحدّث قبل الحفظ تاني." }
        };
        // The language codes are compared exactly, without trimming or case folding. So "de" maps
        // to 0, but "DE" or "de-DE" falls through to English at index 1. Arabic accepts both "ar"
        // and "ar-EG" and maps them to index 4. For example, Get("save", "ar-EG") returns the last
        // entry of the save row. English has no explicit arm; it is reached only through the
        // discard, which also catches an empty string.
        var index = language switch { "de" => 0, "es" => 2, "ru" => 3, "ar" or "ar-EG" => 4, _ => 1 };
        // Indexing cannot fail for any language input, since the index is always between 0 and 4
        // and every row is meant to hold five entries. That means the method always returns some
        // non-null string from the arrays above.
        return values[index];
    }
}
