/*
 * Shows a WPF dialog for editing the media assignments (category, phase, building, property type,
 * unit) of one or more selected project files. The constructor seeds the text fields and
 * checkboxes. Window_Loaded fills the three combo boxes from the enums and from the project's
 * property units, selecting the initial values. After Save_Click sets DialogResult to true, the
 * caller reads the Change* flags to decide which Selected* values to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ProjectMediaAssignmentWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _projectId;
    private readonly ProjectMediaCategory? _initialCategory;
    private readonly PropertyType? _initialPropertyType;
    private readonly Guid? _initialUnitId;

    public ProjectMediaAssignmentWindow(
        ImmobilienDbContext database,
        Guid projectId,
        int selectedCount,
        ProjectMediaCategory? initialCategory,
        string initialPhase,
        string initialBuilding,
        PropertyType? initialPropertyType,
        Guid? initialUnitId)
    {
        _database = database;
        _projectId = projectId;
        _initialCategory = initialCategory;
        _initialPropertyType = initialPropertyType;
        _initialUnitId = initialUnitId;
        InitializeComponent();
        // N0 formats the count with the current culture's group separators, so 1200 can appear as
        // "1.200" in German.
        SubtitleText.Text = selectedCount == 1 ? "Eine Datei bearbeiten" : $"{selectedCount:N0} Dateien gemeinsam bearbeiten";
        PhaseTextBox.Text = initialPhase;
        BuildingTextBox.Text = initialBuilding;
        // A single file starts with every field checked. For a group, nothing is checked, so only
        // fields the user opts into overwrite the files' differing values.
        var single = selectedCount == 1;
        ChangeCategoryCheckBox.IsChecked = single;
        ChangePhaseCheckBox.IsChecked = single;
        ChangeBuildingCheckBox.IsChecked = single;
        ChangePropertyTypeCheckBox.IsChecked = single;
        ChangeUnitCheckBox.IsChecked = single;
        // The combo boxes are filled only on Loaded, so the initial category, type and unit are
        // kept in fields until then.
        Loaded += Window_Loaded;
        // Syncs the controls' enabled state with the checkbox values set just above.
        UpdateEnabledState();
    }

    public bool ChangeCategory => ChangeCategoryCheckBox.IsChecked == true;
    public bool ChangePhase => ChangePhaseCheckBox.IsChecked == true;
    public bool ChangeBuilding => ChangeBuildingCheckBox.IsChecked == true;
    public bool ChangePropertyType => ChangePropertyTypeCheckBox.IsChecked == true;
    public bool ChangeUnit => ChangeUnitCheckBox.IsChecked == true;
    /// <summary>
    /// Falls back to Document while nothing is selected, including before Window_Loaded has filled
    /// the list.
    /// </summary>
    public ProjectMediaCategory SelectedCategory => (CategoryComboBox.SelectedItem as CategoryOption)?.Value ?? ProjectMediaCategory.Document;
    /// <summary>
    /// Whitespace-only input becomes an empty string; the caller decides what an empty phase means.
    /// </summary>
    public string SelectedPhase => PhaseTextBox.Text.Trim();
    public string SelectedBuilding => BuildingTextBox.Text.Trim();
    /// <summary>
    /// Returns null both for the "Keine Typzuordnung" entry and when nothing is selected.
    /// </summary>
    public PropertyType? SelectedPropertyType => (PropertyTypeComboBox.SelectedItem as PropertyTypeOption)?.Value;
    public Guid? SelectedPropertyUnitId => (UnitComboBox.SelectedItem as UnitOption)?.Id;

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        CategoryComboBox.ItemsSource = Enum.GetValues<ProjectMediaCategory>()
            .Select(value => new CategoryOption(value, ProjectMediaLibraryWindow.CategoryText(value)))
            .ToList();
        // A null _initialCategory matches no option, so the first enum value is selected.
        CategoryComboBox.SelectedItem = CategoryComboBox.Items.Cast<CategoryOption>().FirstOrDefault(option => option.Value == _initialCategory) ?? CategoryComboBox.Items[0];
        PropertyTypeComboBox.ItemsSource = new[] { new PropertyTypeOption(null, "Keine Typzuordnung") }
            .Concat(Enum.GetValues<PropertyType>().Select(value => new PropertyTypeOption(value, ProjectMediaLibraryWindow.PropertyTypeText(value))))
            .ToList();
        // A null _initialPropertyType matches the leading null entry, because null == null holds
        // for nullable enums; an unmatched value also falls back to index 0.
        PropertyTypeComboBox.SelectedItem = PropertyTypeComboBox.Items.Cast<PropertyTypeOption>().FirstOrDefault(option => option.Value == _initialPropertyType) ?? PropertyTypeComboBox.Items[0];
        // The leading null entry lets the user clear a unit assignment.
        var unitOptions = new List<UnitOption> { new(null, "Keine Unit-Zuordnung") };
        // AsNoTracking fits because the units are only read for display. The label becomes "number
        // · building" when the building is non-blank, otherwise just the unit number.
        var units = await _database.PropertyUnits.AsNoTracking()
            .Where(unit => unit.RealEstateProjectId == _projectId)
            .OrderBy(unit => unit.UnitNumber)
            .Select(unit => new UnitOption(unit.Id, string.IsNullOrWhiteSpace(unit.Building)
                ? unit.UnitNumber
                : string.Format("{0} · {1}", unit.UnitNumber, unit.Building)))
            .ToListAsync();
        unitOptions.AddRange(units);
        UnitComboBox.ItemsSource = unitOptions;
        // The same null matching as for the property type applies, so no initial unit selects
        // "Keine Unit-Zuordnung".
        UnitComboBox.SelectedItem = unitOptions.FirstOrDefault(option => option.Id == _initialUnitId) ?? unitOptions[0];
    }

    private void ChangeOption_Checked(object sender, RoutedEventArgs e) => UpdateEnabledState();

    private void UpdateEnabledState()
    {
        // Checkbox events can fire before the controls exist; this guard skips the update until
        // initialization ends.
        if (!IsInitialized)
        {
            return;
        }
        CategoryComboBox.IsEnabled = ChangeCategory;
        PhaseTextBox.IsEnabled = ChangePhase;
        BuildingTextBox.IsEnabled = ChangeBuilding;
        PropertyTypeComboBox.IsEnabled = ChangePropertyType;
        UnitComboBox.IsEnabled = ChangeUnit;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // With no field checked there is nothing to apply, so the dialog stays open.
        if (!ChangeCategory && !ChangePhase && !ChangeBuilding && !ChangePropertyType && !ChangeUnit)
        {
            MessageBox.Show("Bitte mindestens eine zu ändernde Zuordnung aktivieren.");
            return;
        }
        // Setting DialogResult closes the modal dialog, and ShowDialog returns true.
        DialogResult = true;
    }

    /// <summary>
    /// These records pair each value with its display label for the combo boxes.
    /// </summary>
    private sealed record CategoryOption(ProjectMediaCategory Value, string Label);
    private sealed record PropertyTypeOption(PropertyType? Value, string Label);
    private sealed record UnitOption(Guid? Id, string Label);
}
