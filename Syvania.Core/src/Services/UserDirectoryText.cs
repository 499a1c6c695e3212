/*
 * Supplies localized status, error and help texts for the user directory view in German, English,
 * Spanish, Russian and Arabic. One static table maps a text key to a five-slot array, and Get
 * picks the slot from a language code, so callers pass only a key and the current language. The
 * ready counts carry a {0} placeholder that Get leaves unformatted, so the caller must apply
 * string.Format with the user count. An unknown key comes back as the key itself rather than
 * throwing, which leaves a mistyped key visible on screen.
 */
namespace Syvania.Core.Services;
/// <summary>
/// The class is static and has no instance state. The table is filled once when the type
/// initializes, and nothing in the class writes to it afterwards.
/// </summary>
public static class UserDirectoryText
{
    /// <summary>
    /// Each array is positional: index 0 is German, 1 English, 2 Spanish, 3 Russian and 4 Arabic,
    /// matching the switch in Get. Every entry must keep all five slots in this order. An array
    /// shorter than five makes Get throw an IndexOutOfRangeException for the higher-indexed
    /// languages, and a reordered array shows the wrong language. Keys use the default ordinal,
    /// case-sensitive comparer, so "Ready" does not find "ready". The help entry holds one long
    /// paragraph per language, and the other entries are short status or error lines.
    /// </summary>
    private static readonly Dictionary<string,string[]> Values=new()
    {
        ["loading"]=["Benutzerliste wird vom Server geladen …","Loading users from the server…","Cargando usuarios del servidor…","Загрузка пользователей с сервера…","جاري تحميل المستخدمين من السيرفر…"],
        ["local-loading"]=["Lokale Benutzerliste wird geladen …","Loading local users…","Cargando usuarios locales…","Загрузка локальных пользователей…","جاري تحميل المستخدمين المحليين…"],
        ["server-error"]=["Die Benutzerliste konnte nicht vom Server geladen werden. Das bedeutet nicht, dass Konten fehlen. Bitte erneut laden.","Could not load users from the server. This does not mean accounts are missing. Please retry.","No se pudieron cargar los usuarios del servidor. No significa que falten cuentas. Vuelve a intentarlo.","Не удалось загрузить пользователей с сервера. Это не означает, что учётные записи отсутствуют. Повторите попытку.","مش قادرين نحمّل المستخدمين من السيرفر. ده مش معناه إن الحسابات مش موجودة. جرّب تاني."],
        ["local-error"]=["Der lokale Datenbestand konnte nicht gelesen werden. Keine Konten wurden geändert. Bitte erneut laden; bei wiederholtem Fehler den Support kontaktieren.","Could not read local data. No accounts were changed. Retry; contact support if the error persists.","No se pudieron leer los datos locales. No se modificó ninguna cuenta. Reintenta o contacta con soporte.","Не удалось прочитать локальные данные. Учётные записи не изменены. Повторите попытку или обратитесь в поддержку.","مش قادرين نقرأ البيانات المحلية. ما اتغيرش أي حساب. جرّب تاني، ولو المشكلة مستمرة كلم الدعم."],
        ["response-error"]=["Der Server hat keine gültige Benutzerliste geliefert. Keine Konten wurden geändert. Bitte erneut laden.","The server did not return a valid user list. No accounts were changed. Please retry.","El servidor no devolvió una lista válida. No se modificó ninguna cuenta. Reintenta.","Сервер не вернул корректный список. Учётные записи не изменены. Повторите попытку.","السيرفر مرجّعش قايمة مستخدمين سليمة. ما اتغيرش أي حساب. جرّب تاني."],
        ["session-error"]=["Die Serveranmeldung ist abgelaufen. Bitte erneut anmelden, um Benutzer zu laden.","Your server session expired. Sign in again to load users.","La sesión caducó. Inicia sesión de nuevo para cargar usuarios.","Сеанс истёк. Войдите снова, чтобы загрузить пользователей.","جلسة السيرفر انتهت. سجّل الدخول تاني عشان تحمّل المستخدمين."],
        ["permission-error"]=["Die gewählte Rolle darf diese Benutzerliste nicht abrufen. Bitte Firma und Rolle prüfen.","The selected role cannot access this user list. Check the company and role.","El rol seleccionado no puede acceder a esta lista. Revisa empresa y rol.","Выбранной роли недоступен этот список. Проверьте компанию и роль.","الدور المختار مش مسموح له يفتح القايمة دي. راجع الشركة والدور."],
        ["ready"]=["{0} Benutzer · vom Server geladen","{0} users · loaded from server","{0} usuarios · cargados del servidor","{0} пользователей · загружено с сервера","{0} مستخدم · تم التحميل من السيرفر"],
        ["local-ready"]=["{0} Benutzer · lokaler Bestand","{0} users · local data","{0} usuarios · datos locales","{0} пользователей · локальные данные","{0} مستخدم · بيانات محلية"],
        ["unknown-company"]=["Firma noch nicht lokal geladen","Company not loaded locally yet","Empresa aún no cargada localmente","Компания ещё не загружена локально","الشركة لسه ما اتحمّلتش محليًا"],
        ["help"]=[
            "Windows: Benutzer und Mitarbeiter werden bei aktiver Serveranmeldung direkt aus dem berechtigten Serverbestand geladen. Alte lokale Anmeldekonten werden dabei weder gelöscht noch zusammengeführt. „Aktualisieren“ lädt die Liste erneut. Ein Ladefehler ist keine leere Benutzerliste. „Server bestätigt“ im Dashboard bestätigt den Katalogabgleich, nicht den Benutzerabruf. Bearbeitung erfordert die passende Rolle; alte lokale E-Mail-Einträge verhindern keine serverseitige Prüfung. Diese Verwaltungsansicht gibt es nicht in der Handy-App.",
            "Windows: With a server session, Users and Employees load the authorized server directory directly. Old local sign-in accounts are neither deleted nor merged. Refresh reloads the list. A loading error is not an empty user list. Dashboard “Server confirmed” refers to catalogue synchronization, not the user directory. Editing requires the appropriate role; old local email entries do not prevent server validation. This management view is not available in the mobile app.",
            "Windows: Con sesión de servidor, Usuarios y Empleados cargan directamente el directorio autorizado. No se eliminan ni fusionan cuentas locales antiguas. Actualizar recarga la lista. Un error no significa una lista vacía. «Servidor confirmado» se refiere al catálogo, no a usuarios. Editar requiere el rol adecuado; los correos locales antiguos no impiden la validación del servidor. Esta vista no está en la app móvil.",
            "Windows: При входе на сервер Пользователи и Сотрудники загружаются из разрешённого серверного списка. Старые локальные учётные записи не удаляются и не объединяются. Обновить повторно загружает список. Ошибка не означает пустой список. «Сервер подтвердил» относится к каталогу, а не к пользователям. Для изменений нужна соответствующая роль; старые локальные адреса не мешают проверке сервером. Этот раздел отсутствует в мобильном приложении.",
            "ويندوز: مع تسجيل الدخول للسيرفر، المستخدمين والموظفين بيتحمّلوا مباشرة من القايمة المسموح بيها على السيرفر. حسابات الدخول المحلية القديمة ما بتتمسحش وما بتندمجش. «تحديث» بيحمّل القايمة تاني. خطأ التحميل مش معناه قايمة فاضية. «تأكيد السيرفر» في الداشبورد خاص بمزامنة العقارات، مش المستخدمين. التعديل محتاج الدور المناسب، والإيميلات المحلية القديمة مش بتمنع مراجعة السيرفر. شاشة الإدارة دي مش موجودة في تطبيق الموبايل."
        ]
    };
    /// <summary>
    /// Language matching is exact. "de" gives slot 0, "es" gives 2, "ru" gives 3, and "ar" or
    /// "ar-EG" give 4. Anything else, including "en", "de-DE" or null, falls to the English slot 1.
    /// For example, Get("ready","ru") returns the Russian text with {0} still in it, while
    /// Get("missing","de") returns "missing". A null key throws an ArgumentNullException from
    /// TryGetValue, because Dictionary rejects null keys.
    /// </summary>
    public static string Get(string key,string language)=>Values.TryGetValue(key,out var v)?v[language switch{"de"=>0,"es"=>2,"ru"=>3,"ar"or"ar-EG"=>4,_=>1}]:key;
}
