/*
 * Supplies the localized labels, hints and error messages for the messaging, support, push and
 * diagnostics screens from a fixed in-memory table. Get first rewrites a few alternative key
 * spellings to the names the table uses. It then turns a language code into a column number and
 * returns the string from that column of the matching row. If no row matches, it returns the key
 * itself. The table is a static dictionary filled once by its initializer and only read by the
 * code here, so calls need no setup or ordering.
 */
using System.Collections.Generic;

namespace Syvania.Core.Communication;

/// <summary>
/// Stateless static class used through CommunicationUiText.Get. Each row is keyed by an identifier
/// and holds one string per supported language in a fixed column order: German, English, Spanish,
/// Russian, Arabic. The language switch in Get and every array in Values must keep that same order.
/// Otherwise a caller asking for one language silently receives another language's text. Adding a
/// language means adding a case to the switch and appending one string to the end of every row.
/// </summary>
public static class CommunicationUiText
{
    /// <summary>
    /// Returns the text for key in the given language. key must not be null, because
    /// Dictionary.TryGetValue throws ArgumentNullException for a null key. language may be null and
    /// then selects column 0. For a non-null key the result is never null: an unknown key comes
    /// back unchanged, so Get("foo", "en") returns "foo". A missing translation therefore shows the
    /// raw identifier on screen instead of throwing. Callers can pass either a canonical table key
    /// or one of the aliases handled below.
    /// </summary>
    public static string Get(string key, string language)
    {
        // Maps alternative key spellings onto existing rows before the lookup, in one pass with
        // exact, case-sensitive matching. The table has a "Pending" row but no "pending" row, so
        // without this mapping Get("pending", "en") would fall back to returning "pending". With
        // it, the call returns "Pending" from the English column. Likewise "no_access" becomes
        // "denied", so Get("no_access", "ru") yields the Russian access-denied message. Because
        // the fallback returns the rewritten key, an alias is never returned verbatim. Canonical
        // names such as "Pending" or "denied" match no case here and pass through unchanged.
        key = key switch { "pending" => "Pending", "newSupport" => "new_ticket", "no_access" => "denied", "connection_error" => "connection", _ => key };
        // Turns the language code into a column index from 0 to 4. Only these exact,
        // case-sensitive strings match: "en" gives 1, but "EN" or "en-US" gives 0. Likewise
        // "ar-EG" gives 4 while "ar-SA" gives 0. "de", null and any unlisted code also give 0, so
        // the German column acts as the default. Callers wanting a region-specific culture name to
        // reach its language must reduce it to one of these codes first.
        var index = language switch { "en" => 1, "es" => 2, "ru" => 3, "ar" or "ar-EG" => 4, _ => 0 };
        // TryGetValue finds the row by the default string comparer, which is ordinal and
        // case-sensitive, and values[index] then picks the column. Every row is expected to hold
        // five strings; a shorter array would throw IndexOutOfRangeException when a higher column
        // is requested. Trace: Get("Closed", "es") keeps the key, gets index 2 and returns
        // "Cerrado". Get("closed", "es") hits a different row and returns the Spanish sentence
        // saying the support case is closed. A missing row skips the indexing and returns the key.
        return Values.TryGetValue(key, out var values) ? values[index] : key;
    }

