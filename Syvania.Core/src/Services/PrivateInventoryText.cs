/*
 * Supplies the localized wording for the private company inventory feature: labels, scope and
 * limit explanations, confirmation prompts and error messages. A single lookup table maps each key
 * to five translations, and Get picks one by language code, so callers pass a key plus a language
 * and get back a finished string. Keys missing from the table are passed on to CustomerSyncText
 * after their prefix is rewritten, so the two message sets can share entries. The table is built
 * once, and only Get reads it.
 */
namespace Syvania.Core.Services;

/// <summary>
/// Static and without setup, so any screen can call it directly. None of the strings in this table
/// contain format placeholders, so the result can be shown as is. The size and count limits quoted
/// in the texts are only words here and nothing in this class checks them. If a limit changes
/// elsewhere, each number must be edited in all five translations of the affected key.
/// </summary>
public static class PrivateInventoryText
{
    /// <summary>
    /// Every array here holds exactly five entries in the fixed order German, English, Spanish,
    /// Russian, Arabic, which matches the slots Get computes. A new key with fewer entries would
    /// make Get throw IndexOutOfRangeException for the missing languages, and a reordered array
    /// would show the wrong language without any error. The ordinal comparer makes keys exact,
    /// case-sensitive matches, so "Title" would miss "title" and fall through to the
    /// CustomerSyncText lookup. Keys mix camelCase and snake_case forms, and callers must spell
    /// them exactly as written here.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Texts = new(System.StringComparer.Ordinal)
    {
        ["title"] = new[] { "Privater Firmenbestand", "Private company inventory", "Inventario privado de empresa", "Частный каталог компании", "مخزون الشركة الخاص" },
        ["badge"] = new[] { "Firmenbestand offen", "Company inventory pending", "Inventario pendiente", "Каталог ожидает", "مخزون الشركة مستني المزامنة" },
        ["waiting"] = new[] { "Firmenbestand noch nicht vollständig abgeglichen. Für Details öffnen.", "Company inventory is not fully synchronized. Open for details.", "Inventario aún sin sincronizar. Abre para detalles.", "Каталог ещё не синхронизирован полностью. Откройте подробности.", "مخزون الشركة لسه مش متزامن بالكامل. افتح التفاصيل." },
        ["scope"] = new[] { "Nur innerhalb der eigenen Firma: Projekte, Immobilien, Hauptpreis, Zahlungspläne und bestätigte Projektdateien; keine Veröffentlichung. Zusatzwährungen, Übersetzungen, Baufortschrittspläne, Kunden, Reservierungen und separate Eigentumsnachweise sind nicht enthalten.", "Only within your company: projects, properties, main price, payment plans and confirmed project files; no publication. Extra currencies, translations, construction schedules, customers, reservations and separate ownership evidence are not included.", "Solo en tu empresa: proyectos, inmuebles, precio principal, planes y archivos de proyecto confirmados; sin publicación. No incluye monedas adicionales, traducciones, cronogramas, clientes, reservas ni pruebas de propiedad separadas.", "Только внутри компании: проекты, объекты, основная цена, планы оплаты и подтверждённые файлы проекта; без публикации. Доп. валюты, переводы, графики, клиенты, брони и отдельные документы собственности не входят.", "جوه شركتك بس: المشاريع والعقارات والسعر الأساسي وخطط الدفع وملفات المشروع المؤكدة؛ من غير نشر. العملات الإضافية والترجمات وجداول البناء والعملاء والحجوزات وإثباتات الملكية المنفصلة مش ضمن المزامنة." },
        ["media"] = new[] { "Bestätigte Dateien im Projektbereich werden privat übertragen: JPG, PNG, PDF, MP4 und XLSX, höchstens 256 MiB je Datei. Nicht zugeordnete Dateien und separate Immobilienanhänge bleiben lokal. Gleiche Inhalte werden nicht doppelt angelegt. Vorhandene Dateien werden nicht überschrieben oder gelöscht. Fehlende, beschädigte oder nicht unterstützte Dateien bleiben als offener Abgleich sichtbar. Ungeprüfte Preise und Verfügbarkeiten werden dadurch nicht bestätigt.", "Confirmed files in the project area transfer privately: JPG, PNG, PDF, MP4 and XLSX, up to 256 MiB per file. Unassigned files and separate property attachments stay local. Identical content is deduplicated. Existing files are not overwritten or deleted. Missing, damaged or unsupported files keep synchronization pending. This does not confirm unverified prices or availability.", "Se transfieren en privado los archivos confirmados del proyecto: JPG, PNG, PDF, MP4 y XLSX, hasta 256 MiB por archivo. Los no asignados y adjuntos independientes del inmueble quedan locales. Se evitan duplicados; no se sobrescribe ni elimina. Archivos ausentes, dañados o no admitidos dejan la sincronización pendiente. Esto no confirma precios ni disponibilidad sin verificar.", "Подтверждённые файлы проекта передаются приватно: JPG, PNG, PDF, MP4 и XLSX, до 256 MiB на файл. Непривязанные файлы и отдельные вложения объектов остаются локально. Одинаковое содержимое не дублируется; файлы не заменяются и не удаляются. Отсутствующие, повреждённые и неподдерживаемые файлы оставляют обмен незавершённым. Непроверенные цены и доступность не подтверждаются.", "ملفات المشروع المؤكد تعيينها بتتزامن بشكل خاص: JPG وPNG وPDF وMP4 وXLSX، لحد 256 MiB للملف. الملفات غير المعينة ومرفقات العقار المنفصلة بتفضل محلية. المحتوى المتكرر مش بيتضاف مرتين، ومفيش استبدال أو حذف. الملف الناقص أو التالف أو غير المدعوم بيخلّي المزامنة معلقة. ده مش تأكيد للأسعار أو التوافر غير المراجعين." },
        ["private_media_pending"] = new[] { "Dateiübertragung noch offen. Verbindung, Dateityp, Größe und lokale Originaldateien prüfen; anschließend erneut abgleichen.", "File transfer pending. Check connection, file type, size and local originals, then synchronize again.", "Transferencia pendiente. Revisa conexión, tipo, tamaño y originales; vuelve a sincronizar.", "Передача файлов не завершена. Проверьте связь, тип, размер и оригиналы; повторите обмен.", "نقل الملفات لسه معلق. راجع الاتصال ونوع وحجم الملف والأصل المحلي، وبعدين زامن تاني." },
        ["private_media_storage"] = new[] { "Privater Dateispeicher nicht erreichbar. Nichts als vollständig bestätigt; später erneut abgleichen.", "Private file storage unavailable. Synchronization is not complete; retry later.", "Almacenamiento privado no disponible. Sincronización incompleta; reintenta después.", "Приватное хранилище недоступно. Обмен не завершён; повторите позже.", "تخزين الملفات الخاص مش متاح. المزامنة لسه مش كاملة؛ جرّب بعدين." },
        ["enable"] = new[] { "Für eigene Firma aktivieren", "Enable for own company", "Activar para mi empresa", "Включить для своей компании", "فعّل لشركتك" },
        ["enableConfirm"] = new[] { "Dieses bisher nur lokale Projekt samt Immobilien bei künftigen Abgleichen an die eigene Firma übertragen? Es bleibt privat und wird nicht veröffentlicht.", "Transfer this previously local-only project and its properties to your company during future syncs? It remains private and unpublished.", "¿Transferir este proyecto local y sus inmuebles a tu empresa en próximas sincronizaciones? Seguirá privado, sin publicar.", "Передавать этот локальный проект и объекты своей компании при следующем обмене? Он останется частным, без публикации.", "ننقل المشروع المحلي ده وعقاراته لشركتك في المزامنات الجاية؟ هيفضل خاص ومش هيتنشر." },
        ["localOnly"] = new[] { "Nur auf diesem PC – nicht aktiviert", "Only on this PC – not enabled", "Solo en este PC: no activado", "Только на этом ПК — не включено", "على الكمبيوتر ده بس — مش متفعّل" },
        ["limits"] = new[]
        {
            "Bis zu 5.000 Einheiten pro privatem Projekt, nicht pro Firma. Projektdaten einschließlich Zahlungsplänen: höchstens 64 MiB je Übertragung. Alle beteiligten PCs benötigen Windows 0.9.28 oder neuer; der Server mindestens 0.4.19. Die separate Grenze von 500 gleichzeitigen Preisänderungen bleibt bestehen.",
            "Up to 5,000 units per private project, not per company. Project data including payment plans: maximum 64 MiB per transfer. All participating PCs need Windows 0.9.28 or newer and the server at least 0.4.19. The separate limit of 500 simultaneous price changes remains.",
            "Hasta 5.000 unidades por proyecto privado, no por empresa. Datos y planes: máximo 64 MiB por transferencia. Todos los PC necesitan Windows 0.9.28 o posterior y servidor 0.4.19 o posterior. Se mantiene el límite separado de 500 cambios de precio simultáneos.",
            "До 5000 объектов в одном частном проекте, не в компании. Данные с планами оплаты: до 64 MiB за передачу. На всех ПК требуется Windows 0.9.28 или новее, сервер — от 0.4.19. Отдельный лимит в 500 одновременных изменений цен сохраняется.",
            "لحد ٥٠٠٠ وحدة لكل مشروع خاص، مش لكل شركة. بيانات المشروع وخطط الدفع بحد أقصى 64 MiB للنقلة. كل أجهزة الكمبيوتر محتاجة نسخة تطبيق ويندوز 0.9.28 أو أحدث والسيرفر 0.4.19 على الأقل. الحد المنفصل لتغيير أسعار ٥٠٠ وحدة مرة واحدة لسه موجود."
        },
        ["private_inventory_too_large"] = new[]
        {
            "Projektdaten zu groß für eine Übertragung (maximal 64 MiB). Nichts übernommen. Bitte den Syvania-Support kontaktieren; ein älterer Server muss aktualisiert werden.",
            "Project data exceeds the transfer size limit (64 MiB). Nothing applied. Contact Syvania support; an older server needs updating.",
            "Datos demasiado grandes (máximo 64 MiB). Nada aplicado. Contacta con soporte; un servidor antiguo requiere actualización.",
            "Данные превышают лимит передачи (64 MiB). Ничего не применено. Обратитесь в поддержку; старый сервер нужно обновить.",
            "بيانات المشروع أكبر من حد النقل (64 MiB). مفيش حاجة اتطبقت. كلم دعم Syvania؛ السيرفر القديم لازم يتحدث."
        },
        ["private_inventory_client_update_required"] = new[]
        {
            "Bitte diesen PC aktualisieren: Das Projekt enthält getrennte Bruttoflächen. Nichts überschrieben.",
            "Update this PC: the project contains separate gross areas. Nothing overwritten.",
            "Actualiza este PC: el proyecto contiene superficies brutas separadas. Nada sobrescrito.",
            "Обновите этот ПК: в проекте есть отдельная общая площадь. Ничего не перезаписано.",
            "حدّث الكمبيوتر ده: المشروع فيه مساحات إجمالية منفصلة. مفيش حاجة اتبدلت."
        },
        ["private_inventory_busy"] = new[] { "Ein Firmenabgleich oder eine Bearbeitung läuft. Gleich erneut versuchen.", "Company sync or editing is in progress. Try again shortly.", "Hay sincronización o edición en curso. Reintenta pronto.", "Идёт обмен или редактирование. Повторите позже.", "في مزامنة أو تعديل شغّال. جرّب كمان شوية." },
        ["private_inventory_denied"] = new[] { "Aktuelle Anmeldung im eigenen Maklerbüro mit gültiger Lizenz erforderlich. Nur Büro-Admins dürfen aktivieren und hochladen; Agenten dürfen empfangen.", "Current sign-in in your own brokerage with a valid licence is required. Only office admins can enable and upload; agents can receive.", "Se requiere sesión válida en tu agencia y licencia. Solo administradores activan y suben; agentes reciben.", "Нужен актуальный вход в своё агентство и лицензия. Только администратор включает и отправляет; агенты получают.", "لازم دخول ساري في مكتبك وترخيص صالح. أدمن المكتب بس يفعّل ويرفع؛ الوكلاء يقدروا يستقبلوا." },
        ["private_inventory_server_update"] = new[] { "Der Server benötigt zuerst das Update für privaten Firmenbestand. Lokale Daten bleiben erhalten.", "The server needs the private-inventory update first. Local data is retained.", "El servidor necesita la actualización de inventario privado. Datos locales guardados.", "Сначала обновите сервер для частного каталога. Локальные данные сохранены.", "السيرفر محتاج تحديث المخزون الخاص الأول. البيانات المحلية محفوظة." },
        ["private_inventory_duplicate"] = new[] { "Gleichnamiges Projekt in der eigenen Firma vorhanden. Vorhandenen Bestand prüfen; nichts überschrieben.", "A project with the same name exists in your company. Review existing inventory; nothing overwritten.", "Ya existe un proyecto del mismo nombre en tu empresa. Revisa; nada sobrescrito.", "В компании уже есть одноимённый проект. Проверьте каталог; ничего не перезаписано.", "في مشروع بنفس الاسم في شركتك. راجع الموجود؛ مفيش حاجة اتبدلت." },
        ["private_inventory_invalid"] = new[] { "Projektdaten nicht bestätigt. Pflichtfelder, Werte und doppelte Einheitsnummern prüfen.", "Project data not confirmed. Check required fields, values and duplicate unit numbers.", "Datos no confirmados. Revisa campos, valores y números de unidad duplicados.", "Данные не подтверждены. Проверьте поля, значения и дубли номеров объектов.", "بيانات المشروع مش مؤكدة. راجع الخانات والقيم وأرقام الوحدات المكررة." },
        ["private_inventory_protected"] = new[] { "Geschützter Bestand: Sperre, Freigabe, Reservierung oder Eigentumseintrag vorhanden. Keine automatische Änderung.", "Protected inventory: a restriction, grant, reservation or ownership record exists. No automatic change.", "Inventario protegido por bloqueo, permiso, reserva o propiedad. Sin cambio automático.", "Каталог защищён: блокировка, доступ, бронь или собственность. Автоизменений нет.", "المخزون محمي: فيه حظر أو صلاحية أو حجز أو ملكية. مفيش تعديل تلقائي." },
        ["private_inventory_removal"] = new[] { "Diese Fassung würde Immobilien entfernen. Löschen wird nicht abgeglichen; Bestand zuerst prüfen.", "This version would remove properties. Deletions are not synchronized; review inventory first.", "Esta versión eliminaría inmuebles. No se sincronizan eliminaciones; revisa primero.", "Эта версия удалит объекты. Удаление не синхронизируется; проверьте каталог.", "النسخة دي هتشيل عقارات. الحذف مش بيتزامن؛ راجع المخزون الأول." },
        ["private_inventory_changed"] = new[] { "Der Bestand wurde inzwischen geändert. Eingaben bleiben sichtbar. Fenster neu öffnen und beide Fassungen prüfen.", "Inventory changed in the meantime. Inputs remain visible. Reopen and review both versions.", "El inventario cambió. Los datos siguen visibles. Reabre y compara versiones.", "Каталог изменился. Ввод остаётся видимым. Откройте заново и сравните версии.", "المخزون اتغير في الوقت ده. إدخالاتك لسه ظاهرة. افتح تاني وقارن النسختين." },
        ["name"] = new[] { "Projekt", "Project", "Proyecto", "Проект", "المشروع" },
        ["status"] = new[] { "Status", "Status", "Estado", "Статус", "الحالة" },
        ["help"] = new[] { "Hilfe", "Help", "Ayuda", "Справка", "مساعدة" },
        ["compareHint"] = new[] { "Verglichen wird das ganze Projekt einschließlich Immobilien und Zahlungsplänen. Eine Auswahl ersetzt diese gesamte Fassung; keine automatische Mischung. Änderungen auf anderen PCs werden beim nächsten Abgleich erneut geprüft.", "Comparison covers the whole project, properties and payment plans. Choosing replaces that complete version; no automatic merge. Changes on other PCs are checked again during the next sync.", "Se compara todo el proyecto, inmuebles y planes de pago. Se elige una versión completa, sin fusión. Otros cambios se revisan al sincronizar.", "Сравнивается весь проект, объекты и планы оплаты. Выбирается полная версия, без слияния. Изменения других ПК проверяются при обмене.", "المقارنة للمشروع كله والعقارات وخطط الدفع. الاختيار لنسخة كاملة، من غير دمج. تغييرات الأجهزة التانية بتتراجع في المزامنة الجاية." }
    };

