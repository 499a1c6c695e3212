/*
 * Validates a PDF price import and writes it into the company's projects, units, payment plans and
 * files, using a context created for this import only. Grid edits are committed and inputs and
 * currencies checked first. The target project is then matched or created, the user chooses how
 * existing unit numbers are handled, and a summary must be confirmed. Before anything is written,
 * every amount is test-converted to EGP. Rows then go either to a project-wide payment-plan import
 * or are grouped per unit. A lone payment-plan row for an existing unit is saved in its own
 * transaction, and all other rows in one final SaveChangesAsync; copied document files are deleted
 * whenever saving fails.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;
using UglyToad.PdfPig;

namespace Syvania.Client;

public partial class PdfImportWindow : Window
{
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        // The cell is committed before the row so that a value still being typed reaches _prices;
        // without this, the last edit would be missed by validation and import.
        DetectedPricesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        DetectedPricesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (string.IsNullOrWhiteSpace(ProjectNameTextBox.Text)
            || string.IsNullOrWhiteSpace(FilePathTextBox.Text))
        {
            MessageBox.Show(UiTranslator.Text("Bitte Dokument und Projektname prüfen."));
            return;
        }
        // A separate context owned by this click and disposed when it ends; the window's _database
        // context is only cleared further down, never written through.
        await using var importDatabase = CreateImportContext();
        // With no currency selected, EGP is used as the import-wide currency.
        var currency = CurrencyComboBox.SelectedItem?.ToString() ?? "EGP";
        foreach (var price in _prices)
        {
            // Row currencies are normalized in place, so " usd " becomes "USD" before the
            // whitelist check. The first row whose effective currency is not listed aborts the
            // import with nothing written.
            price.Currency = price.Currency.Trim().ToUpperInvariant();
            if (!new[] { "EGP", "AED", "EUR", "USD", "GBP", "RUB", "SAR", "QAR" }.Contains(PriceCurrency(price, currency)))
            {
                MessageBox.Show(UiTranslator.Text("Bitte die Währung der Preiszeilen prüfen. Zulässig sind EGP, AED, EUR, USD, GBP, RUB, SAR und QAR."));
                return;
            }
        }
        // SingleAsync throws unless exactly one company has _companyId; the demo flag decides the
        // sync mode and privacy of a new project.
        var isDemoEnvironment = await importDatabase.Companies.AsNoTracking()
            .Where(company => company.Id == _companyId)
            .Select(company => company.IsDemoEnvironment)
            .SingleAsync();

        var projectName = ProjectNameTextBox.Text.Trim();
        // Every project of the company is loaded with tracking, together with its units and their
        // plans and files, so name matching and unit matching run in memory on entities the
        // context can later update.
        var existingProjects = await importDatabase.RealEstateProjects
            .Include(item => item.PropertyUnits)
                .ThenInclude(unit => unit.PaymentPlans)
            .Include(item => item.PropertyUnits)
                .ThenInclude(unit => unit.Files)
            .Where(item => item.OwnerCompanyId == _companyId)
            .ToListAsync();
        // An exact match on normalized, case-insensitive names wins; only when none exists does
        // FindBestExistingProject guess from the name and the price rows.
        var project = existingProjects.FirstOrDefault(item =>
            string.Equals(NormalizeComparable(item.Name), NormalizeComparable(projectName), StringComparison.OrdinalIgnoreCase));
        project ??= FindBestExistingProject(existingProjects, projectName, _prices);
        var projectWidePaymentPlans = _prices.Where(price => price.IsProjectWidePaymentPlan).ToList();
        var existingMode = ImportExistingMode.CreateNew;
        // The duplicate prompt appears only for an existing project without project-wide plans.
        // Yes maps to UpdateExisting and No to SkipExisting, Cancel aborts, and otherwise the mode
        // stays CreateNew.
        if (project is not null && projectWidePaymentPlans.Count == 0)
        {
            var answer = MessageBox.Show(
                $"{UiTranslator.Text("Dieses Projekt ist bereits vorhanden.")}\n\n" +
                $"{UiTranslator.Text("Wie sollen bereits vorhandene Unit-Nummern behandelt werden?")}\n\n" +
                $"{UiTranslator.Text("Ja: Bestehende Einheiten aktualisieren und neue hinzufügen.")}\n" +
                $"{UiTranslator.Text("Nein: Nur neue Einheiten hinzufügen; vorhandene überspringen.")}\n" +
                $"{UiTranslator.Text("Abbrechen: Nichts importieren.")}",
                UiTranslator.Text("Dublettenprüfung"),
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            if (answer == MessageBoxResult.Cancel)
            {
                return;
            }
            existingMode = answer == MessageBoxResult.Yes ? ImportExistingMode.UpdateExisting : ImportExistingMode.SkipExisting;
        }
        RefreshImportPreview();
        // The summary is built from the same project and mode used below, and declining it returns
        // before the database is touched.
        var outcome = BuildExactImportOutcome(project, projectWidePaymentPlans, existingMode);
        if (MessageBox.Show(BuildImportConfirmation(outcome), UiTranslator.Text("Import zusammengefasst"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        if (project is null)
        {
            // Demo companies get Disabled sync and a private project. Otherwise
            // _isBrokeragePrivate picks CompanyPrivate (private) or Shared (not private).
            project = new RealEstateProject
            {
                OwnerCompanyId = _companyId,
                Name = projectName,
                City = CityTextBox.Text.Trim(),
                Country = "",
                CurrencyCode = currency,
                Status = ProjectStatus.Planning,
                Origin = ProjectOrigin.PdfImport,
                SynchronizationMode = isDemoEnvironment
                    ? SynchronizationMode.Disabled
                    : (_isBrokeragePrivate ? SynchronizationMode.CompanyPrivate : SynchronizationMode.Shared),
                IsPrivate = isDemoEnvironment || _isBrokeragePrivate,
                SourceDocumentPath = FilePathTextBox.Text,
                Description = string.Empty
            };
        }
        // A key is assigned up front so the project can be referenced, and later reported through
        // ImportedProjectId, before any save.
        if (project.Id == Guid.Empty)
        {
            project.Id = Guid.NewGuid();
        }
        // Detached means the project was created just above, because loaded projects are tracked.
        // It is added, and at most the first 4,000 characters of the extracted text are archived,
        // so a 10,000-character text is cut to 4,000.
        if (importDatabase.Entry(project).State == EntityState.Detached)
        {
            importDatabase.RealEstateProjects.Add(project);
            ProjectReview.ArchiveImportText(importDatabase, project, _companyId,
                ExtractedTextBox.Text.Length > 4_000 ? ExtractedTextBox.Text[..4_000] : ExtractedTextBox.Text);
        }
        else
        {
            // For an existing project a blank city box keeps the stored city, while currency and
            // source path are always overwritten.
            if (!string.IsNullOrWhiteSpace(CityTextBox.Text))
            {
                project.City = CityTextBox.Text.Trim();
            }

            project.CurrencyCode = currency;
            project.SourceDocumentPath = FilePathTextBox.Text;
            project.UpdatedAtUtc = DateTime.UtcNow;
        }

        // The converted amounts are discarded: the loop only makes a missing rate surface as
        // InvalidOperationException before any unit changes. Returning then disposes the context,
        // so an added project is never saved.
        var rates = await importDatabase.CurrencyExchangeRates.AsNoTracking().ToListAsync();
        try
        {
            foreach (var detected in _prices.Where(price => !price.IsProjectWidePaymentPlan))
            {
                ConvertCurrency(detected.Amount, PriceCurrency(detected, currency), "EGP", rates);
            }
        }
        catch (InvalidOperationException exception)
        {
            MessageBox.Show(UiTranslator.Text(exception.Message), UiTranslator.Text("Dokumentimport"), MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (projectWidePaymentPlans.Count > 0)
        {
            await ImportProjectWidePaymentPlansAsync(importDatabase, project, projectWidePaymentPlans);
        }
        else
        {
            // A row without a unit number gets a generated label from the uppercased source label
            // and its one-based position padded to three digits, so label "x" at index 4 becomes
            // "X-005".
            var rows = _prices.Select((price, index) => new ImportRow(
                price,
                string.IsNullOrWhiteSpace(price.UnitNumber)
                    ? $"{_sourceLabel.ToUpperInvariant()}-{index + 1:000}"
                    : price.UnitNumber.Trim()))
                .ToList();
            // Rows sharing a normalized unit number, ignoring case, form one group; the first row
            // drives the unit and the others become additional payment plans.
            var unitImportGroups = rows.GroupBy(row => NormalizeUnitNumber(row.UnitNumber), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.ToList())
                .ToList();
            // Each group counts its non-plan rows minus one, never below zero: three price rows
            // plus one plan row give 2, and plan-only groups give 0.
            var duplicateRowsInFile = unitImportGroups.Sum(group => Math.Max(0, group.Count(row => !row.Price.IsPaymentPlan) - 1));

            // Where stored units share a normalized number, only the first is used as the match.
            var existingUnits = project.PropertyUnits
                .GroupBy(unit => NormalizeUnitNumber(unit.UnitNumber), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            int createdCount = 0, updatedCount = 0, skippedCount = 0;
            var directPaymentPlanImportCompleted = false;
            var copiedDocumentPaths = new List<string>();

            foreach (var group in unitImportGroups)
            {
                var row = group[0];
                var unitNumber = NormalizeUnitNumber(row.UnitNumber);
                // With no number match, FindMatchingExistingUnit searches the project's units,
                // including ones added earlier in this loop, using the row's data.
                var existingUnit = existingUnits.TryGetValue(unitNumber, out var matchedUnit)
                    ? matchedUnit
                    : FindMatchingExistingUnit(project.PropertyUnits, row.Price);

                if (existingUnit is not null)
                {
                    // In SkipExisting or CreateNew mode a matched unit is counted as skipped and
                    // left untouched.
                    if (existingMode != ImportExistingMode.UpdateExisting)
                    {
                        skippedCount++;
                        continue;
                    }

                    // The ids are captured before values are applied so that children added by the
                    // import can be told apart afterwards.
                    var existingPaymentPlanIds = existingUnit.PaymentPlans.Select(plan => plan.Id).ToHashSet();
                    var existingFileIds = existingUnit.Files.Select(file => file.Id).ToHashSet();
                    ApplyImportedValues(project, existingUnit, row.Price, currency, rates, preserveExistingDetails: true);
                    ApplyAdditionalImportedPaymentPlans(project, existingUnit, group.Skip(1).Select(item => item.Price), currency, rates);
                    var copiedDocumentPath = AttachPaymentPlanDocument(existingUnit, row.Price, FilePathTextBox.Text);
                    if (copiedDocumentPath is not null)
                    {
                        copiedDocumentPaths.Add(copiedDocumentPath);
                    }
                    // Only when the whole file is one payment-plan row does the unit take this
                    // path: unit values, project values and the new children are written directly
                    // in one transaction. On failure it is rolled back and copied files are
                    // removed.
                    if (unitImportGroups.Count == 1 && group.Count == 1 && row.Price.IsPaymentPlan)
                    {
                        var newPaymentPlans = existingUnit.PaymentPlans
                            .Where(plan => !existingPaymentPlanIds.Contains(plan.Id))
                            .ToList();
                        var newFiles = existingUnit.Files
                            .Where(file => !existingFileIds.Contains(file.Id))
                            .ToList();
                        await using var transaction = await importDatabase.Database.BeginTransactionAsync();
                        try
                        {
                            await PersistExistingUnitValuesAsync(importDatabase, existingUnit);
                            await PersistExistingProjectValuesAsync(importDatabase, project);
                            await InsertNewUnitChildrenDirectlyAsync(importDatabase, existingUnit.Id, newPaymentPlans, newFiles);
                            await transaction.CommitAsync();
                        }
                        catch (Exception exception)
                        {
                            await transaction.RollbackAsync();
                            DeleteCopiedFiles(copiedDocumentPaths);
                            MessageBox.Show(
                                UiTranslator.Text("Der Zahlungsplan konnte nicht gespeichert werden.") + "\n\n" + exception.Message,
                                UiTranslator.Text("Import fehlgeschlagen"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return;
                        }

                        // Both trackers are cleared after the commit so nothing already written is
                        // saved again; the flag skips the final project update and
                        // SaveChangesAsync.
                        importDatabase.ChangeTracker.Clear();
                        _database.ChangeTracker.Clear();
                        directPaymentPlanImportCompleted = true;
                        updatedCount++;
                        continue;
                    }
                    try
                    {
                        TrackNewUnitChildren(importDatabase, existingUnit);
                        await PersistExistingUnitValuesAsync(importDatabase, existingUnit);
                    }
                    catch (Exception exception)
                    {
                        DeleteCopiedFiles(copiedDocumentPaths);
                        MessageBox.Show(
                            exception.Message,
                            UiTranslator.Text("Import fehlgeschlagen"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                    // Marking the unit Unchanged after its values were persisted stops the final
                    // SaveChangesAsync from writing it again, while its tracked children keep
                    // their own states.
                    importDatabase.Entry(existingUnit).State = EntityState.Unchanged;
                    updatedCount++;
                    continue;
                }

                // New units start as Available; adding them to the tracked project's collection
                // makes the final save insert them with their plans.
                var unit = new PropertyUnit
                {
                    UnitNumber = row.UnitNumber,
                    Building = row.Price.Building,
                    Status = PropertyStatus.Available
                };
                ApplyImportedValues(project, unit, row.Price, currency, rates, preserveExistingDetails: false);
                ApplyAdditionalImportedPaymentPlans(project, unit, group.Skip(1).Select(item => item.Price), currency, rates);
                project.PropertyUnits.Add(unit);
                var newDocumentPath = AttachPaymentPlanDocument(unit, row.Price, FilePathTextBox.Text);
                if (newDocumentPath is not null)
                {
                    copiedDocumentPaths.Add(newDocumentPath);
                }
                // Keeps the lookup in step with units created during this import.
                existingUnits[unitNumber] = unit;
                createdCount++;
            }

            try
            {
                // An existing project's values are persisted here and the project is then marked
                // Unchanged, so SaveChangesAsync only writes units and children. A newly added
                // project is inserted by SaveChangesAsync instead.
                if (!directPaymentPlanImportCompleted && importDatabase.Entry(project).State != EntityState.Added)
                {
                    await PersistExistingProjectValuesAsync(importDatabase, project);
                    importDatabase.Entry(project).State = EntityState.Unchanged;
                }

                if (!directPaymentPlanImportCompleted)
                {
                    await importDatabase.SaveChangesAsync();
                }
                // Clearing the window's own context makes it drop entities that may now be stale.
                _database.ChangeTracker.Clear();
            }
            catch (DbUpdateConcurrencyException)
            {
                DeleteCopiedFiles(copiedDocumentPaths);
                MessageBox.Show(
                    UiTranslator.Text("Die Immobilie wurde zwischenzeitlich geändert. Der aktuelle Stand wurde neu geladen. Bitte den Import einmal erneut bestätigen."),
                    UiTranslator.Text("Import aktualisiert"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            catch
            {
                DeleteCopiedFiles(copiedDocumentPaths);
                throw;
            }
            MessageBox.Show($"{UiTranslator.Text("Neu angelegt:")} {createdCount}\n{UiTranslator.Text("Aktualisiert:")} {updatedCount}\n{UiTranslator.Text("Übersprungen:")} {skippedCount}\n{UiTranslator.Text("Doppelte Zeilen in der Datei:")} {duplicateRowsInFile}", UiTranslator.Text("Import abgeschlossen"), MessageBoxButton.OK, MessageBoxImage.Information);
            TotalFileCount = 1;
            ImportedFileCount = 1;
            ImportedProjectId = project.Id;
            // Rows without a unit number, which received generated labels, are reported as
            // unresolved.
            UnresolvedFileCount = _prices.Count(price => string.IsNullOrWhiteSpace(price.UnitNumber));
            // Setting DialogResult closes the modal window with a positive result.
            DialogResult = true;
        }
    }
}
