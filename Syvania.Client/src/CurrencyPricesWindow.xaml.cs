/*
 * Lets a user edit fixed per-currency prices for one property unit within one company, then saves
 * them as a full replacement. On load, the stored prices for that unit and company fill a row
 * collection bound to the grid, and the add and remove buttons change only that collection. Saving
 * normalizes and validates the rows, deletes every stored price for the pair, and inserts one
 * price per row. The role only selects the explanatory text.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;
using EntityFrameworkQueryableExtensions = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions;

namespace Syvania.Client;

public partial class CurrencyPricesWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _unitId;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    /// <summary>
    /// The grid edits these objects in place, and nothing reaches the database until Save runs.
    /// </summary>
    private readonly ObservableCollection<CurrencyPriceRow> _rows = new();

    public CurrencyPricesWindow(ImmobilienDbContext database, Guid unitId, Guid companyId, UserRole role)
    {
        _database = database;
        _unitId = unitId;
        _companyId = companyId;
        _role = role;
        InitializeComponent();
        PricesGrid.ItemsSource = _rows;
        ExplanationText.Text = IsBroker
            ? "Diese festen Beträge ersetzen für Ihr Maklerbüro den automatisch berechneten Kundenpreis in der jeweiligen Währung."
            : "Diese festen Beträge sind offizielle Fremdwährungspreise des Bauträgers. Der EGP-Grundpreis bleibt unverändert.";
        Loaded += InitializeWindow;
    }

    /// <summary>
    /// Agents and brokerage administrators get the brokerage wording, and every other role gets the
    /// developer wording.
    /// </summary>
    private bool IsBroker => _role is UserRole.Agent or UserRole.BrokerageAdministrator;

    private async void InitializeWindow(object sender, RoutedEventArgs e)
    {
        var unit = await _database.PropertyUnits.FindAsync(_unitId);
        var related = (await EntityFrameworkQueryableExtensions.ToListAsync(_database.PropertyCurrencyPrices
                .Where(price => price.PropertyUnitId == _unitId && price.CompanyId == _companyId)))
            .OrderBy(price => price.CreatedAtUtc);
        // If the unit is missing, no rows load even when prices exist.
        if (unit is not null)
        {
            SubtitleText.Text = unit.UnitNumber;
            foreach (var price in related)
                _rows.Add(new CurrencyPriceRow { CurrencyCode = price.CurrencyCode, Amount = price.Amount });
        }
    }

    private void AddPrice_Click(object sender, RoutedEventArgs e)
    {
        // A new row starts at amount 0, which Save rejects until a positive amount is entered.
        var row = new CurrencyPriceRow { CurrencyCode = "EUR" };
        _rows.Add(row);
        PricesGrid.SelectedItem = row;
    }

    private void RemovePrice_Click(object sender, RoutedEventArgs e)
    {
        if (PricesGrid.SelectedItem is CurrencyPriceRow row)
            _rows.Remove(row);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The cell commit and then the row commit push a value still being typed into the row
        // object before validation reads it.
        PricesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        PricesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        foreach (var row in _rows)
            row.CurrencyCode = row.CurrencyCode.Trim().ToUpperInvariant();
        var hasInvalidRow = _rows.Any(row => row.CurrencyCode.Length != 3 || row.Amount <= 0);
        // Codes are normalized first, so " eur" and "EUR" count as duplicates.
        var hasDuplicateCurrency = _rows.GroupBy(row => row.CurrencyCode).Any(group => group.Count() > 1);
        if (hasInvalidRow || hasDuplicateCurrency)
        {
            MessageBox.Show("Bitte dreistellige Währungscodes, positive Preise und jede Währung nur einmal eingeben.",
                "Währungspreise prüfen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var existing = await EntityFrameworkQueryableExtensions.ToListAsync(_database.PropertyCurrencyPrices
            .Where(price => price.PropertyUnitId == _unitId && price.CompanyId == _companyId));
        // Deleting all stored rows and re-adding every grid row makes the grid the complete new
        // set.
        _database.PropertyCurrencyPrices.RemoveRange(existing);
        foreach (var row in _rows)
        {
            // decimal.Round rounds half to even, so 12.345 is stored as 12.34.
            _database.PropertyCurrencyPrices.Add(new Syvania.Core.Entities.PropertyCurrencyPrice
            {
                PropertyUnitId = _unitId,
                CompanyId = _companyId,
                CurrencyCode = row.CurrencyCode,
                Amount = decimal.Round(row.Amount, 2)
            });
        }

        await _database.SaveChangesAsync();
        DialogResult = true;
    }

    private sealed class CurrencyPriceRow
    {
        public string CurrencyCode { get; set; } = "EUR";
        public decimal Amount { get; set; }
    }
}
