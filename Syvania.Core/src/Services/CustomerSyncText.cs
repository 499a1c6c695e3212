/*
 * Supplies display text for the customer synchronization view in five languages: German, English,
 * Spanish, Russian and Arabic. Get first sends the customer fields listed in ImportFields on to
 * CustomerImportText under their mapped names. Every other key is looked up in Texts, where the
 * language code picks one position in that key's array. A key found in neither table comes back as
 * the sync-interrupted retry message rather than an exception. Both tables are private and static,
 * and only Get reads them, so calls share no changing state.
 */
namespace Syvania.Core.Services;

/// <summary>
/// Static lookup with no instances. Text is returned exactly as stored, so format placeholders such
/// as those in summary are left for the caller to fill.
/// </summary>
public static class CustomerSyncText
{
    /// <summary>
    /// Returns the text for key in language. For example, Get("yes", "es") has no import mapping,
    /// picks index 2 and returns "Sí". Get("close", "fr") falls to index 1 and returns "Close".
    /// Get("Email", "de") is handed on as CustomerImportText.Get("Email", "de"). Get("nope", "ru")
    /// returns the Russian retry message. A null key throws ArgumentNullException at the first
    /// dictionary lookup, because Dictionary rejects null keys.
    /// </summary>
    public static string Get(string key, string language)
    {
        // Import field names are checked before Texts, so a key present in both tables would be
        // answered by CustomerImportText. The language is passed on unchanged and is not mapped to
        // an index here.
        if (ImportFields.TryGetValue(key, out var importKey))
            return CustomerImportText.Get(importKey, language);

        // Every Texts array is in the column order German, English, Spanish, Russian, Arabic.
        // Matching is exact and case-sensitive, so "de-DE", "DE", "fr" or null all fall to the
        // discard and get English at index 1. Only "ar" and "ar-EG" are recognized as Arabic;
        // "ar-SA", for example, also yields English.
        var index = language switch { "de" => 0, "es" => 2, "ru" => 3, "ar" or "ar-EG" => 4, _ => 1 };
        // Unknown keys fall back to a recursive call for customer_sync_retry, so callers get the
        // retry message in the same language instead of an exception. The recursion ends only
        // because that key is in Texts and not in ImportFields. If it were removed or renamed, the
        // fallback would call itself until the stack overflows. Lookup is case-sensitive, so
        // "Close" with a capital letter also ends in the retry message.
        return Texts.TryGetValue(key, out var values) ? values[index] : Get("customer_sync_retry", language);
    }
    /// <summary>
    /// Each entry maps a key to five strings in the column order chosen in Get. An array with fewer
    /// entries would throw IndexOutOfRangeException for the later languages. The keys cover screen
    /// labels such as title and useServer, status and error messages prefixed customer_sync_, and
    /// field labels named like MinimumBedrooms or IsActive. The summary entry holds four positional
    /// placeholders: {0} uploaded, {1} received, {2} pending and {3} conflicts.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        ["badge"]=new[]{"Kundenabgleich offen","Customer sync pending","Clientes pendientes","Клиенты ожидают","مزامنة العملاء معلّقة"},
        ["title"]=new[]{"Kundenabgleich","Customer synchronization","Sincronización de clientes","Синхронизация клиентов","مزامنة العملاء"},
        ["sync"]=new[]{"Jetzt abgleichen","Synchronize now","Sincronizar ahora","Синхронизировать","زامن دلوقتي"},
        ["resolve"]=new[]{"Unterschiede prüfen","Review differences","Revisar diferencias","Проверить различия","راجع الاختلافات"},
        ["close"]=new[]{"Schließen","Close","Cerrar","Закрыть","اقفل"},["field"]=new[]{"Feld","Field","Campo","Поле","الخانة"},["local"]=new[]{"Auf diesem PC","On this PC","En este PC","На этом ПК","على الكمبيوتر ده"},
        ["server"]=new[]{"Serverstand","Server version","Versión del servidor","Версия сервера","نسخة السيرفر"},
        ["useLocal"]=new[]{"Diese PC-Fassung verwenden","Use this PC version","Usar versión de este PC","Использовать версию ПК","استخدم نسخة الكمبيوتر"},
        ["useServer"]=new[]{"Serverfassung übernehmen","Use server version","Usar versión del servidor","Принять версию сервера","استخدم نسخة السيرفر"},
        ["conflictHint"]=new[]{"Nur unterschiedliche Felder werden gezeigt. Keine automatische Zusammenführung. Wähle bewusst eine vollständige Fassung. Der Server prüft vor dem Übertragen erneut auf zwischenzeitliche Änderungen.","Only differing fields are shown. No automatic merge. Choose one complete version deliberately. The server checks for intervening changes again before upload.","Solo se muestran diferencias. Sin fusión automática. Elige una versión completa. El servidor vuelve a comprobar cambios antes de subir.","Показаны только различия. Автообъединения нет. Выберите полную версию. Перед отправкой сервер снова проверит изменения.","المعروض الخانات المختلفة بس. مفيش دمج تلقائي. اختار نسخة كاملة بعناية. السيرفر بيراجع التغييرات تاني قبل الرفع."},
        ["scope"]=new[]{"Kontaktdaten, Suchwünsche, Notizen und Aktivstatus im eigenen Büro. Dokumente und vorgemerkte Immobilien bleiben separat.","Contacts, search preferences, notes and active status in your own office. Documents and shortlists remain separate.","Contactos, preferencias, notas y estado activo en tu agencia. Documentos y favoritos siguen separados.","Контакты, критерии, заметки и активность своего агентства. Документы и подборки отдельно.","بيانات التواصل ورغبات البحث والملاحظات وحالة النشاط في مكتبك. المستندات والعقارات المختارة منفصلين."},
        ["summary"]=new[]{"{0} übertragen · {1} empfangen · {2} offen · {3} Konflikte","{0} uploaded · {1} received · {2} pending · {3} conflicts","{0} enviados · {1} recibidos · {2} pendientes · {3} conflictos","{0} отправлено · {1} получено · {2} ожидают · {3} конфликтов","{0} اترفع · {1} وصل · {2} مستني · {3} تعارض"},
        ["customer_sync_confirmed"]=new[]{"Abgeglichen","Synchronized","Sincronizado","Синхронизирован","متزامن"},["customer_sync_pending"]=new[]{"Übertragung offen","Upload pending","Envío pendiente","Ожидает отправки","مستني الرفع"},
        ["customer_sync_conflict"]=new[]{"Zwei Fassungen – Auswahl nötig","Two versions – review required","Dos versiones: revisar","Две версии — нужен выбор","نسختين — محتاج اختيار"},
        ["customer_sync_retry"]=new[]{"Abgleich unterbrochen. Lokale Daten bleiben erhalten; erneut versuchen.","Sync interrupted. Local data is retained; retry.","Sincronización interrumpida. Datos locales guardados; reintenta.","Обмен прерван. Локальные данные сохранены; повторите.","المزامنة اتقطعت. البيانات المحلية محفوظة؛ جرّب تاني."},["customer_sync_busy"]=new[]{"Ein Kundenabgleich läuft bereits. Gleich erneut versuchen.","Customer sync is already running. Try again shortly.","Ya hay una sincronización en curso. Reintenta pronto.","Синхронизация уже идёт. Повторите позже.","في مزامنة شغالة. جرّب كمان شوية."},
        ["customer_sync_denied"]=new[]{"Aktuelle Anmeldung und Kundenverwaltungs-Lizenz im eigenen Maklerbüro erforderlich.","Current sign-in and customer-management licence in your own brokerage required.","Se requiere sesión actual y licencia de clientes en tu agencia.","Нужен актуальный вход и лицензия клиентов своего агентства.","لازم دخول ساري وترخيص إدارة العملاء في مكتبك."},
        ["customer_sync_server_update"]=new[]{"Der Server benötigt zuerst das Update für den Kundenabgleich. Lokale Daten bleiben erhalten.","The server needs the customer-sync update first. Local data is retained.","El servidor necesita la actualización de clientes. Datos locales guardados.","Сначала обновите сервер для обмена клиентами. Локальные данные сохранены.","السيرفر محتاج تحديث مزامنة العملاء الأول. البيانات المحلية محفوظة."},
        ["customer_sync_duplicate"]=new[]{"Mögliche Dublette auf dem Server: Name, E-Mail oder Telefon prüfen. Kein Zusammenführen und kein Überschreiben.","Possible server duplicate: check name, email or phone. No merging or overwriting.","Posible duplicado: revisa nombre, correo o teléfono. Sin fusión ni sobrescritura.","Возможный дубль: проверьте имя, почту и телефон. Без объединения и перезаписи.","ممكن يكون مكرر على السيرفر: راجع الاسم والبريد والهاتف. مفيش دمج أو استبدال."},
        ["customer_sync_invalid"]=new[]{"Kundendaten konnten nicht bestätigt werden. Felder und Suchprojekt prüfen; keine Übernahme.","Customer data could not be confirmed. Check fields and selected project; not applied.","No se pudieron confirmar datos. Revisa campos y proyecto; no aplicado.","Данные не подтверждены. Проверьте поля и проект; не применено.","البيانات ما اتأكدتش. راجع الخانات والمشروع؛ ما اتنقلتش."},
        ["customer_sync_missing"]=new[]{"Datensatz auf dem Server nicht mehr vorhanden. Lokal erhalten; bitte Administrator kontaktieren.","Record no longer on server. Retained locally; contact your administrator.","Registro ya no existe en servidor. Conservado localmente; contacta al administrador.","Записи больше нет на сервере. Сохранена локально; обратитесь к администратору.","السجل مش موجود على السيرفر. محفوظ محليًا؛ تواصل مع المسؤول."},
        ["customer_sync_changed"]=new[]{"Die Kundenakte hat sich inzwischen geändert. Eingaben bleiben sichtbar. Bitte den Kundenbereich erneut öffnen und die Fassungen vergleichen.","The customer changed in the meantime. Inputs remain visible. Reopen the customer area and compare versions.","El cliente cambió mientras tanto. Los datos siguen visibles. Reabre clientes y compara versiones.","Клиент изменился. Ввод остаётся видимым. Откройте раздел заново и сравните версии.","ملف العميل اتغير في الوقت ده. إدخالاتك لسه ظاهرة. افتح العملاء تاني وقارن النسخ."},
        ["waiting"]=new[]{"Kundenabgleich offen – Kundenbereich für Details öffnen.","Customer sync pending – open Customers for details.","Clientes pendientes: abre Clientes para detalles.","Клиенты ожидают — откройте раздел для подробностей.","مزامنة العملاء معلّقة — افتح العملاء للتفاصيل."},
        ["yes"]=new[]{"Ja","Yes","Sí","Да","أيوه"},["no"]=new[]{"Nein","No","No","Нет","لأ"},["empty"]=new[]{"—","—","—","—","—"},
        ["archived"]=new[]{"Archiviert","Archived","Archivado","Архив","مؤرشف"},
        ["resolved"]=new[]{"Auswahl gespeichert. Jetzt erneut abgleichen; weitere Änderungen werden erneut geprüft.","Choice saved. Synchronize again; further changes will be checked again.","Elección guardada. Sincroniza de nuevo; se comprobarán nuevos cambios.","Выбор сохранён. Синхронизируйте снова; изменения будут проверены.","الاختيار اتحفظ. زامن تاني؛ أي تغييرات جديدة هتتراجع."},
        ["RealEstateProjectId"]=new[]{"Suchprojekt (ID)","Preferred project (ID)","Proyecto deseado (ID)","Желаемый проект (ID)","المشروع المطلوب (ID)"},["PropertyType"]=new[]{"Immobilientyp","Property type","Tipo de inmueble","Тип недвижимости","نوع العقار"},
        ["MinimumAreaSquareMeters"]=new[]{"Mindestfläche (m²)","Minimum area (m²)","Superficie mínima (m²)","Минимальная площадь (м²)","أقل مساحة (م²)"},["MinimumBedrooms"]=new[]{"Mindestanzahl Schlafzimmer","Minimum bedrooms","Dormitorios mínimos","Минимум спален","أقل عدد غرف نوم"},
        ["PreferredFloor"]=new[]{"Bevorzugtes Stockwerk","Preferred floor","Planta preferida","Предпочтительный этаж","الدور المفضل"},["MinimumFloor"]=new[]{"Niedrigstes Stockwerk","Minimum floor","Planta mínima","Минимальный этаж","أقل دور"},["MaximumFloor"]=new[]{"Höchstes Stockwerk","Maximum floor","Planta máxima","Максимальный этаж","أعلى دور"},
        ["ExcludesTopFloor"]=new[]{"Keine Dachwohnung","Exclude top floor","Excluir última planta","Исключить верхний этаж","استبعاد آخر دور"},["RequiresElevator"]=new[]{"Aufzug erforderlich","Elevator required","Ascensor necesario","Нужен лифт","لازم أسانسير"},
        ["MaximumFloorWithoutElevator"]=new[]{"Höchstes Stockwerk ohne Aufzug","Maximum floor without elevator","Planta máxima sin ascensor","Максимальный этаж без лифта","أعلى دور من غير أسانسير"},["LatestHandoverYear"]=new[]{"Spätestes Übergabejahr","Latest handover year","Año máximo de entrega","Крайний год сдачи","آخر سنة تسليم"},
        ["MaximumDownPaymentPercent"]=new[]{"Maximale Anzahlung (%)","Maximum down payment (%)","Entrada máxima (%)","Максимальный взнос (%)","أقصى مقدم (%)"},["MinimumInstallmentMonths"]=new[]{"Mindestratenlaufzeit (Monate)","Minimum instalment months","Meses mínimos de cuotas","Минимальный срок рассрочки","أقل مدة تقسيط بالشهور"},
        ["RequiresSeaView"]=new[]{"Meerblick","Sea view","Vista al mar","Вид на море","فيو بحر"},["RequiresSeaAccess"]=new[]{"Meerzugang","Sea access","Acceso al mar","Доступ к морю","وصول للبحر"},["RequiresPrivateBeach"]=new[]{"Privatstrand","Private beach","Playa privada","Частный пляж","شاطئ خاص"},
        ["RequiresPoolView"]=new[]{"Poolblick","Pool view","Vista a piscina","Вид на бассейн","فيو حمام سباحة"},["RequiresWaterFilter"]=new[]{"Wasserfilter","Water filter","Filtro de agua","Фильтр воды","فلتر مياه"},["RequiresFurnished"]=new[]{"Möbliert","Furnished","Amueblado","С мебелью","مفروش"},
        ["RequiresBalcony"]=new[]{"Balkon","Balcony","Balcón","Балкон","بلكونة"},["RequiresTerrace"]=new[]{"Terrasse","Terrace","Terraza","Терраса","تراس"},["RequiresGarden"]=new[]{"Garten","Garden","Jardín","Сад","جنينة"},["RequiresPool"]=new[]{"Pool","Pool","Piscina","Бассейн","حمام سباحة"},
        ["IsActive"]=new[]{"Aktiv","Active","Activo","Активный","نشط"}
    };
    /// <summary>
    /// Maps field names to the keys passed to CustomerImportText. Several are renamed on the way:
    /// CurrentAddress becomes Address, CurrencyCode becomes Currency, PreferredLanguageCode becomes
    /// Language, PreferredLocation becomes Location and MaximumBudget becomes Budget. FullName,
    /// Email, Phone and Notes pass through unchanged. Keys match case-sensitively, as in Texts.
    /// </summary>
    private static readonly Dictionary<string, string> ImportFields = new()
    {
        ["FullName"]="FullName",["Email"]="Email",["Phone"]="Phone",["CurrentAddress"]="Address",["CurrencyCode"]="Currency",
        ["PreferredLanguageCode"]="Language",["PreferredLocation"]="Location",["MaximumBudget"]="Budget",["Notes"]="Notes"
    };
}