    /// <summary>
    /// Returns the text for key in the requested language. The language code is first turned into
    /// an array slot, then the key is looked up in the local table. On a miss, the key is rewritten
    /// into the customer sync naming scheme and resolved by CustomerSyncText.Get, whose result is
    /// returned unchanged. A null key makes the dictionary lookup throw ArgumentNullException
    /// before any fallback is tried.
    /// </summary>
    public static string Get(string key, string language)
    {
        // Matching is exact and case-sensitive on the whole code: "de" gives 0, "es" 2, "ru" 3,
        // "ar" or "ar-EG" 4. Anything else, including "en", "de-DE", "ES" or null, falls to
        // English at index 1. For example, "ru" reads values[3], the Russian text, while "ru-RU"
        // reads values[1], the English one.
        var index = language switch { "de" => 0, "es" => 2, "ru" => 3, "ar" or "ar-EG" => 4, _ => 1 };
        // The fallback uses String.Replace, which rewrites every occurrence of
        // "private_inventory_" anywhere in the key, not just a leading one. A key without that
        // text is passed on unchanged. For example, a key "private_inventory_conflict", absent
        // here, is looked up as "customer_sync_conflict". A present key such as
        // "private_inventory_busy" never reaches the fallback. The same language string is
        // forwarded, so the fallback text follows that class's own language handling.
        return Texts.TryGetValue(key, out var values)
            ? values[index]
            : CustomerSyncText.Get(key.Replace("private_inventory_", "customer_sync_"), language);
    }
}
