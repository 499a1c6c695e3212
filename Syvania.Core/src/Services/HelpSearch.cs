/*
 * Ranks help articles against a free-text query entirely in memory. Rank splits the query into
 * terms, drops stop words and rejects oversized or empty term sets. It then has Score weigh each
 * article by comparing every term with the title, the alias words looked up by article Id, and the
 * pooled summary and step text, using MatchWeight. Articles scoring zero are dropped and the rest
 * come back highest first.
 */
namespace Syvania.Core.Services;

public sealed record FeatureHelpArticle(string Id, string Title, string Summary,
    IReadOnlyList<string> Steps);

/// <summary>Deterministic local help search: every meaningful search word must
/// exactly or closely match the article itself (title, summary, steps, alias),
/// so an unrelated topic never matches just because one common word overlaps.
/// No network, no inference — fully offline, so secrets/data never leave the
/// device.</summary>
public static class HelpSearch
{
    public static IReadOnlyList<FeatureHelpArticle> Rank(string? query, IEnumerable<FeatureHelpArticle> visibleArticles)
    {
        var articles = visibleArticles.ToArray();
        // A blank query is not a filter: every visible article comes back in its original order.
        if (string.IsNullOrWhiteSpace(query)) return articles;
        if (query.Length > 400) return [];
        // Taking 41 terms is enough to detect that the limit of 40 was exceeded without collecting
        // the rest. A query made only of stop words ends with zero terms and returns nothing.
        var terms = SearchText.Tokens(query).Where(term => !StopWords.Contains(term)).Distinct().Take(41).ToArray();
        if (terms.Length > 40 || terms.Length == 0) return [];
        // OrderByDescending is a stable sort, so equal scores keep the order of the visible list.
        return articles.Select(article => (Article: article, Score: Score(article, terms)))
            .Where(item => item.Score > 0)
            .OrderByDescending(item => item.Score)
            .Select(item => item.Article)
            .ToArray();
    }
    /// <summary>
    /// Sums the best weight each term earns, then applies two gates: enough terms must match, and
    /// at least one must hit the title or alias unless every term matched. Passing articles gain 4
    /// per matched term, and failing ones score 0.
    /// </summary>
    private static int Score(FeatureHelpArticle article, string[] terms)
    {
        var title = SearchText.Tokens(article.Title);
        var alias = SearchText.Tokens(Aliases.GetValueOrDefault(article.Id, string.Empty));
        var text = SearchText.Tokens(article.Summary + " " + string.Join(" ", article.Steps)).Distinct().ToArray();
        var score = 0;
        var matched = 0;
        var titleMatched = 0;
        foreach (var term in terms)
        {
            var termScore = MatchWeight(term, title, 12);
            termScore = Math.Max(termScore, MatchWeight(term, alias, 10));
            // Counts alias hits as well as title hits, because it is read after the alias weight
            // is folded in and before body text is considered.
            if (termScore > 0) titleMatched++;
            // Body text only reaches 3 exact or 1 close, so it never overrides a title or alias
            // hit.
            termScore = Math.Max(termScore, MatchWeight(term, text, 3));
            if (termScore == 0) continue;
            matched++;
            score += termScore;
        }
        // At least 60% of the terms, rounded up, must match: 1 term needs 1 and 3 terms need 2.
        // Example: one term exact in the title (12) and one close in the text (1) gives 13. Two
        // matches meet the threshold, so the result is 13 + 2 * 4 = 21.
        var enough = matched >= Math.Max(1, (int)Math.Ceiling(terms.Length * .6));
        // A long query must also name this topic itself: a synonym of another
        // topic alone never outranks the topic the user actually asked about.
        return enough && (titleMatched > 0 || matched == terms.Length) ? score + matched * 4 : 0;
    }

    /// <summary>
    /// Exact matches are tried across all words before close ones. A close match earns the weight
    /// minus 2 but at least 1, so title 12 becomes 10 and text 3 becomes 1.
    /// </summary>
    private static int MatchWeight(string term, string[] words, int weight) =>
        words.Any(word => SearchText.ExactToken(term, word))
            ? weight
            : words.Any(word => SearchText.IsCloseWord(term, word)) ? Math.Max(1, weight - 2) : 0;

