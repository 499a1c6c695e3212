/*
 * Supplies the localized labels, hints and button captions for the resale draft screens from one
 * fixed table. Each key maps to a five-entry array ordered German, English, Spanish, Russian,
 * Arabic, and Get turns a language code into a position in that array. The table is built once,
 * when the class is first used, and is only read after that. A key that is not in the table comes
 * back unchanged, so a missing entry shows its key instead of failing.
 */
using System.Collections.Generic;

namespace Syvania.Core.Services;

/// <summary>
/// The table is the class's only state, so callers need no instance and can call Get with any key
/// and language.
/// </summary>
public static class ResaleDraftText
{
    /// <summary>
    /// Keys are compared with the default case-sensitive string comparer, so "title" (the screen
    /// heading) and "Title" (the field label) are separate entries and must stay separate. Every
    /// array has to keep exactly five strings in the column order that Get expects. A shorter array
    /// throws IndexOutOfRangeException for the languages past its end, and a reordered one shows
    /// text in the wrong language. A new key needs text in all five columns, because there is no
    /// fallback to English inside an array.
    /// </summary>
    private static readonly Dictionary<string, string[]> Values = new()
    {
        // Surface
        ["title"] = ["Wiederverkaufsentwürfe", "Resale drafts", "Borradores de reventa", "Черновики перепродажи", "مسودات إعادة البيع"],
        ["hint"] = ["Firmenintern · Zur Prüfung gesperrt. Kein veröffentlichtes, teilbares oder reservierbares Angebot. Unbekannte Angaben leer lassen. Provision zusätzlich zum Angebotspreis. Originalquelle bleibt unverändert.", "Company-private · Blocked for review. Not published, shareable or reservable. Leave unknown values blank. Commission is additional to the asking price. Original source is preserved.", "Privado de la empresa · Bloqueado para revisión. No se publica, comparte ni reserva. Deje vacíos los datos desconocidos. Comisión adicional al precio. Se conserva la fuente original.", "Только для компании · Заблокировано для проверки. Без публикации, передачи и бронирования. Неизвестные данные оставьте пустыми. Комиссия сверх цены. Исходный источник сохраняется.", "خاص بالشركة · محظور لحد المراجعة. مش منشور ومش قابل للمشاركة أو الحجز. سيب البيانات المجهولة فاضية. العمولة زيادة على السعر. المصدر الأصلي محفوظ."],
        ["online"] = ["Online-Anmeldung nötig. Aktualisieren lädt den Firmenbestand; keine Offline-Kopie.", "Online sign-in required. Refresh loads company drafts; no offline copy.", "Requiere acceso en línea. Actualizar carga borradores; sin copia local.", "Нужен вход онлайн. Обновление загружает черновики; без офлайн-копии.", "لازم دخول أونلاين. التحديث بيحمّل مسودات الشركة؛ مفيش نسخة أوفلاين."],
        ["error"] = ["Nicht gespeichert oder geladen. Verbindung und Berechtigung prüfen. Bei zwischenzeitlicher Änderung schließen, neu laden und erneut bearbeiten; Eingaben werden nicht automatisch überschrieben.", "Not saved or loaded. Check connection and permission. If another user changed this draft, close, reload and edit again; inputs are not automatically overwritten.", "No se guardó o cargó. Compruebe conexión y permisos. Si hubo cambios, cierre, recargue y edite de nuevo; no se sobrescriben automáticamente.", "Не сохранено или не загружено. Проверьте сеть и права. При изменениях закройте, загрузите заново и отредактируйте; автоматической перезаписи нет.", "ما اتحفظش أو ما اتحمّلش. راجع الاتصال والصلاحيات. لو حد عدّل المسودة اقفل وحمّل تاني وعدّل؛ مفيش استبدال تلقائي."],

        // Actions
        ["refresh"] = ["Aktualisieren", "Refresh", "Actualizar", "Обновить", "تحديث"],
        ["new"] = ["Neuer Entwurf", "New draft", "Nuevo borrador", "Новый черновик", "مسودة جديدة"],
        ["open"] = ["Ansehen / bearbeiten", "View / edit", "Ver / editar", "Просмотр / правка", "عرض / تعديل"],
        ["save"] = ["Entwurf speichern", "Save draft", "Guardar borrador", "Сохранить черновик", "حفظ المسودة"],
        ["close"] = ["Schließen", "Close", "Cerrar", "Закрыть", "قفل"],
        ["help"] = ["Hilfe", "Help", "Ayuda", "Справка", "مساعدة"],
        ["loading"] = ["Lade …", "Loading …", "Cargando …", "Загрузка …", "جاري التحميل …"],
        ["readOnly"] = ["Nur lesen", "Read only", "Solo lectura", "Только чтение", "عرض بس"],

        // Fields
        ["Title"] = ["Bezeichnung", "Title", "Título", "Название", "العنوان"],
        ["Location"] = ["Lage / Adresse", "Location / address", "Ubicación / dirección", "Расположение / адрес", "الموقع / العنوان"],
        ["SellerName"] = ["Verkäufer / Ansprechpartner laut Quelle", "Seller / contact according to source", "Vendedor / contacto según fuente", "Продавец / контакт по источнику", "البائع / جهة الاتصال حسب المصدر"],
        ["SellerContact"] = ["Kontaktangabe (optional)", "Contact details (optional)", "Contacto (opcional)", "Контактные данные (необязательно)", "بيانات الاتصال (اختياري)"],
        ["ReportedAreaSquareMeters"] = ["Fläche laut Quelle (m²)", "Area stated by source (m²)", "Superficie indicada (m²)", "Площадь по источнику (м²)", "المساحة حسب المصدر (م²)"],
        ["AreaBasis"] = ["Flächenart", "Area basis", "Tipo de superficie", "Тип площади", "نوع المساحة"],
        ["Unspecified"] = ["Ungeklärt", "Unconfirmed", "Sin confirmar", "Не подтверждено", "غير مؤكد"],
        ["Living"] = ["Wohnfläche / netto", "Living / net area", "Superficie útil / neta", "Жилая / чистая площадь", "مساحة صافية"],
        ["Gross"] = ["Bruttofläche", "Gross area", "Superficie bruta", "Общая площадь", "مساحة إجمالية"],
        ["AskingPrice"] = ["Angebotspreis laut Quelle", "Asking price per source", "Precio según fuente", "Цена по источнику", "السعر حسب المصدر"],
        ["CurrencyCode"] = ["Währung", "Currency", "Moneda", "Валюта", "العملة"],
        ["CommissionPercent"] = ["Zusätzliche Provision (%)", "Additional commission (%)", "Comisión adicional (%)", "Дополнительная комиссия (%)", "عمولة إضافية (%)"],
        ["Bedrooms"] = ["Schlafzimmer", "Bedrooms", "Dormitorios", "Спальни", "غرف النوم"],
        ["Bathrooms"] = ["Bäder", "Bathrooms", "Baños", "Ванные", "الحمامات"],
        ["Floor"] = ["Etage (0 = Erdgeschoss)", "Floor (0 = ground)", "Planta (0 = baja)", "Этаж (0 = первый наземный)", "الدور (0 = أرضي)"],
        ["HasElevator"] = ["Aufzug", "Elevator", "Ascensor", "Лифт", "أسانسير"],
        ["yes"] = ["Ja", "Yes", "Sí", "Да", "أيوه"],
        ["no"] = ["Nein", "No", "No", "Нет", "لا"],
        ["Notes"] = ["Prüfnotizen / offene Punkte", "Review notes / open questions", "Notas / pendientes", "Заметки / открытые вопросы", "ملاحظات المراجعة / النواقص"],
        ["source"] = ["Originalquelle (unverändert)", "Original source (unchanged)", "Fuente original (sin cambios)", "Исходный источник (без изменений)", "المصدر الأصلي (من غير تغيير)"],
        ["workflow"] = [
            "Windows: Weiterverkäufe → Wiederverkaufsentwürfe. Plattformteam: Kundenbestand → Firma öffnen → Wiederverkaufsentwürfe. Maklerbüro-Admins dürfen bearbeiten; Makler lesen. Plattform-Admins sehen alle berechtigten Firmen, Mitarbeiter nur zugewiesene Firmen gemäß Lese-/Schreibrecht. Die Testansicht bleibt lesend.",
            "Windows: Resales → Resale drafts. Platform team: Customer inventory → open company → Resale drafts. Brokerage admins can edit; agents read. Platform admins access eligible companies, employees only assigned companies with their read/write permission. Test preview remains read-only.",
            "Windows: Reventas → Borradores. Equipo: inventario de clientes → empresa → Borradores. Administradores de agencia editan; agentes leen. Personal de plataforma solo empresas asignadas según permisos. Vista de prueba de solo lectura.",
            "Windows: Перепродажи → Черновики. Платформа: объекты клиентов → компания → Черновики. Администраторы агентства редактируют; агенты читают. Сотрудники платформы видят только назначенные компании согласно правам. Тестовый просмотр только для чтения.",
            "ويندوز: إعادة البيع ← المسودات. فريق المنصة: مخزون العملاء ← افتح الشركة ← المسودات. مدير المكتب بيعدّل والوكيل بيقرأ. مدير المنصة يشوف الشركات المسموح بيها والموظف الشركات المخصصة ليه حسب صلاحياته. عرض الاختبار للقراءة بس."],
        ["limits"] = ["Online-Speicherung mit Versionsprüfung. Kein automatisches Zusammenführen, keine Freigabe oder Umwandlung in ein aktives Angebot. Bilder/Videos sind noch nicht in Entwürfen speicherbar. Auf Android ist die Entwurfsbearbeitung noch nicht verfügbar.", "Online saving with revision checks. No automatic merge, publication or conversion to an active offer. Draft attachments are not supported yet. Draft editing is not available on Android yet.", "Guardado en línea con control de versión. Sin combinación automática, publicación ni conversión a oferta activa. Sin adjuntos en borradores ni edición en Android todavía.", "Сохранение онлайн с проверкой версии. Без автоматического слияния, публикации и превращения в активное предложение. Вложения и редактирование на Android пока недоступны.", "حفظ أونلاين مع مراجعة النسخة. مفيش دمج تلقائي أو نشر أو تحويل لعرض نشط. الصور والفيديو لسه مش بيتحفظوا في المسودات، والتعديل على أندرويد لسه مش متاح."]
    };

    /// <summary>
    /// Resolves a key to text in two steps: it looks up the key, then picks the column from the
    /// language. The language must match a code exactly. Regional forms other than "ar-EG", such as
    /// "de-AT" or "es-MX", are not split and fall through to English. A null language does the
    /// same, because no constant pattern matches null. A null key makes Dictionary.TryGetValue
    /// throw ArgumentNullException.
    /// </summary>
    public static string Get(string key, string language)
    {
        // Get("save", "es") finds the key, maps "es" to 2 and returns "Guardar borrador".
        // Get("save", "ar-EG") maps to 4 and returns the Arabic caption, and Get("save", "fr")
        // maps to 1 and returns "Save draft". Get("draftState", "de") finds no entry and returns
        // "draftState" itself. The column order here puts Spanish at 2 and Arabic at 4, which
        // differs from ResaleSharingText, so arrays cannot be copied between the two classes as
        // they are.
        return Values.TryGetValue(key, out var values)
            ? values[language switch { "de" => 0, "es" => 2, "ru" => 3, "ar" or "ar-EG" => 4, _ => 1 }]
            : key;
    }
}
