/*
 * Loads one property document (PDF, Word, Excel or image), extracts its text and price rows, and
 * shows them for review before import; it can also hand off to the floor-plan and ZIP import
 * windows instead. SelectDocument_Click drives the flow: it clears earlier results, calls
 * ExtractDocumentAsync, which picks a reader by file extension, and then CreateTextExtraction,
 * which runs a fixed chain of detectors where the first one that finds anything wins. All detected
 * rows land in the shared _prices collection, which both grids display and which the currency box
 * rewrites for rows whose currency was only assumed. The public count and project-id properties
 * are what an owner reads once DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;
using Syvania.Shared;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Syvania.Client;

public partial class PdfImportWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly bool _isBrokeragePrivate;
    private readonly Guid? _preferredProjectId;
    private int _repeatedTableRows;
    /// <summary>
    /// Shown by both grids once a document is read; refilled in place on each selection so the
    /// grids and the currency handler keep working on the same instance.
    /// </summary>
    private readonly ObservableCollection<DetectedPrice> _prices = new ObservableCollection<DetectedPrice>();
    /// <summary>
    /// Only a default until the first extraction; afterwards holds labels such as "PDF", "PDF/OCR",
    /// "Bild/OCR" or "Word", or whatever the Excel reader returns.
    /// </summary>
    private string _sourceLabel = "Dokument";
    /// <summary>
    /// Table rows the PDF table reader could not turn into units; reset to empty on every new
    /// selection so a failed read leaves nothing stale.
    /// </summary>
    private IReadOnlyList<string> _unresolvedTableRows = Array.Empty<string>();

    public PdfImportWindow(ImmobilienDbContext database, Guid companyId, UserRole role, bool isBrokeragePrivate, Guid? preferredProjectId = null)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _isBrokeragePrivate = isBrokeragePrivate;
        _preferredProjectId = preferredProjectId;
        // InitializeComponent must run before UiTranslator.Apply and before any named control is
        // touched, or those controls are still null.
        InitializeComponent();
        UiTranslator.Apply(this);
        CurrencyComboBox.ItemsSource = new[] { "EGP", "AED", "EUR", "USD", "GBP", "RUB", "SAR", "QAR" };
        // The default is set before the SelectionChanged handler below is attached, so this first
        // selection does not run the handler.
        CurrencyComboBox.SelectedItem = "EGP";
        ImportOutcomeTitle.Text = UiTranslator.Text("Noch kein Dokument ausgewählt");
        ImportOutcomeDetails.Text = UiTranslator.Text("Nach der Auswahl zeigt Syvania hier in Alltagssprache, was angelegt oder ergänzt wird.");
        ImportWarningText.Text = string.Empty;
        ProjectNameTextBox.TextChanged += (_, _) => RefreshImportPreview();
        CityTextBox.TextChanged += (_, _) => RefreshImportPreview();
        // Only rows flagged CurrencyAssumed follow the box; rows whose currency came from the
        // document keep it, so choosing USD leaves a row read as AED unchanged.
        CurrencyComboBox.SelectionChanged += (_, _) =>
        {
            foreach (var item in _prices.Where(price => price.CurrencyAssumed))
            {
                item.Currency = CurrencyComboBox.SelectedItem?.ToString() ?? "EGP";
            }

            // The grid is redrawn explicitly so the rewritten Currency values show in existing
            // rows.
            DetectedPricesGrid.Items.Refresh();
            RefreshImportPreview();
        };
    }

    public int TotalFileCount { get; private set; }

    public int ImportedFileCount { get; private set; }

    public int UnresolvedFileCount { get; private set; }

    public Guid? ImportedProjectId { get; private set; }

    /// <summary>
    /// Opens the overview for the project recorded by the last successful import; when none was
    /// recorded it returns a completed task and opens nothing.
    /// </summary>
    public Task ShowImportedProjectAsync(Window owner, Guid viewingCompanyId, bool licenseAllowsChanges = true)
    {
        if (ImportedProjectId is not { } projectId)
        {
            return Task.CompletedTask;
        }

        return ProjectOverviewWindow.OpenAsync(owner, _database, viewingCompanyId, _role, licenseAllowsChanges, projectId, true);
    }

    private void AssignFloorPlan_Click(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFileDialog
        {
            Title = UiTranslator.Text("Bauplan auswählen"),
            Filter = UiTranslator.Text("Baupläne (*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.pdf)|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.pdf|Alle Dateien (*.*)|*.*"),
            Multiselect = false
        };
        if (picker.ShowDialog(this) != true)
        {
            return;
        }

        // The chosen file path goes to FloorPlanAssignmentWindow, which does the actual
        // assignment; this window only records the outcome.
        var assignment = new FloorPlanAssignmentWindow(_database, _companyId, _role, picker.FileName) { Owner = this };
        if (assignment.ShowDialog() == true)
        {
            // A floor plan counts as one imported file. The project id is the preferred one given
            // to the constructor, so it stays null when none was passed.
            TotalFileCount = 1;
            ImportedFileCount = 1;
            ImportedProjectId = _preferredProjectId;
            // Setting DialogResult closes this window, and the owner then reads the counts set
            // just above.
            DialogResult = true;
        }
    }

    private void OpenZipImport_Click(object sender, RoutedEventArgs e)
    {
        // The ZIP window gets the same database, company, role and preferred project, and its
        // counts are copied over unchanged on success.
        var zipImport = new ZipProjectImportWindow(_database, _companyId, _role, _preferredProjectId) { Owner = this };
        if (zipImport.ShowDialog() == true)
        {
            TotalFileCount = zipImport.TotalFileCount;
            ImportedFileCount = zipImport.ImportedFileCount;
            UnresolvedFileCount = zipImport.UnresolvedFileCount;
            ImportedProjectId = zipImport.ImportedProjectId;
            DialogResult = true;
        }
    }

    private async void SelectDocument_Click(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFileDialog
        {
            Filter = UiTranslator.Text("Unterstützte Dokumente und Bilder (*.pdf;*.docx;*.xls;*.xlsx;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.pdf;*.docx;*.xls;*.xlsx;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|PDF-Dateien (*.pdf)|*.pdf|Bilddateien (*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|Word-Dateien (*.docx)|*.docx|Excel-Dateien (*.xls;*.xlsx)|*.xls;*.xlsx"),
            Multiselect = false
        };
        if (picker.ShowDialog() != true)
        {
            return;
        }

        // Import is disabled and old results are cleared before extraction starts, so a read that
        // throws leaves an empty preview and no way to import stale prices.
        ImportButton.IsEnabled = false;
        _prices.Clear();
        _unresolvedTableRows = Array.Empty<string>();
        _repeatedTableRows = 0;
        RefreshImportPreview();
        try
        {
            FilePathTextBox.Text = picker.FileName;
            // The two-minute limit reaches only the OCR calls in ExtractDocumentAsync; a
            // cancellation there lands in the catch below like any other read failure.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var extraction = await ExtractDocumentAsync(picker.FileName, timeout.Token);
            // An empty suggested name falls back to the file name without extension, e.g.
            // "tower_prices.pdf" gives "tower_prices".
            ProjectNameTextBox.Text = string.IsNullOrWhiteSpace(extraction.SuggestedProjectName)
                ? Path.GetFileNameWithoutExtension(picker.FileName)
                : extraction.SuggestedProjectName;
            _sourceLabel = extraction.SourceLabel;
            _unresolvedTableRows = extraction.UnresolvedRows ?? Array.Empty<string>();
            _repeatedTableRows = extraction.RepeatedRows;
            ExtractedTextBox.Text = extraction.Text;
            _prices.Clear();
            foreach (var price in extraction.Prices)
            {
                _prices.Add(price);
            }

            DetectedPricesGrid.ItemsSource = _prices;
            DetectedDetailsGrid.ItemsSource = _prices;
            var detectedCurrency = _prices.Select(price => price.Currency).FirstOrDefault();
            // Any assumed currency resets the box to EGP; otherwise the first row's currency is
            // used, and with no rows EGP again. Changing the selection here runs the constructor's
            // handler, which rewrites the assumed rows.
            CurrencyComboBox.SelectedItem = _prices.Any(price => price.CurrencyAssumed) ? "EGP" : detectedCurrency ?? "EGP";
            var summary = _prices.Count == 0
                ? UiTranslator.Text("Keine eindeutigen Preise erkannt. Das Dokument kann trotzdem als Projektquelle importiert werden.")
                : $"{_prices.Count} {UiTranslator.Text("mögliche Preisangaben erkannt. Bitte Text und Währung prüfen.")}";
            var assignmentHint = await SuggestExistingAssignmentAsync(extraction);
            // A non-empty assignment hint goes on its own line under the count summary.
            PriceSummaryText.Text = string.IsNullOrWhiteSpace(assignmentHint) ? summary : summary + "\n" + assignmentHint;
            RefreshImportPreview();
            ImportButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                UiTranslator.Text("Das Dokument konnte nicht gelesen werden.") + "\n\n" + UiTranslator.Text(ex.Message),
                UiTranslator.Text("Dokumentimport"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Chooses a reader from the lower-cased extension, so ".PDF" and ".pdf" take the same path. An
    /// unknown extension throws NotSupportedException, which the caller shows as a read error.
    /// </summary>
    private static async Task<DocumentExtraction> ExtractDocumentAsync(string path, CancellationToken cancellationToken)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".pdf")
        {
            var text = ExtractPdfText(path);
            var sourceLabel = "PDF";
            // Fewer than 40 letters or digits in the text layer is treated as a scanned PDF, and
            // the page images are run through OCR instead.
            if (text.Count(char.IsLetterOrDigit) < 40)
            {
                text = await LocalDocumentTextRecognizer.RecognizeAsync(path, cancellationToken);
                sourceLabel = "PDF/OCR";
            }

            return CreateTextExtraction(text, sourceLabel, "PDF", path);
        }

        if (extension is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".tif" or ".tiff")
        {
            return CreateTextExtraction(await LocalDocumentTextRecognizer.RecognizeAsync(path, cancellationToken), "Bild/OCR", "OCR", path);
        }

        return extension switch
        {
            ".docx" => CreateTextExtraction(ExtractWordText(path), "Word", "DOC", path),
            ".xls" or ".xlsx" => ExtractExcelData(path),
            _ => throw new NotSupportedException("Dieses Dateiformat wird noch nicht unterstützt.")
        };
    }

    /// <summary>
    /// Detectors run in a fixed order: unit brochure, single payment plan, project-wide plans, PDF
    /// availability table, structured units, then generic price search. The first non-empty result
    /// is returned and the rest are skipped, so a document that matches several shapes is read only
    /// by the earliest.
    /// </summary>
    private static DocumentExtraction CreateTextExtraction(string text, string sourceLabel, string unitPrefix, string path)
    {
        // The phase is found once and copied onto every row, whichever detector produced it.
        var projectPhase = DetectProjectPhase(path, text);

        var brochurePrices = DetectUnitPaymentPlanBrochure(text);
        if (brochurePrices.Count > 0)
        {
            SetCurrencyProvenance(brochurePrices, text);
            foreach (var price in brochurePrices)
            {
                price.ProjectPhase = projectPhase;
            }

            return new DocumentExtraction(text, brochurePrices, sourceLabel, DetectProjectName(path, text), true, null, 0);
        }

        var paymentPlan = DetectPaymentPlan(text, path);
        if (paymentPlan != null)
        {
            SetCurrencyProvenance([paymentPlan], text);
            paymentPlan.ProjectPhase = projectPhase;
            return new DocumentExtraction(text, [paymentPlan], sourceLabel, DetectProjectName(path, text), true, null, 0);
        }

        var projectWidePlans = DetectProjectWidePaymentPlans(text, path);
        if (projectWidePlans.Count > 0)
        {
            SetCurrencyProvenance(projectWidePlans, text);
            foreach (var price in projectWidePlans)
            {
                price.ProjectPhase = projectPhase;
            }

            return new DocumentExtraction(text, projectWidePlans, sourceLabel, DetectProjectName(path, text), true, null, 0);
        }

        // The table reader runs only for PDFs read from their text layer; "PDF/OCR", image and
        // Word sources skip it because their label differs.
        if (sourceLabel == "PDF" && File.Exists(path))
        {
            var table = PdfAvailabilityTableReader.Read(path);
            if (table.HasTable)
            {
                // Table rows keep the reader's per-unit currency and CurrencyAssumed flag, and
                // SetCurrencyProvenance is not applied to them.
                var tablePrices = table.Units.Select(unit => new DetectedPrice
                {
                    UnitNumber = unit.UnitNumber,
                    UnitType = unit.UnitType,
                    Rooms = string.IsNullOrWhiteSpace(unit.Rooms) && Regex.IsMatch(unit.UnitType, "(?i)studio|\\d+\\s*(bedroom|br)") ? unit.UnitType : unit.Rooms,
                    Floor = unit.Floor,
                    View = unit.View,
                    Building = unit.Building,
                    AreaSourceLabel = unit.AreaLabel,
                    AreaSquareMeters = unit.Area,
                    GardenAreaSquareMeters = unit.Garden,
                    RoofAreaSquareMeters = unit.Roof,
                    HasRoofTerrace = unit.Roof > 0m,
                    Amount = unit.Price,
                    Currency = unit.Currency,
                    CurrencyAssumed = unit.CurrencyAssumed,
                    ProjectPhase = projectPhase,
                    CashDiscountPercent = unit.CashPrice > 0m && unit.CashPrice < unit.Price
                        ? decimal.Round((unit.Price - unit.CashPrice) / unit.Price * 100m, 2)
                        : 0m
                }).ToList();
                return new DocumentExtraction(text, tablePrices, sourceLabel, DetectProjectName(path, text), false, table.UnresolvedRows, table.RepeatedRows);
            }
        }

        var prices = DetectStructuredPdfUnits(text);
        if (prices.Count == 0)
        {
            prices = DetectPrices(text, unitPrefix);
        }

        foreach (var price in prices)
        {
            price.ProjectPhase = projectPhase;
        }

        SetCurrencyProvenance(prices, text);
        // The project name is detected only if at least one unit number does not begin with the
        // prefix plus a hyphen (e.g. "DOC-"); otherwise it stays empty and the caller falls back
        // to the file name.
        var projectName = prices.Any(price => !price.UnitNumber.StartsWith(unitPrefix + "-", StringComparison.OrdinalIgnoreCase))
            ? DetectProjectName(path, text)
            : string.Empty;
        return new DocumentExtraction(text, prices, sourceLabel, projectName, false, null, 0);
    }

    /// <summary>
    /// Sets each row's currency from the codes found in the whole text. With no code found the row
    /// becomes EGP and is marked assumed; with exactly one code it takes that code; with several,
    /// e.g. both USD and EGP, the row keeps what its detector set and is not marked assumed.
    /// </summary>
    private static void SetCurrencyProvenance(IEnumerable<DetectedPrice> prices, string text)
    {
        var currencies = PdfAvailabilityTableReader.FindCurrencies(text);
        foreach (var price in prices)
        {
            price.CurrencyAssumed = currencies.Length == 0;
            if (currencies.Length <= 1)
            {
                price.Currency = currencies.FirstOrDefault() ?? "EGP";
            }
        }
    }

    /// <summary>
    /// A currency read from the document wins; an assumed or blank one gives way to the fallback,
    /// such as the currency chosen in the box.
    /// </summary>
    private static string PriceCurrency(DetectedPrice price, string fallback)
    {
        if (!price.CurrencyAssumed && !string.IsNullOrWhiteSpace(price.Currency))
        {
            return price.Currency;
        }

        return fallback;
    }

    /// <summary>
    /// A manual choice is checked first, so it is labelled manual even if the row is also flagged
    /// assumed. An assumed currency is labelled the default assumption only when it resolves to
    /// EGP, and manual otherwise.
    /// </summary>
    private static string CurrencyDescription(DetectedPrice price, string fallback)
    {
        var currency = PriceCurrency(price, fallback);
        if (price.CurrencyManuallySet)
        {
            return currency + " – " + UiTranslator.Text("manuell festgelegt");
        }

        if (price.CurrencyAssumed)
        {
            return currency + " – " + UiTranslator.Text(currency == "EGP" ? "Standardannahme" : "manuell festgelegt");
        }

        return currency;
    }

    private static string ExtractPdfText(string path)
    {
        var builder = new StringBuilder();
        using var document = PdfDocument.Open(path);
        foreach (var page in document.GetPages())
        {
            // PDF page coordinates grow upwards, so sorting by descending bottom edge puts the top
            // line first; ties are broken left to right.
            var words = page.GetWords()
                .OrderByDescending(word => word.BoundingBox.Bottom)
                .ThenBy(word => word.BoundingBox.Left)
                .ToList();
            var line = new List<Word>();
            double? lineBottom = null;
            foreach (var word in words)
            {
                // Words whose bottom edge lies within 2 points of the first word of the current
                // line are joined into one text line. Each line is ordered left to right before it
                // is written, so it reads left to right, and a small baseline drift does not split
                // it.
                if (lineBottom.HasValue && Math.Abs(word.BoundingBox.Bottom - lineBottom.Value) > 2d)
                {
                    builder.AppendLine(string.Join(' ', line.OrderBy(item => item.BoundingBox.Left).Select(item => item.Text)));
                    line.Clear();
                    lineBottom = null;
                }

                line.Add(word);
                // ??= keeps the first word's bottom as the line's anchor, so the 2-point tolerance
                // does not creep down the page word by word.
                lineBottom ??= word.BoundingBox.Bottom;
            }

            if (line.Count > 0)
            {
                builder.AppendLine(string.Join(' ', line.OrderBy(item => item.BoundingBox.Left).Select(item => item.Text)));
            }

            // A blank line separates pages; the final Trim removes the one after the last page.
            builder.AppendLine();
        }

        return builder.ToString().Trim();
    }

    private static List<DetectedPrice> DetectUnitPaymentPlanBrochure(string text)
    {
        // Each match is one unit block: type, area in m² or m2, view text, Ground or First floor,
        // an optional private-beach marker, unit id and building number, then a body that runs up
        // to the next Studio or apartment header or the end of the text.
        var units = Regex.Matches(
            text,
            "(?ims)^\\s*(?<type>Studio|apartment)\\s*\\((?<area>\\d+(?:[.,]\\d+)?)\\s*m(?:\\u00B2|2)?\\)\\s*(?<view>.*?)\\s*(?<floor>Ground|First)\\s+Floor\\s+(?<privateBeach>Private\\s+Beach\\s+)?Unit\\s+(?<unit>[A-Z0-9-]+)\\s+building\\s+(?<building>\\d+)(?<body>.*?)(?=^\\s*(?:Studio|apartment)\\s*\\(|\\z)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
        // With fewer than two unit headers the text is not treated as a brochure, and the cascade
        // moves on.
        if (units.Count < 2)
        {
            return new List<DetectedPrice>();
        }

        var prices = new List<DetectedPrice>();
        foreach (Match unit in units)
        {
            // Whitespace in the body is collapsed to single spaces, so the plan pattern still
            // matches when a price line breaks across text lines.
            var body = Regex.Replace(unit.Groups["body"].Value, "\\s+", " ").Trim();
            var plans = Regex.Matches(
                body,
                "Price\\s+Payment\\s*\\((?<months>\\d+)\\s+Discount\\)\\s*\\((?<down>\\d+(?:[.,]\\d+)?)%\\)\\s*months\\)\\s*(?<full>[\\d.,]+)\\s+(?<downAmount>[\\d.,]+)\\s+(?<installment>[\\d.,]+)\\s+(?<cash>[\\d.,]+)",
                RegexOptions.IgnoreCase);
            // Units whose body has no recognisable plan produce no rows.
            if (plans.Count == 0)
            {
                continue;
            }

            var unitType = unit.Groups["type"].Value.Trim();
            var view = Regex.Replace(unit.Groups["view"].Value, "\\s+", " ").Trim();
            var hasPrivateBeach = unit.Groups["privateBeach"].Success;
            // The delivery month and year is turned into the last day of that month by
            // ParseMonthYear.
            var handoverDate = ParseMonthYear(Capture(body, "Delivery\\s*:\\s*(?<value>[A-Za-z]+\\s+\\d{4})"));
            var currency = Regex.Match(body, "\\b(EGP|AED|EUR|USD|GBP|RUB|SAR|QAR)\\b", RegexOptions.IgnoreCase).Value.ToUpperInvariant();
            // The first currency code in the unit body applies to all of its plans; with none
            // found EGP is used.
            currency = currency.Length == 0 ? "EGP" : currency;

            foreach (Match plan in plans)
            {
                var fullPrice = ParseAmount(plan.Groups["full"].Value);
                var cashPrice = ParseAmount(plan.Groups["cash"].Value);
                // Example: full 3,000,000 and cash 2,400,000 give 600,000 / 3,000,000 × 100 =
                // 20.00 %; a missing or higher cash price gives 0.
                var cashDiscount = fullPrice > 0m && cashPrice > 0m && cashPrice < fullPrice
                    ? decimal.Round((fullPrice - cashPrice) / fullPrice * 100m, 2)
                    : 0m;
                var months = ParseInt(plan.Groups["months"].Value);
                var downPayment = ParseAmount(plan.Groups["down"].Value);
                prices.Add(new DetectedPrice
                {
                    UnitType = unitType,
                    UnitNumber = unit.Groups["unit"].Value.Trim(),
                    Building = "Building " + unit.Groups["building"].Value,
                    Rooms = unitType.Equals("Studio", StringComparison.OrdinalIgnoreCase) ? "Studio" : "1 Bedroom",
                    Floor = unit.Groups["floor"].Value.Trim(),
                    View = view,
                    AreaSquareMeters = ParseAmount(unit.Groups["area"].Value),
                    Amount = fullPrice,
                    Currency = currency,
                    PaymentPlanName = $"{downPayment:0.##} % / {months} Monate",
                    DownPaymentPercent = downPayment,
                    InstallmentPeriodMonths = months,
                    InstallmentIntervalMonths = 1,
                    InstallmentCount = months,
                    InstallmentAmount = ParseAmount(plan.Groups["installment"].Value),
                    CashDiscountPercent = cashDiscount,
                    HandoverDate = handoverDate,
                    HasSeaAccess = hasPrivateBeach,
                    HasPrivateBeach = hasPrivateBeach
                });
            }
        }

        // At least two distinct unit numbers after normalisation must remain; otherwise every row
        // is dropped so a later detector can try the text.
        if (prices.Select(price => NormalizeUnitNumber(price.UnitNumber)).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 2)
        {
            return prices;
        }

        return new List<DetectedPrice>();
    }

    private static DateTime? ParseMonthYear(string value)
    {
        // Expects a full English month name and a four-digit year in invariant culture; other
        // forms return null.
        if (DateTime.TryParseExact(value.Trim(), "MMMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
        {
            // The last day of the month is used, e.g. February gives the 29th in a leap year and
            // the 28th otherwise.
            return new DateTime(parsed.Year, parsed.Month, DateTime.DaysInMonth(parsed.Year, parsed.Month));
        }

        return null;
    }
}
