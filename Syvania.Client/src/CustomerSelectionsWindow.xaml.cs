/*
 * Shows the property units one customer has marked, and lets the user remove a mark or open a unit
 * or the customer preview. When the window loads, LoadSelectionsAsync reads the customer's
 * selections with their unit and project. It sorts them by project name, then unit number, and
 * maps each to a flat display row. Double-clicking opens the selected unit in a modal editor.
 * Removing a mark deletes it through the shared context, saves, then reloads the grid. All dialogs
 * get the same context and company id this window received.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class CustomerSelectionsWindow : Window {
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly CustomerProfile _customer;

    public CustomerSelectionsWindow(ImmobilienDbContext database, Guid companyId, CustomerProfile customer) {
        _database = database;
        _companyId = companyId;
        _customer = customer;
        InitializeComponent();
        SubtitleText.Text = customer.FullName;
        // Loading is deferred to the Loaded event, so until it finishes the subtitle shows only
        // the customer's name without the count.
        Loaded += async (_, _) => await LoadSelectionsAsync();
    }

    private async Task LoadSelectionsAsync() {
        // Rows are read untracked, so removal later fetches its own tracked entity by id rather
        // than reusing a grid row.
        var selections = await _database.CustomerPropertySelections
            .AsNoTracking()
            .Include(selection => selection.PropertyUnit)
                .ThenInclude(unit => unit.RealEstateProject)
            .Where(selection => selection.CustomerProfileId == _customer.Id)
            .OrderBy(selection => selection.PropertyUnit.RealEstateProject.Name)
            .ThenBy(selection => selection.PropertyUnit.UnitNumber)
            .ToListAsync();
        SelectionsGrid.ItemsSource = selections.Select(selection => {
            var unit = selection.PropertyUnit;
            // Project name and city fall back to empty text when no project is attached. The price
            // gets group separators and no decimals, e.g. 2500000 shows as "2,500,000 EGP" under
            // an English culture.
            return new SelectionItem(selection.Id, unit.Id, unit.RealEstateProject?.Name ?? "", unit.UnitNumber, unit.RealEstateProject?.City ?? "", TypeText(unit.PropertyType), Syvania.Core.Services.PropertyAreaText.Summary(unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, MainWindow.CurrentLanguageCode), $"{unit.Price:N0} EGP");
        }).ToList();
        SubtitleText.Text = $"{_customer.FullName} · {selections.Count} vorgemerkt";
    }

    private void SelectionsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        if (SelectionsGrid.SelectedItem is not SelectionItem item) return;
        var window = new PropertyEditWindow(_database, _companyId, item.PropertyUnitId, true) {
            Owner = this
        };
        // The grid is not reloaded after the editor closes.
        window.ShowDialog();
    }

    private async void RemoveSelection_Click(object sender, RoutedEventArgs e) {
        if (SelectionsGrid.SelectedItem is not SelectionItem item) {
            MessageBox.Show("Bitte zuerst eine Immobilie auswählen.");
            return;
        }

        // If the selection no longer exists, nothing is removed and the grid is not refreshed.
        var selection = await _database.CustomerPropertySelections.SingleOrDefaultAsync(value => value.Id == item.SelectionId);
        if (selection == null) return;
        _database.CustomerPropertySelections.Remove(selection);
        await _database.SaveChangesAsync();
        await LoadSelectionsAsync();
    }

    private void OpenCustomerPreview_Click(object sender, RoutedEventArgs e) {
        var window = new CustomerPreviewWindow(_database, _companyId, _customer) {
            Owner = this
        };
        window.ShowDialog();
    }

    /// <summary>
    /// German labels go through the translator, and any unlisted type falls back to its enum name.
    /// </summary>
    private static string TypeText(Syvania.Core.Enums.PropertyType type) => Syvania.Client.Localization.UiTranslator.Text(type switch {
        Syvania.Core.Enums.PropertyType.Apartment => "Wohnung",
        Syvania.Core.Enums.PropertyType.Townhouse => "Reihenhaus",
        Syvania.Core.Enums.PropertyType.CommercialUnit => "Gewerbe",
        Syvania.Core.Enums.PropertyType.Land => "Grundstück",
        _ => type.ToString()
    });

    /// <summary>
    /// Flat display row whose ids let the actions reach the selection and the unit.
    /// </summary>
    private sealed record SelectionItem(Guid SelectionId, Guid PropertyUnitId, string ProjectName, string UnitNumber, string City, string TypeText, string AreaText, string PriceText);
}
