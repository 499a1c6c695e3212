/*
 * Builds the one-sentence preview that tells the user what an import will do to a new or existing
 * project, and parses amount strings. The preview compares the import's unit identifiers with the
 * existing project's units, after both pass through NormalizeUnitNumber.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Syvania.Core.Entities;
using Syvania.Data;
using Syvania.Client.Localization;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace Syvania.Client;

public partial class PdfImportWindow : Window
{
    private string BuildExactImportOutcome(
        RealEstateProject? existingProject,
        IReadOnlyCollection<DetectedPrice> projectWidePlans,
        ImportExistingMode existingMode)
    {
        // Project-wide payment plans take precedence, and the message then reports only the plan
        // count and the existing property count, which is 0 when there is no project.
        if (projectWidePlans.Count > 0)
        {
            var propertyCount = existingProject?.PropertyUnits.Count ?? 0;
            return string.Format(UiTranslator.Text("Konkrete Wirkung: {0} Zahlungsoption(en) werden bei {1} vorhandenen Immobilien geprüft und fehlende Optionen ergänzt."), projectWidePlans.Count, propertyCount);
        }

        // A price without a unit number gets an identifier from the source label and its 1-based
        // position, so index 0 becomes "{label}-001". Distinct counts identifiers that differ only
        // by case once.
        var importIdentifiers = _prices
            .Select((price, index) => string.IsNullOrWhiteSpace(price.UnitNumber)
                ? NormalizeUnitNumber($"{_sourceLabel}-{index + 1:000}")
                : NormalizeUnitNumber(price.UnitNumber))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (existingProject is null)
        {
            return string.Format(UiTranslator.Text("Konkrete Wirkung: Das Projekt „{0}“ wird neu angelegt, zusammen mit {1} Immobilie(n)."), ProjectNameTextBox.Text.Trim(), importIdentifiers.Count);
        }

        var existingIdentifiers = existingProject.PropertyUnits
            .Select(unit => NormalizeUnitNumber(unit.UnitNumber))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each import identifier already in the project counts as a duplicate, and the rest count
        // as new.
        var duplicateCount = importIdentifiers.Count(existingIdentifiers.Contains);
        var createCount = importIdentifiers.Count - duplicateCount;

        // Any mode other than UpdateExisting reports duplicates as skipped.
        if (existingMode != ImportExistingMode.UpdateExisting)
        {
            return string.Format(UiTranslator.Text("Konkrete Wirkung: Das vorhandene Projekt „{0}“ bleibt bestehen. {1} neue Immobilie(n) werden angelegt und {2} bereits vorhandene Einheit(en) werden übersprungen."), existingProject.Name, createCount, duplicateCount);
        }

        return string.Format(UiTranslator.Text("Konkrete Wirkung: Das vorhandene Projekt „{0}“ bleibt bestehen. {1} neue Immobilie(n) werden angelegt und {2} vorhandene Einheit(en) werden aktualisiert."), existingProject.Name, createCount, duplicateCount);
    }

    private static decimal ParseAmount(string value)
    {
        // A space, dot or comma followed by exactly three digits and then a non-digit or the end
        // is removed as a thousands separator, and a remaining comma becomes the decimal point. So
        // "1.234,50" becomes "1234,50" and then "1234.50".
        var normalized = Regex.Replace(value, @"[\s.,](?=\d{3}(?:\D|$))", "").Replace(',', '.');
        // Text that still fails to parse yields 0.
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
    }
}