    /// <summary>
    /// The static field initializer fills this dictionary before the class's static members are
    /// first used, so Get can read it even though it is declared above. Entries use indexer
    /// assignment, so a key repeated later in the initializer silently replaces the earlier row
    /// instead of throwing as Add would. Keys are case-sensitive, so "open"/"Open" and
    /// "closed"/"Closed" are distinct rows: the lower-case ones hold the action and the closed-case
    /// message, and the PascalCase ones hold status labels. Rows are string[] built with collection
    /// expressions. Their texts have no format placeholders and are returned as stored. readonly
    /// fixes only the field reference; the dictionary itself stays mutable.
    /// </summary>
    private static readonly Dictionary<string, string[]> Values = new()
    {
        ["push_chat"] =
        [
            "Eine neue Chatnachricht ist verfügbar.",
            "A new chat message is available.",
            "Hay un nuevo mensaje de chat.",
            "Новое сообщение в чате.",
            "في رسالة شات جديدة."
        ],
        ["push_support"] =
        [
            "Eine neue Supportnachricht ist verfügbar.",
            "A new support message is available.",
            "Hay un nuevo mensaje de soporte.",
            "Новое сообщение поддержки.",
            "في رسالة دعم جديدة."
        ],
        ["push_unavailable"] =
        [
            "Dieser Verlauf ist für Dein aktuelles Konto nicht verfügbar. Öffne Nachrichten & Support mit dem passenden Konto.",
            "This conversation is unavailable for your current account. Open Messages & support with the matching account.",
            "Esta conversación no está disponible para tu cuenta actual. Abre Mensajes y soporte con la cuenta correcta.",
            "Этот диалог недоступен текущему аккаунту. Откройте сообщения и поддержку в нужном аккаунте.",
            "المحادثة دي مش متاحة للحساب الحالي. افتح الرسائل والدعم بالحساب المناسب."
        ],
        ["diagnostics_settings"] = ["Technische Diagnose", "Technical diagnostics", "Diagnóstico técnico", "Техническая диагностика", "التشخيص الفني"],
        ["diagnostics_auto"] = ["Technische Fehler automatisch melden", "Report technical errors automatically", "Informar errores técnicos automáticamente", "Автоматически сообщать о технических ошибках", "الإبلاغ التلقائي عن الأخطاء الفنية"],
        ["diagnostics_explanation"] = [
            "Standardmäßig aus. Mit deiner Zustimmung sendet Syvania begrenzte technische Fehlerberichte an den Support – nur für dieses angemeldete Konto, diese Firma und diesen Server. Enthalten sind Zeitpunkt, Programm-/Betriebssystemversion, Fehlerart, Häufigkeit und technische Methodennamen. Keine Fehlermeldungstexte, Kundendaten, Dateipfade, URLs, Passwörter, Zugriffsschlüssel oder Screenshots. Neuere lokal gespeicherte Berichte können nach der Anmeldung mitgesendet werden. Rollen- und Testansichten senden nicht automatisch.",
            "Off by default. With your permission Syvania sends bounded technical error reports to support for this signed-in account, company and server only. Reports contain time, app/OS version, error type, occurrence count and technical method names. No exception messages, customer data, paths, URLs, passwords, access tokens or screenshots. Recent locally saved reports may be sent after sign-in. Role/test views do not send automatically.",
            "Desactivado por defecto. Con tu permiso, Syvania envía informes técnicos limitados al soporte para esta cuenta, empresa y servidor. Incluyen hora, versión de aplicación/sistema, tipo y frecuencia de error y nombres técnicos de métodos. Sin mensajes de excepción, datos de clientes, rutas, URL, contraseñas, tokens ni capturas. Se pueden enviar informes locales recientes tras iniciar sesión. Las vistas de rol/prueba no envían automáticamente.",
            "По умолчанию выключено. С разрешения Syvania отправляет ограниченные технические отчёты поддержке только для этого аккаунта, компании и сервера. Состав: время, версии приложения/ОС, тип и количество ошибок, имена методов. Без текстов исключений, клиентских данных, путей, URL, паролей, токенов и снимков. После входа могут отправляться недавние локальные отчёты. Ролевые и тестовые режимы автоматически не отправляют.",
            "مقفول افتراضيًا. بموافقتك Syvania يبعت تقارير فنية محدودة للدعم للحساب والشركة والسيرفر دول بس. التقرير فيه الوقت وإصدار البرنامج والنظام ونوع وعدد الأخطاء وأسماء الدوال الفنية. من غير نص الخطأ أو بيانات العملاء أو مسارات أو روابط أو كلمات سر أو مفاتيح دخول أو صور. التقارير المحلية الحديثة ممكن تتبعت بعد الدخول. عرض الأدوار والاختبار مش بيبعت تلقائي."
        ],
        ["diagnostics_revoke"] = [
            "Du kannst die Automatik jederzeit hier abschalten. Lokale Berichte bleiben für einen bewussten manuellen Versand verfügbar. Bereits übermittelte Berichte bleiben im Supportfall; eine bereits laufende Übertragung lässt sich möglicherweise nicht zurückholen.",
            "You can turn this off here at any time. Local reports remain available for deliberate manual sending. Previously sent reports remain in the support case; an in-flight transfer may already have reached the server.",
            "Puedes desactivarlo aquí cuando quieras. Los informes locales siguen disponibles para enviarlos manualmente. Los ya enviados permanecen en soporte; una transferencia en curso puede haber llegado al servidor.",
            "Можно выключить здесь в любой момент. Локальные отчёты сохраняются для ручной отправки. Отправленные остаются в обращении; передача в процессе уже могла достичь сервера.",
            "تقدر تقفل التلقائي هنا في أي وقت. التقارير المحلية بتفضل متاحة للإرسال اليدوي. التقارير اللي اتبعتت بتفضل في طلب الدعم؛ والإرسال الجاري ممكن يكون وصل للسيرفر."
        ],
        ["diagnostics_disabled_test"] = [
            "Diagnoseberichte können nur aus deinem eigenen, am Server angemeldeten Konto gesendet werden – nicht aus einer Rollen- oder Testansicht.",
            "Diagnostics can only be sent from your own server-authenticated account, not a role or test view.",
            "Solo se envían diagnósticos desde tu propia cuenta autenticada, no desde vistas de rol o prueba.",
            "Диагностика отправляется только из собственного аккаунта на сервере, не из ролевого или тестового режима.",
            "التشخيص يتبعت من حسابك الأصلي المسجل على السيرفر بس، مش من عرض دور أو اختبار."
        ],
        ["diagnostics_attach"] = ["Diagnoseprotokoll anhängen", "Attach diagnostic report", "Adjuntar diagnóstico", "Прикрепить диагностику", "إرفاق تقرير تشخيص"],
        ["diagnostics_preview"] = ["Diagnoseprotokoll prüfen", "Review diagnostic report", "Revisar diagnóstico", "Проверить диагностику", "راجع تقرير التشخيص"],
        ["diagnostics_confirm"] = [
            "Dieses angezeigte technische Protokoll jetzt an diesen Supportfall senden? Dein Nachrichtenentwurf und ausgewählte Screenshots werden dabei nicht mitgesendet.",
            "Send this displayed technical report to this support case now? Your message draft and selected screenshots are not included.",
            "¿Enviar este informe técnico al caso de soporte? No se incluyen el borrador ni las capturas seleccionadas.",
            "Отправить показанный отчёт в это обращение? Черновик сообщения и выбранные снимки не отправляются.",
            "تبعت التقرير الفني المعروض لطلب الدعم ده؟ مسودة الرسالة والصور المختارة مش هتتبعت معاه."
        ],
        ["diagnostics_empty"] = ["Keine lokalen technischen Berichte für dieses Konto vorhanden.", "No local technical reports for this account.", "No hay informes técnicos locales para esta cuenta.", "Нет локальных технических отчётов для этого аккаунта.", "مفيش تقارير فنية محلية للحساب ده."],
        ["diagnostics_enabled"] = ["Automatische Fehlermeldung eingeschaltet.", "Automatic error reporting enabled.", "Informes automáticos activados.", "Автоматические отчёты включены.", "الإبلاغ التلقائي اتفعّل."],
        ["diagnostics_disabled"] = ["Automatische Fehlermeldung ausgeschaltet.", "Automatic error reporting disabled.", "Informes automáticos desactivados.", "Автоматические отчёты выключены.", "الإبلاغ التلقائي اتقفل."],
        ["diagnostics_pending_count"] = ["Lokal vorgemerkt", "Saved locally", "Guardados localmente", "Сохранено локально", "محفوظ محليًا"],
        ["diagnostics_count"] = ["Häufigkeit", "Occurrences", "Frecuencia", "Количество", "عدد المرات"],
        ["diagnostics_id"] = ["Berichtskennung", "Report identifier", "Identificador del informe", "Идентификатор отчёта", "رقم التقرير"],
        ["diagnostics_local"] = [
            "Begrenzte, bereinigte Berichte werden auch bei ausgeschalteter Automatik lokal erfasst, damit du sie bei Bedarf nach Vorschau selbst an den Support senden kannst. Die Zustimmung betrifft die automatische Übertragung. Nicht jeder Absturz kann erfasst werden; ein erzwungenes Beenden durch das Betriebssystem zum Beispiel nicht.",
            "Bounded, sanitized reports are recorded locally even when automatic reporting is off, so you can preview and send them to support yourself. Consent controls automatic transmission. Not every crash can be captured, including forced termination by the operating system.",
            "Los informes limitados y depurados se guardan localmente aunque el envío automático esté apagado, para revisarlos y enviarlos al soporte manualmente. El consentimiento controla la transmisión automática. No se captura todo fallo, por ejemplo el cierre forzado por el sistema.",
            "Ограниченные очищенные отчёты сохраняются локально даже при выключенной автоматике, чтобы их можно было просмотреть и отправить поддержке вручную. Согласие относится к автоматической передаче. Не все сбои можно записать, например принудительное завершение системой.",
            "التقارير المحدودة والمنقّحة بتتسجل محليًا حتى لو الإرسال التلقائي مقفول، عشان تقدر تراجعها وتبعتها للدعم بنفسك. الموافقة خاصة بالإرسال التلقائي. مش كل الأعطال ممكن تتسجل، زي إنهاء البرنامج بالقوة من النظام."
        ],
        ["diagnostics_open"] = ["Technisches Protokoll ansehen", "View technical report", "Ver informe técnico", "Открыть технический отчёт", "شوف التقرير الفني"],
        ["diagnostics_date"] = ["Zeitpunkt (UTC)", "Time (UTC)", "Hora (UTC)", "Время (UTC)", "الوقت (UTC)"],
        ["diagnostics_platform"] = ["Plattform", "Platform", "Plataforma", "Платформа", "المنصة"],
        ["diagnostics_app"] = ["Programmversion", "App version", "Versión de aplicación", "Версия приложения", "إصدار البرنامج"],
        ["diagnostics_os"] = ["Betriebssystemversion", "OS version", "Versión del sistema", "Версия ОС", "إصدار النظام"],
        ["diagnostics_severity"] = ["Fehlerstufe", "Severity", "Gravedad", "Уровень", "درجة الخطأ"],
        ["diagnostics_component"] = ["Programmbereich", "App component", "Componente", "Компонент", "جزء البرنامج"],
        ["diagnostics_exception"] = ["Technischer Fehlertyp", "Technical error type", "Tipo técnico de error", "Технический тип ошибки", "نوع الخطأ الفني"],
        ["diagnostics_methods"] = ["Technische Methoden", "Technical methods", "Métodos técnicos", "Технические методы", "الدوال الفنية"],
        ["diagnostics_saved"] = ["Technisches Protokoll vom Server bestätigt.", "Technical report confirmed by the server.", "Informe técnico confirmado por el servidor.", "Технический отчёт подтверждён сервером.", "السيرفر أكّد التقرير الفني."],
        ["diagnostics_storage_error"] = ["Die Einstellung konnte lokal nicht gespeichert werden. Die bisherige Einstellung bleibt maßgeblich.", "The setting could not be saved locally. The previous setting still applies.", "No se pudo guardar el ajuste localmente. Sigue vigente el anterior.", "Не удалось сохранить настройку локально. Действует прежняя настройка.", "الإعداد متحفظش محليًا. الإعداد القديم لسه هو المعمول بيه."],
        ["title"] = ["Nachrichten & Support", "Messages & support", "Mensajes y soporte", "Сообщения и поддержка", "الرسائل والدعم"],
        ["recent_title"] = ["Letzte Nachrichten", "Latest messages", "Últimos mensajes", "Последние сообщения", "آخر الرسائل"],
        ["recent_hint"] = ["Die neueste Nachricht aus deinen fünf zuletzt aktiven Gesprächen. Anklicken öffnet das Gespräch.", "The latest message from your five most recently active conversations. Select one to open it.", "El último mensaje de tus cinco conversaciones más recientes. Pulsa para abrir.", "Последние сообщения из пяти недавних бесед. Нажми, чтобы открыть.", "آخر رسالة من أحدث خمس محادثات ليك. اضغط عشان تفتح المحادثة."],
        ["recent_empty"] = ["Noch keine Nachrichten vorhanden.", "No messages yet.", "Todavía no hay mensajes.", "Пока нет сообщений.", "لسه مفيش رسائل."],
        ["recent_image"] = ["Screenshot", "Screenshot", "Captura", "Снимок экрана", "صورة للشاشة"],
        ["recent_open"] = ["Alle Nachrichten öffnen", "Open all messages", "Abrir todos los mensajes", "Открыть все сообщения", "افتح كل الرسائل"],
        ["recent_loading"] = ["Nachrichten werden geladen …", "Loading messages …", "Cargando mensajes …", "Загрузка сообщений …", "جاري تحميل الرسائل …"],
        ["recent_help"] = [
            "Das Dashboard zeigt die letzte Nachricht aus höchstens fünf Gesprächen mit Absender, Zeitpunkt und Ungelesen-Zahl. Die Vorschau markiert nichts als gelesen; erst das Öffnen des Gesprächs tut das. Support bleibt privat für Ersteller und berechtigte Syvania-Mitarbeiter. Im Vordergrund wird etwa alle 45 Sekunden aktualisiert, unabhängig vom Katalogabgleich; ohne Verbindung ist keine aktuelle Vorschau verfügbar. Unter Windows kannst du über ‚Widget hinzufügen‘ auch ‚Nachrichten & Support‘ als Schnellzugriff ergänzen. In Android ist dieser Schnellzugriff bereits vorhanden. Lokale Testansichten zeigen keine Nachrichten.",
            "The dashboard shows the latest message from up to five conversations, with sender, time and unread count. Previews do not mark messages as read; opening the conversation does. Support remains private to its creator and authorized Syvania staff. It refreshes about every 45 seconds in the foreground, independently of catalog sync; current previews need a connection. On Windows, add ‘Messages & support’ through ‘Add widget’ for quick access. Android already includes this shortcut. Local test views do not show messages.",
            "El panel muestra el último mensaje de hasta cinco conversaciones, con remitente, hora y contador sin leer. La vista previa no marca como leído; abrir la conversación sí. El soporte es privado para su creador y el personal autorizado. Se actualiza cada 45 segundos en primer plano, independientemente del catálogo; requiere conexión. En Windows añade ‘Mensajes y soporte’ con ‘Añadir widget’. Android ya incluye este acceso. Las vistas de prueba locales no muestran mensajes.",
            "Панель показывает последнее сообщение из пяти бесед: отправитель, время и число непрочитанных. Предпросмотр не отмечает прочитанным; открытие беседы отмечает. Поддержка видна только автору и уполномоченным сотрудникам. Обновляется примерно каждые 45 секунд на переднем плане независимо от каталога; требуется связь. В Windows добавь «Сообщения и поддержка» через «Добавить виджет». На Android этот ярлык уже есть. Локальный тестовый режим не показывает сообщения.",
            "لوحة التحكم بتعرض آخر رسالة من لحد خمس محادثات، بالمرسل والوقت وعدد غير المقروء. المعاينة مش بتعلّم الرسالة مقروءة؛ فتح المحادثة هو اللي بيعمل كده. الدعم خاص بصاحب الطلب وفريق Syvania المسموح له. بتتحدث كل حوالي ٤٥ ثانية والبرنامج قدامك، بعيد عن مزامنة العقارات؛ المعاينة الحالية محتاجة اتصال. في Windows ضيف «الرسائل والدعم» من «إضافة ويدجت». الاختصار موجود بالفعل في Android. عرض الاختبار المحلي مش بيعرض رسائل."
        ],
        ["companies"] = ["Firmenchat", "Company chat", "Chat entre empresas", "Чат компаний", "شات الشركات"],
        ["support"] = ["Syvania-Support", "Syvania support", "Soporte Syvania", "Поддержка Syvania", "دعم Syvania"],
        ["contacts"] = ["Firmenkontakte", "Company connections", "Contactos de empresas", "Контакты компаний", "تواصل الشركات"],
        ["refresh"] = ["Aktualisieren", "Refresh", "Actualizar", "Обновить", "تحديث"], ["help"] = ["Hilfe", "Help", "Ayuda", "Справка", "مساعدة"],
        ["search_companies"] = ["Firma suchen", "Find a company", "Buscar empresa", "Найти компанию", "دوّر على شركة"], ["search"] = ["Suchen", "Search", "Buscar", "Поиск", "بحث"],
        ["invite"] = ["Kontakt anfragen", "Request connection", "Solicitar contacto", "Запросить контакт", "طلب تواصل"], ["accept"] = ["Annehmen", "Accept", "Aceptar", "Принять", "قبول"], ["decline"] = ["Ablehnen", "Decline", "Rechazar", "Отклонить", "رفض"], ["revoke"] = ["Verbindung beenden", "End connection", "Terminar conexión", "Прекратить связь", "إنهاء التواصل"],
        ["block"] = ["Firma blockieren", "Block company", "Bloquear empresa", "Заблокировать компанию", "حظر الشركة"], ["block_confirm"] = ["Firma wirklich blockieren? Neue Nachrichten und Kontaktanfragen werden gesperrt. Die bisherige Unterhaltung bleibt lesbar. Eine Freigabe nach einer Blockierung ist derzeit nicht im Programm möglich.", "Block this company? New messages and connection requests will stop. Existing history remains readable. Unblocking is not available in the app yet.", "¿Bloquear esta empresa? Se impiden mensajes y solicitudes nuevos. El historial sigue visible. Todavía no se puede desbloquear en la aplicación.", "Заблокировать компанию? Новые сообщения и запросы будут запрещены. История останется доступной. Разблокировка в приложении пока недоступна.", "تحظر الشركة؟ الرسائل وطلبات التواصل الجديدة هتتوقف. السجل القديم هيفضل مقروء. فك الحظر لسه مش متاح في البرنامج."],
        ["revoke_confirm"] = ["Verbindung beenden? Neue Nachrichten sind erst nach einer neuen, angenommenen Kontaktanfrage möglich.", "End this connection? New messages require a new accepted invitation.", "¿Terminar conexión? Los mensajes nuevos requieren otra solicitud aceptada.", "Прекратить связь? Для новых сообщений потребуется новый принятый запрос.", "تنهي التواصل؟ الرسائل الجديدة هتحتاج طلب جديد يتقبل."],
        ["new_ticket"] = ["Support kontaktieren", "Contact support", "Contactar soporte", "Обратиться в поддержку", "تواصل مع الدعم"], ["subject"] = ["Betreff", "Subject", "Asunto", "Тема", "الموضوع"], ["message"] = ["Nachricht", "Message", "Mensaje", "Сообщение", "الرسالة"], ["send"] = ["Senden", "Send", "Enviar", "Отправить", "إرسال"],
        ["screenshot"] = ["Screenshot auswählen", "Choose screenshot", "Elegir captura", "Выбрать снимок", "اختار لقطة شاشة"], ["screenshot_hint"] = ["Nur Support: PNG oder JPEG bis 5 MiB. Vertrauliche Angaben vorher entfernen. Es wird nur das ausgewählte Bild übertragen, kein Bildschirm automatisch aufgenommen.", "Support only: PNG or JPEG up to 5 MiB. Remove sensitive information first. Only your chosen image is sent; no automatic screen capture.", "Solo soporte: PNG o JPEG hasta 5 MiB. Elimina antes los datos sensibles. Solo se envía la imagen elegida; no se captura la pantalla automáticamente.", "Только поддержка: PNG или JPEG до 5 МиБ. Сначала удалите конфиденциальные данные. Отправляется только выбранное изображение, автоматической съёмки экрана нет.", "للدعم بس: PNG أو JPEG لحد ٥ ميبيبايت. شيل البيانات الحساسة الأول. الصورة اللي تختارها بس هي اللي بتتبعت، مفيش تصوير تلقائي للشاشة."],
        ["screenshot_selected"] = ["Bild ausgewählt", "Image selected", "Imagen seleccionada", "Изображение выбрано", "الصورة اتحددت"], ["remove_image"] = ["Bild entfernen", "Remove image", "Quitar imagen", "Убрать изображение", "شيل الصورة"], ["preview_image"] = ["Bild ansehen", "View image", "Ver imagen", "Просмотреть изображение", "شوف الصورة"],
        ["status"] = ["Status", "Status", "Estado", "Статус", "الحالة"], ["support_status"] = ["Bearbeitungsstatus", "Support status", "Estado de soporte", "Статус обращения", "حالة الطلب"], ["save"] = ["Speichern", "Save", "Guardar", "Сохранить", "حفظ"], ["cancel"] = ["Abbrechen", "Cancel", "Cancelar", "Отмена", "إلغاء"], ["close"] = ["Schließen", "Close", "Cerrar", "Закрыть", "إغلاق"], ["previous"] = ["Zurück", "Previous", "Anterior", "Назад", "السابق"], ["back"] = ["Zurück", "Back", "Volver", "Назад", "رجوع"], ["next"] = ["Weiter", "Next", "Siguiente", "Далее", "التالي"], ["older"] = ["Ältere Nachrichten", "Older messages", "Mensajes anteriores", "Старые сообщения", "رسائل أقدم"], ["latest"] = ["Neueste Nachrichten", "Latest messages", "Últimos mensajes", "Последние сообщения", "أحدث الرسائل"], ["unread"] = ["Ungelesen", "Unread", "Sin leer", "Непрочитано", "غير مقروء"],
        ["loading"] = ["Serverdaten werden geladen …", "Loading server data …", "Cargando datos …", "Загрузка данных …", "جاري تحميل البيانات …"], ["empty"] = ["Noch keine Einträge.", "No entries yet.", "Todavía no hay entradas.", "Пока нет записей.", "لسه مفيش سجلات."], ["open"] = ["Öffnen", "Open", "Abrir", "Открыть", "افتح"], ["select"] = ["Bitte einen Eintrag auswählen.", "Choose an entry.", "Elige una entrada.", "Выберите запись.", "اختار سجل."], ["online"] = ["Vom Server bestätigt", "Confirmed by server", "Confirmado por el servidor", "Подтверждено сервером", "السيرفر أكّد"],
        ["companyHint"] = ["Textnachrichten zwischen verbundenen Firmen. Keine Dateien und keine zusätzlichen Immobilienrechte. Firmen-Admins entscheiden über Kontaktanfragen; Mitarbeiter teilen sich den Firmenchat.", "Text messages between connected companies. No files or additional property permissions. Company admins manage invitations; staff share the company conversation.", "Mensajes de texto entre empresas conectadas. Sin archivos ni permisos inmobiliarios adicionales. Los administradores gestionan contactos; el personal comparte el chat.", "Текст между связанными компаниями. Без файлов и дополнительных прав на объекты. Администраторы управляют контактами; чат общий для сотрудников компании.", "رسائل نصية بين الشركات المتصلة. من غير ملفات ولا صلاحيات عقارات زيادة. أدمن الشركة يدير طلبات التواصل والموظفين بيشتركوا في شات الشركة."],
        ["supportHint"] = ["Deine Anfrage ist nur für dich und das Syvania-Supportteam sichtbar. Screenshots können nach dem Erstellen in der Unterhaltung ergänzt werden.", "Only you and the Syvania support team can see your request. Add screenshots in the conversation after creating it.", "Solo tú y soporte Syvania podéis ver tu solicitud. Añade capturas en la conversación después de crearla.", "Обращение видно только вам и поддержке Syvania. Снимки экрана можно добавить в переписку после создания.", "طلبك ظاهر ليك ولفريق دعم Syvania بس. تقدر تضيف صور في المحادثة بعد إنشاء الطلب."],
        ["foreground_only"] = ["Dieses Fenster aktualisiert sich, solange es aktiv ist. Android ab 0.9.13 kann mit passendem Server und erlaubten Benachrichtigungen auch Push für Chat und Support empfangen. Kein E-Mail-Versand.", "This window refreshes while active. Android 0.9.13 or later can also receive chat and support push with a compatible server and notification permission. No email delivery.", "Esta ventana se actualiza mientras está activa. Android 0.9.13 o posterior recibe push de chat y soporte con servidor compatible y permiso de notificaciones. Sin envío por correo.", "Окно обновляется, пока активно. Android 0.9.13 и новее получает push чата и поддержки при совместимом сервере и разрешённых уведомлениях. Email не отправляется.", "النافذة بتتحدث وهي نشطة. أندرويد من 0.9.13 يقدر يستقبل إشعارات الشات والدعم بسيرفر متوافق وإذن الإشعارات. مفيش إرسال إيميل."],
        ["push_help"] = [
            "Auf Android Benachrichtigungen erlauben und nach dem Update einmal anmelden. Chat und Support haben getrennte Android-Benachrichtigungskategorien. Hinweise enthalten keinen Nachrichtentext, Namen oder Screenshot. Antippen lädt den Verlauf für das angemeldete Konto; bei einer Testansicht zuerst zum eigenen Konto wechseln. Supporthinweise gehen nur an den Ersteller und berechtigte Plattform-/Superadmins, nicht an Firmenkollegen. Eigene und vor dem Versand gelesene Nachrichten werden übersprungen. Bei mehreren neuen Nachrichten kann ein Hinweis zusammengefasst werden. Die aktuelle App-Ansicht bleibt maßgeblich: Ohne Internet, nach erzwungenem Beenden, bei verweigertem Zugriff oder Akku-Beschränkungen können Push-Hinweise fehlen oder verspätet eintreffen. Windows erhält dadurch keine System-Pushmeldungen; reine Statusänderungen und Kontaktanfragen lösen noch keinen Push aus.",
            "Allow Android notifications and sign in once after updating. Chat and support have separate Android notification categories. Hints contain no message text, names or screenshots. Tapping fetches the conversation for the signed-in account; leave test view first. Support hints go only to the creator and authorized platform/superadmins, not company colleagues. Own messages and messages read before sending are skipped. Multiple messages may be combined into one hint. The app remains authoritative: offline, force-stopped, permission-denied or battery-restricted devices may receive delayed or no push. This does not add Windows system push; status-only changes and connection invitations do not trigger push yet.",
            "Permite las notificaciones de Android e inicia sesión después de actualizar. Chat y soporte tienen categorías separadas. Los avisos no contienen texto, nombres ni capturas. Al pulsar se carga la conversación de la cuenta actual; sal antes de la vista de prueba. Soporte avisa solo al creador y a administradores autorizados, no a compañeros. Se omiten mensajes propios y ya leídos antes del envío; se pueden agrupar varios avisos. Sin conexión, con cierre forzado, permisos denegados o restricciones de batería pueden retrasarse o faltar. No añade push del sistema en Windows; cambios de estado e invitaciones no generan push todavía.",
            "Разрешите уведомления Android и войдите после обновления. Чат и поддержка имеют отдельные категории. В уведомлениях нет текста сообщений, имён и снимков. Нажатие загружает диалог текущего аккаунта; сначала выйдите из тестового режима. Поддержка уведомляет только автора и уполномоченных администраторов, не коллег. Свои и уже прочитанные до отправки сообщения пропускаются; несколько могут объединяться. Без сети, при принудительном завершении, запрете уведомлений или ограничении батареи push может задерживаться или отсутствовать. Системного push Windows нет; смена статуса и приглашения пока не вызывают push.",
            "اسمح بإشعارات أندرويد وسجّل دخول مرة بعد التحديث. الشات والدعم ليهم فئات إشعارات منفصلة. التنبيه مفيهوش نص الرسالة ولا أسامي ولا صور. الضغط بيفتح المحادثة للحساب الحالي؛ اخرج من عرض الاختبار الأول. الدعم بينبّه صاحب الطلب وأدمن المنصة والسوبرأدمن المصرّح لهم بس، مش زملاء الشركة. رسائلك والرسائل المقروءة قبل الإرسال بتتعدّى، وممكن أكتر من رسالة يتجمعوا في تنبيه واحد. التطبيق هو المرجع: من غير إنترنت أو بعد القفل الإجباري أو منع الإشعارات أو تقييد البطارية التنبيه ممكن يتأخر أو ميوصلش. ده مش بيضيف إشعارات نظام ويندوز؛ تغيير الحالة وطلبات التواصل لوحدهم مش بيعملوا push لسه."
        ],
        ["readonly"] = ["Diese Unterhaltung ist derzeit nur lesbar. Aktualisiere die Übersicht, wenn sich die Freigabe oder der Status geändert hat.", "This conversation is read-only. Refresh the overview after access or status changes.", "Esta conversación es de solo lectura. Actualiza el resumen si cambian permisos o estado.", "Переписка доступна только для чтения. Обновите список после изменения доступа или статуса.", "المحادثة للقراءة بس دلوقتي. حدّث القائمة لو الصلاحيات أو الحالة اتغيّرت."],
        ["test_unavailable"] = ["Nachrichten sind in der lokalen Testansicht nicht verfügbar. Wechsle zu deinem eigenen Konto oder einer echten Server-Firmenansicht.", "Messages are unavailable in local test view. Use your own account or a server company workspace.", "Mensajes no disponibles en vista de prueba local. Usa tu cuenta o una vista empresarial del servidor.", "Сообщения недоступны в локальном тестовом режиме. Используйте свой аккаунт или серверное рабочее пространство.", "الرسائل مش متاحة في الاختبار المحلي. استخدم حسابك أو مساحة الشركة على السيرفر."],
        ["connection"] = ["Keine Serverbestätigung. Dein Entwurf bleibt erhalten. Bei unklarer Übertragung unverändert erneut senden; bei Konflikt erst die Unterhaltung aktualisieren.", "No server confirmation. Your draft is preserved. Retry unchanged after an uncertain send; refresh the conversation on conflict.", "Sin confirmación del servidor. Se conserva tu borrador. Reintenta sin cambios; ante conflicto actualiza la conversación.", "Нет подтверждения сервера. Черновик сохранён в окне. Повторите без изменений; при конфликте обновите переписку.", "مفيش تأكيد من السيرفر. المسودة موجودة. جرّب الإرسال تاني من غير تعديل؛ لو فيه تعارض حدّث المحادثة."],
        ["denied"] = ["Keine aktuelle Berechtigung. Anmeldung, Firmenfreigabe und Lizenz prüfen.", "Access denied. Check sign-in, company connection and licence.", "Acceso denegado. Revisa sesión, conexión empresarial y licencia.", "Нет доступа. Проверьте вход, связь компаний и лицензию.", "مفيش صلاحية. راجع الدخول وتواصل الشركة والترخيص."],
        ["invalid"] = ["Bitte Eingaben prüfen. Nachrichten: maximal 4.000 Zeichen; Betreff: 160 Zeichen. Bilder nur PNG/JPEG bis 5 MiB.", "Check your input. Messages: at most 4,000 characters; subject: 160. Images must be PNG/JPEG up to 5 MiB.", "Revisa los datos. Mensajes: 4.000 caracteres; asunto: 160. Imágenes PNG/JPEG de hasta 5 MiB.", "Проверьте ввод. Сообщение до 4 000 символов, тема до 160. PNG/JPEG до 5 МиБ.", "راجع الإدخال. الرسالة لحد ٤٠٠٠ حرف والموضوع ١٦٠. الصور PNG/JPEG لحد ٥ ميبيبايت."],
        ["conflict"] = ["Der Stand wurde geändert. Aktualisiere die Übersicht und prüfe den Verlauf, bevor du erneut sendest. Dein Entwurf bleibt erhalten.", "Data changed. Refresh and check the conversation before sending again. Your draft is preserved.", "Los datos cambiaron. Actualiza y revisa antes de reenviar. Se conserva el borrador.", "Данные изменились. Обновите и проверьте историю перед повторной отправкой. Черновик сохранён.", "البيانات اتغيّرت. حدّث وراجع المحادثة قبل الإرسال تاني. المسودة موجودة."],
        ["missing"] = ["Dieser Eintrag ist nicht verfügbar.", "This entry is unavailable.", "Esta entrada no está disponible.", "Запись недоступна.", "السجل مش متاح."], ["server_update"] = ["Nachrichten benötigen das passende Server-Update.", "Messaging requires the matching server update.", "Mensajes requiere la actualización correspondiente del servidor.", "Для сообщений нужно соответствующее обновление сервера.", "الرسائل محتاجة تحديث السيرفر المناسب."], ["discard"] = ["Entwurf verwerfen und schließen?", "Discard draft and close?", "¿Descartar borrador y cerrar?", "Удалить черновик и закрыть?", "تلغي المسودة وتقفل؟"],
        ["Pending"] = ["Angefragt", "Pending", "Pendiente", "Ожидает", "في الانتظار"], ["Accepted"] = ["Verbunden", "Connected", "Conectado", "Связь установлена", "متصل"], ["Declined"] = ["Abgelehnt", "Declined", "Rechazado", "Отклонено", "مرفوض"], ["Revoked"] = ["Beendet", "Ended", "Terminado", "Прекращено", "انتهى"], ["Blocked"] = ["Blockiert", "Blocked", "Bloqueado", "Заблокировано", "محظور"], ["Open"] = ["Offen", "Open", "Abierto", "Открыто", "مفتوح"], ["InProgress"] = ["In Bearbeitung", "In progress", "En curso", "В работе", "جاري العمل"], ["Closed"] = ["Geschlossen", "Closed", "Cerrado", "Закрыто", "مغلق"],
        ["incoming"] = ["Eingehende Anfrage", "Incoming invitation", "Solicitud recibida", "Входящий запрос", "طلب وارد"], ["outgoing"] = ["Eigene Anfrage", "Outgoing invitation", "Solicitud enviada", "Исходящий запрос", "طلب صادر"], ["retry"] = ["Erneut versuchen", "Retry", "Reintentar", "Повторить", "جرّب تاني"],
        ["limit"] = ["Das zulässige Limit wurde erreicht. Bitte später erneut versuchen oder weniger Daten auswählen.", "The allowed limit was reached. Try later or select less data.", "Se alcanzó el límite. Inténtalo después o selecciona menos datos.", "Достигнут лимит. Попробуйте позже или выберите меньше данных.", "وصلت للحد المسموح. جرّب بعدين أو اختار بيانات أقل."],
        ["closed"] = ["Der Supportfall ist geschlossen. Aktualisiere den Status oder erstelle bei Bedarf eine neue Anfrage.", "This support case is closed. Refresh its status or create a new request if needed.", "Este caso está cerrado. Actualiza su estado o crea otra solicitud.", "Обращение закрыто. Обновите статус или создайте новое обращение.", "طلب الدعم مقفول. حدّث الحالة أو اعمل طلب جديد لو محتاج."],
        ["not_connected"] = ["Die Firmenverbindung ist nicht freigegeben. Neue Nachrichten benötigen eine angenommene Kontaktanfrage.", "The company connection is not active. New messages require an accepted invitation.", "La conexión no está activa. Los mensajes requieren una solicitud aceptada.", "Связь компаний не активна. Для сообщений нужен принятый запрос.", "تواصل الشركتين مش متفعل. الرسائل محتاجة طلب تواصل مقبول."]
    };
}
