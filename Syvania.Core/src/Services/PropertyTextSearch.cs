/*
 * Decides whether a property unit matches a free-text query that may be written in several
 * languages. MatchCore rewrites the query's words into canonical tokens using the alias table.
 * Number-and-measure pairs, feature flags, negations and property types are then checked directly
 * against the unit, and any failed check rejects at once. The remaining words, minus fillers, go
 * to SearchText.Match over the project and unit text fields. The lookup tables are static and
 * built once, and Aliases is ordered longest phrase first so multi-word phrases win over their
 * parts.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Syvania.Core.Entities;
using Syvania.Core.Synchronization;

namespace Syvania.Core.Services;

/// <summary>
/// Locale-aware numeric, boolean and field-aware property search. It composes,
/// but never changes, the deterministic <see cref="SearchText"/> contract.
/// </summary>
public static class PropertyTextSearch
{
    /// <summary>
    /// Entity overload; it passes straight to the shared matcher.
    /// </summary>
    public static TextSearchMatch Match(string? query,RealEstateProject project,PropertyUnit unit)
    {
        return MatchCore(query,project,unit);
    }

    public static TextSearchMatch Match(string? query,ProjectSyncItem project,PropertyUnitSyncItem unit)
    {
        // Copies the sync items into temporary entities holding only the fields MatchCore reads.
        // Payment plans are copied only as a list of the same length, because the "payments"
        // feature looks only at the count.
        return MatchCore(query,new RealEstateProject{Name=project.Name,DeveloperName=project.DeveloperName,City=project.City,Country=project.Country,District=project.District,Address=project.Address,Description=project.Description},new PropertyUnit
        {
            UnitNumber=unit.UnitNumber,Building=unit.Building,ProjectPhase=unit.ProjectPhase,
            Floor=unit.Floor,PropertyType=unit.PropertyType,Bedrooms=unit.Bedrooms,
            Bathrooms=unit.Bathrooms,LivingAreaSquareMeters=unit.LivingAreaSquareMeters,
            ViewDescription=unit.ViewDescription,HasSeaView=unit.HasSeaView,
            HasPoolView=unit.HasPoolView,HasSeaAccess=unit.HasSeaAccess,
            HasPrivateBeach=unit.HasPrivateBeach,HasBalcony=unit.HasBalcony,
            HasTerrace=unit.HasTerrace,HasGarden=unit.HasGarden,HasElevator=unit.HasElevator,
            HasPrivatePool=unit.HasPrivatePool,HasSharedPool=unit.HasSharedPool,
            HasWaterFilter=unit.HasWaterFilter,IsFurnished=unit.IsFurnished,
            IsTopFloor=unit.IsTopFloor,Price=unit.Price,CurrencyCode=unit.CurrencyCode,
            DownPaymentPercent=unit.DownPaymentPercent,
            InstallmentPeriodMonths=unit.InstallmentPeriodMonths,
            PaymentPlans=unit.PaymentPlans.Select(p => new PropertyPaymentPlan{}).ToList()
        });
    }

    private static TextSearchMatch MatchCore(string? query,RealEstateProject project,PropertyUnit unit)
    {
        // A blank query matches every unit. The first argument is the match result and the second
        // the approximate flag.
        if(string.IsNullOrWhiteSpace(query))return new(true,false);
        // Overlong queries are rejected before any normalizing or regex work.
        if(query.Length>400)return new(false,false);
        string normalized=SearchText.Normalize(query);
        // Attaches shorthand counts to the canonical measure word after normalizing, so "3br" or
        // "2 beds" becomes "3 bedrooms" and is later checked as a bedroom count.
        normalized=Regex.Replace(normalized,@"\b(\d+)\s*(br|bed|beds|sz)\b","$1 bedrooms");
        string[] words=SearchText.Tokens(normalized);
        // Rejects queries with no tokens or more than 40, which also bounds the alias scan below.
        if(words.Length==0 || words.Length>40)return new(false,false);
        var tokens=new List<string>();var approximate=false;
        // Greedy scan: at each position every alias is tried exactly first, and only if none fits
        // is a fuzzy fit tried, which marks the result approximate. A matched phrase is replaced
        // by its canonical words and the scan skips all the words it covered, while an unmatched
        // word passes through unchanged.
        for(int i=0;i<words.Length;)
        {
            var alias=Aliases.FirstOrDefault(a=>Fits(a,words,i,false));
            if(alias is null)
            {
                alias=Aliases.FirstOrDefault(a=>Fits(a,words,i,true));
                if(alias is not null)approximate=true;
            }
            if(alias is null)tokens.Add(words[i++]);
            else {foreach(string canonical in alias.Canonical.Split(' '))tokens.Add(canonical);i+=alias.Words.Length;}
        }

        // Second pass over the canonical tokens. Structured checks add to verified, and leftover
        // words collect in free.
        var free=new List<string>();int verified=0;
        for(int i=0;i<tokens.Count;i++)
        {
            string token=tokens[i];
            // Number before measure takes precedence. For "ein Schlafzimmer" the tokens are "ein
            // bedrooms", so Bedrooms must equal 1.
            if(i+1<tokens.Count && Number(token,out decimal measure) && IsMeasure(tokens[i+1]))
            {
                if(!MeasureMatches(tokens[++i],measure,unit))return new(false,false);
                verified++;
                continue;
            }
            // Also accepts the measure-first order, as in "floor 5", which requires Floor to be 5
            // and consumes both tokens.
            if(IsMeasure(token) && i+1<tokens.Count && Number(tokens[i+1],out decimal after))
            {
                if(!MeasureMatches(token,after,unit))return new(false,false);
                verified++;
                i++;
                continue;
            }
            // A negation word consumes the following token. A negation at the very end rejects the
            // query.
            bool negated=Negations.Contains(token);
            if(negated)
            {
                if(i+1>=tokens.Count)return new(false,false);
                token=tokens[++i];
            }
            bool? value=Feature(token,unit);
            if(value is not null)
            {
                // Rejects when the flag contradicts the query, that is, a plain feature the unit
                // lacks or a negated feature the unit has.
                if(value.Value==negated)return new(false,false);
                verified++;continue;
            }
            // Only feature tokens can be negated, so "no" followed by a type or free word rejects.
            if(negated)return new(false,false);
            if(token.StartsWith("type:",StringComparison.Ordinal))
            {
                // Compares the enum name to the text after "type:", so the canonical names in
                // BuildAliases must spell the enum members exactly.
                if(unit.PropertyType.ToString()!=token[5..])return new(false,false);
                verified++;continue;
            }
            if(IsMeasure(token))
            {
                // A bare bedrooms or bathrooms word only demands at least one. A bare area or
                // floor word always passes.
                if((token=="bedrooms" && unit.Bedrooms<1)||(token=="bathrooms" && unit.Bathrooms<1))return new(false,false);
                verified++;continue;
            }
            // Filler words are dropped only here, so "ein" still counts as 1 when it stands before
            // a measure.
            if(!Fillers.Contains(token))free.Add(token);
        }
        // With no free words, the query matches only if at least one structured check passed; a
        // query of fillers alone matches nothing.
        if(free.Count==0)return new(verified>0,approximate);
        // Free words are matched against the text fields, with the price formatted in invariant
        // culture so it does not depend on the current locale.
        var match=SearchText.Match(string.Join(' ',free),
            project.Name,project.DeveloperName,project.Country,project.City,project.District,
            project.Address,project.Description,unit.UnitNumber,unit.Building,unit.ProjectPhase,
            unit.ViewDescription,unit.Price.ToString(CultureInfo.InvariantCulture),unit.CurrencyCode);
        // Approximate is reported only for a successful match.
        return new(match.Matched,match.Matched && (approximate || match.Approximate));
    }

    /// <summary>
    /// The phrase must fit in the remaining words. Each word must then be equal, or under fuzzy
    /// mode be close by SearchText.IsCloseWord or by a four-letter swap.
    /// </summary>
    private static bool Fits(Alias alias,string[] words,int start,bool fuzzy)
    {
        return start+alias.Words.Length<=words.Length &&
            alias.Words.Select((w,n)=>w==words[start+n] || (fuzzy && (SearchText.IsCloseWord(words[start+n],w) || IsShortTransposition(words[start+n],w)))).All(x=>x);
    }

    /// <summary>
    /// True when b is a with one adjacent letter pair swapped; for example "lfit" becomes "lift" by
    /// swapping positions 1 and 2.
    /// </summary>
    private static bool IsShortTransposition(string a,string b)
    {
        return a.Length==4 && b.Length==4 && a.All(char.IsLetter) && b.All(char.IsLetter) &&
            Enumerable.Range(0,3).Any(i=>a[..i]+a[i+1]+a[i]+a[(i+2)..]==b);
    }

    /// <summary>
    /// Spelled numbers are looked up first. Otherwise only plain digits with an optional decimal
    /// point parse, so "2.5" is accepted but "-1" and "1,5" are not.
    /// </summary>
    private static bool Number(string token,out decimal value)
    {
        return Numbers.TryGetValue(token,out value) ||
            decimal.TryParse(token,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out value);
    }

    /// <summary>
    /// These are the canonical measure tokens produced by the aliases and the shorthand regex.
    /// </summary>
    private static bool IsMeasure(string token)=>token is "bedrooms" or "bathrooms" or "area" or "floor";

    /// <summary>
    /// Uses exact equality, so "area 85" matches only a unit of exactly 85 square metres.
    /// </summary>
    private static bool MeasureMatches(string token,decimal value,PropertyUnit unit)=>token switch
    {
        "bedrooms"=>value==unit.Bedrooms,
        "bathrooms"=>value==unit.Bathrooms,
        "area"=>value==unit.LivingAreaSquareMeters,
        "floor"=>value==unit.Floor,
        _=>false
    };

    /// <summary>
    /// Returns null for tokens that are not features, so the caller treats them as other kinds of
    /// words. "partialsea" and "fullsea" need HasSeaView and also inspect the normalized
    /// ViewDescription, and "fullsea" fails if any partial marker is present.
    /// </summary>
    private static bool? Feature(string token,PropertyUnit u)=>token switch
    {
        "sea"=>u.HasSeaView,
        "partialsea"=>u.HasSeaView && new[] {"partial","teil","частич","جزئي"}.Any(s=>SearchText.Normalize(u.ViewDescription).Contains(SearchText.Normalize(s))),
        "fullsea"=>u.HasSeaView && new[] {"full sea","voller meer","полный вид","كامل"}.Any(s=>SearchText.Normalize(u.ViewDescription).Contains(SearchText.Normalize(s))) &&
            !new[] {"partial","teil","частич","جزئي"}.Any(s=>SearchText.Normalize(u.ViewDescription).Contains(SearchText.Normalize(s))),
        "poolview"=>u.HasPoolView,
        "seaaccess"=>u.HasSeaAccess,
        "beach"=>u.HasPrivateBeach,
        "balcony"=>u.HasBalcony,
        "terrace"=>u.HasTerrace,
        "garden"=>u.HasGarden,
        "elevator"=>u.HasElevator,
        "furnished"=>u.IsFurnished,
        "waterfilter"=>u.HasWaterFilter,
        "privatepool"=>u.HasPrivatePool,
        "sharedpool"=>u.HasSharedPool,
        "pool"=>u.HasPrivatePool || u.HasSharedPool,
        "topfloor"=>u.IsTopFloor,
        "groundfloor"=>u.Floor==0,
        "payments"=>u.PaymentPlans.Count>0 || u.DownPaymentPercent is not null || u.InstallmentPeriodMonths>0,
        _=>null
    };

    /// <summary>
    /// Holds the tokenized phrase Words and the Canonical text that replaces them; Canonical may
    /// hold several space-separated tokens.
    /// </summary>
    private sealed record Alias(string Canonical,string[] Words);
    /// <summary>
    /// Tokenized with the same routine as queries, so entries compare directly with query tokens.
    /// </summary>
    private static readonly HashSet<string> Fillers=SearchText.Tokens("mit und ein eine einer einem der die das von in am an with and a an the at in con y un una de del en avec et с и на в مع و علي في ال").ToHashSet();
    private static readonly HashSet<string> Negations=SearchText.Tokens("kein keine keinen ohne nicht no not without sin нет без بدون مش").ToHashSet();

    /// <summary>
    /// Maps spelled-out numbers to their values; the group index is the value, from zero to ten.
    /// </summary>
    private static readonly Dictionary<string,decimal> Numbers=BuildNumbers();

    private static Dictionary<string,decimal> BuildNumbers()
    {
        var result=new Dictionary<string,decimal>(StringComparer.Ordinal);
        string[] groups={"null zero cero ноль صفر","eins ein eine one uno un una один одна واحد واحدة","zwei two dos два две اتنين اثنين","drei three tres три ثلاثة تلاته","vier four cuatro четыре اربعة أربعة","fünf five cinco пять خمسة","sechs six seis шесть ستة","sieben seven siete семь سبعة","acht eight ocho восемь ثمانية","neun nine nueve девять تسعة","zehn ten diez десять عشرة"};
        // Keys are stored tokenized so they match normalized query words. A word repeated in a
        // later group would overwrite the earlier value.
        for(int i=0;i<groups.Length;i++)foreach(string word in SearchText.Tokens(groups[i]))result[word]=i;
        return result;
    }

    private static readonly List<Alias> Aliases=BuildAliases();

    private static List<Alias> BuildAliases()
    {
        var result=new List<Alias>();
        // Registers each variant as a tokenized phrase under one canonical text.
        void a(string canonical,params string[] variants){foreach(string v in variants)result.Add(new(canonical,SearchText.Tokens(v)));}
        a("bedrooms","Schlafzimmer","bedroom","bedrooms","bed room","bed rooms","dormitorio","dormitorios","спальня","спальни","спален","غرفة نوم","غرف نوم","غرفه نوم","اوضة نوم","اوض نوم","SZ");
        // Expands to the two tokens "2" and "bedrooms", so the second pass checks them as a count
        // and measure.
        a("2 bedrooms","غرفتين نوم","اوضتين نوم");
        a("bathrooms","Badezimmer","bathroom","bathrooms","baño","baños","ванная","ванные","حمام","حمامات");
        a("area","m²","m2","sqm","qm","square meter","square meters","Quadratmeter","metros cuadrados","متر مربع");
        a("floor","Stockwerk","Etage","floor","piso","этаж","دور","طابق");
        a("sea","Meerblick","sea view","seaview","vista al mar","vistas al mar","вид на море","اطلالة بحرية","إطلالة على البحر","اطلاله علي البحر","فيو بحر","فيو على البحر");
        // The lone word also maps to partialsea, so it is consumed as a feature rather than kept
        // as free text.
        a("partialsea","teilweiser Meerblick","teilweise Meerblick","partial sea view","vista parcial al mar","частичный вид на море","اطلالة بحرية جزئية");a("partialsea","جزئي");
        a("fullsea","voller Meerblick","full sea view","fully sea view","vista completa al mar","полный вид на море","اطلالة بحرية كاملة");a("sea","видом на море");
        a("poolview","Poolblick","pool view","vista piscina","vista a la piscina","вид на бассейн","اطلالة حمام سباحة","فيو حمام سباحة");
        a("seaaccess","Meerzugang","sea access","acceso al mar","доступ к морю","دخول البحر");
        a("beach","Privatstrand","private beach","playa privada","частный пляж","شاطئ خاص");
        a("balcony","Balkon","balcony","balcón","балкон","بلكونة","شرفة");
        a("terrace","Terrasse","terrace","terraza","терраса","تراس");
        a("garden","Garten","garden","jardín","сад","حديقة","جنينة");
        a("elevator","Aufzug","elevator","lift","ascensor","лифт","مصعد","اسانسير");
        a("furnished","möbliert","moebliert","furnished","amueblado","меблирован","меблированный","مفروش");
        a("waterfilter","Wasserfilter","water filter","filtro de agua","фильтр воды","فلتر مياه");
        a("privatepool","Privatpool","private pool","piscina privada","частный бассейн","حمام سباحة خاص");
        a("sharedpool","Gemeinschaftspool","shared pool","piscina comunitaria","общий бассейн","حمام سباحة مشترك");
        a("pool","Pool","piscina","бассейн","حمام سباحة");
        a("topfloor","oberste Etage","top floor","último piso","верхний этаж","الدور الأخير");
        a("groundfloor","Erdgeschoss","ground floor","planta baja","الدور الأرضي");
        a("payments","Zahlungsplan","Ratenzahlung","payment plan","installments","cuotas","рассрочка","تقسيط");
        a("type:Studio","Studio","студия","استوديو");
        a("type:Apartment","Apartment","Wohnung","flat","apartamento","квартира","شقة");
        a("type:Penthouse","Penthouse","Dachwohnung","ático","пентхаус","بنتهاوس");
        a("type:Duplex","Duplex","Maisonette","дуплекс","دوبلكس");
        a("type:Townhouse","Townhouse","Reihenhaus","casa adosada","таунхаус","تاون هاوس");
        a("type:Villa","Villa","вилла","فيلا");
        a("type:Chalet","Chalet","шале","شاليه");
        a("type:CommercialUnit","Gewerbe","Gewerbeeinheit","commercial","local comercial","коммерческое помещение","وحدة تجارية");
        a("type:Land","Grundstück","land","terreno","земля","أرض");
        // The stable sort puts longer phrases first, so "pool view" is tried before "pool".
        // Phrases of equal length keep their declaration order, which decides ties in
        // FirstOrDefault.
        return result.OrderByDescending(a=>a.Words.Length).ToList();
    }
}
