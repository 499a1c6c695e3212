/*
 * Supplies localized labels, status phrases and hint paragraphs for a dialog that reports the
 * synchronization result and the state of ownership-report cases. All text lives in one static
 * dictionary of five-language arrays, read only after type initialization. Get picks an array
 * element by language code, using the same code-to-index mapping as the progress-text lookup, so
 * both classes agree on which language a code means. Nothing here formats values or keeps other
 * state. Callers combine the returned strings themselves, for example placing the reference label
 * beside a case ID or the lastAttempt label beside a time.
 */
namespace Syvania.Core.Services;

/// <summary>Complete language texts for the combined sync/data status dialog.</summary>
public static class SynchronizationStatusText
{
    /// <summary>
    /// Element order per key is German, English, Spanish, Russian, Arabic, matching Get's index 0
    /// to 4. A key with fewer than five elements would throw for the missing languages, so new keys
    /// need the full set. Keys group into dialog buttons and title (title, details, open, retry,
    /// close), table headings (item, status, reason), area names (media, reservations), case states
    /// (ownershipPending, review, closed), overall results (partial, confirmed), case-detail labels
    /// (reference, lastAttempt, technical, caseReason, catalogConfirmed, waiting) and longer hints
    /// (pendingHint, reportHint, sourceUnavailable, reviewHint, preview, help).
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        ["title"] = ["Abgleich und Ursachen", "Synchronization and causes", "Sincronización y causas", "Синхронизация и причины", "المزامنة وأسباب المشكلة"],
        ["details"] = ["Details anzeigen", "Show details", "Ver detalles", "Показать детали", "عرض التفاصيل"],
        ["open"] = ["Betroffenen Eintrag öffnen", "Open affected record", "Abrir registro afectado", "Открыть запись", "افتح السجل المتأثر"],
        ["retry"] = ["Erneut abgleichen", "Retry synchronization", "Reintentar sincronización", "Повторить синхронизацию", "حاول المزامنة تاني"],
        ["close"] = ["Schließen", "Close", "Cerrar", "Закрыть", "إغلاق"],
        ["item"] = ["Bereich / Eintrag", "Area / record", "Área / registro", "Раздел / запись", "القسم / السجل"],
        ["media"] = ["Medien", "Media", "Medios", "Медиа", "الوسائط"],
        ["reservations"] = ["Reservierungen", "Reservations", "Reservas", "Бронирования", "الحجوزات"],
        ["status"] = ["Ergebnis", "Result", "Resultado", "Результат", "النتيجة"],
        ["reason"] = ["Ursache / nächster Schritt", "Cause / next step", "Causa / siguiente paso", "Причина / следующий шаг", "السبب / الخطوة الجاية"],
        ["ownershipPending"] = ["Eigentumsmeldung nicht übertragen", "Ownership report not uploaded", "Informe de propiedad sin enviar", "Сообщение о собственности не отправлено", "بلاغ الملكية لسه ما اترفعش"],
        ["review"] = ["Übertragen · Prüfung durch Plattform offen", "Uploaded · platform review pending", "Enviado · revisión pendiente", "Отправлено · ожидает проверки платформой", "اترفع · مستني مراجعة المنصة"],
        ["closed"] = ["Übertragen · Fall abgeschlossen", "Uploaded · case closed", "Enviado · caso cerrado", "Отправлено · дело закрыто", "اترفع · الحالة اتقفلت"],
        ["partial"] = ["Abgleich teilweise abgeschlossen", "Synchronization partly completed", "Sincronización parcial", "Синхронизация завершена частично", "المزامنة خلصت جزئيًا"],
        ["confirmed"] = ["Abgleich vollständig bestätigt", "Synchronization fully confirmed", "Sincronización confirmada", "Синхронизация подтверждена полностью", "المزامنة اتأكدت بالكامل"],
        ["pendingHint"] = ["Ein Teil des Abgleichs ist noch offen. Details zeigen die betroffenen Einträge und die letzte Fehlermeldung.", "Part of synchronization is still pending. Details show affected records and the last error.", "Parte de la sincronización sigue pendiente. Detalles muestra los registros y el último error.", "Часть синхронизации ещё не завершена. В деталях указаны записи и последняя ошибка.", "جزء من المزامنة لسه معلق. التفاصيل بتعرض السجلات وآخر رسالة خطأ."],
        ["reportHint"] = ["Die Meldung oder ein Nachweis wurde nicht bestätigt. Das ist ein Übertragungsproblem, keine Entscheidung über das Eigentum. Öffnen Sie den Eintrag; bei wiederholter Ablehnung Fallnummer und Servermeldung an die Plattformverwaltung weitergeben.", "The report or a proof document was not confirmed. This is a transfer issue, not an ownership decision. Open the record; if rejection repeats, share the case ID and server message with platform administration.", "No se confirmó el informe o documento. Es un problema de transferencia, no una decisión de propiedad. Abre el registro; si persiste, comunica el ID y mensaje a la plataforma.", "Сообщение или документ не подтверждены. Это проблема передачи, а не решение о праве собственности. Откройте запись; при повторном отказе передайте номер дела и ответ сервера администрации.", "البلاغ أو مستند الإثبات ما اتأكدش. دي مشكلة نقل مش قرار ملكية. افتح السجل؛ لو الرفض اتكرر ابعت رقم الحالة ورسالة السيرفر لإدارة المنصة."],
        ["reference"] = ["Fallnummer", "Case ID", "ID del caso", "Номер дела", "رقم الحالة"],
        ["lastAttempt"] = ["Letzter Versuch", "Last attempt", "Último intento", "Последняя попытка", "آخر محاولة"],
        ["catalogConfirmed"] = ["Katalog bestätigt", "Catalogue confirmed", "Catálogo confirmado", "Каталог подтверждён", "الكتالوج اتأكد"],
        ["technical"] = ["Letzte Server-/Dateimeldung", "Last server/file message", "Último mensaje del servidor/archivo", "Последнее сообщение сервера/файла", "آخر رسالة من السيرفر أو الملف"],
        ["caseReason"] = ["Anlass der Eigentumsmeldung", "Reason for ownership report", "Motivo del informe", "Причина сообщения о собственности", "سبب بلاغ الملكية"],
        ["waiting"] = ["Noch keine vollständige Serverbestätigung", "No full server confirmation yet", "Sin confirmación completa todavía", "Полного подтверждения сервера пока нет", "لسه مفيش تأكيد كامل من السيرفر"],
        ["sourceUnavailable"] = ["Die gemeldete Einheit ist in dieser Firmenansicht nicht verfügbar. Bitte Fallnummer und Fehlermeldung aus den Abgleichdetails an die Plattformverwaltung geben.", "The reported unit is unavailable in this company view. Send the case ID and synchronization error to platform administration.", "La unidad no está disponible en esta vista. Envía el ID del caso y el error a la administración.", "Объект недоступен в этом представлении компании. Передайте номер дела и ошибку администрации.", "الوحدة مش متاحة في عرض الشركة ده. ابعت رقم الحالة ورسالة الخطأ من تفاصيل المزامنة لإدارة المنصة."],
        ["reviewHint"] = ["Die Übertragung ist bestätigt. Eine fachliche Eigentumsprüfung erfolgt separat durch die Plattformverwaltung; ein erneuter Abgleich ersetzt diese Prüfung nicht.", "The upload is confirmed. Platform administration reviews ownership separately; synchronizing again does not replace that review.", "Envío confirmado. La plataforma revisa la propiedad por separado; otra sincronización no sustituye esa revisión.", "Передача подтверждена. Администрация отдельно проверяет право собственности; повторная синхронизация не заменяет проверку.", "الرفع اتأكد. إدارة المنصة بتراجع الملكية بشكل منفصل؛ المزامنة تاني مش بديل للمراجعة."],
        ["preview"] = ["Firmenvorschau: kein Abgleich unter einer fremden Firma. Für deren Abgleich im echten Firmenkonto anmelden.", "Company preview: no synchronization as another company. Sign in to its real account to synchronize.", "Vista previa: no sincroniza como otra empresa. Accede con su cuenta real.", "Просмотр компании: синхронизация от другой компании запрещена. Войдите в её реальную учётную запись.", "معاينة الشركة: مفيش مزامنة باسم شركة تانية. ادخل بحسابها الحقيقي للمزامنة."],
        ["help"] = [
            "Windows: Der Datenstatus im Kopf und Details anzeigen öffnen Abgleich und Ursachen – ohne automatisch erneut zu senden. Eigentumsmeldungen zeigen Projekt, Einheit, Fallnummer, Anlass und letzte Server-/Dateimeldung; Betroffenen Eintrag öffnen markiert die Einheit in Immobilien. Erneut abgleichen ist eine getrennte Aktion. Übertragung und fachliche Eigentumsprüfung sind getrennt: ein bestätigter offener Prüfungsfall ist kein Synchronisierungsfehler. Ein Teilfehler wird nicht als vollständiger Erfolg gemeldet. Sichtbar sind nur Fälle im zulässigen Firmen-/Rollenumfang. Diese Detailansicht gibt es noch nicht in der Handy-App. Version und Updates stehen kompakt nebeneinander unten im Windows-Menü.",
            "Windows: The header data status and Show details open Synchronization and causes without automatically resending. Ownership reports show project, unit, case ID, reason and last server/file message; Open affected record selects the unit in Properties. Retry is separate. Transfer and ownership review are distinct: a confirmed pending review is not a sync error. Partial failure is not reported as full success. Cases remain company/role scoped. This detail view is not yet in the mobile app. Version and updates sit side by side at the bottom of the Windows menu.",
            "Windows: El estado y Ver detalles abren causas sin reenviar. Los informes muestran proyecto, unidad, ID, motivo y mensaje; Abrir registro selecciona la unidad. Reintentar es independiente. Una revisión confirmada pendiente no es un error de sincronización. Un error parcial no es éxito total. Se respetan empresa y rol. Aún no está en móvil. Versión y actualizaciones están juntas al pie del menú.",
            "Windows: Статус и детали открывают причины без повторной отправки. Сообщения показывают проект, объект, номер, причину и ответ; открытие выбирает объект. Повтор — отдельная команда. Подтверждённая передача с ожидающей проверкой не является ошибкой синхронизации. Частичный сбой не считается полным успехом. Соблюдаются права компании и роли. На телефоне этой панели пока нет. Версия и обновления рядом внизу меню.",
            "ويندوز: حالة البيانات وزر عرض التفاصيل بيفتحوا الأسباب من غير إعادة إرسال. بلاغات الملكية بتعرض المشروع والوحدة ورقم الحالة والسبب وآخر رسالة؛ فتح السجل بيحدد الوحدة في العقارات. إعادة المزامنة زر منفصل. البلاغ المؤكد اللي مستني مراجعة مش خطأ مزامنة، والفشل الجزئي مش نجاح كامل. العرض حسب الشركة والدور. التفاصيل دي لسه مش على الموبايل. الإصدار والتحديثات جنب بعض تحت في قايمة ويندوز."]
    };

    /// <summary>
    /// Returns the localized text for a key, or the key itself when it is absent, so a misspelled
    /// key shows up literally in the dialog rather than throwing. For example, Get("retry", "es")
    /// gives "Reintentar sincronización", while Get("retrys", "es") gives "retrys".
    /// </summary>
    public static string Get(string key, string language)
    {
        // Only the exact codes de, es, ru, ar and ar-EG choose a non-English entry. Every other
        // code, including "en-US", "de-DE" or an unsupported language, falls to index 1, English.
        // The comparison is case-sensitive, so "DE" also gets English.
        var index = language switch { "de" => 0, "es" => 2, "ru" => 3, "ar" or "ar-EG" => 4, _ => 1 };
        // Unlike the progress-text lookup, help has no paragraph appended; the stored text is
        // returned unchanged.
        return Texts.TryGetValue(key, out var values) ? values[index] : key;
    }
}
