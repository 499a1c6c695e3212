/*
 * Supplies the CRM workspace's interface texts in five languages from a fixed in-memory table.
 * Each key maps to an array ordered German, English, Spanish, Russian, Arabic, and Get turns a
 * language code into an index into that array. Unknown languages fall back to German. Unknown keys
 * come back unchanged, so a missing label shows its key on screen instead of throwing.
 */
using System.Collections.Generic;

namespace Syvania.Core.Services;

public static class CrmWorkspaceText
{
    /// <summary>
    /// Every array must hold exactly five entries in the order Get's switch assumes. A shorter
    /// array throws IndexOutOfRangeException for the later languages, and a misordered one shows
    /// the wrong language. Adding a language means extending every array and the switch together.
    /// The "summary" entry is a composite format string whose placeholders the caller fills:
    /// formatting the English text with 12 and 40 gives "12 of 40 active customers". Keys are
    /// matched case-sensitively with the dictionary's default comparer.
    /// </summary>
    private static readonly Dictionary<string, string[]> Labels = new()
    {
        ["open"] = ["CRM öffnen", "Open CRM", "Abrir CRM", "Открыть CRM", "افتح CRM"],
        ["subtitle"] = [
            "Kontakte, Kundenakten und Suchwünsche",
            "Contacts, customer records and preferences",
            "Contactos, fichas y preferencias",
            "Контакты, карточки и пожелания клиентов",
            "جهات الاتصال وملفات العملاء ورغباتهم"],
        ["company"] = ["Firma", "Company", "Empresa", "Компания", "الشركة"],
        ["local"] = [
            "Kundenbestand dieses PCs. Änderungen über Kundenabgleich mit dem Büro abgleichen.",
            "Customer records on this PC. Use customer synchronization to exchange changes with your office.",
            "Clientes de este PC. Usa la sincronización para intercambiar cambios con tu agencia.",
            "Клиенты на этом ПК. Используйте синхронизацию для обмена изменениями с офисом.",
            "ملفات العملاء على الكمبيوتر ده. استخدم مزامنة العملاء عشان تبادل التغييرات مع المكتب."],
        ["search"] = ["Kunden suchen", "Search customers", "Buscar clientes", "Поиск клиентов", "ابحث عن عميل"],
        ["searchHint"] = [
            "Name, E-Mail, Telefon, Adresse, Region oder Notizen; mehrere Begriffe kombinierbar.",
            "Name, email, phone, address, region or notes; combine several terms.",
            "Nombre, correo, teléfono, dirección, zona o notas; combina varios términos.",
            "Имя, email, телефон, адрес, район или заметки; можно сочетать слова.",
            "الاسم أو الإيميل أو التليفون أو العنوان أو المنطقة أو الملاحظات؛ ممكن تجمع كلمات."],
        ["summary"] = ["{0} von {1} aktiven Kunden", "{0} of {1} active customers", "{0} de {1} clientes activos", "{0} из {1} активных клиентов", "{0} من {1} عميل نشط"],
        ["new"] = ["Neuer Kunde", "New customer", "Nuevo cliente", "Новый клиент", "عميل جديد"],
        ["tasks"] = ["Aufgaben und Fristen", "Tasks and deadlines", "Tareas y plazos", "Задачи и сроки", "المهام والمواعيد"],
        ["reservations"] = ["Reservierungen", "Reservations", "Reservas", "Бронирования", "الحجوزات"],
        ["help"] = ["CRM-Hilfe", "CRM help", "Ayuda CRM", "Справка CRM", "مساعدة CRM"],
        ["refresh"] = ["Liste aktualisieren", "Refresh list", "Actualizar lista", "Обновить список", "حدّث القائمة"],
        ["error"] = ["Kunden konnten nicht geladen werden. Bitte erneut versuchen.", "Could not load customers. Please retry.", "No se pudieron cargar los clientes. Vuelve a intentarlo.", "Не удалось загрузить клиентов. Повторите попытку.", "مش قادرين نحمّل العملاء. جرّب تاني."],
        ["empty"] = ["Noch keine aktiven Kunden. Über Neuer Kunde oder Excel / CSV importieren beginnen.", "No active customers yet. Start with New customer or Excel / CSV import.", "Aún no hay clientes activos. Usa Nuevo cliente o importar Excel / CSV.", "Активных клиентов пока нет. Создайте клиента или импортируйте Excel / CSV.", "لسه مفيش عملاء نشطين. ابدأ بعميل جديد أو استيراد Excel / CSV."],
        ["noResults"] = ["Keine passenden Kunden. Suchtext ändern oder leeren.", "No matching customers. Change or clear the search.", "No hay coincidencias. Cambia o borra la búsqueda.", "Совпадений нет. Измените или очистите поиск.", "مفيش عملاء مطابقين. غيّر البحث أو امسحه."],
        ["hint"] = ["Doppelklick öffnet die Kundenakte. Es werden nur aktive Kunden der angezeigten Firma durchsucht.", "Double-click to open a customer record. Only active customers of the displayed company are searched.", "Doble clic abre la ficha. Solo se buscan clientes activos de la empresa indicada.", "Двойной щелчок открывает карточку. Поиск только по активным клиентам указанной компании.", "دوس مرتين عشان تفتح ملف العميل. البحث في العملاء النشطين للشركة الظاهرة بس."]
    };

    public static string Get(string key, string language)
    {
        // Codes must match exactly, so "en" selects English but "en-US" or "EN" falls through to
        // German. Only Arabic also accepts the regional code "ar-EG".
        var index = language switch { "en" => 1, "es" => 2, "ru" => 3, "ar" or "ar-EG" => 4, _ => 0 };
        // An unknown key returns itself, so Get("save", "en") yields "save"; a known key with an
        // unlisted language yields the German text.
        return Labels.TryGetValue(key, out var values) ? values[index] : key;
    }
}
