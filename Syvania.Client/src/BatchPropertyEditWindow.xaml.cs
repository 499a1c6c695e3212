/*
 * Applies one set of edits to several property units at once, in a WPF dialog. The constructor
 * stores the database context, company id and selected unit ids, then fills the option lists.
 * Save_Click validates the input, loads the units with their project and writes each chosen field
 * with an audit entry. It then saves everything in one SaveChangesAsync call. Boolean fields use a
 * three-way choice in which null means "leave unchanged"; the other fields are each gated by their
 * own check box, and requested status changes pass through OwnershipConflictStatusPolicy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Localization;
using Syvania.Core.Common;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;
using Syvania.Client.Infrastructure;

namespace Syvania.Client;

public partial class BatchPropertyEditWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    /// <summary>
    /// Ids of the units to edit; used for the summary count and in both database queries in
    /// Save_Click.
    /// </summary>
    private readonly IReadOnlyCollection<Guid> _unitIds;

    public BatchPropertyEditWindow(ImmobilienDbContext database, Guid companyId, IReadOnlyCollection<Guid> unitIds)
    {
        _database = database;
        _companyId = companyId;
        _unitIds = unitIds;
        // Must run before UiTranslator.Apply and ConfigureOptions, because both work on controls
        // that InitializeComponent creates.
        InitializeComponent();
        UiTranslator.Apply(this);
        ConfigureOptions();
        SelectionSummaryText.Text = string.Format(
            UiTranslator.Text("{0} Immobilien ausgewählt"), unitIds.Count);
    }

    private void ConfigureOptions()
    {
        // One option per PropertyStatus value in declaration order; index 0 preselects the first
        // value, which only matters if ChangeStatusCheckBox is checked.
        StatusComboBox.ItemsSource = Enum.GetValues<Syvania.Core.Enums.PropertyStatus>()
            .Select(value => new StatusOption(value, StatusText(value)));
        StatusComboBox.SelectedIndex = 0;
        // A single array is shared by all nine boolean combo boxes. Entry 0 carries null, and
        // selecting it by default means no boolean field changes unless the user picks Yes or No.
        var booleanOptions = new[]
        {
            new BooleanOption(null, UiTranslator.Text("Nicht ändern")),
            new BooleanOption(true, UiTranslator.Text("Ja")),
            new BooleanOption(false, UiTranslator.Text("Nein"))
        };
        foreach (var comboBox in new[]
        {
            FurnishedComboBox, SeaViewComboBox, PoolViewComboBox, SeaAccessComboBox,
            PrivateBeachComboBox, ElevatorComboBox, WaterFilterComboBox, SharedPoolComboBox,
            TopFloorComboBox
        })
        {
            comboBox.ItemsSource = booleanOptions;
            comboBox.SelectedIndex = 0;
        }

        // Picks month names by the current language code; any code not listed, including an unset
        // one, falls back to English. Array position plus one is the month number.
        var monthNames = (MainWindow.CurrentLanguageCode == "de"
            ? new[] {"Januar", "Februar", "März", "April", "Mai", "Juni", "Juli",
                "August", "September", "Oktober", "November", "Dezember"}
            : MainWindow.CurrentLanguageCode == "es"
            ? new[] {"enero", "febrero", "marzo", "abril", "mayo", "junio", "julio",
                "agosto", "septiembre", "octubre", "noviembre", "diciembre"}
            : MainWindow.CurrentLanguageCode == "ru"
            ? new[] {"Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль",
                "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь"}
            : (MainWindow.CurrentLanguageCode == "ar" || MainWindow.CurrentLanguageCode == "ar-EG")
            ? new[] {"يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو",
                "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر"}
            : new[] {"January", "February", "March", "April", "May", "June", "July",
                "August", "September", "October", "November", "December"});
        HandoverMonthComboBox.ItemsSource = monthNames
            .Select((name, index) => new NumberOption(index + 1, name));
        // Preselects the current month; in June, Month is 6, so index 5 is selected.
        HandoverMonthComboBox.SelectedIndex = DateTime.Today.Month - 1;
        // Offers the current year and the thirty years after it, 31 entries in all; index 0
        // selects the current year.
        HandoverYearComboBox.ItemsSource = Enumerable.Range(DateTime.Today.Year, 31)
            .Select(year => new NumberOption(year, year.ToString()));
        HandoverYearComboBox.SelectedIndex = 0;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        int? floor = null;
        var parsedFloor = 0;
        // Because of the short-circuit, TryParse runs only when the floor is to change. Input such
        // as "-2" parses and is accepted, while an empty or non-numeric text blocks saving.
        if (ChangeFloorCheckBox.IsChecked == true && !int.TryParse(FloorTextBox.Text.Trim(), out parsedFloor))
        {
            MessageBox.Show(UiTranslator.Text("Bitte ein gültiges Stockwerk eingeben."), UiTranslator.Text("Eingabe prüfen"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            FloorTextBox.Focus();
            return;
        }
        if (ChangeFloorCheckBox.IsChecked == true)
        {
            floor = parsedFloor;
        }

        // Trimmed text is what gets stored; blank input is rejected only when the phase change is
        // checked.
        var projectPhase = ProjectPhaseTextBox.Text.Trim();
        if (ChangeProjectPhaseCheckBox.IsChecked == true && string.IsNullOrWhiteSpace(projectPhase))
        {
            MessageBox.Show(UiTranslator.Text("Bitte eine Bauphase eingeben."), UiTranslator.Text("Eingabe prüfen"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ProjectPhaseTextBox.Focus();
            return;
        }

        DateTime? handover = null;
        if (ChangeHandoverCheckBox.IsChecked == true)
        {
            var month = (NumberOption)HandoverMonthComboBox.SelectedItem;
            var year = (NumberOption)HandoverYearComboBox.SelectedItem;
            // Always the first day of the chosen month; month 3 with year Y gives 1 March of Y.
            handover = new DateTime(year.Value, month.Value, 1);
        }
        // Counts only checked field boxes and boolean selections other than "leave unchanged".
        // With none of them, the method returns before any query or write.
        var changesAnyField = ChangeStatusCheckBox.IsChecked == true
            || ChangeFloorCheckBox.IsChecked == true
            || ChangeProjectPhaseCheckBox.IsChecked == true
            || ChangeHandoverCheckBox.IsChecked == true
            || Selected(FurnishedComboBox).HasValue
            || Selected(SeaViewComboBox).HasValue
            || Selected(PoolViewComboBox).HasValue
            || Selected(SeaAccessComboBox).HasValue
            || Selected(PrivateBeachComboBox).HasValue
            || Selected(ElevatorComboBox).HasValue
            || Selected(WaterFilterComboBox).HasValue
            || Selected(SharedPoolComboBox).HasValue
            || Selected(TopFloorComboBox).HasValue;
        if (!changesAnyField)
        {
            MessageBox.Show(UiTranslator.Text("Bitte mindestens ein Feld zur Änderung auswählen."),
                UiTranslator.Text("Keine Änderungen"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The project is included so Log can read its owner company. Ids with no matching unit
        // produce no row and are skipped silently.
        var units = await _database.PropertyUnits
            .Include(unit => unit.RealEstateProject)
            .Where(unit => _unitIds.Contains(unit.Id))
            .ToListAsync();
        PropertyStatus? requestedStatus = ChangeStatusCheckBox.IsChecked == true
            ? ((StatusOption)StatusComboBox.SelectedItem).Value
            : null;
        // Queried only when a status change is requested. The set holds units that have a conflict
        // in Open or InReview state; Distinct removes units with several such conflicts.
        var protectedIds = requestedStatus is null
            ? new HashSet<Guid>()
            : (await _database.OwnershipConflicts.AsNoTracking()
                .Where(conflict => _unitIds.Contains(conflict.PropertyUnitId)
                    && (conflict.Status == OwnershipConflictStatus.Open
                        || conflict.Status == OwnershipConflictStatus.InReview))
                .Select(conflict => conflict.PropertyUnitId)
                .Distinct()
                .ToArrayAsync())
                .ToHashSet();
        var protectedStatusChanges = 0;
        var timestamp = DateTime.UtcNow;
        foreach (var unit in units)
        {
            if (requestedStatus is not null)
            {
                // The policy gets the requested status and whether this unit is protected. Any
                // result that differs from the request is counted for the closing message.
                var status = OwnershipConflictStatusPolicy.Protect(requestedStatus.Value, protectedIds.Contains(unit.Id));
                if (status != requestedStatus.Value) protectedStatusChanges++;
                // Logged before the assignment so the audit entry captures the old value; an entry
                // is written even when old and new are equal.
                Log(unit, "Status", unit.Status, status);
                unit.Status = status;
            }
            if (ChangeFloorCheckBox.IsChecked == true)
            {
                Log(unit, "Floor", unit.Floor, floor);
                unit.Floor = floor;
            }
            if (ChangeProjectPhaseCheckBox.IsChecked == true)
            {
                Log(unit, "ProjectPhase", unit.ProjectPhase, projectPhase);
                unit.ProjectPhase = projectPhase;
            }
            if (ChangeHandoverCheckBox.IsChecked == true)
            {
                Log(unit, "HandoverDate", unit.HandoverDate, handover);
                unit.HandoverDate = handover;
            }
            ApplyBoolean(unit, FurnishedComboBox, "IsFurnished", () => unit.IsFurnished, value => unit.IsFurnished = value);
            ApplyBoolean(unit, SeaViewComboBox, "HasSeaView", () => unit.HasSeaView, value => unit.HasSeaView = value);
            ApplyBoolean(unit, PoolViewComboBox, "HasPoolView", () => unit.HasPoolView, value => unit.HasPoolView = value);
            ApplyBoolean(unit, SeaAccessComboBox, "HasSeaAccess", () => unit.HasSeaAccess, value => unit.HasSeaAccess = value);
            ApplyBoolean(unit, PrivateBeachComboBox, "HasPrivateBeach", () => unit.HasPrivateBeach, value => unit.HasPrivateBeach = value);
            ApplyBoolean(unit, ElevatorComboBox, "HasElevator", () => unit.HasElevator, value => unit.HasElevator = value);
            ApplyBoolean(unit, WaterFilterComboBox, "HasWaterFilter", () => unit.HasWaterFilter, value => unit.HasWaterFilter = value);
            ApplyBoolean(unit, SharedPoolComboBox, "HasSharedPool", () => unit.HasSharedPool, value => unit.HasSharedPool = value);
            ApplyBoolean(unit, TopFloorComboBox, "IsTopFloor", () => unit.IsTopFloor, value => unit.IsTopFloor = value);
            // Every unit in the batch gets the same timestamp, taken once before the loop.
            unit.UpdatedAtUtc = timestamp;
        }
        // Unit changes are persisted only here. If it throws, DialogResult stays unset and the
        // dialog remains open.
        await _database.SaveChangesAsync();
        // Other edits to protected units are still saved; only their status is held back, as the
        // message states.
        if (protectedStatusChanges > 0)
            MessageBox.Show($"{protectedStatusChanges} Immobilie(n) bleiben wegen einer offenen Eigentumsprüfung gesperrt. Alle übrigen Änderungen wurden gespeichert.",
                "Eigentumsprüfung offen", MessageBoxButton.OK, MessageBoxImage.Information);
        // Closes the dialog and makes ShowDialog return true to the caller.
        DialogResult = true;
    }

    /// <summary>
    /// A null selection leaves the field untouched and writes no audit entry. Otherwise the old
    /// value is read through the getter before the setter overwrites it.
    /// </summary>
    private void ApplyBoolean(PropertyUnit unit, ComboBox comboBox, string fieldName,
        Func<bool> currentValue, Action<bool> setter)
    {
        var selected = Selected(comboBox);
        if (selected is null)
        {
            return;
        }
        var old = currentValue();
        Log(unit, fieldName, old, selected.Value);
        setter(selected.Value);
    }

    /// <summary>
    /// The audit owner is the project's owner company, falling back to the dialog's company when
    /// the unit has no project. Values are passed as strings, and a null value stays null.
    /// </summary>
    private void Log<T>(PropertyUnit unit, string fieldName, T oldValue, T newValue)
    {
        AuditLogWriter.AddChange(_database, unit.RealEstateProject?.OwnerCompanyId ?? _companyId,
            nameof(PropertyUnit), unit.Id, unit.UnitNumber, fieldName, oldValue?.ToString(), newValue?.ToString());
    }

    /// <summary>
    /// Returns null for the "leave unchanged" entry, for no selection, and for any item that is not
    /// a BooleanOption.
    /// </summary>
    private static bool? Selected(ComboBox comboBox)
        => (comboBox.SelectedItem as BooleanOption)?.Value;

    /// <summary>
    /// Any status without its own case, including values outside the named ones, gets the "Nicht
    /// verfügbar" text before translation.
    /// </summary>
    private static string StatusText(Syvania.Core.Enums.PropertyStatus status) => UiTranslator.Text(status switch
    {
        Syvania.Core.Enums.PropertyStatus.Available => "Verfügbar",
        Syvania.Core.Enums.PropertyStatus.Reserved => "Reserviert",
        Syvania.Core.Enums.PropertyStatus.Sold => "Verkauft",
        Syvania.Core.Enums.PropertyStatus.Blocked => "Gesperrt",
        _ => "Nicht verfügbar"
    });

    /// <summary>
    /// Value is what Save_Click reads back from the selected item; Label carries the translated
    /// text.
    /// </summary>
    private sealed record StatusOption(Syvania.Core.Enums.PropertyStatus Value, string Label);
    private sealed record BooleanOption(bool? Value, string Label);
    private sealed record NumberOption(int Value, string Label);
}
