/*
 * Returns the localized captions, help texts and error messages for sharing a brokerage offer with
 * other brokerages. Each call cuts the language down to the part before its first hyphen, turns
 * that into a column number, builds the five translations for the key and returns the chosen one.
 * Nothing is cached or kept between calls, so the class holds no state. An unknown key does not
 * come back as itself, as it does in the other text classes, but yields a generic message saying
 * sharing was not confirmed.
 */
namespace Syvania.Core.Services;

/// <summary>
/// Columns here run German, English, Arabic, Spanish, Russian, which is a different order from
/// ResaleDraftText. A translation added here must follow this class's order and cannot be copied
/// across unchanged.
/// </summary>
public static class ResaleSharingText
{
    /// <summary>
    /// Gets its result without a lookup table: two switch expressions pick the column and the
    /// array, then one indexing step returns the string. Null and unrecognised inputs both land on
    /// the discard arms, so no key or language value makes this method throw.
    /// </summary>
    public static string Get(string key, string language)
    {
        // Only the part before the first hyphen is kept: "ar-EG" becomes "ar", "de-AT" becomes
        // "de", and "en" stays "en". A null language passes through ?. as a null code, and an
        // empty string splits into a single empty element; both reach the default English column.
        // The comparison stays case-sensitive, so "DE" also falls to English.
        var code = language?.Split('-')[0];
        // Maps the code to a column: German 0, Arabic 2, Spanish 3, Russian 4, and anything else,
        // English included, 1. For example, "es-ES" gives the code "es" and index 3, so the
        // "close" key returns "Cerrar".
        var index = code switch
        {
            "de" => 0,
            "ar" => 2,
            "es" => 3,
            "ru" => 4,
            _ => 1
        };
        // Each arm allocates a fresh five-element array on every call. Every array shown has
        // exactly five entries in the column order above, so an index from 0 to 4 is always in
        // range. A new arm with fewer entries would throw IndexOutOfRangeException for the later
        // languages. A null key matches no constant arm and lands on the discard arm, as any
        // unlisted key does. The resale_sharing_ keys carry specific messages for a
        // seller/ownership mismatch, another offer for the unit already shared by the same office,
        // and a change made in the meantime.
        var values = key switch
        {
            "title" => new[] { "Maklerangebote / Freigaben", "Brokerage offers / sharing", "عروض المكاتب / المشاركة", "Ofertas de agencias / acceso", "Предложения агентств / доступ" },
            "share" => new[] { "Angebot freigeben", "Share offer", "مشاركة العرض", "Compartir oferta", "Поделиться предложением" },
            "private" => new[] { "Nur eigenes Maklerbüro", "Own brokerage only", "مكتبنا بس", "Solo mi agencia", "Только своё агентство" },
            "selected" => new[] { "Ausgewählte Maklerbüros", "Selected brokerages", "مكاتب محددة", "Agencias seleccionadas", "Выбранные агентства" },
            "all" => new[] { "Alle Maklerbüros", "All brokerages", "كل المكاتب", "Todas las agencias", "Все агентства" },
            "help" => new[] {
                "Die Freigabe betrifft nur dieses Angebot, nicht das Projekt. Verkäuferkontakte, interne Notizen, Eigentumsnachweise und interne Provisionen bleiben privat. Partnerprovisionen separat vereinbaren. Änderungen am ursprünglichen Angebot ziehen seine Freigabe zurück; danach bei Bedarf erneut freigeben. Die Freigabe erfordert eine Serververbindung.",
                "Sharing applies only to this offer, not the project. Seller contacts, internal notes, ownership proof and internal commissions stay private. Agree partner commissions separately. Editing the original offer withdraws its publication; share it again afterwards if required. A server connection is required.",
                "المشاركة للعرض ده بس، مش للمشروع كله. بيانات البايع والملاحظات الداخلية وإثبات الملكية والعمولات الداخلية بتفضل خاصة. اتفقوا على عمولة الشريك بشكل منفصل. تعديل العرض الأصلي بيلغي مشاركته؛ ممكن تشاركه تاني بعد التعديل. لازم اتصال بالسيرفر.",
                "El acceso afecta solo a esta oferta, no al proyecto. Los contactos del vendedor, notas internas, pruebas de propiedad y comisiones internas son privados. Acordad la comisión entre agencias por separado. Al editar la oferta original se retira su publicación; después puedes compartirla de nuevo. Se requiere conexión al servidor.",
                "Доступ открывается только к предложению, не ко всему проекту. Контакты продавца, внутренние заметки, документы о собственности и внутренние комиссии остаются закрытыми. Комиссию партнёра согласуйте отдельно. Изменение исходного предложения отменяет публикацию; при необходимости откройте доступ повторно. Требуется связь с сервером."
            },
            "refresh" => new[] { "Aktualisieren", "Refresh", "تحديث", "Actualizar", "Обновить" },
            "next" => new[] { "Weitere laden", "Load more", "تحميل أكتر", "Cargar más", "Загрузить ещё" },
            "save" => new[] { "Freigabe speichern", "Save sharing", "حفظ المشاركة", "Guardar acceso", "Сохранить доступ" },
            "close" => new[] { "Schließen", "Close", "قفل", "Cerrar", "Закрыть" },
            "error" => new[] {
                "Freigabe nicht bestätigt. Bitte Serververbindung und Berechtigung prüfen und neu laden. Es wurde kein Erfolg bestätigt.",
                "Sharing was not confirmed. Check your connection and permissions, then reload. Success has not been confirmed.",
                "المشاركة ما اتأكدتش. اتأكد من الاتصال والصلاحيات واعمل تحديث.",
                "No se confirmó el acceso. Comprueba la conexión y los permisos y vuelve a cargar.",
                "Доступ не подтверждён. Проверьте соединение и права, затем обновите."
            },
            "pick" => new[] { "Bitte mindestens ein Maklerbüro auswählen.", "Select at least one brokerage.", "اختار مكتب واحد على الأقل.", "Selecciona al menos una agencia.", "Выберите хотя бы одно агентство." },
            "empty" => new[] { "Keine freigegebenen Maklerangebote vorhanden.", "No shared brokerage offers.", "مفيش عروض مكاتب متشاركة.", "No hay ofertas de agencias compartidas.", "Нет доступных предложений агентств." },
            "details" => new[] { "Details / Freigabe", "Details / sharing", "التفاصيل / المشاركة", "Detalles / acceso", "Подробности / доступ" },
            "terms" => new[] { "Partnerprovision: separat mit dem anbietenden Maklerbüro vereinbaren. Keine automatische Reservierung oder Provisionszusage.", "Partner commission: agree separately with the offering brokerage. No automatic reservation or commission commitment.", "عمولة الشريك: اتفق مع المكتب صاحب العرض بشكل منفصل. مفيش حجز أو وعد بعمولة تلقائي.", "Comisión de colaboración: acordadla con la agencia oferente. Sin reserva ni compromiso de comisión automáticos.", "Комиссия партнёра согласуется с агентством отдельно. Автоматического бронирования или обещания комиссии нет." },
            "property" => new[] { "Immobilie", "Property", "العقار", "Inmueble", "Объект" },
            "price" => new[] { "Preis", "Price", "السعر", "Precio", "Цена" },
            "owner" => new[] { "Eigentümer", "Owner", "المالك", "Propietario", "Владелец" },
            "audience" => new[] { "Freigegeben für", "Shared with", "متشارك مع", "Compartida con", "Доступ для" },
            "partners" => new[] { "Partner-Maklerbüros", "Partner brokerages", "المكاتب الشريكة", "Agencias colaboradoras", "Агентства-партнёры" },
            "seller" => new[] { "Verkäufer", "Seller", "البايع", "Vendedor", "Продавец" },
            "login_as" => new[] { "Gegenüber dem Server angegeben als", "Reported to the server as", "بيتبعت للسيرفر باسم", "Se comunica al servidor como", "Передаётся на сервер как" },
            "no_rights_detail" => new[] { "Diese Freigabe kann nur angesehen werden. Ändern kann sie nur das anbietende Maklerbüro.", "You can only view this sharing. Only the offering brokerage can change it.", "تقدر تشوف المشاركة دي بس. التعديل للمكتب صاحب العرض بس.", "Solo puedes ver este acceso. Solo la agencia oferente puede cambiarlo.", "Доступ можно только просматривать. Изменить его может только агентство, разместившее предложение." },
            "no_verified_match" => new[] { "Keine bestätigten Partner-Maklerbüros gefunden.", "No verified partner brokerages found.", "مفيش مكاتب شريكة موثقة.", "No se encontraron agencias colaboradoras verificadas.", "Проверенные агентства-партнёры не найдены." },
            "no_matching_partner" => new[] { "Kein passendes Partner-Maklerbüro.", "No matching partner brokerage.", "مفيش مكتب شريك مناسب.", "Ninguna agencia colaboradora coincide.", "Нет подходящих агентств-партнёров." },
            "open_failed" => new[] { "Die Freigabe konnte nicht geöffnet werden. Bitte Verbindung prüfen und neu laden.", "The sharing could not be opened. Check your connection and reload.", "المشاركة ما اتفتحتش. راجع الاتصال واعمل تحديث.", "No se pudo abrir el acceso. Comprueba la conexión y vuelve a cargar.", "Не удалось открыть доступ. Проверьте соединение и обновите." },
            "resale_sharing_ownership" => new[] { "Die Verkäuferangabe passt noch nicht zur aktuellen Eigentümerakte auf dem Server. Bitte zuerst den Eigentumsfall klären und danach erneut freigeben.", "The seller does not match the current server ownership record. Resolve the ownership case before sharing again.", "اسم البايع مش مطابق لسجل المالك الحالي على السيرفر. راجع حالة الملكية الأول وبعدين شارك تاني.", "El vendedor no coincide con el registro de propiedad del servidor. Resuelve la revisión de propiedad antes de compartir.", "Продавец не соответствует текущей записи о собственнике на сервере. Сначала уточните право собственности." },
            "resale_sharing_duplicate" => new[] { "Für diese Einheit hat dein Büro bereits ein anderes Angebot freigegeben. Bitte zuerst dessen Freigabe zurücknehmen.", "Your office already shares another offer for this unit. Withdraw that publication first.", "مكتبك مشارك عرض تاني لنفس الوحدة. الغي مشاركته الأول.", "Tu agencia ya comparte otra oferta para esta unidad. Retira primero esa publicación.", "Ваше агентство уже публикует другое предложение этой квартиры. Сначала отзовите его." },
            "resale_sharing_conflict" => new[] { "Das Angebot wurde zwischenzeitlich geändert. Bitte neu laden und die Freigabe erneut auswählen.", "The offer changed in the meantime. Reload and choose its sharing again.", "العرض اتغير. اعمل تحديث واختار المشاركة من جديد.", "La oferta ha cambiado. Recarga y vuelve a seleccionar el acceso.", "Предложение изменилось. Обновите и выберите доступ заново." },
            _ => new[] { "Die Freigabe konnte nicht bestätigt werden. Bitte neu laden und Verbindung sowie Berechtigung prüfen.", "Sharing could not be confirmed. Reload and check your connection and permissions.", "المشاركة ما اتأكدتش. اعمل تحديث وراجع الاتصال والصلاحيات.", "No se pudo confirmar el acceso. Recarga y comprueba la conexión y los permisos.", "Доступ не подтверждён. Обновите и проверьте соединение и права." },
        };
        // Get("pick", "ru-RU") cuts the language to "ru", which is index 4, and returns the
        // Russian prompt to select at least one brokerage. Get("resale_sharing_unknown", "de")
        // hits the discard arm and returns that arm's German text at index 0.
        return values[index];
    }
}