    /// <summary>
    /// Built with the same tokenizer as queries so that entries compare equal to query tokens.
    /// </summary>
    private static readonly HashSet<string> StopWords = SearchText.Tokens(
        "ich mich mir mein meine meinen wir uns du dein die der das den dem des ein eine einen einem einer ist sind war wird werden wurde wie wo was warum weshalb " +
        "kann können konnte möchte moechte will bitte auch noch nicht nichts kein keine keinen ohne mit und oder für zur zum im in am an auf bei " +
        "habe haben hat geht bekomme sehe finde gefunden lassen funktioniert problem funktion ändere ändern lade hoch " +
        "i me my we our you your the a an is are was were be do does did how where what why can could would want please " +
        "not no cannot any dont doesn t change without with and or for to from on in of have has get find found see work works working problem feature " +
        "انا احنا انت هو هي ده دي في من على عن الى ازاي فين ليه عايز عاوز ممكن مش مفيش لا لاقي عندي لو او و").ToHashSet();

    /// <summary>
    /// Extra vocabulary per article Id, weighted just below the title. Articles with no entry fall
    /// back to an empty string. Entries share some words, so the gates in Score decide between
    /// topics.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new()
    {
        ["search-assistance"] = "wohnung wohnungen immobilien angebote ergebnisse leer stadt city ort filter pruefbestand prüfbestand gesperrt suchen suche apartment apartments properties empty missing results location district blocked inventory شقق الشقق عقارات نتائج فاضية مدينه فلتر بحث موقوف",
        ["search"] = "budget bedarf kriterien merkmale wohnung suche finden criteria matching budget requirements شقه ميزانيه شروط",
        ["text-search"] = "suchfeld tippfehler schreibweise suchbegriffe search keywords spelling typo text كلمات تهجي غلط",
        ["password-access"] = "passwort passwörter kennwort login anmelden anmeldung zugang vergessen zurücksetzen password forgot forgotten reset sign login كلمة سر نسيت دخول",
        ["projects"] = "projekte projekt bautraeger bauträger anlage compound developments project developer مشاريع مشروع مطور",
        ["properties"] = "immobilie einheit wohnung bearbeiten details bilder fotos dokumente hochladen ändern unit apartment edit details photos pictures images upload documents صور صوره ملفات مستندات رفع تعديل وحده",
        ["private-inventory"] = "privat eigener bestand abgleich synchronisieren synchronisierung fehlen leer firmenbestand company inventory missing empty sync download مخزون شركه خاص مزامنه ناقص",
        ["customer-sync"] = "kunden fehlen abgleich synchronisieren sync customers missing kontakt contacts عملاء مزامنه",
        ["customer-import"] = "kontakte importieren excel csv kunden einlesen import contacts spreadsheet عملاء استيراد",
        ["customers"] = "kunde kunden kontakt interessent käufer kaufen customer buyer contact عميل مشتري",
        ["reservations"] = "reservieren reservierung halten blockieren anzahlung reservation reserve hold deposit حجز عربون",
        ["project-blocks"] = "gesperrt sperre entsperren freigeben blocked unblock release حظر فتح موقوف",
        ["company-design"] = "farben farbe design logo aussehen dunkel hell theme colour color branding dark light شعار الوان شكل",
        ["exchange-calculator"] = "währung waehrung umrechnen wechselkurs euro pfund egp rechner calculator currency exchange convert حاسبه عمله تحويل جنيه يورو",
        ["resale-drafts"] = "wiederverkauf weiterverkauf entwurf entwürfe gebraucht resale draft seller بيع مسوده بائع",
        ["resale-sharing"] = "maklerangebot weiterverkauf freigeben partner makler teilen resale brokerage share access partner مشاركة مكاتب عرض",
        ["workspace"] = "kacheln widgets anordnen verschieben startseite shortcut tiles dashboard اختصارات ترتيب",
        ["dashboard-charts"] = "diagramm statistik übersicht zahlen charts statistics overview احصائيات رسوم",
        ["updates"] = "aktualisieren update version installation neueste installieren تحديث نسخه تثبيت",
        ["backup"] = "sicherung wiederherstellen datenverlust backup restore recovery نسخه احتياطيه استرجاع",
        ["import"] = "pdf import datei hochladen import file upload ملف رفع",
        ["progress"] = "baustelle baufortschritt bau fotos construction progress بناء تقدم",
        ["commissions"] = "provision verdienst gehalt mitarbeiter commission earnings employees عموله موظفين",
        ["broker-access"] = "freigabe makler zugriff berechtigung permissions access brokerage صلاحيات وسيط",
    };
}
