/*
 * Builds localized live-progress text for a running synchronization from a
 * SynchronizationProgressState. Texts maps stage names, unit names and format templates to
 * five-language arrays, and Get picks one element by language code. Stage and Count turn the
 * current progress record into a stage title and an optional count line. Summary joins those with
 * the elapsed and since-last-report times, optional catalogue totals and a quiet notice into
 * newline-separated lines.
 */
using System.Globalization;
using Syvania.Core.Synchronization;

namespace Syvania.Core.Services;

/// <summary>Language-complete display text for live synchronization progress.</summary>
public static class SynchronizationProgressText
{
    /// <summary>
    /// Every array is ordered German, English, Spanish, Russian, Arabic to match the index chosen
    /// in Get, and must keep all five elements, or a lookup for a later language throws
    /// IndexOutOfRangeException. Stage keys equal the stage enum's member names so Stage can look
    /// them up with ToString(). The unit words Projects, Units, Files and CustomersUnit feed the
    /// {2} or {1} slot of the count templates, where {0} is processed and {1} is total.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        ["running"] = ["Abgleich läuft", "Synchronization running", "Sincronización en curso", "Синхронизация идёт", "المزامنة شغالة"],
        ["CatalogDownload"] = ["Katalog vom Server abrufen", "Fetching server catalogue", "Recibiendo catálogo", "Загрузка каталога", "تحميل الكتالوج من السيرفر"],
        ["Companies"] = ["Firmenzuordnung übernehmen", "Applying company references", "Aplicando empresas", "Применение компаний", "تحديث ربط الشركات"],
        ["CatalogPrepareUpload"] = ["Lokale Katalogänderungen prüfen", "Checking local catalogue changes", "Revisando cambios locales", "Проверка локальных изменений", "مراجعة تغييرات الكتالوج المحلية"],
        ["CatalogUpload"] = ["Katalogänderungen senden", "Sending catalogue changes", "Enviando cambios", "Отправка изменений каталога", "إرسال تغييرات الكتالوج"],
        ["CatalogPrepare"] = ["Projekte und Einheiten vorbereiten", "Preparing projects and units", "Preparando proyectos y unidades", "Подготовка проектов и объектов", "تجهيز المشاريع والوحدات"],
        ["CatalogSave"] = ["Katalog auf diesem PC speichern", "Saving catalogue on this PC", "Guardando catálogo en este PC", "Сохранение каталога на ПК", "حفظ الكتالوج على الكمبيوتر"],
        ["CatalogReady"] = ["Katalog lokal übernommen", "Catalogue applied locally", "Catálogo aplicado localmente", "Каталог сохранён локально", "الكتالوج اتحفظ محليًا"],
        ["CatalogMediaCheck"] = ["Katalogdateien prüfen", "Checking catalogue files", "Revisando archivos del catálogo", "Проверка файлов каталога", "مراجعة ملفات الكتالوج"],
        ["CatalogMediaUpload"] = ["Katalogdatei hochladen", "Uploading catalogue file", "Subiendo archivo del catálogo", "Отправка файла каталога", "رفع ملف الكتالوج"],
        ["PrivateDownload"] = ["Firmenangebote abrufen und übernehmen", "Fetching and applying company listings", "Recibiendo ofertas de empresa", "Загрузка предложений компании", "تحميل وتحديث عروض الشركة"],
        ["PrivateUpload"] = ["Änderungen an Firmenangeboten abgleichen", "Synchronizing company listing changes", "Sincronizando cambios de ofertas", "Синхронизация изменений предложений", "مزامنة تغييرات عروض الشركة"],
        ["PrivateMediaList"] = ["Dateiliste der Firmenangebote abrufen", "Fetching company listing file index", "Recibiendo lista de archivos", "Загрузка списка файлов компании", "تحميل قايمة ملفات عروض الشركة"],
        ["PrivateMediaCheck"] = ["Dateien des aktuellen Projekts prüfen", "Checking current project files", "Revisando archivos del proyecto actual", "Проверка файлов текущего проекта", "مراجعة ملفات المشروع الحالي"],
        ["PrivateMediaDownload"] = ["Projektdatei herunterladen und prüfen", "Downloading and verifying project file", "Descargando y verificando archivo", "Загрузка и проверка файла проекта", "تحميل ملف المشروع والتأكد منه"],
        ["PrivateMediaUpload"] = ["Projektdatei hochladen", "Uploading project file", "Subiendo archivo del proyecto", "Отправка файла проекта", "رفع ملف المشروع"],
        ["Customers"] = ["Kundendaten abgleichen", "Synchronizing customers", "Sincronizando clientes", "Синхронизация клиентов", "مزامنة بيانات العملاء"],
        ["Reservations"] = ["Reservierungen abgleichen", "Synchronizing reservations", "Sincronizando reservas", "Синхронизация бронирований", "مزامنة الحجوزات"],
        ["Ownership"] = ["Eigentumsmeldungen abgleichen", "Synchronizing ownership reports", "Sincronizando informes de propiedad", "Синхронизация сообщений о собственности", "مزامنة بلاغات الملكية"],
        ["Dashboard"] = ["Dashboard aktualisieren", "Updating dashboard", "Actualizando panel", "Обновление панели", "تحديث لوحة المتابعة"],
        ["Notifications"] = ["Rückmeldungen anzeigen", "Displaying results", "Mostrando resultados", "Отображение результатов", "عرض النتائج"],
        ["Projects"] = ["Projekte", "projects", "proyectos", "проектов", "مشاريع"],
        ["Units"] = ["Einheiten", "units", "unidades", "объектов", "وحدات"],
        ["Files"] = ["Dateien", "files", "archivos", "файлов", "ملفات"],
        ["CustomersUnit"] = ["Kunden", "customers", "clientes", "клиентов", "عملاء"],
        ["count"] = [
            "Dieser Schritt: {0:N0} von {1:N0} {2} bearbeitet",
            "This step: {0:N0} of {1:N0} {2} processed",
            "Este paso: {0:N0} de {1:N0} {2} procesados",
            "Этот этап: обработано {0:N0} из {1:N0} {2}",
            "الخطوة دي: اتراجع {0:N0} من {1:N0} {2}"
        ],
        ["countUnknown"] = [
            "Bisher {0:N0} {1} bearbeitet · Gesamtzahl noch unbekannt",
            "Processed {0:N0} {1} so far · total not yet known",
            "Procesados {0:N0} {1} · total aún desconocido",
            "Обработано {0:N0} {1} · итоговое число пока неизвестно",
            "اتراجع {0:N0} {1} لحد دلوقتي · العدد الكلي لسه مش معروف"
        ],
        ["elapsed"] = [
            "Laufzeit {0} · letzte Fortschrittsmeldung vor {1}",
            "Elapsed {0} · last progress report {1} ago",
            "Tiempo {0} · último progreso hace {1}",
            "Прошло {0} · последняя отметка {1} назад",
            "المدة {0} · آخر تقدم من {1}"
        ],
        ["quiet"] = [
            "Seit mindestens 30 Sekunden keine neue Fortschrittsmeldung. Der Schritt läuft noch; das allein bedeutet keinen Abbruch. Nicht erneut starten.",
            "No new progress report for at least 30 seconds. This step is still running; this alone does not mean failure. Do not restart it.",
            "Sin progreso nuevo desde hace al menos 30 segundos. El paso sigue activo; no implica un fallo. No reiniciar.",
            "Нет новой отметки минимум 30 секунд. Этап ещё выполняется; это не означает сбой. Не запускайте повторно.",
            "مفيش تقدم جديد من 30 ثانية على الأقل. الخطوة لسه شغالة؛ ده لوحده مش معناه فشل. ما تبدأش تاني."
        ],
        ["catalogLoaded"] = [
            "Gemeinsamer Katalog lokal gespeichert: {0:N0} Projekte · {1:N0} Einheiten. Weitere Teilabgleiche laufen noch.",
            "Shared catalogue saved locally: {0:N0} projects · {1:N0} units. Other synchronization steps are still running.",
            "Catálogo compartido guardado: {0:N0} proyectos · {1:N0} unidades. Quedan otros pasos.",
            "Общий каталог сохранён: {0:N0} проектов · {1:N0} объектов. Другие этапы ещё выполняются.",
            "الكتالوج المشترك اتحفظ: {0:N0} مشاريع · {1:N0} وحدات. باقي خطوات المزامنة لسه شغالة."
        ],
        ["help"] = [
            "Windows zeigt während des Abgleichs den aktuellen Schritt, Laufzeit und Zeit seit der letzten Fortschrittsmeldung. Mengen gelten nur für den genannten Schritt, nicht für den gesamten Abgleich; unbekannte Gesamtmengen bleiben offen. Bei 30 Sekunden ohne neue Meldung erscheint ein Hinweis, keine automatische Fehlerbehauptung. Der Kopfstatus und Details anzeigen bleiben anklickbar, die Details aktualisieren sich automatisch. Ein zweiter Abgleich bleibt gesperrt. Ein bereits gespeicherter gemeinsamer Katalog bedeutet nicht, dass Firmenangebote, Dateien, Kunden und Reservierungen fertig abgeglichen sind. Diese Fortschrittsanzeige ist noch nicht in der Handy-App verfügbar.",
            "During synchronization, Windows shows the current step, elapsed time and time since the last progress report. Counts apply only to the named step, not the whole run; unknown totals remain unknown. After 30 seconds without a new report, a notice appears without claiming failure. The header status and Show details remain clickable and details refresh automatically. A second synchronization remains disabled. A saved shared catalogue does not mean company listings, files, customers and reservations are finished. This progress display is not yet available in the mobile app.",
            "Windows muestra el paso actual, duración y tiempo desde el último progreso. Las cantidades son del paso, no del proceso completo; no se inventan totales. Tras 30 segundos sin novedades se muestra un aviso, no un fallo. Estado y detalles siguen accesibles y se actualizan; no se permite otra sincronización paralela. Guardar el catálogo no termina los demás pasos. Esta vista aún no existe en móvil.",
            "Windows показывает текущий этап, время работы и давность последней отметки. Счётчики относятся только к этапу, неизвестные итоги не угадываются. Через 30 секунд без новой отметки появляется уведомление, не сообщение о сбое. Статус и детали доступны и обновляются; повторный параллельный запуск запрещён. Сохранение каталога не завершает остальные этапы. На телефоне этой панели пока нет.",
            "ويندوز بيعرض الخطوة الحالية والمدة والوقت من آخر تقدم. الأعداد تخص الخطوة بس مش المزامنة كلها؛ المجموع المجهول بيفضل مجهول. بعد 30 ثانية من غير تقدم بيظهر تنبيه مش حكم بالفشل. الحالة والتفاصيل يفضلوا متاحين وبيتحدثوا تلقائيًا؛ ما ينفعش تبدأ مزامنة تانية في نفس الوقت. حفظ الكتالوج مش معناه إن العروض والملفات والعملاء والحجوزات خلصوا. العرض ده لسه مش متاح على الموبايل."
        ]
    };

    public static string Get(string key, string language)
    {
        // Only the exact codes de, es, ru, ar and ar-EG choose a non-English entry. Any other
        // code, such as "en-US", "de-AT" or "fr", falls back to index 1, English, and the match is
        // case-sensitive.
        var index = language switch { "de" => 0, "es" => 2, "ru" => 3, "ar" or "ar-EG" => 4, _ => 1 };
        // An unknown key comes back unchanged, so an unmapped stage shows its raw enum name
        // instead of failing.
        var value = Texts.TryGetValue(key, out var values) ? values[index] : key;
        // Help gets a second paragraph about the pause before the next periodic refresh, appended
        // in the same language through the same index.
        return key == "help"
            ? value + " " + (new[] {
                "Nach Abschluss wartet der regelmäßige automatische Abgleich mindestens 30 Sekunden; ein langer Lauf startet nicht sofort neu. Bewusster Neuabgleich und lokale Änderungen bleiben davon ausgenommen.",
                "Periodic automatic refresh waits at least 30 seconds after completion; a long run does not immediately restart. Explicit refresh and local changes are not delayed by this pause.",
                "La actualización automática espera al menos 30 segundos después de terminar; un proceso largo no se reinicia enseguida. La actualización manual y los cambios locales no se retrasan.",
                "Следующая периодическая синхронизация начинается не раньше чем через 30 секунд после завершения. Долгий цикл не повторяется сразу; ручной запуск и локальные изменения не задерживаются.",
                "المزامنة الدورية بتستنى 30 ثانية على الأقل بعد ما تخلص؛ الدورة الطويلة مش بتبدأ تاني فورًا. التحديث اليدوي والتغييرات المحلية مش بيتأخروا بسبب الوقفة دي."
            })[index]
            : value;
    }

    /// <summary>
    /// Depends on each stage enum name having a Texts key; a missing one surfaces as the raw name
    /// through Get's fallback.
    /// </summary>
    public static string Stage(SynchronizationProgress progress, string language) => Get(progress.Stage.ToString(), language);

    public static string Count(SynchronizationProgress progress, string language)
    {
        // With no processed value, or a negative one, there is no count line, and Summary then
        // skips it.
        if (progress.Processed is null || progress.Processed < 0) return "";
        // Unit enum names map straight to Texts keys, except Customers, whose key already holds
        // the stage text, so the unit word is stored under CustomersUnit.
        var unit = Get(progress.Unit == SynchronizationProgressUnit.Customers ? "CustomersUnit" : progress.Unit.ToString(), language);
        // Bare "ar" is widened to ar-EG. The culture drives the N0 digit grouping: 12345 prints as
        // "12.345" for de and "12,345" for en.
        var culture = CultureInfo.GetCultureInfo(language == "ar" ? "ar-EG" : language);
        // The known-total template is used only when Total is non-negative and not below
        // Processed. For example, Processed 120 with Total 80, or with Total null, falls to
        // countUnknown, so "120 of 80" is never shown.
        return progress.Total is >= 0 && progress.Processed <= progress.Total
            ? string.Format(culture, Get("count", language), progress.Processed, progress.Total, unit)
            : string.Format(culture, Get("countUnknown", language), progress.Processed, unit);
    }

    /// <summary>
    /// Shows whole minutes, then two-digit seconds: 75.5 seconds gives "1:15" and 3725 seconds
    /// gives "62:05". Each part is clamped at 0, so any negative span, such as -90 seconds, shows
    /// "0:00".
    /// </summary>
    private static string Duration(TimeSpan value)
        => Math.Max(0, (int)value.TotalMinutes).ToString(CultureInfo.InvariantCulture) + ":" + Math.Max(0, value.Seconds).ToString("00", CultureInfo.InvariantCulture);

    /// <summary>
    /// elapsed is measured from the start of the run, and LastProgressAt is a TimeSpan on the same
    /// clock, so their difference is the time since the last report.
    /// </summary>
    public static string Summary(SynchronizationProgressState state, TimeSpan elapsed, string language)
    {
        var lines = new List<string> { Stage(state.Current, language) };
        var count = Count(state.Current, language);
        if (count.Length > 0) lines.Add(count);
        // No culture is passed here because both arguments are already formatted strings. Example:
        // elapsed 2:10 with the last report at 1:40 gives "since 0:30".
        lines.Add(string.Format(Get("elapsed", language), Duration(elapsed), Duration(elapsed - state.LastProgressAt)));
        // Catalogue totals appear whenever both counts are set, whatever the current stage, so the
        // line stays while later stages run.
        if (state.CatalogProjects.HasValue && state.CatalogUnits.HasValue)
            lines.Add(string.Format(CultureInfo.GetCultureInfo(language == "ar" ? "ar-EG" : language), Get("catalogLoaded", language), state.CatalogProjects.Value, state.CatalogUnits.Value));
        // The state's IsQuiet decides, for this elapsed value, whether the quiet notice is added
        // as the last line.
        if (state.IsQuiet(elapsed)) lines.Add(Get("quiet", language));
        // Lines are joined with a bare "\n" rather than Environment.NewLine.
        return string.Join("\n", lines);
    }
}
