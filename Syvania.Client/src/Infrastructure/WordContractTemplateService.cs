/*
 * Produces Word (.docx) contract drafts in two ways. Create builds a new package from nothing: the
 * body holds a right-to-left Arabic legal text and, unless the buyer language is "ar-EG", a
 * following next-page section with a translation. CreateFromTemplate copies an existing .docx,
 * fills {{...}} placeholders in its main document, can force its top-level paragraphs to
 * right-to-left, and appends the translation section in the same manner. Wording for each language
 * is gathered into ContractCopy records by BuyerCopy and its helpers, then turned into paragraphs
 * by Paragraph and ClauseParagraph. Every XML part is written into a zip entry through WriteXml,
 * and blank data fields show as a dash through Value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Holds no mutable state: the only fields are the two namespace constants, so each public call
/// works solely on its arguments and the files it names.
/// </summary>
public static class WordContractTemplateService
{
    /// <summary>
    /// Main WordprocessingML namespace; every element and w: attribute is built as W + local name,
    /// so the compiler does not check local names and they must match the schema exactly.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Relationships namespace, declared only as the r prefix on the generated document root.
    /// </summary>
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Writes the minimum package: content types, package relationships pointing at
    /// word/document.xml, the document, the styles part and document relationships pointing at
    /// styles.xml. Missing parent folders are created and any existing file is replaced. The zip
    /// central directory is written when the archive is disposed at method end, so the file is not
    /// a complete package until the method returns.
    /// </summary>
    public static void Create(string filePath, ContractTemplateData data)
    {
        // GetDirectoryName yields null or empty for a bare name such as "contract.docx"; no folder
        // is created then and the file lands in the current directory.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // Deleting first is required because opening a zip in Create mode fails when the file
        // already exists; as a result earlier output at this path is overwritten without warning.
        if (File.Exists(filePath)) File.Delete(filePath);

        using var archive = ZipFile.Open(filePath, ZipArchiveMode.Create);
        WriteXml(archive, "[Content_Types].xml", ContentTypes());
        WriteXml(archive, "_rels/.rels", PackageRelationships());
        WriteXml(archive, "word/document.xml", Document(data));
        WriteXml(archive, "word/styles.xml", Styles());
        WriteXml(archive, "word/_rels/document.xml.rels", DocumentRelationships());
    }

    /// <summary>
    /// Copies the template to filePath and edits only the copy. The steps run in a fixed order:
    /// placeholders are filled, then direction is applied to the template's own top-level
    /// paragraphs, and only then is the translation appended, so the buyer paragraphs keep their
    /// own direction. Throws InvalidDataException when the copy lacks word/document.xml or a body;
    /// the copied file stays on disk in that case.
    /// </summary>
    public static void CreateFromTemplate(
        string templatePath,
        string filePath,
        ContractTemplateData data,
        bool legalRightToLeft)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        if (File.Exists(filePath)) File.Delete(filePath);

        // File.Copy without the overwrite flag throws when the target exists, which is why any old
        // file is deleted above.
        File.Copy(templatePath, filePath);
        // Update mode allows reading, deleting and adding entries in one session; changes reach
        // the disk when the archive is disposed at method end.
        using var archive = ZipFile.Open(filePath, ZipArchiveMode.Update);
        var entry = archive.GetEntry("word/document.xml")
            ?? throw new InvalidDataException("Die Word-Vorlage enthält kein Hauptdokument.");
        XDocument document;
        // The entry stream is closed before the entry is deleted and rewritten; meanwhile the
        // whole part is held in memory as an XDocument.
        using (var stream = entry.Open()) document = XDocument.Load(stream);
        var body = document.Root?.Element(W + "body")
            ?? throw new InvalidDataException("Die Word-Vorlage enthält keinen Dokumentinhalt.");
        ReplacePlaceholders(body, data);
        ApplyLegalDirection(body, legalRightToLeft);
        AppendBuyerTranslation(body, data, legalRightToLeft);
        // The old entry is removed before a new one is added, because ZipArchive accepts duplicate
        // entry names and would otherwise keep two parts named word/document.xml.
        entry.Delete();
        WriteXml(archive, "word/document.xml", document);
    }

    /// <summary>
    /// Word often splits typed text over several w:t elements, so each paragraph's w:t texts are
    /// joined, every placeholder is replaced in the joined string, and the result goes into the
    /// first w:t while the others are emptied. Example: "{{Cust" and "omerName}}" join to
    /// "{{CustomerName}}", which becomes the customer name in the first element and an empty second
    /// one. The merged text takes the formatting of the first element's run. Descendants also
    /// reaches paragraphs inside tables.
    /// </summary>
    private static void ReplacePlaceholders(XElement body, ContractTemplateData data)
    {
        // Ordinal keys: a placeholder matches only with this exact case and brace spelling, so
        // {{customerName}} stays in the text.
        var replacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["{{ContractReference}}"] = data.ContractReference,
            ["{{ReservationReference}}"] = data.ReservationReference,
            ["{{DeveloperName}}"] = data.DeveloperName,
            ["{{CustomerName}}"] = data.CustomerName,
            ["{{CustomerAddress}}"] = data.CustomerAddress,
            ["{{CustomerEmail}}"] = data.CustomerEmail,
            ["{{CustomerPhone}}"] = data.CustomerPhone,
            ["{{ProjectName}}"] = data.ProjectName,
            ["{{UnitNumber}}"] = data.UnitNumber,
            ["{{Location}}"] = data.Location,
            ["{{PropertyType}}"] = data.PropertyType,
            ["{{PropertyFacts}}"] = data.PropertyFacts,
            ["{{AgreedPrice}}"] = data.AgreedPrice,
            ["{{PaymentPlan}}"] = data.PaymentPlan,
            ["{{Handover}}"] = data.Handover,
            ["{{BrokerageName}}"] = data.BrokerageName,
            ["{{AgentName}}"] = data.AgentName,
            ["{{CreatedAt}}"] = data.CreatedAt
        };
        foreach (var paragraph in body.Descendants(W + "p"))
        {
            var runs = paragraph.Descendants(W + "t").ToList();
            if (runs.Count == 0) continue;
            var original = string.Concat(runs.Select(element => element.Value));
            var replaced = original;
            foreach (var (key, value) in replacements)
                replaced = replaced.Replace(key, Value(value), StringComparison.Ordinal);
            // Paragraphs without any placeholder are skipped, which keeps their run structure and
            // formatting exactly as in the template.
            if (replaced == original) continue;
            runs[0].Value = replaced;
            // xml:space="preserve" keeps leading and trailing spaces of the merged text that XML
            // processing may otherwise drop.
            runs[0].SetAttributeValue(XNamespace.Xml + "space", "preserve");
            foreach (var extra in runs.Skip(1)) extra.Value = string.Empty;
        }
    }

    /// <summary>
    /// When rightToLeft is false the template keeps its own direction. Otherwise every direct
    /// paragraph child of body becomes bidirectional and right-aligned; paragraphs inside tables
    /// are not touched. A missing pPr is created and put first in the paragraph, since it must come
    /// before the runs.
    /// </summary>
    private static void ApplyLegalDirection(XElement body, bool rightToLeft)
    {
        if (!rightToLeft) return;
        foreach (var paragraph in body.Elements(W + "p"))
        {
            var properties = paragraph.Element(W + "pPr") ?? new XElement(W + "pPr");
            if (properties.Parent is null) paragraph.AddFirst(properties);
            // The template's own bidi and jc are removed first so the new ones don't sit beside
            // them; a centred heading, for example, ends up right-aligned.
            properties.Element(W + "bidi")?.Remove();
            properties.Element(W + "jc")?.Remove();
            var bidi = new XElement(W + "bidi", new XAttribute(W + "val", "1"));
            var style = properties.Element(W + "pStyle");
            // pStyle must stay the first child of pPr. bidi goes directly after it, or first when
            // there is no style, and jc goes before the elements that follow it in pPr, or at the end.
            if (style is null) properties.AddFirst(bidi);
            else style.AddAfterSelf(bidi);
            var jc = new XElement(W + "jc", new XAttribute(W + "val", "right"));
            // These are the pPr children that the schema sequence places after jc; inserting
            // before the first one found keeps the order valid. Example: pStyle, spacing, rPr
            // becomes pStyle, bidi, spacing, jc, rPr.
            var afterJc = properties.Elements().FirstOrDefault(element =>
                element.Name == W + "textDirection" || element.Name == W + "textAlignment"
                || element.Name == W + "textboxTightWrap" || element.Name == W + "outlineLvl"
                || element.Name == W + "divId" || element.Name == W + "cnfStyle"
                || element.Name == W + "rPr" || element.Name == W + "sectPr"
                || element.Name == W + "pPrChange");
            if (afterJc is null) properties.Add(jc);
            else afterJc.AddBeforeSelf(jc);
        }
    }

    /// <summary>
    /// The last top-level sectPr of body holds the final section's page setup and must stay body's
    /// last child, so it is removed while new content is added. For "ar-EG" no translation is added
    /// and it is just put back with the legal direction. Otherwise one copy ends the template's
    /// section with a next-page break, the buyer copy follows, and a second copy closes the
    /// document in the buyer language's direction, both keeping the template's page size and
    /// margins.
    /// </summary>
    private static void AppendBuyerTranslation(
        XElement body,
        ContractTemplateData data,
        bool legalRightToLeft)
    {
        var finalSection = body.Elements(W + "sectPr").LastOrDefault();
        finalSection?.Remove();
        // A template with no final sectPr gets the defaults from SectionProperties, its direction
        // already set from legalRightToLeft.
        finalSection ??= SectionProperties(legalRightToLeft);
        if (data.BuyerLanguageCode == "ar-EG")
        {
            SetSectionDirection(finalSection, legalRightToLeft);
            body.Add(finalSection);
            return;
        }

        // new XElement(element) makes a deep copy, so this section and the closing one below can
        // be edited independently.
        var previousSection = new XElement(finalSection);
        SetSectionDirection(previousSection, legalRightToLeft);
        SetSectionBreakType(previousSection);
        body.Add(
            new XElement(W + "p", new XElement(W + "pPr", previousSection)));
        var copy = BuyerCopy(data);
        body.Add(
            Paragraph("Syvania", "Title", copy.IsRtl),
            Paragraph(copy.Heading, "Heading1", copy.IsRtl),
            Paragraph(copy.LegalNotice, "Notice", copy.IsRtl),
            Paragraph(copy.Introduction, rtl: copy.IsRtl));
        // Clauses are numbered from 1 in array order, e.g. the third clause is printed as "3.
        // ...".
        foreach (var (clause, index) in copy.Clauses.Select((clause, index) => (clause, index)))
            body.Add(ClauseParagraph(index + 1, clause, copy.IsRtl));
        // The translation ends with the additional-terms heading and two dotted lines left blank
        // to fill in; no signature lines are added here.
        body.Add(
            Paragraph(copy.AdditionalHeading, "Heading2", copy.IsRtl),
            Paragraph("................................................................................................................", rtl: copy.IsRtl),
            Paragraph("................................................................................................................", rtl: copy.IsRtl));
        var lastSection = new XElement(finalSection);
        // Any break type inherited from the template's section is dropped from this closing copy.
        lastSection.Element(W + "type")?.Remove();
        SetSectionDirection(lastSection, copy.IsRtl);
        body.Add(lastSection);
    }

    /// <summary>
    /// Removes any bidi and, for right-to-left, adds a new one where the sectPr sequence requires
    /// it: before the first rtlGutter, docGrid, printerSettings or sectPrChange, or at the end if
    /// none exists. Passing false therefore makes a section left-to-right even when the template
    /// marked it otherwise.
    /// </summary>
    private static void SetSectionDirection(XElement section, bool rightToLeft)
    {
        section.Element(W + "bidi")?.Remove();
        if (!rightToLeft) return;
        var bidi = new XElement(W + "bidi", new XAttribute(W + "val", "1"));
        var afterBidi = section.Elements().FirstOrDefault(element =>
            element.Name == W + "rtlGutter" || element.Name == W + "docGrid"
            || element.Name == W + "printerSettings" || element.Name == W + "sectPrChange");
        if (afterBidi is null) section.Add(bidi);
        else afterBidi.AddBeforeSelf(bidi);
    }

    /// <summary>
    /// Replaces any break type with nextPage. The schema allows only headerReference,
    /// footerReference, footnotePr and endnotePr before type, so the new element goes before the
    /// first other child, e.g. before pgSz in a sectPr holding headerReference, pgSz, pgMar.
    /// </summary>
    private static void SetSectionBreakType(XElement section)
    {
        section.Element(W + "type")?.Remove();
        var sectionType = new XElement(W + "type", new XAttribute(W + "val", "nextPage"));
        var firstPageElement = section.Elements().FirstOrDefault(element =>
            element.Name != W + "headerReference"
            && element.Name != W + "footerReference"
            && element.Name != W + "footnotePr"
            && element.Name != W + "endnotePr");
        if (firstPageElement is null) section.Add(sectionType);
        else firstPageElement.AddBeforeSelf(sectionType);
    }

    /// <summary>
    /// The Arabic legal copy, with its signature block, always comes first and is right-to-left.
    /// Any buyer code other than "ar-EG", unknown ones included, adds a section break and a
    /// signature-free translation, in English by default. LINQ to XML skips null content and
    /// flattens sequences, so the conditional nulls leave parts out and each Select yields separate
    /// clause paragraphs.
    /// </summary>
    private static XDocument Document(ContractTemplateData data)
    {
        var arabic = ArabicLegalCopy(data);
        var buyer = BuyerCopy(data);
        var translated = data.BuyerLanguageCode != "ar-EG";

        var body = new XElement(W + "body",
            Paragraph("Syvania", "Title", true),
            Paragraph(arabic.Heading, "Heading1", true),
            Paragraph(arabic.LegalNotice, "Notice", true),
            Paragraph(arabic.Introduction, rtl: true),
            arabic.Clauses.Select((clause, index) => ClauseParagraph(index + 1, clause, true)),
            Paragraph(arabic.AdditionalHeading, "Heading2", true),
            Paragraph("................................................................................................................", rtl: true),
            Paragraph("................................................................................................................", rtl: true),
            Paragraph(arabic.SignatureHeading, "Heading2", true),
            Paragraph(arabic.SellerLabel + ": ______________________________", rtl: true),
            Paragraph(arabic.BuyerLabel + ": ______________________________", rtl: true),
            Paragraph(arabic.DateLabel + ": ______________________________", rtl: true),
            translated ? SectionBreak(true) : null,
            translated ? Paragraph("Syvania", "Title", buyer.IsRtl) : null,
            translated ? Paragraph(buyer.Heading, "Heading1", buyer.IsRtl) : null,
            translated ? Paragraph(buyer.LegalNotice, "Notice", buyer.IsRtl) : null,
            translated ? Paragraph(buyer.Introduction, rtl: buyer.IsRtl) : null,
            translated ? buyer.Clauses.Select((clause, index) => ClauseParagraph(index + 1, clause, buyer.IsRtl)) : null,
            translated ? Paragraph(buyer.AdditionalHeading, "Heading2", buyer.IsRtl) : null,
            translated ? Paragraph("................................................................................................................", rtl: buyer.IsRtl) : null,
            translated ? Paragraph("................................................................................................................", rtl: buyer.IsRtl) : null,
            SectionProperties(!translated));
        // The w and r prefixes are declared once on the root so the serialised part uses them
        // throughout instead of repeating namespace declarations.
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement(W + "document",
                new XAttribute(XNamespace.Xmlns + "w", W),
                new XAttribute(XNamespace.Xmlns + "r", R),
                body));
    }

    /// <summary>
    /// Only the interpolated fields vary in this Arabic wording. Most fields go through Value and
    /// print a dash when blank, while reservation reference, project, unit, property type, facts,
    /// price, payment plan and creation time are inserted exactly as given. The final true marks
    /// the copy right-to-left.
    /// </summary>
    private static ContractCopy ArabicLegalCopy(ContractTemplateData data)
    {
        var reference = Value(data.ContractReference);
        var reservation = data.ReservationReference;
        var developer = Value(data.DeveloperName);
        var customer = Value(data.CustomerName);
        var address = Value(data.CustomerAddress);
        var contact = Value(data.CustomerEmail) + "، " + Value(data.CustomerPhone);
        var project = data.ProjectName;
        var unit = data.UnitNumber;
        var location = Value(data.Location);
        var facts = data.PropertyFacts;
        var price = data.AgreedPrice;
        var plan = data.PaymentPlan;
        var handover = Value(data.Handover);
        var brokerage = Value(data.BrokerageName);
        var agent = Value(data.AgentName);

        return new ContractCopy(
            "مسودة عقد بيع وحدة عقارية",
            "النسخة العربية المصرية هي النسخة المعتمدة والملزمة قانونًا. هذه المسودة لا تصبح عقدًا نافذًا إلا بعد مراجعتها واستكمالها وتوقيعها من الأطراف المختصة.",
            $"في تاريخ {data.CreatedAt} أُعدت هذه المسودة تحت رقم عقد {reference} وبمرجع حجز {reservation} بين شركة {developer} بصفتها البائع أو المطور، وبين السيد/السيدة {customer}، المقيم/ة في {address} وبيانات التواصل {contact}، بصفته/بصفتها المشتري.",
            [
                $"اتفق الطرفان مبدئيًا على بيع الوحدة رقم {unit} ضمن مشروع {project} الكائن في {location}. وتوصف الوحدة بأنها {data.PropertyType} بمواصفات {facts}. وتعد المخططات والمواصفات النهائية المعتمدة من المطور جزءًا مكملاً للعقد.",
                $"حدد إجمالي سعر الشراء المتفق عليه بمبلغ {price}. ويتم السداد وفق خطة الدفع التالية: {plan}. وأي رسوم حجز مدفوعة تخصم من إجمالي سعر الشراء.",
                "موعد التسليم المتوقع هو " + handover + ". ويخضع التاريخ النهائي لشروط العقد المعتمد وأي مدد سماح أو حالات قوة قاهرة يقرها القانون والعقد.",
                $"تمت عملية البيع من خلال شركة الوساطة {brokerage} وبواسطة الوكيل {agent}. ولا تغير ترتيبات العمولة بين المطور وشركة الوساطة من إجمالي السعر المستحق على المشتري ما لم ينص العقد النهائي على خلاف ذلك.",
                "يقر المشتري بأنه اطلع أو سيطلع قبل التوقيع على خطة الدفع والمخطط والموقع وتكاليف الصيانة وتاريخ التسليم والمستندات المتاحة. ويجب إدراج أي تكاليف إضافية أو عدادات أو خدمات بصورة صريحة في النسخة النهائية.",
                "تستكمل البنود القانونية المتعلقة بالتسجيل والضرائب والفسخ والتأخير والقانون واجب التطبيق وتسوية المنازعات بواسطة المطور ومستشاره القانوني قبل التوقيع.",
                "في حال وجود تعارض بين النسخة العربية المصرية وأي ترجمة مرفقة، تكون النسخة العربية المصرية وحدها هي المعتمدة والملزمة قانونًا. وتقدم الترجمة للمشتري لأغراض الفهم فقط."
            ],
            "شروط أو ملاحظات إضافية",
            "التوقيعات",
            "البائع / المطور",
            "المشتري",
            "التاريخ",
            true);
    }

    /// <summary>
    /// Matches the language code exactly and case-sensitively; any code not listed, such as "en",
    /// "fr" or "ar-EG", falls through to English. Document calls this even when no translation is
    /// emitted, and the result is then not written.
    /// </summary>
    private static ContractCopy BuyerCopy(ContractTemplateData data)
    {
        return data.BuyerLanguageCode switch
        {
            "de" => GermanCopy(data),
            "es" => SpanishCopy(data),
            "ru" => RussianCopy(data),
            "ar" => StandardArabicCopy(data),
            _ => EnglishCopy(data)
        };
    }

    /// <summary>
    /// Arguments follow the ContractCopy order: heading, notice, introduction, clauses, additional
    /// heading, signature heading, three labels, and false for left-to-right.
    /// </summary>
    private static ContractCopy GermanCopy(ContractTemplateData data) => new(
        "Unverbindliche Übersetzung des Immobilien-Kaufvertrags",
        "Diese Übersetzung dient ausschließlich dem Verständnis des Käufers. Rechtlich maßgeblich und verbindlich ist ausschließlich die vorangestellte ägyptisch-arabische Fassung.",
        $"Am {data.CreatedAt} wurde dieser Entwurf unter der Vertragsnummer {Value(data.ContractReference)} und der Reservierungsreferenz {data.ReservationReference} zwischen {Value(data.DeveloperName)} als Verkäufer beziehungsweise Bauträger und {Value(data.CustomerName)}, wohnhaft {Value(data.CustomerAddress)}, Kontakt {Value(data.CustomerEmail)}, {Value(data.CustomerPhone)}, als Käufer erstellt.",
        CommonGermanClauses(data),
        "Zusätzliche Bedingungen oder Anmerkungen",
        "Unterschriften befinden sich ausschließlich in der maßgeblichen arabischen Fassung.",
        "Verkäufer / Bauträger", "Käufer", "Datum", false);

    private static string[] CommonGermanClauses(ContractTemplateData data) =>
    [
        $"Die Parteien beabsichtigen den Verkauf der Einheit {data.UnitNumber} im Projekt {data.ProjectName} am Standort {Value(data.Location)}. Die Immobilie ist als {data.PropertyType} mit den Angaben {data.PropertyFacts} beschrieben. Genehmigte Pläne und endgültige Spezifikationen des Bauträgers werden Bestandteil des endgültigen Vertrags.",
        $"Der vereinbarte Gesamtkaufpreis beträgt {data.AgreedPrice}. Die Zahlung erfolgt nach folgendem Zahlungsplan: {data.PaymentPlan}. Eine bereits gezahlte Reservierungsgebühr wird auf den Kaufpreis angerechnet.",
        "Die voraussichtliche Übergabe ist für " + Value(data.Handover) + " vorgesehen. Der endgültige Termin richtet sich nach dem geprüften Vertrag sowie vereinbarten Nachfristen und Fällen höherer Gewalt.",
        $"Der Verkauf wurde durch das Maklerbüro {Value(data.BrokerageName)} und den Agenten {Value(data.AgentName)} vermittelt. Provisionsvereinbarungen zwischen Bauträger und Maklerbüro verändern den vom Käufer zu zahlenden Gesamtpreis nicht, sofern der endgültige Vertrag nichts anderes bestimmt.",
        "Der Käufer bestätigt, vor der Unterzeichnung Zahlungsplan, Grundriss, Standort, Instandhaltungskosten, Übergabedatum und verfügbare Unterlagen zu prüfen. Zusätzliche Kosten, Zähler und Leistungen sind im endgültigen Vertrag ausdrücklich aufzuführen.",
        "Regelungen zu Registrierung, Steuern, Rücktritt, Verzögerungen, anwendbarem Recht und Streitbeilegung werden vor der Unterzeichnung vom Bauträger und dessen Rechtsberatung ergänzt.",
        "Bei Abweichungen zwischen dieser Übersetzung und der ägyptisch-arabischen Fassung gilt ausschließlich die ägyptisch-arabische Fassung."
    ];

    /// <summary>
    /// Clauses are numbered by position, so the n-th sentence here is printed with the same number
    /// as the n-th Arabic clause.
    /// </summary>
    private static ContractCopy EnglishCopy(ContractTemplateData data) => new(
        "Non-binding translation of the property purchase agreement",
        "This translation is provided solely for the buyer's understanding. Only the preceding Egyptian Arabic version is legally authoritative and binding.",
        $"On {data.CreatedAt}, this draft was prepared under contract number {Value(data.ContractReference)} and reservation reference {data.ReservationReference} between {Value(data.DeveloperName)} as seller/developer and {Value(data.CustomerName)}, residing at {Value(data.CustomerAddress)}, contact {Value(data.CustomerEmail)}, {Value(data.CustomerPhone)}, as buyer.",
        [
            $"The parties intend to sell unit {data.UnitNumber} in the project {data.ProjectName}, located at {Value(data.Location)}. The property is described as {data.PropertyType}, with the following particulars: {data.PropertyFacts}. Approved plans and final developer specifications form part of the final agreement.",
            $"The agreed total purchase price is {data.AgreedPrice}. Payment will be made under the following plan: {data.PaymentPlan}. Any reservation fee already paid will be credited against the purchase price.",
            "Expected handover is " + Value(data.Handover) + ". The final date is governed by the approved agreement, including agreed grace periods and force-majeure provisions.",
            $"The sale was introduced by {Value(data.BrokerageName)} through agent {Value(data.AgentName)}. Commission arrangements between the developer and brokerage do not alter the total price payable by the buyer unless the final agreement states otherwise.",
            "Before signing, the buyer must review the payment plan, floor plan, location, maintenance costs, handover date and available documents. Additional costs, meters and services must be stated expressly in the final agreement.",
            "The developer and its legal adviser must complete provisions concerning registration, taxes, cancellation, delays, governing law and dispute resolution before signature.",
            "If this translation differs from the Egyptian Arabic version, only the Egyptian Arabic version applies."
        ],
        "Additional terms or notes",
        "Signatures appear only in the authoritative Arabic version.",
        "Seller / developer", "Buyer", "Date", false);

    /// <summary>
    /// Spanish wording passed positionally in the same order; blank fields show as a dash through
    /// Value.
    /// </summary>
    private static ContractCopy SpanishCopy(ContractTemplateData data) => new(
        "Traducción no vinculante del contrato de compraventa del inmueble",
        "Esta traducción se facilita únicamente para la comprensión del comprador. Solo la versión anterior en árabe egipcio es jurídicamente válida y vinculante.",
        $"El {data.CreatedAt} se preparó este borrador con el número de contrato {Value(data.ContractReference)} y la referencia de reserva {data.ReservationReference}, entre {Value(data.DeveloperName)}, como vendedor o promotor, y {Value(data.CustomerName)}, con domicilio en {Value(data.CustomerAddress)} y datos de contacto {Value(data.CustomerEmail)}, {Value(data.CustomerPhone)}, como comprador.",
        [
            $"Las partes tienen la intención de formalizar la venta de la unidad {data.UnitNumber} del proyecto {data.ProjectName}, situado en {Value(data.Location)}. El inmueble se describe como {data.PropertyType}, con las características {data.PropertyFacts}. Los planos aprobados y las especificaciones definitivas del promotor formarán parte del contrato final.",
            $"El precio total de compraventa acordado asciende a {data.AgreedPrice}. El pago se realizará conforme al siguiente plan: {data.PaymentPlan}. Cualquier importe de reserva ya abonado se descontará del precio de compraventa.",
            "La entrega está prevista para " + Value(data.Handover) + ". La fecha definitiva se regirá por el contrato aprobado, incluidos los periodos de gracia acordados y los supuestos de fuerza mayor.",
            $"La operación ha sido intermediada por la agencia {Value(data.BrokerageName)} a través del agente {Value(data.AgentName)}. Los acuerdos de comisión entre el promotor y la agencia no modifican el precio total a cargo del comprador, salvo que el contrato final disponga lo contrario.",
            "Antes de la firma, el comprador deberá revisar el plan de pagos, el plano, la ubicación, los gastos de mantenimiento, la fecha de entrega y la documentación disponible. Los costes adicionales, contadores y servicios deberán constar expresamente en el contrato final.",
            "Antes de la firma, el promotor y su asesor jurídico deberán completar las cláusulas relativas al registro, los impuestos, la resolución, los retrasos, la legislación aplicable y la solución de controversias.",
            "En caso de discrepancia entre esta traducción y la versión en árabe egipcio, prevalecerá exclusivamente la versión en árabe egipcio."
        ],
        "Condiciones o notas adicionales",
        "Las firmas figuran únicamente en la versión árabe jurídicamente válida.",
        "Vendedor / promotor", "Comprador", "Fecha", false);

    /// <summary>
    /// Russian wording, built like the other translations and marked left-to-right.
    /// </summary>
    private static ContractCopy RussianCopy(ContractTemplateData data) => new(
        "Неофициальный перевод договора купли-продажи недвижимости",
        "Этот перевод предоставляется исключительно для понимания покупателем. Юридическую силу имеет только предшествующая египетская арабская версия.",
        $"{data.CreatedAt} подготовлен настоящий проект договора № {Value(data.ContractReference)}, ссылка на бронирование {data.ReservationReference}, между {Value(data.DeveloperName)} в качестве продавца/застройщика и {Value(data.CustomerName)}, адрес {Value(data.CustomerAddress)}, контакты {Value(data.CustomerEmail)}, {Value(data.CustomerPhone)}, в качестве покупателя.",
        [
            $"Стороны намерены заключить сделку по объекту {data.UnitNumber} в проекте {data.ProjectName}, расположенном по адресу {Value(data.Location)}. Объект описан как {data.PropertyType}, характеристики: {data.PropertyFacts}. Утверждённые планы и окончательные спецификации застройщика являются частью окончательного договора.",
            $"Согласованная общая цена покупки составляет {data.AgreedPrice}. Оплата производится по следующему плану: {data.PaymentPlan}. Уже уплаченный сбор за бронирование засчитывается в цену покупки.",
            "Ожидаемая передача объекта — " + Value(data.Handover) + ". Окончательная дата определяется утверждённым договором, включая льготные сроки и обстоятельства непреодолимой силы.",
            $"Сделка осуществлена через агентство {Value(data.BrokerageName)} и агента {Value(data.AgentName)}. Условия комиссии между застройщиком и агентством не изменяют общую сумму, уплачиваемую покупателем, если окончательный договор не предусматривает иное.",
            "До подписания покупатель должен проверить график платежей, планировку, местоположение, расходы на обслуживание, дату передачи и доступные документы. Дополнительные расходы, счётчики и услуги должны быть прямо указаны в окончательном договоре.",
            "Положения о регистрации, налогах, расторжении, задержках, применимом праве и разрешении споров должны быть дополнены застройщиком и его юридическим консультантом до подписания.",
            "При расхождениях с египетской арабской версией применяется исключительно египетская арабская версия."
        ],
        "Дополнительные условия или примечания",
        "Подписи ставятся только под юридически действующей арабской версией.",
        "Продавец / застройщик", "Покупатель", "Дата", false);

    /// <summary>
    /// A record with-expression copies the Arabic legal copy and replaces only heading, notice and
    /// signature heading; introduction, clauses and labels stay the same and IsRtl stays true, so
    /// the "ar" translation section is right-to-left.
    /// </summary>
    private static ContractCopy StandardArabicCopy(ContractTemplateData data) =>
        ArabicLegalCopy(data) with
        {
            Heading = "ترجمة توضيحية لعقد بيع الوحدة العقارية",
            LegalNotice = "هذه ترجمة توضيحية للمشتري. النسخة العربية المصرية السابقة وحدها هي النسخة المعتمدة والملزمة قانونًا.",
            SignatureHeading = "التوقيعات موجودة في النسخة العربية المصرية المعتمدة فقط."
        };

    /// <summary>
    /// Prefixes the number and a period, e.g. (2, "Text") gives "2. Text"; the number is plain
    /// text, not a Word list.
    /// </summary>
    private static XElement ClauseParagraph(int number, string text, bool rtl)
        => Paragraph($"{number}. {text}", rtl: rtl);

    private static XElement Paragraph(string text, string? style = null, bool rtl = false)
    {
        var properties = new XElement(W + "pPr");
        // A null or blank style writes no pStyle at all.
        if (!string.IsNullOrWhiteSpace(style))
            properties.Add(new XElement(W + "pStyle", new XAttribute(W + "val", style)));
        if (rtl)
            properties.Add(new XElement(W + "bidi", new XAttribute(W + "val", "1")));

        properties.Add(new XElement(W + "spacing", new XAttribute(W + "after", "180"), new XAttribute(W + "line", "320"), new XAttribute(W + "lineRule", "auto")));
        properties.Add(new XElement(W + "jc", new XAttribute(W + "val", rtl ? "right" : "both")));

        return new XElement(W + "p",
            properties,
            new XElement(W + "r",
                rtl ? new XElement(W + "rPr",
                    new XElement(W + "rtl", new XAttribute(W + "val", "1")),
                    new XElement(W + "lang", new XAttribute(W + "bidi", "ar-EG"))) : null,
                new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)));
    }

    /// <summary>
    /// An empty paragraph carrying a nextPage sectPr; it closes the preceding section and starts
    /// what follows on a new page.
    /// </summary>
    private static XElement SectionBreak(bool rtl)
        => new(W + "p", new XElement(W + "pPr", SectionProperties(rtl, nextPage: true)));

    /// <summary>
    /// Page size and margins are in twentieths of a point. Children come in the order type, pgSz,
    /// pgMar, bidi as the sectPr sequence requires, and the optional ones are left out by passing
    /// null.
    /// </summary>
    private static XElement SectionProperties(bool rtl, bool nextPage = false)
        => new(W + "sectPr",
            nextPage ? new XElement(W + "type", new XAttribute(W + "val", "nextPage")) : null,
            new XElement(W + "pgSz", new XAttribute(W + "w", "11906"), new XAttribute(W + "h", "16838")),
            new XElement(W + "pgMar", new XAttribute(W + "top", "1134"), new XAttribute(W + "right", "1276"), new XAttribute(W + "bottom", "1134"), new XAttribute(W + "left", "1276")),
            rtl ? new XElement(W + "bidi", new XAttribute(W + "val", "1")) : null);

    /// <summary>
    /// Defines the five paragraph styles that Paragraph references. Sizes are in half-points, so 23
    /// is 11.5 pt and 34 is 17 pt.
    /// </summary>
    private static XDocument Styles() => new(new XDeclaration("1.0", "UTF-8", "yes"),
        new XElement(W + "styles", new XAttribute(XNamespace.Xmlns + "w", W),
            Style("Normal", "Normal", 23), Style("Title", "Title", 34, true, "0F2742"), Style("Heading1", "Heading 1", 30, true, "1D4ED8"),
            Style("Heading2", "Heading 2", 25, true, "0F2742"), Style("Notice", "Notice", 22, true, "B45309")));

    /// <summary>
    /// Normal gets qFormat and no parent; every other style is based on Normal. Bold and colour are
    /// dropped as null content when not given, and sz and szCs share one value so Latin and
    /// complex-script text such as Arabic get the same size.
    /// </summary>
    private static XElement Style(string id, string name, int size, bool bold = false, string? color = null)
        => new(W + "style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", id),
            new XElement(W + "name", new XAttribute(W + "val", name)),
            id == "Normal" ? new XElement(W + "qFormat") : new XElement(W + "basedOn", new XAttribute(W + "val", "Normal")),
            new XElement(W + "rPr",
                bold ? new XElement(W + "b") : null,
                color is null ? null : new XElement(W + "color", new XAttribute(W + "val", color)),
                new XElement(W + "sz", new XAttribute(W + "val", size)),
                new XElement(W + "szCs", new XAttribute(W + "val", size))));

    /// <summary>
    /// Only the document and styles parts get WordprocessingML content types; any other .xml part
    /// would fall back to the application/xml default.
    /// </summary>
    private static XDocument ContentTypes() => XDocument.Parse("""
<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">
  <Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml" />
  <Default Extension="xml" ContentType="application/xml" />
  <Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml" />
  <Override PartName="/word/styles.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml" />
</Types>
""");

    /// <summary>
    /// Package relationship naming the main document part; its target must match the entry name
    /// written in Create.
    /// </summary>
    private static XDocument PackageRelationships() => XDocument.Parse("""
<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
  <Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml" />
</Relationships>
""");

    /// <summary>
    /// Document-level relationship to styles.xml, resolved relative to the word folder; it links
    /// the part written from Styles to the document.
    /// </summary>
    private static XDocument DocumentRelationships() => XDocument.Parse("""
<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
  <Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles" Target="styles.xml" />
</Relationships>
""");

    /// <summary>
    /// Writes one XDocument, indented, into a new zip entry as UTF-8 without a byte-order mark.
    /// CloseOutput false keeps the writer from closing the entry stream; as the writer is declared
    /// second it is disposed and flushed first, then the entry stream closes and completes the
    /// entry.
    /// </summary>
    private static void WriteXml(ZipArchive archive, string entryName, XDocument document)
    {
        using var entryStream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        using var writer = XmlWriter.Create(entryStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false });
        document.Save(writer);
    }

    /// <summary>
    /// Null, empty or whitespace-only text becomes an en dash so missing data stays visible, e.g. "
    /// " becomes "–", while "Unit 5" is returned unchanged.
    /// </summary>
    private static string Value(string value) => string.IsNullOrWhiteSpace(value) ? "–" : value;

    /// <summary>
    /// One language's wording for a contract, shared in shape by the Arabic legal text and every
    /// translation. IsRtl sets paragraph direction and alignment; SignatureHeading and the three
    /// labels feed the signature block that Document writes only for the Arabic copy.
    /// </summary>
    private sealed record ContractCopy(
        string Heading,
        string LegalNotice,
        string Introduction,
        string[] Clauses,
        string AdditionalHeading,
        string SignatureHeading,
        string SellerLabel,
        string BuyerLabel,
        string DateLabel,
        bool IsRtl);
}
