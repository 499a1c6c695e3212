using Syvania.Core.Models;

namespace Syvania.Core.Services;

/// <summary>
/// Interface texts for the internal customer-service workspace, in German, English and Arabic. Each
/// entry holds exactly three strings in that order, so every new key needs all three or Get can
/// index past the end of the array for German or Arabic.
/// </summary>
public static class PlatformWorkspaceText
{
    /// <summary>
    /// Keys are case-sensitive and mix lower camel case for screen labels with Pascal case for
    /// onboarding field and status names, so the lookup key must match the spelling here exactly.
    /// Values containing {0} to {3}, such as "summary", are composite format strings to be filled
    /// by the caller in that placeholder order.
    /// </summary>
    static readonly Dictionary<string,string[]> Texts=new()
    {["title"]=new[]{"Kundenbetreuung","Customer service","خدمة العملاء"},["employee"]=new[]{"Syvania-Mitarbeiter","Syvania employee","موظف Syvania"},["inventory"]=new[]{"Firmenbestand online ansehen","View company inventory online","عرض وحدات الشركة أونلاين"},
    ["scope"]=new[]{"Serverbestand aller Unternehmensbereiche. Kein Import in dein eigenes Firmenkonto. Gesperrte Einheiten bleiben gesperrt. Preise sind gespeicherte Basispreise, keine individuellen Kundenangebote.","Server inventory across company business areas. Nothing is imported into your own company account. Blocked units stay blocked. Prices are stored base prices, not individual customer quotations.","المخزون على السيرفر لكل أقسام الشركة. مش بيتنقل لحساب شركتك. الوحدات المحظورة بتفضل محظورة. الأسعار هي الأسعار الأساسية المسجلة، مش عروض خاصة للعميل."},
    ["refresh"]=new[]{"Aktualisieren","Refresh","تحديث"},["loading"]=new[]{"Wird vom Server geladen …","Loading from server …","جاري التحميل من السيرفر …"},["error"]=new[]{"Nicht geladen oder nicht gespeichert. Verbindung, Freigabe und Lizenz prüfen; bei zwischenzeitlichen Änderungen neu laden.","Not loaded or not saved. Check connection, access and licence; reload after concurrent changes.","التحميل أو الحفظ ما تمش. راجع الاتصال والصلاحية والترخيص؛ حمّل من جديد لو البيانات اتغيرت."},
    ["summary"]=new[]{"{0} Projekte · {1} Einheiten · {2} verfügbar · Stand {3}","{0} projects · {1} units · {2} available · retrieved {3}","{0} مشروع · {1} وحدة · {2} متاح · وقت التحميل {3}"},["search"]=new[]{"Projekt / Einheit / Gebäude suchen","Search project / unit / building","ابحث بالمشروع / الوحدة / المبنى"},["all"]=new[]{"Alle Projekte","All projects","كل المشاريع"},["project"]=new[]{"Projekt","Project","المشروع"},["private"]=new[]{"Firmenprivat","Company-private","خاص بالشركة"},["shared"]=new[]{"Eigener / freigegebener Bestand","Owned / granted inventory","مخزون مملوك / متاح بصلاحية"},
    ["edit"]=new[]{"Angebotsdaten bearbeiten","Edit offer data","تعديل بيانات العرض"},["reason"]=new[]{"Kundenauftrag / Grund der Änderung","Customer instruction / reason for change","طلب العميل / سبب التعديل"},["editHint"]=new[]{"Nur Basispreis, Flächen, Aussicht und Notizen. Status, Zahlungspläne, Reservierungen, Eigentum und Freigaben bleiben unverändert. Kundenauftrag vor dem Speichern prüfen.","Base price, areas, view and notes only. Status, payment plans, reservations, ownership and access remain unchanged. Confirm the customer instruction before saving.","السعر الأساسي والمساحات والإطلالة والملاحظات بس. الحالة وخطط الدفع والحجوزات والملكية والصلاحيات مش بتتغير. اتأكد من طلب العميل قبل الحفظ."},
    ["save"]=new[]{"Speichern","Save","حفظ"},["close"]=new[]{"Schließen","Close","إغلاق"},["saved"]=new[]{"Gespeichert","Saved","تم الحفظ"},
    ["assignments"]=new[]{"Mitarbeiter-Zugriff","Employee access","صلاحيات الموظفين"},["none"]=new[]{"Kein Zugriff","No access","بدون صلاحية"},["read"]=new[]{"Nur Lesen","Read only","قراءة فقط"},["write"]=new[]{"Lesen und Angebotsdaten bearbeiten","Read and edit offer data","قراءة وتعديل بيانات العروض"},["grantHint"]=new[]{"Gilt nur für die ausgewählte Firma und den Mitarbeiter. Bearbeitung nur nach Kundenauftrag; keine Veröffentlichung, Benutzerrechte, Löschung oder Vertragsfreigabe.","Applies only to this company and employee. Editing requires a customer instruction; no publication, user permissions, deletion or contract approval.","للشركة والموظف المختارين بس. التعديل بناءً على طلب العميل؛ بدون نشر أو إدارة مستخدمين أو حذف أو اعتماد عقود."},
    ["drafts"]=new[]{"Onboarding-Entwürfe","Onboarding drafts","مسودات تجهيز العملاء"},["new"]=new[]{"Neuer Entwurf","New draft","مسودة جديدة"},["open"]=new[]{"Öffnen","Open","فتح"},
    ["CompanyName"]=new[]{"Firmenname","Company name","اسم الشركة"},["CompanyType"]=new[]{"Firmentyp","Company type","نوع الشركة"},["Developer"]=new[]{"Bauträger","Developer","مطور عقاري"},["Brokerage"]=new[]{"Maklerbüro","Brokerage","مكتب وساطة عقارية"},["DeveloperAndBrokerage"]=new[]{"Bauträger und Maklerbüro","Developer and brokerage","مطور ومكتب وساطة"},
    ["ContactName"]=new[]{"Ansprechpartner","Contact name","اسم المسؤول"},["Email"]=new[]{"E-Mail","Email","البريد الإلكتروني"},["Notes"]=new[]{"Notizen / Unterlagenverweise","Notes / document references","ملاحظات / مراجع المستندات"},["Draft"]=new[]{"Entwurf","Draft","مسودة"},["Submitted"]=new[]{"Zur Admin-Prüfung","Submitted for admin review","للمراجعة بواسطة المسؤول"},["Reviewed"]=new[]{"Geprüft – Anlage separat","Reviewed – provision separately","تمت المراجعة – الإنشاء منفصل"},
    ["draftHint"]=new[]{"Ein Entwurf erstellt keine Firma, Lizenz oder Benutzer. Nach Prüfung legt ein Plattform-Admin die Firma und den Firmen-Admin unter Unternehmen / Benutzer an. Die Einladung wird über die Benutzerverwaltung versendet; der Kunde setzt sein Passwort selbst.","A draft creates no company, licence or user. After review, a platform administrator creates the company and company admin under Companies / Users. User management sends the invitation; the customer sets their own password.","المسودة مش بتنشيء شركة أو ترخيص أو مستخدم. بعد المراجعة مسؤول المنصة بينشئ الشركة ومسؤولها من الشركات / المستخدمين. الدعوة بتتبعت من إدارة المستخدمين والعميل بيختار كلمة السر بنفسه."},
    ["signout"]=new[]{"Abmelden","Sign out","تسجيل الخروج"},["help"]=new[]{"Hilfe","Help","مساعدة"},
    ["previewHint"]=new[]{"In Firmenrolle arbeiten öffnet für Super-Admins und Syvania-Admins die echte Arbeitsumgebung mit den Rechten der gewählten Firmenrolle. Änderungen werden dem tatsächlichen Benutzer zugeordnet. Es entstehen keine zusätzlichen Mitarbeiterkonten. Die Kundenbetreuung bleibt ein getrennter interner Bereich.","Work in company role opens the real workspace for superadmins and Syvania admins with the selected company role's permissions. Changes retain the actual actor. No additional employee accounts are created. Customer service remains a separate internal area.","العمل بدور في الشركة بيفتح بيئة العمل الحقيقية للسوبر أدمن ومسؤولي Syvania بصلاحيات الدور المختار. التعديلات بتتسجل باسم المستخدم الحقيقي من غير حساب موظف إضافي. خدمة العملاء بتفضل قسم داخلي منفصل."},
    ["helpBody"]=new[]{"Super-Admins und Plattform-Admins sehen Firmenbestände. Mitarbeiter sehen nur zugewiesene Firmen und bearbeiten nur mit separater Freigabe. Firmenfremde freigegebene Angebote sind immer nur lesbar. Reservierte und verkaufte Einheiten sind hier nicht bearbeitbar. Jeder Speichervorgang wird mit dem tatsächlichen Syvania-Benutzer protokolliert. Mitarbeiter verwalten keine Unternehmen, Lizenzen oder Benutzer. Nur Super-Admins verwalten Syvania-Admins und Super-Admins. Die Kundenbetreuung ist online in Windows verfügbar; noch nicht in der Handy-App.","Superadmins and platform admins can view company inventory. Employees see only assigned companies and need separate edit access. Third-party granted offers are always read-only. Reserved and sold units cannot be edited here. Every save is audited under the real Syvania user. Employees cannot manage companies, licences or users. Only superadmins manage Syvania admins and superadmins. Customer service is available online in Windows, not yet in the mobile app.","السوبر أدمن ومسؤول المنصة يقدروا يشوفوا مخزون الشركات. الموظف بيشوف الشركات المخصصة له بس والتعديل محتاج صلاحية منفصلة. عروض الشركات الأخرى المتاحة بصلاحية للقراءة فقط. الوحدات المحجوزة والمباعة مش قابلة للتعديل هنا. كل حفظ بيتسجل باسم مستخدم Syvania الحقيقي. الموظف ما بيديرش شركات أو تراخيص أو مستخدمين. السوبر أدمن بس بيدير مسؤولي Syvania والسوبر أدمن. خدمة العملاء متاحة أونلاين على ويندوز ولسه مش موجودة في تطبيق الموبايل."}};
    /// <summary>
    /// Language matching is by prefix, not exact code: "de", "de-AT" and "de-CH" all give index 0,
    /// any code starting with "ar" gives index 2, and everything else, including Spanish or
    /// Russian, falls back to English at index 1. The prefix test is ordinal-culture dependent
    /// through StartsWith(string) and case-sensitive, so "DE" falls back to English. A null
    /// language throws. An unknown key returns the key itself rather than failing, so a typo shows
    /// up as raw key text on screen instead of an exception.
    /// </summary>
    public static string Get(string key,string language)=>Texts.TryGetValue(key,out var v)?v[language.StartsWith("de")?0:language.StartsWith("ar")?2:1]:key;
    /// <summary>
    /// Builds the help article with the fixed id "platform-workspace", the title as heading, the
    /// scope text as summary, and four body paragraphs in a fixed order: general rules first, then
    /// role preview, access grants, and onboarding drafts. Reordering the list changes the order
    /// readers see.
    /// </summary>
    public static FeatureHelpArticle Help(string language)=>new("platform-workspace",Get("title",language),Get("scope",language),[Get("helpBody",language),Get("previewHint",language),Get("grantHint",language),Get("draftHint",language)]);
}
