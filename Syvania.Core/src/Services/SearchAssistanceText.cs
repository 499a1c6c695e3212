/*
 * Gives the texts for the search filters and the help-topic search, chosen first by an exact key
 * and then by an exact language code. Only English and Arabic translations exist, and German is
 * the fallback for every other language. An unknown key is returned unchanged.
 */
namespace Syvania.Core.Services;

/// <summary>
/// Its German fallback differs from ResaleDraftText and ResaleSharingText, which fall back to
/// English, so the same language code can give German here and English there.
/// </summary>
public static class SearchAssistanceText
{
    /// <summary>
    /// Languages are matched whole, not by prefix. "en" selects English, and both "ar" and "ar-EG"
    /// select Arabic, but "en-GB", "ar-SA", "es", "ru" and null all get German. For example,
    /// Get("go", "en-GB") returns "Dorthin führen", while Get("go", "en") returns "Take me there".
    /// </summary>
    public static string Get(string key, string language)
    {
        // The outer switch picks the key and each arm holds its own language switch, so adding a
        // language means editing every arm, and any arm left out quietly shows German. A null key
        // matches no arm and falls to the discard, which returns null. Keys are case-sensitive, so
        // "Empty" would not reach the "empty" arm and would come back as "Empty".
        return key switch
        {
            "allStock" => language switch { "en" => "All visible inventory", "ar" or "ar-EG" => "كل المخزون المسموح بعرضه", _ => "Gesamter sichtbarer Bestand" },
            "available" => language switch { "en" => "Available / reserved", "ar" or "ar-EG" => "متاح / محجوز", _ => "Verfügbar / reserviert" },
            "blocked" => language switch { "en" => "Review inventory / blocked", "ar" or "ar-EG" => "مخزون للمراجعة / موقوف", _ => "Prüfbestand / gesperrt" },
            "scopeHint" => language switch { "en" => "City and project strictly restrict the results. Blocked inventory is for review only, not a released offer.", "ar" or "ar-EG" => "المدينة والمشروع بيحددوا النتائج بدقة. الوحدات الموقوفة للمراجعة بس، ومش عروض معتمدة.", _ => "Stadt und Projekt grenzen die Ergebnisse verbindlich ein. Gesperrte Einheiten dienen nur zur Prüfung, nicht als freigegebene Angebote." },
            "selectBlocked" => language switch { "en" => "This unit is not available for customer selection. Blocked review inventory must be checked and released first.", "ar" or "ar-EG" => "الوحدة دي مش متاحة للاختيار للعميل. لازم مخزون المراجعة يتراجع ويتعتمد الأول.", _ => "Diese Einheit kann nicht für Kunden vorgemerkt werden. Gesperrter Prüfbestand muss zuerst geprüft und freigegeben werden." },
            "changed" => language switch { "en" => "Filters changed. Click Search to refresh the results.", "ar" or "ar-EG" => "الفلاتر اتغيرت. اضغط بحث لتحديث النتائج.", _ => "Filter geändert. Mit „Suchen“ die Ergebnisse aktualisieren." },
            "empty" => language switch { "en" => "No units in this city/project/status. Clear the filters or check the company inventory synchronization under Projects.", "ar" or "ar-EG" => "مفيش وحدات في المدينة أو المشروع أو الحالة دي. امسح الفلاتر أو راجع مزامنة مخزون الشركة من المشروعات.", _ => "Keine Einheiten für diese Stadt / dieses Projekt / diesen Status. Filter zurücksetzen oder unter „Projekte“ den Firmenbestandsabgleich prüfen." },
            "go" => language switch { "en" => "Take me there", "ar" or "ar-EG" => "ودّيني للوظيفة", _ => "Dorthin führen" },
            "examples" => language switch { "en" => "Describe your problem, e.g. “no apartments found” or “forgot password”.", "ar" or "ar-EG" => "اوصف المشكلة، زي «مش لاقي شقق» أو «نسيت كلمة السر».", _ => "Beschreibe dein Problem, z. B. „keine Wohnungen gefunden“ oder „Passwort vergessen“." },
            "noHelp" => language switch { "en" => "No matching help topic", "ar" or "ar-EG" => "مفيش موضوع مساعدة مناسب", _ => "Kein passendes Hilfethema" },
            "retryHelp" => language switch { "en" => "Try fewer words or describe what you want to do. Clear the search to see all topics.", "ar" or "ar-EG" => "جرّب كلمات أقل أو اوصف اللي عايز تعمله. امسح البحث علشان تشوف كل المواضيع.", _ => "Versuche weniger Wörter oder beschreibe, was du tun möchtest. Leere die Suche, um alle Themen zu sehen." },
            "navigation" => language switch { "en" => "The button opens the feature. Follow the numbered steps there; your role and licence still apply. No changes are made automatically.", "ar" or "ar-EG" => "الزر بيفتح الوظيفة. اتبع الخطوات المرقمة هناك؛ صلاحياتك وترخيصك بيفضلوا ساريين. مفيش تغييرات تلقائية.", _ => "Der Knopf öffnet die Funktion. Folge dort den nummerierten Schritten; Rolle und Lizenz gelten weiterhin. Es wird nichts automatisch geändert." },
            "explanationOnly" => language switch { "en" => "This is an explanation topic without a direct destination. Follow the steps below.", "ar" or "ar-EG" => "ده موضوع شرح من غير انتقال مباشر. اتبع الخطوات اللي تحت.", _ => "Dieses Thema erklärt einen Ablauf ohne direktes Sprungziel. Folge den Schritten darunter." },
            "noAccess" => language switch { "en" => "This destination is not available for your current role, licence or test view. You can still read the instructions.", "ar" or "ar-EG" => "الوظيفة دي مش متاحة لدورك أو ترخيصك أو عرض الاختبار الحالي. تقدر تقرا الشرح.", _ => "Dieses Ziel ist für deine aktuelle Rolle, Lizenz oder Testansicht nicht verfügbar. Die Anleitung kannst du weiterhin lesen." },
            _ => key
        };
    }
}
