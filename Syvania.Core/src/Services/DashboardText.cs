/*
 * Serves the dashboard's user-facing text in five languages from a fixed in-memory table, where
 * each key maps to one array of translations and Get chooses the array slot from a language code.
 * The status keys available, reserved, sold, blocked, unavailable and unknown match the bucket
 * keys produced by DashboardInventory.FromVisibleProjects, so a bucket key can be looked up
 * directly. That method omits the unknown bucket when its count is zero, so the "unknown" label
 * only has a bucket to describe when some unit has an unmapped status. The inventoryHint text
 * describes the same rule FromVisibleProjects applies when it counts available units in blocked
 * projects as blocked.
 */
namespace Syvania.Core.Services;

/// <summary>
/// Lookups are read-only. Keys are compared with the dictionary's default ordinal, case-sensitive
/// comparer, so "Available" does not find "available". There is no fallback for a missing key; the
/// only fallback is for an unrecognized language.
/// </summary>
public static class DashboardText
{
    /// <summary>
    /// Every entry holds five strings in a fixed column order: German, English, Spanish, Russian
    /// and Arabic. This order matches the indexes chosen in Get, so a new entry must supply all
    /// five in that order, or Get throws IndexOutOfRangeException for the missing columns. The
    /// reviewCount entry is a composite format string with a {0:N0} placeholder, suited to the
    /// ImportReviewCount value. Get returns it unformatted, so the caller must pass it through
    /// string.Format with a culture such as ExchangeCalculator.Culture(language) so that N0 groups
    /// digits the way that language expects.
    /// </summary>
    private static readonly Dictionary<string, string[]> Entries = new()
    {
        ["welcome"] = ["Willkommen", "Welcome", "Bienvenido/a", "Добро пожаловать", "أهلاً"],
        ["inventory"] = ["Bestand im Überblick", "Inventory availability", "Disponibilidad del inventario", "Доступность объектов", "حالة الوحدات"],
        ["scope"] = ["Sichtbarer Projektbestand · Stand des letzten Datenabgleichs", "Visible project inventory · last synchronized data", "Inventario visible · última sincronización", "Доступные проекты · последняя синхронизация", "وحدات المشاريع المسموح بعرضها · آخر بيانات متزامنة"],
        ["total"] = ["Einheiten gesamt", "Total units", "Total de unidades", "Всего объектов", "إجمالي الوحدات"],
        ["available"] = ["Verfügbar", "Available", "Disponible", "Доступно", "متاحة"],
        ["reserved"] = ["Reserviert", "Reserved", "Reservado", "Зарезервировано", "محجوزة"],
        ["sold"] = ["Verkauft", "Sold", "Vendido", "Продано", "مباعة"],
        ["blocked"] = ["Gesperrt", "Blocked", "Bloqueado", "Заблокировано", "محظورة"],
        ["unavailable"] = ["Nicht verfügbar", "Unavailable", "No disponible", "Недоступно", "غير متاحة"],
        ["unknown"] = ["Status ungeklärt", "Status unconfirmed", "Estado sin confirmar", "Статус не подтверждён", "الحالة مش مؤكدة"],
        ["emptyInventory"] = ["Noch keine Einheiten im sichtbaren Bestand.", "No units in the visible inventory yet.", "Aún no hay unidades visibles.", "Пока нет доступных объектов.", "لسه مفيش وحدات في المعروض المتاح ليك."],
        ["emptyProjects"] = ["Noch keine sichtbaren Projekte. Neue Projekte erscheinen hier nach dem Anlegen oder Datenabgleich.", "No visible projects yet. New projects appear here after creation or synchronization.", "Aún no hay proyectos visibles. Aparecerán al crearlos o sincronizar.", "Пока нет доступных проектов. Они появятся после создания или синхронизации.", "لسه مفيش مشاريع ظاهرة. المشاريع الجديدة هتظهر بعد إضافتها أو المزامنة."],
        ["projects"] = ["Projektübersicht", "Projects overview", "Resumen de proyectos", "Обзор проектов", "نظرة على المشاريع"],
        ["allProjects"] = ["Alle Projekte öffnen", "View all projects", "Ver todos los proyectos", "Все проекты", "عرض كل المشاريع"],
        ["recent"] = ["Zuletzt aktualisierte Projekte", "Recently updated projects", "Proyectos actualizados recientemente", "Недавно обновлённые проекты", "آخر المشاريع اللي اتحدّثت"],
        ["locations"] = ["Einheiten nach Standort", "Units by location", "Unidades por ubicación", "Объекты по местоположению", "الوحدات حسب المكان"],
        ["projectStages"] = ["Projektstatus im Überblick", "Projects by stage", "Proyectos por fase", "Проекты по стадиям", "المشاريع حسب المرحلة"],
        ["locationsHint"] = ["Alle Status · fünf größte Standorte und übrige zusammen · fehlender Standort bleibt sichtbar", "All statuses · top five locations and others combined · missing locations shown", "Todos los estados · cinco ubicaciones principales y otras · sin ubicación indicado", "Все статусы · пять крупнейших групп и остальные · без адреса отдельно", "كل الحالات · أكبر خمس أماكن والباقي مع بعض · المكان الناقص ظاهر"],
        ["stagesHint"] = ["Anzahl Projekte nach erfasstem Status · keine Schätzung des Baufortschritts", "Project counts by recorded stage · not estimated construction progress", "Cantidad por fase registrada · no estima avance", "Количество по записанной стадии · не оценка хода стройки", "عدد المشاريع حسب الحالة المسجلة · مش تقدير لتقدم البناء"],
        ["otherLocations"] = ["Weitere Standorte", "Other locations", "Otras ubicaciones", "Другие места", "أماكن تانية"],
        ["noChartData"] = ["Noch keine Daten im sichtbaren Bestand.", "No visible inventory data yet.", "Aún no hay datos visibles.", "Пока нет доступных данных.", "لسه مفيش بيانات في المعروض."],
        ["stagePlanning"] = ["Planung", "Planning", "Planificación", "Планирование", "تخطيط"],
        ["stageUnderConstruction"] = ["Im Bau", "Under construction", "En construcción", "Строится", "تحت الإنشاء"],
        ["stageAvailable"] = ["Aktiv", "Active", "Activo", "Активен", "نشط"],
        ["stageCompleted"] = ["Fertiggestellt", "Completed", "Finalizado", "Завершён", "مكتمل"],
        ["stagePaused"] = ["Pausiert", "Paused", "Pausado", "Приостановлен", "متوقف مؤقتًا"],
        ["stageCancelled"] = ["Abgebrochen", "Cancelled", "Cancelado", "Отменён", "ملغي"],
        ["reviewCount"] = ["Davon {0:N0} Einheiten im Import-Prüfbestand: Verfügbarkeit noch nicht bestätigt, keine Projektsperre.", "Of these, {0:N0} units are held for import review: availability unconfirmed, not a project block.", "De ellas, {0:N0} unidades pendientes de revisión de importación; no es bloqueo de proyecto.", "Из них {0:N0} объектов ожидают проверки импорта; это не блокировка проекта.", "منهم {0:N0} وحدات مستنية مراجعة الاستيراد: الإتاحة مش مؤكدة، مش حظر مشروع."],
        ["listHelp"] = ["Windows: Die Projektübersicht hat einen eigenen Scrollbereich für etwa vier Karten; weitere berechtigte Projekte bleiben darin erreichbar. Alle Projekte öffnen bleibt verfügbar. Die Immobilienliste zeichnet nur sichtbare Zeilen und hat waagerechte sowie senkrechte Scrollleisten; Mehrfachauswahl und Sortierung bleiben erhalten. Prüfbestand · Freigabe offen kennzeichnet beim Import zurückgehaltene Einheiten, keine Projektsperre. Neue Diagramme zeigen Einheiten je erfasstem Standort (alle Status, fünf größte Gruppen plus übrige) und Projekte je erfasstem Projektstatus. Unbekannte Standorte/Status werden nicht geschätzt. Alle drei Diagramme verwenden denselben Firmen-/Rollenumfang und letzten Datenstand. Diese Ansichten sind Windows-spezifisch.", "Windows: The project overview has its own scroll area for about four cards; more authorized projects remain accessible inside. View all projects is retained. The property list draws visible rows only and provides horizontal and vertical scrolling; multi-selection and sorting remain available. Review stock · release pending means an import hold, not a project block. New charts show units by recorded location (all statuses, top five plus others) and projects by recorded stage. Missing locations/stages are not guessed. All three charts use the same company/role scope and last synchronized data. These views are Windows-specific.", "Windows: proyectos con desplazamiento propio para unas cuatro tarjetas y acceso al resto autorizado. La lista de inmuebles dibuja filas visibles, con desplazamiento en ambos ejes, selección múltiple y ordenación. Revisión pendiente significa retención de importación, no bloqueo de proyecto. Los gráficos muestran unidades por ubicación registrada (cinco principales y otras) y proyectos por fase. No se adivinan datos; mismo ámbito y fecha de datos. Solo Windows.", "Windows: проекты прокручиваются отдельно, около четырёх карточек в области; остальные доступные проекты сохраняются. Список объектов рисует только видимые строки, поддерживает обе полосы прокрутки, сортировку и выбор нескольких строк. Ожидание проверки — ограничение импорта, не проекта. Диаграммы показывают объекты по записанному месту (пять групп и прочие) и проекты по стадии. Неизвестное не угадывается; общие права и дата данных. Только Windows.", "ويندوز: نظرة المشاريع ليها تمرير لوحدها لحوالي أربع كروت والباقي المسموح متاح جواها. قايمة العقارات بترسم الصفوف الظاهرة بس وفيها تمرير أفقي ورأسي واختيار متعدد وترتيب. مستني مراجعة معناه حجز من الاستيراد مش حظر مشروع. الرسوم بتعرض الوحدات حسب المكان المسجل (أكبر خمس مجموعات والباقي) والمشاريع حسب المرحلة. الناقص مش بيتخمن؛ نفس نطاق الشركة والدور وآخر بيانات. العرض ده لويندوز بس."],
        ["units"] = ["Einheiten", "units", "unidades", "объектов", "وحدات"],
        ["unit"] = ["Einheit", "unit", "unidad", "объект", "وحدة"],
        ["locationMissing"] = ["Standort noch nicht erfasst", "Location not recorded yet", "Ubicación pendiente", "Местоположение не указано", "المكان لسه مش متسجل"],
        ["progress"] = ["Baufortschritt", "Construction progress", "Avance de obra", "Ход строительства", "تقدم البناء"],
        ["progressUnknown"] = ["Fortschritt prüfen", "Check progress", "Revisar avance", "Проверьте прогресс", "راجع تقدم البناء"],
        ["progressHint"] = ["Erfasster Projektwert, keine Schätzung aus Bildern oder Verkäufen. Zum Prüfen das Projekt öffnen.", "Recorded project value, not estimated from images or sales. Open the project to review it.", "Valor registrado, no estimado a partir de fotos o ventas. Abre el proyecto para revisarlo.", "Записанное значение, не оценка по фотографиям или продажам. Откройте проект для проверки.", "القيمة المتسجلة للمشروع، مش تقدير من الصور أو المبيعات. افتح المشروع عشان تراجعها."],
        ["inventoryHint"] = ["Verfügbare Einheiten in global oder für dein Büro gesperrten Projekten zählen als gesperrt. Reserviert und verkauft bleiben getrennt. Kein Umsatzdiagramm; Prozentwerte sind gerundet.", "Available units in globally or office-blocked projects count as blocked. Reserved and sold stay separate. This is not revenue; percentages are rounded.", "Las unidades disponibles en proyectos bloqueados cuentan como bloqueadas. Reservadas y vendidas siguen separadas. No son ingresos; porcentajes redondeados.", "Доступные объекты в заблокированных проектах считаются заблокированными. Резервы и продажи отдельно. Это не выручка; проценты округлены.", "الوحدات المتاحة في مشروع محظور عموماً أو لمكتبك بتتحسب محظورة. المحجوز والمباع منفصلين. ده مش رسم للإيرادات؛ النسب متقربة."],
        ["help"] = ["Diagramme verstehen", "Understanding the charts", "Entender los gráficos", "Как читать диаграммы", "إزاي تقرأ الرسوم"],
        ["loading"] = ["Bestand wird geladen …", "Loading inventory…", "Cargando inventario…", "Загрузка объектов…", "جاري تحميل الوحدات…"]
    };

    /// <summary>
    /// Resolves text in two steps: the language code picks a column, then the key picks the row.
    /// Example: Get("sold", "es") takes column 2 and returns the Spanish string, while Get("sold",
    /// "de") and Get("sold", "fr") both fall through to column 0, the German text. A null key makes
    /// the dictionary indexer throw ArgumentNullException. A key absent from Entries throws
    /// KeyNotFoundException. Callers that build keys dynamically, for example from a status value,
    /// therefore need every possible value to have an entry.
    /// </summary>
    public static string Get(string key, string language)
    {
        // Only exact codes are recognized: "en-GB", "EN" or "es-MX" are not matched and return
        // German. This differs from ExchangeCalculator.Culture, whose default is en-GB. Both "ar"
        // and "ar-EG" select the Arabic column. A null language also reaches the discard arm,
        // because constant patterns never match null, so it yields German rather than throwing.
        int column = language switch { "en" => 1, "es" => 2, "ru" => 3, "ar" or "ar-EG" => 4, _ => 0 };
        // Nothing is copied or cached per call; the same string instance from the table is
        // returned each time. Because strings are immutable, callers cannot change the table
        // through the result.
        return Entries[key][column];
    }
}
