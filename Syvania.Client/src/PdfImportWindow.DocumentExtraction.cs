/*
 * Turns imported documents into detected prices and payment plans, and suggests where they belong
 * among the company's existing projects. Word files are read as ZIP/XML into plain text. Excel
 * files are read into both a row list and a tab-separated text copy. The row list feeds
 * column-based unit detection; the text copy is the fallback for regex detection. The payment-plan
 * detectors work on extracted text, and the per-unit detector and the project-wide detector
 * exclude each other on the phrase "Unit Number". SuggestExistingAssignmentAsync then queries
 * _database for the current _companyId, fills the project and city text boxes, and may overwrite
 * fields of a detected price.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Data.Persistence;
using System.Xml.Linq;
using ExcelDataReader;
using Syvania.Client.Infrastructure;

namespace Syvania.Client;

public partial class PdfImportWindow : Window
{
    /// <summary>
    /// Tries three tiers in order: the preferred project, then the best-scoring single unit, then a
    /// project matched by name alone. Each tier that succeeds writes name and city into the text
    /// boxes and returns a status line for the user. An empty string means nothing was suggested.
    /// </summary>
    private async Task<string> SuggestExistingAssignmentAsync(DocumentExtraction extraction)
    {
        if (_preferredProjectId is not null)
        {
            // The preferred project is used only if it belongs to the current company. Otherwise
            // the method falls through to scoring.
            var preferredProject = await _database.RealEstateProjects
                .AsNoTracking()
                .SingleOrDefaultAsync(project => project.Id == _preferredProjectId.Value && project.OwnerCompanyId == _companyId);
            if (preferredProject is not null)
            {
                ProjectNameTextBox.Text = preferredProject.Name;
                CityTextBox.Text = preferredProject.City;
                return UiTranslator.Text("Projekt automatisch erkannt:") + " " + preferredProject.Name + ".";
            }
        }

        // Unit matching needs exactly one detected price. With zero or several prices the method
        // returns here, so the name-only fallback below is skipped as well.
        if (extraction.Prices.Count != 1)
        {
            return string.Empty;
        }

        var detected = extraction.Prices[0];
        // All company projects and their units are loaded into memory because AssignmentScore is a
        // C# method that runs on the client, not in the query.
        var projects = await _database.RealEstateProjects
            .AsNoTracking()
            .Include(project => project.PropertyUnits)
            .Where(project => project.OwnerCompanyId == _companyId)
            .ToListAsync();

        // Produces one candidate per project/unit pair, sorted by descending score. A project
        // without units contributes no candidate.
        var candidates = projects
            .SelectMany(project => project.PropertyUnits.Select(unit => new
            {
                Project = project,
                Unit = unit,
                Score = AssignmentScore(project, unit, detected, extraction.SuggestedProjectName)
            }))
            .OrderByDescending(candidate => candidate.Score)
            .ToList();

        var best = candidates.FirstOrDefault();
        // A tie at the top means no clear winner. Top scores 25 and 25 reject the match, while 25
        // and 18 accept it. OrderByDescending is stable, so candidates[1] is the runner-up.
        var hasClearWinner = best is not null && (candidates.Count == 1 || candidates[1].Score < best.Score);
        if (best is not null && best.Score >= 20 && hasClearWinner)
        {
            ProjectNameTextBox.Text = best.Project.Name;
            CityTextBox.Text = best.Project.City;
            // Mutates the detected price in place, so the caller's extraction now carries the
            // stored unit number and building.
            detected.UnitNumber = best.Unit.UnitNumber;
            detected.Building = best.Unit.Building;
            return $"{UiTranslator.Text("Bestehende Einheit automatisch zugeordnet:")} {best.Project.Name} · {best.Unit.UnitNumber}.";
        }

        // On the descending list, FirstOrDefault with the threshold returns the top-scoring
        // project only if it reaches 8. Otherwise it returns null.
        var existingProject = projects
            .OrderByDescending(project => ProjectNameScore(project.Name, extraction.SuggestedProjectName))
            .FirstOrDefault(project => ProjectNameScore(project.Name, extraction.SuggestedProjectName) >= 8);
        if (existingProject is not null)
        {
            ProjectNameTextBox.Text = existingProject.Name;
            CityTextBox.Text = existingProject.City;
            return UiTranslator.Text("Projekt automatisch erkannt:") + " " + existingProject.Name + ". " + UiTranslator.Text("Die Unit-Zuordnung bitte vor der Übernahme prüfen.");
        }

        // For payment plans the user still gets a hint when nothing matched; other documents get
        // an empty message.
        return extraction.IsPaymentPlan
            ? UiTranslator.Text("Zahlungsplan erkannt. Es wurde noch keine eindeutig passende bestehende Unit gefunden.")
            : string.Empty;
    }

    /// <summary>
    /// Reads a single-unit payment plan and returns null unless both "Down Payment" and "Unit
    /// Number" occur. Line-anchored label captures use the original text so line breaks separate
    /// the fields. Everything else uses a copy with whitespace collapsed, so labels split across
    /// lines still match.
    /// </summary>
    private static DetectedPrice? DetectPaymentPlan(string text, string path)
    {
        var condensed = Regex.Replace(text, @"\s+", " ").Trim();
        if (!Regex.IsMatch(condensed, @"\bDown\s*Payment\b", RegexOptions.IgnoreCase)
            || !Regex.IsMatch(condensed, @"\bUnit\s*Number\b", RegexOptions.IgnoreCase))
        {
            return null;
        }

        // Tries a layout where the value precedes the label pair "Unit Number Original Unit Price"
        // on the same line. The fallback takes whatever lies between the two labels in the
        // condensed text. The lazy .+? keeps the shortest span.
        var documentUnitReference = Capture(text, @"(?m)^\s*(?<value>.+?)\s+Unit\s*Number\s+Original\s*Unit\s*Price\b");
        if (documentUnitReference.Length == 0)
        {
            documentUnitReference = Capture(condensed, @"Unit\s*Number\s*(?<value>.+?)\s*Original\s*Unit\s*Price");
        }

        var rooms = Capture(text, @"(?m)^\s*(?<value>.+?)\s+Unit\s*Type\s+Sold\s*Price\b");
        if (rooms.Length == 0)
        {
            rooms = Capture(condensed, @"Unit\s*Type\s*(?<value>.+?)\s*Sold\s*Price");
        }

        var areaAndView = Capture(text, @"(?m)^\s*(?<value>.+?)\s+Unit\s*Area\s+Discount\b");
        if (areaAndView.Length == 0)
        {
            areaAndView = Capture(condensed, @"Unit\s*Area\s*(?<value>.+?)\s*Discount");
        }

        // Amounts accept digits with dots and commas and are converted by ParseAmount. The
        // discount must be followed by a percent sign.
        var originalPrice = ParseAmount(Capture(condensed, @"Original\s*Unit\s*Price\s*(?<value>[\d.,]+)"));
        var soldPrice = ParseAmount(Capture(condensed, @"Sold\s*Price\s*(?<value>[\d.,]+)"));
        var cashDiscount = ParseAmount(Capture(condensed, @"Discount\s*(?<value>\d+(?:[.,]\d+)?)\s*%"));

        // Each schedule row has the form date dd/MM/yyyy, label, percent, amount, e.g. a Down
        // Payment row with 10 % and its amount.
        var downPayment = Regex.Match(
            condensed,
            @"(?<date>\d{2}/\d{2}/\d{4})\s*Down\s*Payment\s*(?<percent>\d+(?:[.,]\d+)?)\s*%\s*(?<amount>[\d.,]+)",
            RegexOptions.IgnoreCase);
        var quarters = Regex.Matches(
            condensed,
            @"(?<date>\d{2}/\d{2}/\d{4})\s*Quarter\s*(?<number>\d+)\s*(?<percent>\d+(?:[.,]\d+)?)\s*%\s*(?<amount>[\d.,]+)",
            RegexOptions.IgnoreCase);
        var maintenance = Regex.Match(
            condensed,
            @"(?<date>\d{2}/\d{2}/\d{4})\s*Maintenance\s*(?<percent>\d+(?:[.,]\d+)?)\s*%\s*(?<amount>[\d.,]+)",
            RegexOptions.IgnoreCase);
        // A plan header such as "10% - 5 Years" yields down = 10 and years = 5.
        var plan = Regex.Match(
            condensed,
            @"(?<down>\d+(?:[.,]\d+)?)\s*%\s*-\s*(?<years>\d+)\s*Years?",
            RegexOptions.IgnoreCase);

        // Splits on backslash, slash or pipe. "B12/305" gives building "B12" and unit "305". "A |
        // 2 | 14" gives building "A" and unit "14", dropping the middle part. Without a separator,
        // the whole reference is the unit number and the building stays empty.
        var buildingParts = documentUnitReference.Split(['\\', '/', '|'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var building = buildingParts.Length > 1 ? buildingParts[0] : string.Empty;
        var unitNumber = buildingParts.Length > 1 ? buildingParts[^1] : documentUnitReference;
        var quarterCount = quarters.Count;
        var planYears = ParseInt(plan.Groups["years"].Value);
        // The plan's years win: 5 years gives 60 months. Without a plan header, 8 quarter rows
        // give 24 months.
        var periodMonths = planYears > 0 ? planYears * 12 : quarterCount * 3;
        // An explicit Down Payment row is preferred over the header's percentage. If neither
        // matched, ParseAmount receives an empty string.
        var downPaymentPercent = downPayment.Success
            ? ParseAmount(downPayment.Groups["percent"].Value)
            : ParseAmount(plan.Groups["down"].Value);
        // The installment amount is taken from the first quarter row only. The dates come from the
        // first and last rows.
        var installmentAmount = quarters.Count > 0 ? ParseAmount(quarters[0].Groups["amount"].Value) : 0;
        var firstInstallmentDate = quarters.Count > 0 ? ParsePdfDate(quarters[0].Groups["date"].Value) : null;
        var lastInstallmentDate = quarters.Count > 0 ? ParsePdfDate(quarters[^1].Groups["date"].Value) : null;
        var maintenanceFeePercent = maintenance.Success ? ParseAmount(maintenance.Groups["percent"].Value) : 0;
        var maintenanceFeeAmount = maintenance.Success ? ParseAmount(maintenance.Groups["amount"].Value) : 0;
        // The area field holds either a number or a view text. "Garden View" becomes View with
        // area 0, while "120" becomes area 120 with an empty View.
        var viewLooksLikeGarden = areaAndView.Contains("view", StringComparison.OrdinalIgnoreCase);
        var currency = Regex.Match(condensed, @"\b(EGP|AED|EUR|USD|GBP|RUB|SAR|QAR)\b", RegexOptions.IgnoreCase).Value.ToUpperInvariant();
        // A positive sold price wins over the original price. The plan name falls back to the file
        // name, and a failed date group gives an empty string and so a null date.
        return new DetectedPrice
        {
            UnitType = rooms,
            UnitNumber = unitNumber,
            Building = building,
            DocumentUnitReference = documentUnitReference,
            Rooms = rooms,
            View = viewLooksLikeGarden ? areaAndView : string.Empty,
            AreaSquareMeters = viewLooksLikeGarden ? 0 : ParseAmount(areaAndView),
            Amount = soldPrice > 0 ? soldPrice : originalPrice,
            Currency = currency.Length == 0 ? "EGP" : currency,
            DownPaymentPercent = downPaymentPercent,
            InstallmentPeriodMonths = periodMonths,
            InstallmentIntervalMonths = quarterCount > 0 ? 3 : 0,
            CashDiscountPercent = cashDiscount,
            InstallmentCount = quarterCount,
            InstallmentAmount = installmentAmount,
            DownPaymentDate = ParsePdfDate(downPayment.Groups["date"].Value),
            FirstInstallmentDate = firstInstallmentDate,
            LastInstallmentDate = lastInstallmentDate,
            MaintenanceFeePercent = maintenanceFeePercent,
            MaintenanceFeeAmount = maintenanceFeeAmount,
            MaintenanceDueDate = ParsePdfDate(maintenance.Groups["date"].Value),
            PaymentPlanName = plan.Success ? plan.Value.Trim() : Path.GetFileNameWithoutExtension(path)
        };
    }

    /// <summary>
    /// Builds plans that apply to every unit, such as brochure options listed as "5 YEARS". Text
    /// containing "Unit Number" is left to DetectPaymentPlan and yields an empty list here.
    /// </summary>
    private static List<DetectedPrice> DetectProjectWidePaymentPlans(string text, string path)
    {
        var condensed = Regex.Replace(text, @"\s+", " ").Trim();
        if (!Regex.IsMatch(condensed, @"\bPAYMENT\s*PLANS?\b|\bDOWN\s*PAYMENT\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(condensed, @"\bUnit\s*Number\b", RegexOptions.IgnoreCase))
        {
            return [];
        }

        var result = new List<DetectedPrice>();
        // Only single-digit year counts from 1 to 9 are taken, deduplicated by digit with the
        // first occurrence kept. "5 YEARS … 5 YEARS … 7 YEARS" gives two plans.
        var years = Regex.Matches(condensed, @"(?<years>[1-9])\s*YEARS?\b", RegexOptions.IgnoreCase)
            .GroupBy(match => match.Groups["years"].Value)
            .Select(group => group.First())
            .ToList();
        foreach (var match in years)
        {
            var yearCount = ParseInt(match.Groups["years"].Value);
            // Looks only at a window of up to 160 characters starting at the year label, clipped
            // at the end of the text. A percentage further away is not attached to this plan.
            var nearbyLength = Math.Min(160, condensed.Length - match.Index);
            var nearby = condensed.Substring(match.Index, nearbyLength);
            var downMatch = Regex.Match(
                nearby,
                @"(?<percent>\d{1,2}(?:[.,]\d+)?)\s*%\s*DOWN\s*PAYMENT|DOWN\s*PAYMENT\s*(?<percent2>\d{1,2}(?:[.,]\d+)?)\s*%",
                RegexOptions.IgnoreCase);
            var discountMatch = Regex.Match(
                nearby,
                @"(?<percent>\d{1,2}(?:[.,]\d+)?)\s*%\s*DISCOUNT|DISCOUNT\s*(?<percent2>\d{1,2}(?:[.,]\d+)?)\s*%",
                RegexOptions.IgnoreCase);
            // The two regex alternatives put the number in differently named groups, so whichever
            // participated is used. If nothing matched, both are empty and ParseAmount receives an
            // empty string.
            var downPercent = downMatch.Groups["percent"].Success
                ? downMatch.Groups["percent"].Value
                : downMatch.Groups["percent2"].Value;
            var discount = discountMatch.Groups["percent"].Success
                ? discountMatch.Groups["percent"].Value
                : discountMatch.Groups["percent2"].Value;
            // "ALLE EINHEITEN" is the placeholder unit number for project-wide entries. The
            // interval and the currency are fixed values here, not read from the text.
            result.Add(new DetectedPrice
            {
                UnitNumber = "ALLE EINHEITEN",
                PaymentPlanName = $"{yearCount} {(yearCount == 1 ? "Jahr" : "Jahre")}",
                DownPaymentPercent = ParseAmount(downPercent),
                InstallmentPeriodMonths = yearCount * 12,
                InstallmentIntervalMonths = 1,
                CashDiscountPercent = ParseAmount(discount),
                Currency = "EGP",
                IsProjectWidePaymentPlan = true,
            });
        }

        // The cash discount may appear either before "CASH" or after it, within 100 characters.
        var cash = Regex.Match(
            condensed,
            @"(?<percent>\d{1,2}(?:[.,]\d+)?)\s*%\s*DISCOUNT.{0,100}CASH|CASH.{0,100}?(?<percent2>\d{1,2}(?:[.,]\d+)?)\s*%\s*DISCOUNT",
            RegexOptions.IgnoreCase);
        // The cash plan depends only on the literal phrase "CASH PAYMENT". If the discount regex
        // failed, the percentage is parsed from an empty string.
        if (condensed.Contains("CASH PAYMENT", StringComparison.OrdinalIgnoreCase))
        {
            var cashDiscount = cash.Groups["percent"].Success ? cash.Groups["percent"].Value : cash.Groups["percent2"].Value;
            result.Add(new DetectedPrice
            {
                UnitNumber = "ALLE EINHEITEN",
                PaymentPlanName = "Barzahlung",
                CashDiscountPercent = ParseAmount(cashDiscount),
                Currency = "EGP",
                IsProjectWidePaymentPlan = true,
                IsCashOnlyProjectPlan = true,
            });
        }

        return result;
    }

    /// <summary>
    /// The file name is checked first: the text before a keyword is taken, so "Lakeside Payment
    /// Plan.pdf" gives "Lakeside". Otherwise the name following a "Project Name" label is used,
    /// provided it is followed by a percentage and a dash, as in "Project Name Lakeside 10% -". No
    /// match returns an empty string.
    /// </summary>
    private static string DetectProjectName(string path, string text)
    {
        var fileMatch = Regex.Match(
            Path.GetFileNameWithoutExtension(path).Trim(),
            @"^(?<name>.+?)\s+(?:Payments?|Payment\s*Plan|Zahlungsplan|Availability(?:\s+Sheet)?|Verfügbarkeitsliste|Price\s+List)\b",
            RegexOptions.IgnoreCase);
        if (fileMatch.Success)
        {
            return fileMatch.Groups["name"].Value.Trim();
        }

        var condensed = Regex.Replace(text, @"\s+", " ").Trim();
        // The name must start with a letter and be 3 to 81 characters long. The lazy quantifier
        // stops it before the percentage.
        var match = Regex.Match(
            condensed,
            @"Project\s*Name\s*(?<name>[A-Za-z][A-Za-z0-9 &'-]{2,80}?)\s*\d+(?:[.,]\d+)?\s*%\s*-",
            RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["name"].Value.Trim() : string.Empty;
    }

    /// <summary>
    /// Returns the trimmed "value" group, or an empty string when there is no match. Callers treat
    /// an empty result as not found, and matching always ignores case.
    /// </summary>
    private static string Capture(string text, string pattern)
    {
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["value"].Value.Trim() : string.Empty;
    }

    /// <summary>
    /// Parses with the invariant culture and returns 0 for empty or non-numeric input.
    /// </summary>
    private static int ParseInt(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

    /// <summary>
    /// Accepts only the exact day-first format dd/MM/yyyy. Empty or differently formatted input
    /// gives null.
    /// </summary>
    private static DateTime? ParsePdfDate(string value) =>
        DateTime.TryParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Only top-level body children are read. Paragraphs become one line each, and each table row
    /// becomes one line of tab-separated cells. A package without word/document.xml throws
    /// InvalidDataException, and a document without a body yields an empty string.
    /// </summary>
    private static string ExtractWordText(string path)
    {
        // A .docx file is a ZIP package. The main text is stored in word/document.xml.
        // The document namespace is fixed by the OOXML standard.
        using var archive = ZipFile.OpenRead(path);
        using var stream = (archive.GetEntry("word/document.xml")
            ?? throw new InvalidDataException("Das Word-Dokument enthält keinen lesbaren Haupttext."))
            .Open();
        var document = XDocument.Load(stream);
        XNamespace word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var body = document.Root?.Element(word + "body");
        if (body is null)
        {
            return string.Empty;
        }

        var result = new StringBuilder();
        foreach (var element in body.Elements())
        {
            if (element.Name == word + "p")
            {
                AppendParagraph(result, element, word);
            }
            else if (element.Name == word + "tbl")
            {
                foreach (var row in element.Elements(word + "tr"))
                {
                    // Paragraphs within a cell, including those of nested tables, are joined by
                    // spaces with empty ones skipped. A row of empty cells yields only tabs,
                    // counts as whitespace and is dropped.
                    var values = row.Elements(word + "tc")
                        .Select(cell => string.Join(
                            ' ',
                            cell.Descendants(word + "p")
                                .Select(paragraph => ParagraphText(paragraph, word))
                                .Where(value => value.Length > 0)))
                        .ToArray();
                    var line = string.Join('\t', values);
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        result.AppendLine(line);
                    }
                }
            }
        }

        return result.ToString().Trim();
    }

    private static void AppendParagraph(StringBuilder result, XElement paragraph, XNamespace word)
    {
        var value = ParagraphText(paragraph, word);
        if (value.Length > 0)
        {
            result.AppendLine(value);
        }
    }

    /// <summary>
    /// Concatenates only w:t text nodes, so tabs and line-break elements inside a paragraph
    /// contribute nothing.
    /// </summary>
    private static string ParagraphText(XElement paragraph, XNamespace word) =>
        string.Concat(paragraph.Descendants(word + "t").Select(node => node.Value)).Trim();

    /// <summary>
    /// Reads every sheet of the workbook. Each sheet starts with a "[name]" line in the text copy.
    /// Each sheet ends with an empty row array in the row list, which DetectSpreadsheetUnits treats
    /// as the end of a table.
    /// </summary>
    private static DocumentExtraction ExtractExcelData(string path)
    {
        // ExcelDataReader needs the code-pages encoding provider to read legacy .xls encodings.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var rows = new List<IReadOnlyList<string>>();
        var text = new StringBuilder();
        // FileShare.ReadWrite allows reading a workbook that another program still holds open.
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateReader(stream);

        do
        {
            text.AppendLine($"[{reader.Name}]");
            while (reader.Read())
            {
                var values = new List<string>(reader.FieldCount);
                for (var index = 0; index < reader.FieldCount; index++)
                {
                    values.Add(SpreadsheetValue(reader.GetValue(index)));
                }

                // Fully blank rows are dropped from both outputs, so gaps inside a sheet do not
                // end a unit table.
                if (values.All(string.IsNullOrWhiteSpace))
                {
                    continue;
                }

                rows.Add(values);
                text.AppendLine(string.Join('\t', values));
            }

            rows.Add(Array.Empty<string>());
            text.AppendLine();
        }
        while (reader.NextResult());

        var fullText = text.ToString().Trim();
        // Column-based detection comes first, and the text regex detection runs only if it found
        // nothing.
        var prices = DetectSpreadsheetUnits(rows, fullText);
        if (prices.Count == 0)
        {
            prices = DetectPrices(fullText, "XLS");
        }

        var fileProjectPhase = DetectProjectPhase(path, fullText);
        // The phase derived from the file fills only prices without a phase of their own from the
        // table.
        foreach (var price in prices.Where(price => string.IsNullOrWhiteSpace(price.ProjectPhase)))
        {
            price.ProjectPhase = fileProjectPhase;
        }

        return new DocumentExtraction(fullText, prices, "Excel", DetectProjectName(path, fullText), false);
    }

    /// <summary>
    /// Invariant formatting gives the parsers "2500000" or "0.1" rather than culture-specific or
    /// exponent forms. The 16 optional digits drop trailing zeros, so 2500000.0 becomes "2500000".
    /// Dates become yyyy-MM-dd.
    /// </summary>
    private static string SpreadsheetValue(object? value) =>
        value switch
        {
            null => string.Empty,
            DateTime date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            double number => number.ToString("0.################", CultureInfo.InvariantCulture),
            float number => number.ToString("0.################", CultureInfo.InvariantCulture),
            decimal number => number.ToString(CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
        };

    /// <summary>
    /// Every row among the first 50 whose columns include a unit number and a price, with at least
    /// four detected columns, starts a table. The rows below it are read as units, so a workbook
    /// can contribute several tables. The total is capped at 500 units.
    /// </summary>
    private static List<DetectedPrice> DetectSpreadsheetUnits(IReadOnlyList<IReadOnlyList<string>> rows, string fullText)
    {
        // This document-wide currency is only the default; a currency code found in a row
        // overrides it.
        var currency = Regex.Match(fullText, @"(?i)\b(EGP|AED|EUR|USD|GBP|RUB|SAR|QAR)\b").Value.ToUpperInvariant();
        if (currency.Length == 0)
        {
            currency = "EGP";
        }

        var result = new List<DetectedPrice>();

        // The unit table header may sit below introductory rows, so the first fifty rows are scanned for it.
        for (var headerIndex = 0; headerIndex < Math.Min(rows.Count, 50); headerIndex++)
        {
            var header = rows[headerIndex];
            var columns = DetectColumns(header);
            if (columns.UnitNumber < 0 || columns.Price < 0 || columns.DetectedCount < 4)
            {
                continue;
            }

            for (var rowIndex = headerIndex + 1; rowIndex < rows.Count && result.Count < 500; rowIndex++)
            {
                var row = rows[rowIndex];
                // An empty array marks a sheet boundary, which ends the table.
                if (row.Count == 0)
                {
                    break;
                }

                if (row.All(string.IsNullOrWhiteSpace))
                {
                    break;
                }

                // A row that itself looks like a header ends this table. If it lies within the
                // first 50 rows, the outer loop later reads it as a new header.
                var repeatedColumns = DetectColumns(row);
                if (repeatedColumns.UnitNumber >= 0 && repeatedColumns.Price >= 0)
                {
                    break;
                }

                var unitNumber = Cell(row, columns.UnitNumber);
                var price = ParseAmount(Cell(row, columns.Price));
                // The first row without a unit number or a positive price, such as a totals row or
                // a subheading, ends the table.
                if (string.IsNullOrWhiteSpace(unitNumber) || price <= 0)
                {
                    break;
                }

                var rowCombined = string.Join(' ', row);
                var rowCurrency = Regex.Match(rowCombined, @"(?i)\b(EGP|AED|EUR|USD|GBP|RUB|SAR|QAR)\b").Value.ToUpperInvariant();
                var roofArea = ParseAmount(Cell(row, columns.RoofArea));
                var gardenArea = ParseAmount(Cell(row, columns.GardenArea));
                // A roof terrace counts as present when its flag column parses true or a roof area
                // is given. CurrencyAssumed marks that no currency was found in the whole text.
                // AreaSourceLabel keeps the header text of the area column.
                result.Add(new DetectedPrice
                {
                    UnitType = Cell(row, columns.UnitType),
                    UnitNumber = unitNumber,
                    Building = Cell(row, columns.Building),
                    ProjectPhase = Cell(row, columns.ProjectPhase),
                    Rooms = Cell(row, columns.Rooms),
                    Floor = Cell(row, columns.Floor),
                    View = Cell(row, columns.View),
                    AreaSquareMeters = ParseAmount(Cell(row, columns.Area)),
                    HasRoofTerrace = ParseBoolean(Cell(row, columns.RoofTerrace)) || roofArea > 0,
                    GardenAreaSquareMeters = gardenArea,
                    RoofAreaSquareMeters = roofArea,
                    Amount = price,
                    CurrencyAssumed = PdfAvailabilityTableReader.FindCurrencies(fullText).Length == 0,
                    AreaSourceLabel = Cell(header, columns.Area),
                    Currency = rowCurrency.Length == 0 ? currency : rowCurrency
                });
            }
        }

        return result;
    }
}
