/*
 * Matches prices detected in an imported document against existing projects and units. It scores
 * normalized names, unit numbers, buildings and document references, and turns the detected text
 * into typed values. A project's score is its name score plus the best unit score over all
 * detected prices, and a unit's score comes from UnitAssignmentScore alone. A candidate is
 * rejected when it falls below its threshold or ties with the runner-up. The remaining helpers
 * persist project fields through a separate SQLite context, copy the source document into a unit's
 * folder, write German import notes and convert amounts using stored exchange rates.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class PdfImportWindow : Window
{
    /// <summary>
    /// Mutable holder for one priced unit read from the source, together with its optional
    /// payment-plan and maintenance details.
    /// </summary>
    private sealed class DetectedPrice
    {
        public string UnitType { get; set; } = string.Empty;
        public string UnitNumber { get; set; } = string.Empty;
        public string Building { get; set; } = string.Empty;
        public string ProjectPhase { get; set; } = string.Empty;
        public string DocumentUnitReference { get; set; } = string.Empty;
        public string Rooms { get; set; } = string.Empty;
        public string Floor { get; set; } = string.Empty;
        public string View { get; set; } = string.Empty;
        public decimal AreaSquareMeters { get; set; }
        public string AreaSourceLabel { get; set; } = string.Empty;
        public bool HasRoofTerrace { get; set; }
        public decimal GardenAreaSquareMeters { get; set; }
        public decimal RoofAreaSquareMeters { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; } = string.Empty;
        public bool CurrencyAssumed { get; set; }
        public bool CurrencyManuallySet { get; set; }
        public string PaymentPlanName { get; set; } = string.Empty;
        public decimal DownPaymentPercent { get; set; }
        public DateTime? DownPaymentDate { get; set; }
        public int InstallmentPeriodMonths { get; set; }
        public int InstallmentIntervalMonths { get; set; }
        public decimal CashDiscountPercent { get; set; }
        public int InstallmentCount { get; set; }
        public decimal InstallmentAmount { get; set; }
        public DateTime? FirstInstallmentDate { get; set; }
        public DateTime? LastInstallmentDate { get; set; }
        public decimal MaintenanceFeePercent { get; set; }
        public decimal MaintenanceFeeAmount { get; set; }
        public DateTime? MaintenanceDueDate { get; set; }
        public DateTime? HandoverDate { get; set; }
        public bool HasSeaAccess { get; set; }
        public bool HasPrivateBeach { get; set; }
        public bool IsProjectWidePaymentPlan { get; set; }
        public bool IsCashOnlyProjectPlan { get; set; }
        /// <summary>
        /// A price counts as a payment plan when the project-wide flag is set, the down payment is
        /// positive or any installments exist. For example, a 10 % down payment with zero
        /// installments is still a plan.
        /// </summary>
        public bool IsPaymentPlan => IsProjectWidePaymentPlan || DownPaymentPercent > 0 || InstallmentCount > 0;
    }

    private sealed partial record SpreadsheetColumns(
        int UnitType,
        int UnitNumber,
        int Building,
        int ProjectPhase,
        int Rooms,
        int Floor,
        int View,
        int Area,
        int RoofTerrace,
        int GardenArea,
        int RoofArea,
        int Price)
    {
        /// <summary>
        /// Counts the columns that were found, with a negative index meaning absent. For example,
        /// Price = 3 and UnitNumber = 0 with all other indices at -1 gives 2.
        /// </summary>
        public int DetectedCount => new[]
        {
            UnitType, UnitNumber, Building, ProjectPhase, Rooms, Floor, View,
            Area, RoofTerrace, GardenArea, RoofArea, Price
        }.Count(index => index >= 0);
    }

    /// <summary>
    /// Writes six project fields with a single set-based UPDATE filtered by Id, so the values come
    /// from the in-memory project and do not depend on the context tracking it.
    /// </summary>
    private static async Task PersistExistingProjectValuesAsync(
        ImmobilienDbContext database,
        RealEstateProject project)
    {
        var projectId = project.Id;
        var updatedRows = await database.RealEstateProjects
            .Where(item => item.Id == projectId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.City, project.City)
                .SetProperty(item => item.CurrencyCode, project.CurrencyCode)
                .SetProperty(item => item.SourceDocumentPath, project.SourceDocumentPath)
                .SetProperty(item => item.MaintenanceFeePercent, project.MaintenanceFeePercent)
                .SetProperty(item => item.MaintenanceFeeFrequency, project.MaintenanceFeeFrequency)
                .SetProperty(item => item.UpdatedAtUtc, project.UpdatedAtUtc));
        // Zero updated rows means no row with that Id exists any longer, so the import stops with
        // a translated error instead of continuing silently.
        if (updatedRows != 1)
        {
            throw new InvalidOperationException(UiTranslator.Text("Das zugeordnete Projekt ist nicht mehr vorhanden."));
        }
    }

    /// <summary>
    /// Builds a separate SQLite context on the same connection string as _database, falling back to
    /// the application database path when none is available. Its change tracking is independent of
    /// _database.
    /// </summary>
    private ImmobilienDbContext CreateImportContext()
    {
        var connectionString = _database.Database.GetConnectionString() ?? $"Data Source={ApplicationPaths.DatabasePath}";
        return new ImmobilienDbContext(new DbContextOptionsBuilder<ImmobilienDbContext>().UseSqlite(connectionString).Options);
    }

    private static string? AttachPaymentPlanDocument(PropertyUnit unit, DetectedPrice price, string sourcePath)
    {
        // Only payment-plan prices get the source file attached, and a missing source file yields
        // null without copying anything.
        if (!price.IsPaymentPlan || !File.Exists(sourcePath)) return null;
        var source = new FileInfo(sourcePath);
        // A file with the same name, compared case-insensitively, and the same byte size counts as
        // already attached, which stops repeated imports from adding copies.
        if (unit.Files.Any(file =>
            string.Equals(file.OriginalFileName, source.Name, StringComparison.OrdinalIgnoreCase) &&
            file.FileSizeBytes == source.Length)) return null;
        // Each unit gets its own folder named by its Id in "N" format, which is 32 hex digits
        // without hyphens. A fresh GUID name keeps stored files from colliding while the extension
        // is kept in lowercase.
        var folder = Path.Combine(ApplicationPaths.FilesFolder, unit.Id.ToString("N"));
        Directory.CreateDirectory(folder);
        var destination = Path.Combine(folder, $"{Guid.NewGuid():N}{source.Extension.ToLowerInvariant()}");
        // File.Copy is called without overwrite, so an existing destination would throw, and the
        // GUID file name makes that unlikely.
        File.Copy(source.FullName, destination);
        unit.Files.Add(new PropertyFile { Category = PropertyFileCategory.Document, OriginalFileName = source.Name, StoredFilePath = destination, ContentType = source.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/octet-stream", FileSizeBytes = source.Length });
        return destination;
    }

    /// <summary>
    /// Removes files at the given paths, such as those returned by AttachPaymentPlanDocument.
    /// </summary>
    private static void DeleteCopiedFiles(IEnumerable<string> copiedDocumentPaths)
    {
        foreach (var path in copiedDocumentPaths)
        {
            // Errors on one file are swallowed so the remaining paths are still tried.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { /* Best-effort cleanup. */ }
            catch (UnauthorizedAccessException) { /* Best-effort cleanup. */ }
        }
    }

    /// <summary>
    /// Scores each project as its name score plus the highest UnitAssignmentScore over every
    /// price-unit pair. DefaultIfEmpty makes a project without units, or an empty price list,
    /// contribute 0. For example, a contained name (8) and one matching unit number (20) give 28.
    /// </summary>
    private static RealEstateProject? FindBestExistingProject(
        IReadOnlyCollection<RealEstateProject> projects,
        string projectName,
        IReadOnlyCollection<DetectedPrice> prices)
    {
        var ranked = projects
            .Select(project => new
            {
                Project = project,
                Score = ProjectNameScore(project.Name, projectName) +
                    prices.Select(price => project.PropertyUnits.Select(unit => UnitAssignmentScore(unit, price)).DefaultIfEmpty(0).Max()).DefaultIfEmpty(0).Max()
            })
            .OrderByDescending(candidate => candidate.Score)
            .ToList();
        // The threshold of 8 lets a contained project name qualify on its own, as well as a
        // matching building without any name match.
        if (ranked.Count == 0 || ranked[0].Score < 8) return null;
        // When the top two scores are equal, null is returned rather than picking one arbitrarily.
        bool ambiguousTie = ranked.Count > 1 && ranked[0].Score == ranked[1].Score;
        return ambiguousTie ? null : ranked[0].Project;
    }

    private static PropertyUnit? FindMatchingExistingUnit(IEnumerable<PropertyUnit> units, DetectedPrice detected)
    {
        var ranked = units.Select(unit => new { Unit = unit, Score = UnitAssignmentScore(unit, detected) })
            .OrderByDescending(candidate => candidate.Score)
            .ToList();
        // The threshold of 16 rejects a building match (8) or a partial reference hit (8) on its
        // own. The two together reach exactly 16, and a unit number match alone scores 20.
        if (ranked.Count == 0 || ranked[0].Score < 16) return null;
        bool ambiguousTie = ranked.Count > 1 && ranked[0].Score == ranked[1].Score;
        return ambiguousTie ? null : ranked[0].Unit;
    }

    /// <summary>
    /// Combines the name score and the unit score for a single project-unit pair.
    /// </summary>
    private static int AssignmentScore(RealEstateProject project, PropertyUnit unit, DetectedPrice detected, string suggestedProjectName) =>
        ProjectNameScore(project.Name, suggestedProjectName) + UnitAssignmentScore(unit, detected);

    /// <summary>
    /// Returns 12 for equal normalized names, 8 when either contains the other and 0 otherwise or
    /// when either is empty. For example, "Sea View" against "Sea-View Phase 2" compares "SEAVIEW"
    /// with "SEAVIEWPHASE2" and scores 8.
    /// </summary>
    private static int ProjectNameScore(string existingName, string suggestedName)
    {
        var existing = NormalizeComparable(existingName);
        var suggested = NormalizeComparable(suggestedName);
        if (existing.Length == 0 || suggested.Length == 0) return 0;
        if (existing == suggested) return 12;
        return existing.Contains(suggested, StringComparison.Ordinal) || suggested.Contains(existing, StringComparison.Ordinal) ? 8 : 0;
    }

    /// <summary>
    /// Adds 20 for an equal unit number and 8 for an equal building. At most one reference rule
    /// applies: 24 when the reference equals the unit number or either building-number
    /// concatenation, otherwise 8 when it contains the unit number. For example, unit "12" in
    /// building "B2" with reference "B2-12" and unit number "12" scores 20 + 24 = 44, plus 8 if the
    /// buildings also match.
    /// </summary>
    private static int UnitAssignmentScore(PropertyUnit unit, DetectedPrice detected)
    {
        var unitNumber = NormalizeComparable(unit.UnitNumber);
        var building = NormalizeComparable(unit.Building);
        var detectedUnitNumber = NormalizeComparable(detected.UnitNumber);
        var detectedBuilding = NormalizeComparable(detected.Building);
        var documentReference = NormalizeComparable(detected.DocumentUnitReference);
        var score = 0;
        // The length check stops two empty unit numbers from counting as a match.
        if (unitNumber.Length > 0 && unitNumber == detectedUnitNumber) score += 20;
        if (building.Length > 0 && detectedBuilding.Length > 0 && building == detectedBuilding) score += 8;
        if (documentReference.Length > 0)
        {
            // The concatenations are accepted only when longer than the unit number alone, so an
            // empty building cannot make them a second copy of the exact-number case.
            var buildingNumber = building + unitNumber;
            var numberBuilding = unitNumber + building;
            if (unitNumber.Length > 0 && documentReference == unitNumber) score += 24;
            else if ((buildingNumber.Length > unitNumber.Length && documentReference == buildingNumber)
                || (numberBuilding.Length > unitNumber.Length && documentReference == numberBuilding)) score += 24;
            else if (unitNumber.Length > 0 && documentReference.Contains(unitNumber, StringComparison.Ordinal)) score += 8;
        }
        return score;
    }

    /// <summary>
    /// Uppercases the text and removes every character outside A-Z and 0-9, including spaces,
    /// punctuation and accented letters. For example, "Bldg. 3-a" becomes "BLDG3A".
    /// </summary>
    private static string NormalizeComparable(string value) =>
        Regex.Replace(value.Trim().ToUpperInvariant(), "[^A-Z0-9]", string.Empty);

    /// <summary>
    /// Removes only whitespace and keeps punctuation, so "a 12" becomes "A12" while "A-12" stays
    /// "A-12".
    /// </summary>
    private static string NormalizeUnitNumber(string value) =>
        Regex.Replace(value.Trim().ToUpperInvariant(), @"\s+", string.Empty);

    /// <summary>
    /// The file name is searched before the text, so a phase in the file name wins. The value is
    /// uppercased, so "Stage b" becomes "Phase B". An underscore directly before the keyword
    /// defeats the \b boundary.
    /// </summary>
    private static string DetectProjectPhase(string path, string text)
    {
        var candidate = Path.GetFileNameWithoutExtension(path) + " " + text;
        var match = Regex.Match(
            candidate,
            @"(?i)\b(?:phase|bauphase|construction\s*phase|stage)\s*[-_:]?\s*(?<value>[A-Z0-9]+)\b");
        return match.Success ? "Phase " + match.Groups["value"].Value.ToUpperInvariant() : string.Empty;
    }

    /// <summary>
    /// Collects the optional details that are present and prefixes them with a sentence about the
    /// currency source. With no details and USD, the result is "Aus &lt;label&gt; von USD nach EGP
    /// umgerechnet - bitte Einheit und Details prüfen."
    /// </summary>
    private string CreateImportNotes(DetectedPrice price, string priceCurrency)
    {
        var details = new List<string>();
        if (price.CurrencyAssumed || price.CurrencyManuallySet)
            details.Add("Währung: " + CurrencyDescription(price, priceCurrency));
        if (!string.IsNullOrWhiteSpace(price.AreaSourceLabel))
            details.Add($"Fläche laut Quelle ({price.AreaSourceLabel}): {price.AreaSquareMeters:0.#####} m²");
        if (!string.IsNullOrWhiteSpace(price.UnitType)) details.Add("Typ laut Quelle: " + price.UnitType);
        if (!string.IsNullOrWhiteSpace(price.Floor)) details.Add("Etage laut Quelle: " + price.Floor);
        if (!string.IsNullOrWhiteSpace(price.DocumentUnitReference)) details.Add("Dokumentreferenz: " + price.DocumentUnitReference);
        if (!string.IsNullOrWhiteSpace(price.View)) details.Add("Ausblick: " + price.View.Trim());
        if (price.GardenAreaSquareMeters > 0) details.Add($"Garten: {price.GardenAreaSquareMeters:0.##} m²");
        if (price.RoofAreaSquareMeters > 0) details.Add($"Roof: {price.RoofAreaSquareMeters:0.##} m²");
        // Installment and maintenance lines are added only for payment plans, and the maintenance
        // line only when its percent is positive.
        if (price.IsPaymentPlan)
        {
            details.Add($"Zahlungsplan {price.PaymentPlanName}: {price.DownPaymentPercent:0.##} % Anzahlung" + FormatDate(price.DownPaymentDate));
            details.Add($"{price.InstallmentCount} Quartalsraten à {price.InstallmentAmount:0.##} {priceCurrency}" +
                FormatPeriod(price.FirstInstallmentDate, price.LastInstallmentDate));
            if (price.MaintenanceFeePercent > 0)
                details.Add($"Instandhaltung {price.MaintenanceFeePercent:0.##} % = {price.MaintenanceFeeAmount:0.##} {priceCurrency}" +
                    FormatDate(price.MaintenanceDueDate));
        }
        var conversion = priceCurrency == "EGP"
            ? "Automatisch aus " + _sourceLabel + " erkannt"
            : $"Aus {_sourceLabel} von {priceCurrency} nach EGP umgerechnet";
        return details.Count == 0
            ? conversion + " - bitte Einheit und Details prüfen."
            : conversion + ". " + string.Join("; ", details) + ". Bitte Details prüfen.";
    }

    /// <summary>
    /// Returns the date with a leading space in dd.MM.yyyy form, or an empty string for null, so
    /// the result can be appended directly.
    /// </summary>
    private static string FormatDate(DateTime? date) => date is null ? string.Empty : $" am {date.Value:dd.MM.yyyy}";
    /// <summary>
    /// A period is written only when both dates are present, and if either is missing nothing is
    /// added.
    /// </summary>
    private static string FormatPeriod(DateTime? first, DateTime? last) =>
        first is null || last is null ? string.Empty : $" vom {first.Value:dd.MM.yyyy} bis {last.Value:dd.MM.yyyy}";

    /// <summary>
    /// Type and room text are joined and checked in a fixed order where the first keyword found
    /// wins, so "Studio Duplex" gives Studio. Text with no keyword falls back to Apartment.
    /// </summary>
    private static PropertyType ParsePropertyType(string unitType, string rooms)
    {
        var value = (unitType + " " + rooms).ToLowerInvariant();
        if (value.Contains("studio")) return PropertyType.Studio;
        if (value.Contains("penthouse")) return PropertyType.Penthouse;
        if (value.Contains("duplex")) return PropertyType.Duplex;
        if (value.Contains("townhouse")) return PropertyType.Townhouse;
        if (value.Contains("villa")) return PropertyType.Villa;
        if (value.Contains("chalet")) return PropertyType.Chalet;
        if (value.Contains("commercial")) return PropertyType.CommercialUnit;
        if (value.Contains("land")) return PropertyType.Land;
        return PropertyType.Apartment;
    }

    /// <summary>
    /// "studio" means 0 bedrooms, and otherwise the first run of digits is used, so "3 BR" gives 3.
    /// When there are no digits, or the number overflows int, the result is 0.
    /// </summary>
    private static int ParseBedrooms(string rooms)
    {
        if (rooms.Contains("studio", StringComparison.OrdinalIgnoreCase)) return 0;
        var match = Regex.Match(rooms, @"\d+");
        return match.Success && int.TryParse(match.Value, out var count) ? count : 0;
    }

    /// <summary>
    /// After NormalizeHeader, a small set of ground-level words maps to 0 and the English ordinals
    /// up to "tenth" map to their numbers. Anything else takes the first signed integer from the
    /// raw text, so "-1 basement" gives -1.
    /// </summary>
    private static int? ParseFloor(string floor)
    {
        var normalized = NormalizeHeader(floor);
        if (normalized.Length == 0) return null;
        if (normalized is "ground" or "garden" or "entrance" or "eg" or "erdgeschoss") return 0;
        var words = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["first"] = 1,
            ["second"] = 2,
            ["third"] = 3,
            ["fourth"] = 4,
            ["fifth"] = 5,
            ["sixth"] = 6,
            ["seventh"] = 7,
            ["eighth"] = 8,
            ["ninth"] = 9,
            ["tenth"] = 10
        };
        if (words.TryGetValue(normalized, out var wordValue)) return wordValue;
        var numeric = Regex.Match(floor, @"-?\d+");
        return numeric.Success && int.TryParse(numeric.Value, out var value) ? value : null;
    }

    /// <summary>
    /// Codes are compared with ordinal equality, and rates that are not positive are skipped. A
    /// direct rate divides: USD→EGP stored as 0.02 turns 1000 into 50000. An inverse rate
    /// multiplies: EGP→USD stored as 50 turns 1000 USD into 50000 EGP. When neither rate exists,
    /// the method throws.
    /// </summary>
    private static decimal ConvertCurrency(
        decimal amount,
        string source,
        string target,
        IReadOnlyCollection<CurrencyExchangeRate> rates)
    {
        if (source == target) return amount;
        var direct = rates.FirstOrDefault(rate => rate.BaseCurrencyCode == source && rate.QuoteCurrencyCode == target);
        if (direct is not null && direct.BaseUnitsPerQuoteUnit > 0)
            return amount / direct.BaseUnitsPerQuoteUnit;
        var inverse = rates.FirstOrDefault(rate => rate.BaseCurrencyCode == target && rate.QuoteCurrencyCode == source);
        if (inverse is not null && inverse.BaseUnitsPerQuoteUnit > 0)
            return amount * inverse.BaseUnitsPerQuoteUnit;
        throw new InvalidOperationException($"Für {source} → {target} ist noch kein Wechselkurs hinterlegt.");
    }
}
