/*
 * Writes OCR-detected prices and payment plans from an imported document into property units and
 * projects, then saves them. Project-wide plans are checked for missing percentages and confirmed
 * by the user. They are then copied onto every unit of the project, and the source document is
 * hashed and copied into project storage before one save; a failed save removes the copied file.
 * Per-unit rows go through ApplyImportedValues, which converts the price to EGP, fills unit fields
 * and hands payment variants to ApplyImportedPaymentPlan. The remaining helpers write new unit
 * children or existing unit columns to the database without relying on tracked parent state.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using UglyToad.PdfPig;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class PdfImportWindow : Window
{
    /// <summary>
    /// Applies every detected plan to every unit of the project after the user confirms. It returns
    /// without changes when any plan lacks its key values or the user declines. On success it
    /// saves, reports one imported file and closes the dialog with a positive result.
    /// </summary>
    private async Task ImportProjectWidePaymentPlansAsync(
        ImmobilienDbContext database,
        RealEstateProject project,
        IReadOnlyCollection<DetectedPrice> plans)
    {
        // A cash-only plan is unresolved when its discount is not positive. Any other plan is
        // unresolved when its down payment or its period in months is not positive. For example,
        // 10% down with 0 months counts as unresolved.
        var unresolvedPlans = plans
            .Where(plan => plan.IsCashOnlyProjectPlan
                ? plan.CashDiscountPercent <= 0m
                : plan.DownPaymentPercent <= 0m || plan.InstallmentPeriodMonths <= 0)
            .ToList();

        // One unresolved plan blocks the whole import, so nothing is written partially; the user
        // corrects the values in the review table and runs the import again.
        if (unresolvedPlans.Count > 0)
        {
            MessageBox.Show(
                UiTranslator.Text("Die OCR konnte nicht alle Prozentwerte sicher lesen. Bitte Anzahlung und Rabatte in der Prüftabelle ergänzen und danach erneut übernehmen."),
                UiTranslator.Text("OCR-Prüfung erforderlich"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // The count shown is the set of units already loaded on the project, which is exactly the
        // set the loop below walks.
        var unitCount = project.PropertyUnits.Count;

        var confirmationResult = MessageBox.Show(
            string.Format(
                UiTranslator.Text("Es wurden {0} projektweite Zahlungsoptionen erkannt. Sie werden für alle {1} vorhandenen Einheiten des Projekts übernommen. Fortfahren?"),
                plans.Count,
                unitCount),
            UiTranslator.Text("Projektweite Zahlungspläne"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmationResult != MessageBoxResult.Yes)
        {
            return;
        }

        var addedPlans = 0;

        // Every plan is applied to every unit. For example, 3 plans on 4 units can add up to 12
        // plan rows, fewer where a unit already holds a matching plan.
        foreach (var unit in project.PropertyUnits)
        {
            foreach (var detected in plans)
            {
                // A cash-only plan only sets the unit's cash discount and adds no plan row. With
                // several cash-only plans, the last one in the collection wins.
                if (detected.IsCashOnlyProjectPlan)
                {
                    unit.CashDiscountPercent = detected.CashDiscountPercent;
                    continue;
                }

                // A match needs all four values to be equal. A non-positive detected discount is
                // compared as null because that is how it is stored below, so re-importing the
                // same document adds nothing.
                var alreadyExists = unit.PaymentPlans.Any(plan =>
                    plan.DownPaymentPercent == detected.DownPaymentPercent &&
                    plan.InstallmentPeriodMonths == detected.InstallmentPeriodMonths &&
                    plan.InstallmentIntervalMonths == detected.InstallmentIntervalMonths &&
                    plan.CashDiscountPercent == (detected.CashDiscountPercent > 0m
                        ? detected.CashDiscountPercent
                        : null));

                if (alreadyExists)
                {
                    continue;
                }

                unit.PaymentPlans.Add(new PropertyPaymentPlan
                {
                    DownPaymentPercent = detected.DownPaymentPercent,
                    InstallmentPeriodMonths = detected.InstallmentPeriodMonths,
                    InstallmentIntervalMonths = detected.InstallmentIntervalMonths,
                    CashDiscountPercent = detected.CashDiscountPercent > 0m
                        ? detected.CashDiscountPercent
                        : null
                });

                // The unit's summary columns are filled from the first plan added, and only when
                // the unit had no down payment yet; existing summary values stay.
                if (!unit.DownPaymentPercent.HasValue)
                {
                    unit.DownPaymentPercent = detected.DownPaymentPercent;
                    unit.InstallmentPeriodMonths = detected.InstallmentPeriodMonths;
                    unit.InstallmentIntervalMonths = detected.InstallmentIntervalMonths;
                }

                // The timestamp and counter change only when a plan row was actually added;
                // cash-only updates are not counted.
                unit.UpdatedAtUtc = DateTime.UtcNow;
                addedPlans++;
            }
        }

        project.SourceDocumentPath = FilePathTextBox.Text;
        project.UpdatedAtUtc = DateTime.UtcNow;

        string? copiedDocument = null;
        try
        {
            // The copy is made before the save so its media row goes into the same
            // SaveChangesAsync call. If the save throws after a copy exists, the stored file is
            // deleted and the exception rethrown, leaving no orphaned file in storage.
            copiedDocument = await AttachProjectPaymentPlanDocumentAsync(database, project.Id, FilePathTextBox.Text);
            await database.SaveChangesAsync();
            _database.ChangeTracker.Clear();
        }
        catch
        {
            if (copiedDocument is not null)
            {
                try
                {
                    // Deleting the copy is best effort: any failure is swallowed so that the
                    // original exception is the one that surfaces.
                    File.Delete(copiedDocument);
                }
                catch
                {
                }
            }

            throw;
        }

        MessageBox.Show(
            string.Format(
                UiTranslator.Text("Die Zahlungsoptionen wurden geprüft übernommen. Neu angelegte Unit-Zahlungspläne: {0}."),
                addedPlans),
            UiTranslator.Text("Import abgeschlossen"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // These properties tell the caller the outcome: one file, imported into this project, none
        // unresolved. Setting DialogResult closes the window.
        TotalFileCount = 1;
        ImportedFileCount = 1;
        ImportedProjectId = project.Id;
        UnresolvedFileCount = 0;
        DialogResult = true;
    }

    /// <summary>
    /// Copies the document into the project's storage folder, queues a ProjectMediaFile row and
    /// returns the stored path. It returns null without copying when the file does not exist or
    /// identical content is already attached to this project. The caller is responsible for saving
    /// the context.
    /// </summary>
    private static async Task<string?> AttachProjectPaymentPlanDocumentAsync(
        ImmobilienDbContext database,
        Guid projectId,
        string sourcePath)
    {
        if (!File.Exists(sourcePath))
        {
            return null;
        }

        string hash;
        // The file is streamed with a 128 * 1024 = 131072 byte buffer and hashed with SHA-256. The
        // hex string of 64 characters identifies the content regardless of the file name.
        await using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        }

        // Duplicates are checked per project only, so the same document can be attached to
        // different projects. No tracking is needed because only a yes/no result is read.
        var duplicateExists = await database.ProjectMediaFiles
            .AsNoTracking()
            .AnyAsync(file => file.RealEstateProjectId == projectId && file.ContentHash == hash);

        if (duplicateExists)
        {
            return null;
        }

        // The stored name is a new GUID in "N" format plus the lowercased original extension, so
        // "Plan.PDF" is stored as 32 hex digits followed by ".pdf". With overwrite set to false,
        // the copy throws rather than replacing an existing file.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        var projectFolder = Path.Combine(ApplicationPaths.FilesFolder, "Projects", projectId.ToString("N"));
        Directory.CreateDirectory(projectFolder);

        var storedPath = Path.Combine(projectFolder, $"{Guid.NewGuid():N}{extension}");
        File.Copy(sourcePath, storedPath, overwrite: false);

        // The content type follows the lowercased extension, and unknown extensions map to
        // application/octet-stream. The size is read from the source file, and the row is marked
        // as confirmed in the PaymentPlan category.
        database.ProjectMediaFiles.Add(new ProjectMediaFile
        {
            RealEstateProjectId = projectId,
            Category = ProjectMediaCategory.PaymentPlan,
            IsAssignmentConfirmed = true,
            SourceRelativePath = Path.GetFileName(sourcePath),
            OriginalFileName = Path.GetFileName(sourcePath),
            StoredFilePath = storedPath,
            ContentType = extension switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".bmp" => "image/bmp",
                ".tif" or ".tiff" => "image/tiff",
                ".pdf" => "application/pdf",
                _ => "application/octet-stream"
            },
            FileSizeBytes = new FileInfo(sourcePath).Length,
            ContentHash = hash,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        });

        return storedPath;
    }

    /// <summary>
    /// Writes one detected price row into a unit. With preserveExistingDetails false, every
    /// descriptive field is overwritten, even with blanks or zero. With it true, a field is
    /// replaced only when the detection carries a value for it: non-blank text, a positive area, a
    /// true flag or a set date. Price, currency and the payment plan are applied in both cases.
    /// </summary>
    private void ApplyImportedValues(
        RealEstateProject project,
        PropertyUnit unit,
        DetectedPrice price,
        string priceCurrency,
        IReadOnlyCollection<CurrencyExchangeRate> rates,
        bool preserveExistingDetails)
    {
        var exportCurrency = "EGP";
        var detectedCurrency = PriceCurrency(price, priceCurrency);
        // Unit prices are always stored in EGP. The amount is converted from the detected currency
        // with the supplied rates and rounded to two decimals further down.
        var priceInEgp = ConvertCurrency(price.Amount, detectedCurrency, exportCurrency, rates);
        // Non-positive garden or roof areas become null, so 0 m² means there is no garden or roof
        // rather than a zero-sized one.
        var gardenArea = price.GardenAreaSquareMeters > 0m ? (decimal?)price.GardenAreaSquareMeters : null;
        var roofArea = price.RoofAreaSquareMeters > 0m ? (decimal?)price.RoofAreaSquareMeters : null;

        if (!preserveExistingDetails || !string.IsNullOrWhiteSpace(price.Building)) unit.Building = price.Building.Trim();
        if (!preserveExistingDetails || !string.IsNullOrWhiteSpace(price.ProjectPhase)) unit.ProjectPhase = price.ProjectPhase.Trim();
        // The property type is parsed again when either the unit type or the rooms text is
        // present, because the parser reads both.
        if (!preserveExistingDetails || !string.IsNullOrWhiteSpace(price.UnitType) || !string.IsNullOrWhiteSpace(price.Rooms)) unit.PropertyType = ParsePropertyType(price.UnitType, price.Rooms);
        if (!preserveExistingDetails || !string.IsNullOrWhiteSpace(price.Floor)) unit.Floor = ParseFloor(price.Floor);
        if (!preserveExistingDetails || price.AreaSquareMeters > 0m) unit.LivingAreaSquareMeters = price.AreaSquareMeters;
        if (!preserveExistingDetails || !string.IsNullOrWhiteSpace(price.Rooms)) unit.Bedrooms = ParseBedrooms(price.Rooms);
        // The view flags come from case-insensitive substring tests. For example, "Private Pool
        // View" sets HasPoolView and HasPrivatePool, while HasSeaView and HasSharedPool become
        // false.
        if (!preserveExistingDetails || !string.IsNullOrWhiteSpace(price.View))
        {
            unit.ViewDescription = price.View.Trim();
            unit.HasSeaView = price.View.Contains("sea", StringComparison.OrdinalIgnoreCase);
            unit.HasPoolView = price.View.Contains("pool", StringComparison.OrdinalIgnoreCase);
            unit.HasPrivatePool = price.View.Contains("private pool", StringComparison.OrdinalIgnoreCase);
            unit.HasSharedPool = price.View.Contains("shared pool", StringComparison.OrdinalIgnoreCase);
        }
        // In preserve mode these flags can only be switched on, never cleared, because a false
        // detection is treated as having no value.
        if (!preserveExistingDetails || price.HasSeaAccess) unit.HasSeaAccess = price.HasSeaAccess;
        if (!preserveExistingDetails || price.HasPrivateBeach) unit.HasPrivateBeach = price.HasPrivateBeach;
        // A terrace is recorded when a roof terrace is detected or a positive roof area exists.
        if (!preserveExistingDetails || price.HasRoofTerrace || roofArea.HasValue) unit.HasTerrace = price.HasRoofTerrace || roofArea.HasValue;
        if (!preserveExistingDetails || gardenArea.HasValue) unit.HasGarden = gardenArea.HasValue;
        if (!preserveExistingDetails || gardenArea.HasValue) unit.GardenAreaSquareMeters = gardenArea;
        if (!preserveExistingDetails || roofArea.HasValue) unit.RoofAreaSquareMeters = roofArea;
        if (!preserveExistingDetails || price.HandoverDate.HasValue) unit.HandoverDate = price.HandoverDate;

        unit.Price = decimal.Round(priceInEgp, 2);
        unit.CurrencyCode = exportCurrency;
        // A discount is taken over only when it is positive, so a missing discount never clears an
        // existing one.
        if (price.CashDiscountPercent > 0m) unit.CashDiscountPercent = price.CashDiscountPercent;
        ApplyImportedPaymentPlan(project, unit, price, detectedCurrency, rates);

        var importNotes = CreateImportNotes(price, detectedCurrency);

        // Notes are replaced outright unless existing notes are being preserved. When preserving,
        // a payment-plan row's note is appended after a blank line only if the identical text is
        // not already present, so repeated imports do not duplicate it. Other rows leave existing
        // notes untouched.
        if (!preserveExistingDetails || string.IsNullOrWhiteSpace(unit.Notes))
        {
            unit.Notes = importNotes;
        }
        else if (price.IsPaymentPlan && !unit.Notes.Contains(importNotes, StringComparison.Ordinal))
        {
            unit.Notes = unit.Notes.Trim() + "\n\n" + importNotes;
        }

        unit.UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Acts only on payment-plan rows. It adds the detected variant as a plan row on the unit and
    /// takes over maintenance fees.
    /// </summary>
    private void ApplyImportedPaymentPlan(
        RealEstateProject project,
        PropertyUnit unit,
        DetectedPrice price,
        string priceCurrency,
        IReadOnlyCollection<CurrencyExchangeRate> rates)
    {
        if (!price.IsPaymentPlan)
        {
            return;
        }

        // The legacy unit columns are only a summary/shortcut. The normalized
        // unit payment plans below are the real source for captured variants.
        if (unit.PaymentPlans.Count == 0
            && unit.DownPaymentPercent.HasValue
            && unit.InstallmentPeriodMonths.HasValue)
        {
            // Before the first normalized row is added, an existing summary in the unit columns is
            // turned into a plan row so it is not lost. A missing interval defaults to 1 month.
            unit.PaymentPlans.Add(new PropertyPaymentPlan
            {
                DownPaymentPercent = unit.DownPaymentPercent.Value,
                InstallmentPeriodMonths = unit.InstallmentPeriodMonths.Value,
                InstallmentIntervalMonths = unit.InstallmentIntervalMonths ?? 1,
                CashDiscountPercent = unit.CashDiscountPercent
            });
        }

        // Only a unit with no plan row and no complete summary gets its summary columns from this
        // detection.
        if (unit.PaymentPlans.Count == 0)
        {
            unit.DownPaymentPercent = price.DownPaymentPercent;
            unit.InstallmentPeriodMonths = price.InstallmentPeriodMonths;
            unit.InstallmentIntervalMonths = price.InstallmentIntervalMonths;
            unit.CashDiscountPercent = price.CashDiscountPercent;
        }

        var exportCurrency = "EGP";

        var importNotes = CreateImportNotes(price, priceCurrency);

        // A variant counts as already imported only when the unit's notes contain this detection's
        // note text and a plan with the same down payment, period and interval exists; the
        // discount is not compared. If either condition fails, a new row is added.
        var alreadyExists = !string.IsNullOrWhiteSpace(unit.Notes)
            && unit.Notes.Contains(importNotes, StringComparison.Ordinal)
            && unit.PaymentPlans.FirstOrDefault(plan =>
                plan.DownPaymentPercent == price.DownPaymentPercent &&
                plan.InstallmentPeriodMonths == price.InstallmentPeriodMonths &&
                plan.InstallmentIntervalMonths == price.InstallmentIntervalMonths) is not null;

        if (!alreadyExists)
        {
            unit.PaymentPlans.Add(new PropertyPaymentPlan
            {
                DownPaymentPercent = price.DownPaymentPercent,
                InstallmentPeriodMonths = price.InstallmentPeriodMonths,
                InstallmentIntervalMonths = price.InstallmentIntervalMonths,
                CashDiscountPercent = price.CashDiscountPercent
            });
        }

        // A positive maintenance percentage is stored on the project, so it applies to all of its
        // units, and is assumed to be monthly.
        if (price.MaintenanceFeePercent > 0m)
        {
            project.MaintenanceFeePercent = price.MaintenanceFeePercent;
            project.MaintenanceFeeFrequency = RecurringChargeFrequency.Monthly;
        }

        if (price.MaintenanceFeeAmount > 0m)
        {
            // A positive fixed fee is converted to EGP with the same rates, rounded to two
            // decimals and also assumed to be monthly.
            unit.MaintenanceFee = decimal.Round(ConvertCurrency(price.MaintenanceFeeAmount, priceCurrency, exportCurrency, rates), 2);
            unit.MaintenanceFeeFrequency = RecurringChargeFrequency.Monthly;
        }
    }

    /// <summary>
    /// Applies further payment-plan variants detected for the same unit after its main price,
    /// skipping rows that are not plans. Each variant may override the cash discount, resolves its
    /// own currency, and has its note text appended once.
    /// </summary>
    private void ApplyAdditionalImportedPaymentPlans(
        RealEstateProject project,
        PropertyUnit unit,
        IEnumerable<DetectedPrice> additionalPrices,
        string priceCurrency,
        IReadOnlyCollection<CurrencyExchangeRate> rates)
    {
        foreach (var additionalPrice in additionalPrices.Where(item => item.IsPaymentPlan))
        {
            // Each row may name its own currency; priceCurrency is the fallback passed to
            // PriceCurrency.
            var detectedCurrency = PriceCurrency(additionalPrice, priceCurrency);

            if (additionalPrice.CashDiscountPercent > 0m)
            {
                unit.CashDiscountPercent = additionalPrice.CashDiscountPercent;
            }

            ApplyImportedPaymentPlan(project, unit, additionalPrice, detectedCurrency, rates);

            var additionalNotes = CreateImportNotes(additionalPrice, detectedCurrency);
            // The ordinal containment check keeps the append idempotent, so importing the same
            // variants again adds no repeated note text.
            if (!unit.Notes.Contains(additionalNotes, StringComparison.Ordinal))
            {
                unit.Notes = string.IsNullOrWhiteSpace(unit.Notes)
                    ? additionalNotes
                    : unit.Notes.Trim() + "\n\n" + additionalNotes;
            }
        }
    }

    /// <summary>
    /// Marks normalized payment children as added when they belong to a just-inserted unit.
    /// This avoids SQLite foreign-key churn caused by saving the parent row multiple times in one context.
    /// </summary>
    private static void TrackNewUnitChildren(ImmobilienDbContext database, PropertyUnit unit)
    {
        // Only detached children are added; children that are already tracked keep their state.
        // The foreign key is set explicitly, so each child is linked to the unit by its Id.
        foreach (var paymentPlan in unit.PaymentPlans)
        {
            if (database.Entry(paymentPlan).State == EntityState.Detached)
            {
                paymentPlan.PropertyUnitId = unit.Id;
                database.PropertyPaymentPlans.Add(paymentPlan);
            }
        }

        foreach (var file in unit.Files)
        {
            if (database.Entry(file).State == EntityState.Detached)
            {
                file.PropertyUnitId = unit.Id;
                database.PropertyFiles.Add(file);
            }
        }
    }

    /// <summary>
    /// Writes a new unit's plans and files with one raw INSERT per child, bypassing change
    /// tracking. The unit row must already exist, because PropertyUnitId refers to it. The
    /// interpolated values are sent as SQL parameters, not spliced into the text.
    /// </summary>
    private static async Task InsertNewUnitChildrenDirectlyAsync(
        ImmobilienDbContext database,
        Guid unitId,
        IReadOnlyCollection<PropertyPaymentPlan> paymentPlans,
        IReadOnlyCollection<PropertyFile> files)
    {
        foreach (var paymentPlan in paymentPlans)
        {
            // The foreign key is also set on the object so that the in-memory state matches the
            // inserted row.
            paymentPlan.PropertyUnitId = unitId;
            await database.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO PropertyPaymentPlans
                (
                    Id,
                    PropertyUnitId,
                    DownPaymentPercent,
                    InstallmentPeriodMonths,
                    InstallmentIntervalMonths,
                    CashDiscountPercent,
                    CreatedAtUtc,
                    UpdatedAtUtc
                )
                VALUES
                (
                    {paymentPlan.Id},
                    {paymentPlan.PropertyUnitId},
                    {paymentPlan.DownPaymentPercent},
                    {paymentPlan.InstallmentPeriodMonths},
                    {paymentPlan.InstallmentIntervalMonths},
                    {paymentPlan.CashDiscountPercent},
                    {paymentPlan.CreatedAtUtc},
                    {paymentPlan.UpdatedAtUtc}
                )
                """);
        }

        foreach (var file in files)
        {
            file.PropertyUnitId = unitId;
            // The enum and the bool are converted to integers before insertion: the category
            // column receives the enum's numeric value and the cover flag receives 1 or 0.
            var category = (int)file.Category;
            var isCover = file.IsCoverImage ? 1 : 0;

            await database.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO PropertyFiles
                (
                    Id,
                    PropertyUnitId,
                    Category,
                    OriginalFileName,
                    StoredFilePath,
                    ContentType,
                    FileSizeBytes,
                    IsCoverImage,
                    CreatedAtUtc,
                    UpdatedAtUtc
                )
                VALUES
                (
                    {file.Id},
                    {file.PropertyUnitId},
                    {category},
                    {file.OriginalFileName},
                    {file.StoredFilePath},
                    {file.ContentType},
                    {file.FileSizeBytes},
                    {isCover},
                    {file.CreatedAtUtc},
                    {file.UpdatedAtUtc}
                )
                """);
        }
    }

    /// <summary>
    /// Persists imported field values for an already-known unit with one SQL statement.
    /// SQLite ExecuteUpdateAsync translates this into a properly parameterized UPDATE
    /// and does not involve any change-tracking state that could raise a false FK error.
    /// </summary>
    private static async Task PersistExistingUnitValuesAsync(ImmobilienDbContext database, PropertyUnit unit)
    {
        // The Id is copied to a local so that the query filter captures a plain Guid rather than
        // the entity.
        var unitId = unit.Id;

        // Every imported column is taken from the in-memory unit, so the unit must be filled
        // first, for example by ApplyImportedValues. Plan rows and files are not touched by this
        // statement.
        var affectedRows = await database.PropertyUnits
            .Where(item => item.Id == unitId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.Building, unit.Building)
                .SetProperty(item => item.ProjectPhase, unit.ProjectPhase)
                .SetProperty(item => item.PropertyType, unit.PropertyType)
                .SetProperty(item => item.Floor, unit.Floor)
                .SetProperty(item => item.LivingAreaSquareMeters, unit.LivingAreaSquareMeters)
                .SetProperty(item => item.Bedrooms, unit.Bedrooms)
                .SetProperty(item => item.ViewDescription, unit.ViewDescription)
                .SetProperty(item => item.HasSeaView, unit.HasSeaView)
                .SetProperty(item => item.HasPoolView, unit.HasPoolView)
                .SetProperty(item => item.HasPrivatePool, unit.HasPrivatePool)
                .SetProperty(item => item.HasSharedPool, unit.HasSharedPool)
                .SetProperty(item => item.HasSeaAccess, unit.HasSeaAccess)
                .SetProperty(item => item.HasPrivateBeach, unit.HasPrivateBeach)
                .SetProperty(item => item.HasTerrace, unit.HasTerrace)
                .SetProperty(item => item.HasGarden, unit.HasGarden)
                .SetProperty(item => item.GardenAreaSquareMeters, unit.GardenAreaSquareMeters)
                .SetProperty(item => item.RoofAreaSquareMeters, unit.RoofAreaSquareMeters)
                .SetProperty(item => item.Price, unit.Price)
                .SetProperty(item => item.CurrencyCode, unit.CurrencyCode)
                .SetProperty(item => item.DownPaymentPercent, unit.DownPaymentPercent)
                .SetProperty(item => item.InstallmentPeriodMonths, unit.InstallmentPeriodMonths)
                .SetProperty(item => item.InstallmentIntervalMonths, unit.InstallmentIntervalMonths)
                .SetProperty(item => item.CashDiscountPercent, unit.CashDiscountPercent)
                .SetProperty(item => item.HandoverDate, unit.HandoverDate)
                .SetProperty(item => item.MaintenanceFee, unit.MaintenanceFee)
                .SetProperty(item => item.MaintenanceFeeFrequency, unit.MaintenanceFeeFrequency)
                .SetProperty(item => item.Notes, unit.Notes)
                .SetProperty(item => item.UpdatedAtUtc, unit.UpdatedAtUtc));

        // Zero affected rows means the unit no longer exists; the error reaches the user as
        // translated text.
        if (affectedRows != 1)
        {
            throw new InvalidOperationException(UiTranslator.Text("Die zugeordnete Immobilie ist nicht mehr vorhanden."));
        }
    }
}
