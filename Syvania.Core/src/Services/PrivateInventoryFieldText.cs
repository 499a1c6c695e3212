/*
 * Translates fixed field and status keys into display labels for one of five languages. Texts
 * holds one array per key, with the labels in column order German, English, Spanish, Russian,
 * Arabic. Get turns a language code into a column index and looks the key up in that table. When
 * the key has no entry, Get returns the key itself, so the caller always gets a string to show.
 * The table is built once when the class is first used and no shown code changes it after that.
 */
namespace Syvania.Core.Services;

/// <summary>
/// Static and stateless apart from the table, so callers use Get directly without creating an
/// instance or calling any setup first.
/// </summary>
public static class PrivateInventoryFieldText
{
    /// <summary>
    /// Keys come in two shapes: dotted "Type.Member" names for status and type values (for example
    /// "PropertyStatus.Sold"), and plain names for fields (for example "Floor"). Every array must
    /// keep exactly this column order and hold at least five entries, because Get indexes it by
    /// position without a length check. A short array would throw IndexOutOfRangeException only
    /// when that key is requested in a missing language. Adding a language means adding a column to
    /// every row and a case in Get.
    /// </summary>
    static readonly Dictionary<string,string[]> Texts=new()
    {
    ["AreaSchemaVersion"]=new[]{"Flächenformat","Area format","Formato de superficie","Формат площади","صيغة المساحات"},
    ["ProjectStatus.Planning"]=new[]{"Planung","Planning","Planificación","Планирование","تخطيط"},
    ["ProjectStatus.UnderConstruction"]=new[]{"Im Bau","Under construction","En construcción","Строится","تحت الإنشاء"},
    ["ProjectStatus.Available"]=new[]{"Aktiv","Active","Activo","Активный","نشط"},
    ["ProjectStatus.Completed"]=new[]{"Fertiggestellt","Completed","Terminado","Завершён","مكتمل"},
    ["ProjectStatus.Paused"]=new[]{"Pausiert","Paused","Pausado","Приостановлен","متوقف مؤقتًا"},
    ["ProjectStatus.Cancelled"]=new[]{"Abgebrochen","Cancelled","Cancelado","Отменён","ملغي"},
    ["PropertyStatus.Available"]=new[]{"Verfügbar","Available","Disponible","Доступен","متاح"},
    ["PropertyStatus.Reserved"]=new[]{"Reserviert","Reserved","Reservado","Забронирован","محجوز"},
    ["PropertyStatus.Sold"]=new[]{"Verkauft","Sold","Vendido","Продан","مباع"},
    ["PropertyStatus.Blocked"]=new[]{"Gesperrt","Blocked","Bloqueado","Заблокирован","محظور"},
    ["PropertyStatus.Unavailable"]=new[]{"Nicht verfügbar","Unavailable","No disponible","Недоступен","مش متاح"},
    ["PropertyType.Studio"]=new[]{"Studio","Studio","Estudio","Студия","استوديو"},
    ["PropertyType.Apartment"]=new[]{"Wohnung","Apartment","Apartamento","Квартира","شقة"},
    ["PropertyType.Penthouse"]=new[]{"Penthouse","Penthouse","Ático","Пентхаус","بنتهاوس"},
    ["PropertyType.Duplex"]=new[]{"Duplex","Duplex","Dúplex","Дуплекс","دوبلكس"},
    ["PropertyType.Townhouse"]=new[]{"Reihenhaus","Townhouse","Casa adosada","Таунхаус","تاون هاوس"},
    ["PropertyType.Villa"]=new[]{"Villa","Villa","Villa","Вилла","فيلا"},
    ["PropertyType.Chalet"]=new[]{"Chalet","Chalet","Chalet","Шале","شاليه"},
    ["PropertyType.CommercialUnit"]=new[]{"Gewerbeeinheit","Commercial unit","Local comercial","Коммерческий объект","وحدة تجارية"},
    ["PropertyType.Land"]=new[]{"Grundstück","Land","Terreno","Земельный участок","أرض"},
    ["MeterStatus.Unknown"]=new[]{"Unbekannt","Unknown","Desconocido","Неизвестно","غير معروف"},
    ["MeterStatus.Installed"]=new[]{"Installiert","Installed","Instalado","Установлен","متركب"},
    ["MeterStatus.InstallationRequired"]=new[]{"Installation erforderlich","Installation required","Requiere instalación","Требуется установка","محتاج تركيب"},
    ["RecurringChargeFrequency.None"]=new[]{"Keine Angabe","Not specified","No especificado","Не указано","مش محدد"},
    ["RecurringChargeFrequency.OneTime"]=new[]{"Einmalig","One-time","Único","Однократно","مرة واحدة"},
    ["RecurringChargeFrequency.Monthly"]=new[]{"Monatlich","Monthly","Mensual","Ежемесячно","شهري"},
    ["RecurringChargeFrequency.Quarterly"]=new[]{"Vierteljährlich","Quarterly","Trimestral","Ежеквартально","كل ٣ شهور"},
    ["RecurringChargeFrequency.Yearly"]=new[]{"Jährlich","Yearly","Anual","Ежегодно","سنوي"},
    ["RecurringChargeFrequency.EveryFiveYears"]=new[]{"Alle fünf Jahre","Every five years","Cada cinco años","Каждые пять лет","كل خمس سنين"},
    ["Notes"]=new[]{"Notizen","Notes","Notas","Заметки","ملاحظات"},
    ["Id"]=new[]{"Kennung","Identifier","Identificador","Идентификатор","المعرّف"},["Name"]=new[]{"Name","Name","Nombre","Название","الاسم"},["DeveloperName"]=new[]{"Bauträger","Developer","Promotor","Застройщик","المطور"},["Country"]=new[]{"Land","Country","País","Страна","البلد"},["CurrencyCode"]=new[]{"Währung","Currency","Moneda","Валюта","العملة"},["City"]=new[]{"Stadt","City","Ciudad","Город","المدينة"},["District"]=new[]{"Stadtteil","District","Zona","Район","المنطقة"},["Address"]=new[]{"Adresse","Address","Dirección","Адрес","العنوان"},["Description"]=new[]{"Beschreibung","Description","Descripción","Описание","الوصف"},["Status"]=new[]{"Status","Status","Estado","Статус","الحالة"},["ConstructionStartDate"]=new[]{"Baubeginn","Construction start","Inicio de obra","Начало строительства","بداية البناء"},["ExpectedCompletionDate"]=new[]{"Fertigstellung","Expected completion","Finalización prevista","Ожидаемая сдача","التسليم المتوقع"},
    ["ConstructionProgressPercent"]=new[]{"Baufortschritt (%)","Construction progress (%)","Avance de obra (%)","Готовность (%)","نسبة البناء (%)"},["MaintenanceFeePercent"]=new[]{"Instandhaltung (%)","Maintenance (%)","Mantenimiento (%)","Обслуживание (%)","الصيانة (%)"},["MaintenanceFeeFrequency"]=new[]{"Häufigkeit der Instandhaltungskosten","Maintenance frequency","Frecuencia de mantenimiento","Периодичность обслуживания","دورية الصيانة"},["ElectricityMeterStatus"]=new[]{"Stromzählerstatus","Electricity meter status","Estado contador eléctrico","Статус электросчётчика","حالة عداد الكهرباء"},["ElectricityMeterInstallationCost"]=new[]{"Stromzählerkosten","Electricity meter cost","Coste contador eléctrico","Стоимость электросчётчика","تكلفة عداد الكهرباء"},["WaterMeterStatus"]=new[]{"Wasserzählerstatus","Water meter status","Estado contador de agua","Статус водосчётчика","حالة عداد المياه"},["WaterMeterInstallationCost"]=new[]{"Wasserzählerkosten","Water meter cost","Coste contador de agua","Стоимость водосчётчика","تكلفة عداد المياه"},["UnitNumber"]=new[]{"Einheitsnummer","Unit number","Número de unidad","Номер объекта","رقم الوحدة"},["Building"]=new[]{"Gebäude","Building","Edificio","Корпус","المبنى"},["ProjectPhase"]=new[]{"Bauphase","Project phase","Fase del proyecto","Этап проекта","مرحلة المشروع"},["Floor"]=new[]{"Stockwerk","Floor","Planta","Этаж","الدور"},["PropertyType"]=new[]{"Immobilientyp","Property type","Tipo de inmueble","Тип объекта","نوع العقار"},
    ["LivingAreaSquareMeters"]=new[]{"Wohnfläche (m²)","Living area (m²)","Superficie (m²)","Площадь (м²)","المساحة (م²)"},["GrossAreaSquareMeters"]=new[]{"Bruttofläche (m²)","Gross area (m²)","Superficie bruta (m²)","Общая площадь (м²)","المساحة الإجمالية (م²)"},["LandAreaSquareMeters"]=new[]{"Grundstück (m²)","Land area (m²)","Parcela (m²)","Участок (м²)","مساحة الأرض (م²)"},["GardenAreaSquareMeters"]=new[]{"Gartenfläche (m²)","Garden area (m²)","Jardín (m²)","Сад (м²)","مساحة الجنينة (م²)"},["RoofAreaSquareMeters"]=new[]{"Dachfläche (m²)","Roof area (m²)","Azotea (m²)","Крыша (м²)","مساحة السطح (م²)"},["ViewDescription"]=new[]{"Aussicht","View","Vistas","Вид","الفيو"},["Bedrooms"]=new[]{"Schlafzimmer","Bedrooms","Dormitorios","Спальни","غرف النوم"},["Bathrooms"]=new[]{"Badezimmer","Bathrooms","Baños","Ванные","الحمامات"},
    ["HasBalcony"]=new[]{"Balkon","Balcony","Balcón","Балкон","بلكونة"},["HasTerrace"]=new[]{"Terrasse","Terrace","Terraza","Терраса","تراس"},["HasGarden"]=new[]{"Garten","Garden","Jardín","Сад","جنينة"},["HasPrivatePool"]=new[]{"Privater Pool","Private pool","Piscina privada","Частный бассейн","حمام سباحة خاص"},["HasSharedPool"]=new[]{"Gemeinschaftspool","Shared pool","Piscina compartida","Общий бассейн","حمام سباحة مشترك"},["HasSeaView"]=new[]{"Meerblick","Sea view","Vistas al mar","Вид на море","فيو بحر"},["HasPoolView"]=new[]{"Poolblick","Pool view","Vistas a piscina","Вид на бассейн","فيو حمام سباحة"},["HasSeaAccess"]=new[]{"Meerzugang","Sea access","Acceso al mar","Доступ к морю","وصول للبحر"},["HasPrivateBeach"]=new[]{"Privatstrand","Private beach","Playa privada","Частный пляж","شاطئ خاص"},["HasElevator"]=new[]{"Aufzug","Elevator","Ascensor","Лифт","أسانسير"},["IsTopFloor"]=new[]{"Oberstes Stockwerk","Top floor","Última planta","Верхний этаж","آخر دور"},["HasWaterFilter"]=new[]{"Wasserfilter","Water filter","Filtro de agua","Фильтр воды","فلتر مياه"},["IsFurnished"]=new[]{"Möbliert","Furnished","Amueblado","С мебелью","مفروش"},
    ["Price"]=new[]{"Hauptpreis","Main price","Precio principal","Основная цена","السعر الأساسي"},["DownPaymentPercent"]=new[]{"Anzahlung (%)","Down payment (%)","Entrada (%)","Первый взнос (%)","المقدم (%)"},["InstallmentPeriodMonths"]=new[]{"Ratenlaufzeit (Monate)","Instalment term (months)","Plazo (meses)","Рассрочка (месяцы)","مدة التقسيط (شهور)"},["InstallmentIntervalMonths"]=new[]{"Ratenintervall (Monate)","Payment interval (months)","Intervalo (meses)","Интервал (месяцы)","الفترة بين الأقساط (شهور)"},["CashDiscountPercent"]=new[]{"Barrabatt (%)","Cash discount (%)","Descuento al contado (%)","Скидка за наличные (%)","خصم الكاش (%)"},["MaintenanceFee"]=new[]{"Instandhaltungskosten","Maintenance charge","Gastos de mantenimiento","Плата за обслуживание","تكلفة الصيانة"},["HandoverDate"]=new[]{"Übergabe","Handover","Entrega","Передача","التسليم"},["PaymentPlans"]=new[]{"Zahlungsplan","Payment plan","Plan de pago","План оплаты","خطة الدفع"}
    };
    /// <summary>
    /// Returns the label for key in the requested language. It never returns null for a non-null
    /// key: a missing key comes back unchanged. For example, Get("Unknown","de") returns "Unknown",
    /// so a missing translation shows up as a raw key rather than failing. A null key makes
    /// Dictionary.TryGetValue throw ArgumentNullException. Key matching is ordinal and
    /// case-sensitive, which is the dictionary's default string comparer, so "floor" does not find
    /// "Floor".
    /// </summary>
    public static string Get(string key,string language)
    {
        // Maps the language code to a column. The match is exact and case-sensitive, so "de-DE",
        // "DE" or "fr" all fall through to the discard arm and get English, column 1. A null
        // language also matches no constant and gets English. Both "ar" and "ar-EG" select the
        // Arabic column 4. Other regional codes are not normalized, so "es-MX" yields English
        // rather than Spanish.
        var i=language switch {"de"=>0,"es"=>2,"ru"=>3,"ar" or "ar-EG"=>4,_=>1};
        // Worked cases: Get("PropertyStatus.Sold","es") picks column 2 and returns "Vendido".
        // Get("Floor","fr") falls back to column 1 and returns "Floor". Get("Bedrooms","ar-EG")
        // picks column 4 and returns "غرف النوم". When the key is absent the language is ignored
        // entirely and the key is returned as given.
        return Texts.TryGetValue(key,out var v)?v[i]:key;
    }
}
