/*
 * Supplies the role-workspace texts (title, notice, buttons, status and error messages) in
 * English, Arabic or German, picked by the main window's current language code.
 */
namespace Syvania.Client.Infrastructure;

internal static class RoleWorkspaceText
{
    /// <summary>
    /// The language is read on every call, so a language switch takes effect the next time a text
    /// is fetched. Codes are matched exactly: "en" gives English, "ar" or "ar-EG" gives Arabic, and
    /// any other code, such as "en-US" or "de", falls through to German. Inside each language an
    /// unknown key is returned unchanged, so a misspelled key appears on screen as the raw key
    /// instead of throwing.
    /// </summary>
    public static string Get(string key) => MainWindow.CurrentLanguageCode switch
    {
        "en" => key switch
        {
            "title" => "Work in company role",
            "notice" => "Real data. Changes are saved for this company and attributed to your real account. No additional employee account is created.",
            "enter" => "Open real workspace",
            "return" => "Return to Syvania account",
            "live" => "Real data · Acting as",
            "load-error" => "Server data could not be loaded. This does not mean that no records exist.",
            "pending" => "Please finish synchronization before changing workspace. Pending changes remain in this workspace.",
            _ => key
        },
        "ar" or "ar-EG" => key switch
        {
            "title" => "العمل بدور في الشركة",
            "notice" => "دي بيانات حقيقية. التعديلات بتتحفظ للشركة باسم حسابك الحقيقي. مش بيتعمل حساب موظف إضافي.",
            "enter" => "فتح بيئة العمل الحقيقية",
            "return" => "الرجوع لحساب Syvania",
            "live" => "بيانات حقيقية · الدور الحالي",
            "load-error" => "مقدرناش نحمّل بيانات السيرفر. ده مش معناه إن مفيش سجلات.",
            "pending" => "كمّل المزامنة قبل تغيير بيئة العمل. التعديلات المعلقة بتفضل هنا.",
            _ => key
        },
        _ => key switch
        {
            "title" => "In Firmenrolle arbeiten",
            "notice" => "Echte Daten. Änderungen werden für diese Firma gespeichert und deinem tatsächlichen Konto zugeordnet. Es wird kein zusätzliches Mitarbeiterkonto angelegt.",
            "enter" => "Echte Arbeitsumgebung öffnen",
            "return" => "Zurück zum Syvania-Konto",
            "live" => "Echte Daten · Gewählte Rolle",
            "load-error" => "Serverdaten konnten nicht geladen werden. Das bedeutet nicht, dass keine Einträge vorhanden sind.",
            "pending" => "Bitte den Datenabgleich vor dem Rollenwechsel abschließen. Ausstehende Änderungen bleiben in dieser Arbeitsumgebung.",
            _ => key
        }
    };
}
