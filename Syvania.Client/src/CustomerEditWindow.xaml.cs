/*
 * Creates or edits one company's customer profile in a WPF dialog. The constructor stores the
 * context, company and optional customer id, and fills the fixed option lists. On Loaded, the
 * window lists the company's non-cancelled projects and, when editing, copies the stored profile
 * into the controls while keeping a snapshot of it. Saving opens a fresh context and transaction
 * and rejects the save if the stored row no longer matches that snapshot. It then writes the
 * control values back, validates, saves, rechecks access, commits and sets DialogResult. Failures
 * reach the user as localized texts looked up by key.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class CustomerEditWindow : Window
{
private readonly ImmobilienDbContext _database;
private readonly Guid _companyId;
private readonly Guid? _customerId;
/// <summary>
/// Snapshot of the profile as it was when loaded, compared at save time to detect changes made
/// elsewhere; it stays null when creating a new customer.
/// </summary>
private CustomerData? _loadedData;
/// <summary>
/// Set while a save is running so a second click during the awaits is ignored.
/// </summary>
private bool _saving;

public CustomerEditWindow(ImmobilienDbContext database, Guid companyId, Guid? customerId = null)
{
_database = database;
_companyId = companyId;
_customerId = customerId;
InitializeComponent();
ConfigureOptions();
// Data loading waits for Loaded because it is asynchronous and fills controls that exist only
// after InitializeComponent.
Loaded += LoadData;
}

private void ConfigureOptions()
{
CurrencyComboBox.ItemsSource = new[] { "EUR", "EGP", "USD", "GBP", "CHF", "AED", "RUB", "SAR", "QAR" };
CurrencyComboBox.SelectedItem = "EUR";
ContractLanguageComboBox.ItemsSource = new[]
{
new LanguageOption("en", "English"),
new LanguageOption("de", "Deutsch"),
new LanguageOption("es", "Español"),
new LanguageOption("ru", "Русский"),
new LanguageOption("ar-EG", "العربية المصرية"),
new LanguageOption("ar", "العربية")
};
ContractLanguageComboBox.SelectedIndex = 0;

// The first entry carries a null type, meaning no preference, and saves back as null.
TypeComboBox.ItemsSource = new[] { new TypeOption(null, Localization.UiTranslator.Text("Alle Typen")) }
.Concat(Enum.GetValues<PropertyType>().Select(type => new TypeOption(type, TypeText(type))));
TypeComboBox.SelectedIndex = 0;

// The first entry is a non-numeric "any" label, followed by sixteen years starting at the current
// year Y (Y through Y+15); the label fails int.TryParse at save and so stores null.
HandoverYearComboBox.ItemsSource = new[] { Localization.UiTranslator.Text("Beliebig") }
.Concat(Enumerable.Range(DateTime.Today.Year, 16).Select(year => year.ToString()));
HandoverYearComboBox.SelectedIndex = 0;
}

private async void LoadData(object sender, RoutedEventArgs e)
{
// Cancelled projects are excluded, so a customer linked to one finds no match at the later
// selection and keeps its existing project id on save.
var projects = await _database.RealEstateProjects
.Where(project => project.OwnerCompanyId == _companyId && project.Status != ProjectStatus.Cancelled)
.OrderBy(project => project.Name)
.ToListAsync();
ProjectComboBox.ItemsSource = new[] { new ProjectOption(null, Localization.UiTranslator.Text("Kein Projekt")) }
.Concat(projects.Select(project => new ProjectOption(project.Id, project.Name)));
ProjectComboBox.SelectedIndex = 0;

if (_customerId.HasValue)
{
// SingleAsync throws when no row matches both the id and this company.
var customer = await _database.CustomerProfiles.SingleAsync(item => item.Id == _customerId.Value && item.CompanyId == _companyId);
_loadedData = CustomerData.From(customer);
HeadingText.Text = Localization.UiTranslator.Text("bearbeiten");
NameTextBox.Text = customer.FullName;
CurrencyComboBox.SelectedItem = customer.CurrencyCode;
EmailTextBox.Text = customer.Email ?? "";
PhoneTextBox.Text = customer.Phone ?? "";
CurrentAddressTextBox.Text = customer.CurrentAddress ?? "";
// An unknown or missing stored language code falls back to the first option, English.
ContractLanguageComboBox.SelectedItem = ((LanguageOption[])ContractLanguageComboBox.ItemsSource).FirstOrDefault(option => option.Code == customer.PreferredLanguageCode) ?? ((LanguageOption[])ContractLanguageComboBox.ItemsSource)[0];
LocationTextBox.Text = customer.PreferredLocation ?? "";
ProjectComboBox.SelectedItem = ((IEnumerable<ProjectOption>)ProjectComboBox.ItemsSource).FirstOrDefault(option => option.Id == customer.RealEstateProjectId);
TypeComboBox.SelectedItem = ((IEnumerable<TypeOption>)TypeComboBox.ItemsSource).FirstOrDefault(option => option.Value == customer.PropertyType);
BudgetTextBox.Text = Format(customer.MaximumBudget);
AreaTextBox.Text = Format(customer.MinimumAreaSquareMeters);
BedroomsTextBox.Text = customer.MinimumBedrooms?.ToString(CultureInfo.CurrentCulture) ?? "";
MinimumFloorTextBox.Text = customer.MinimumFloor?.ToString(CultureInfo.CurrentCulture) ?? "";
MaximumFloorTextBox.Text = customer.MaximumFloor?.ToString(CultureInfo.CurrentCulture) ?? "";
HandoverYearComboBox.SelectedItem = customer.LatestHandoverYear?.ToString(CultureInfo.CurrentCulture) ?? Localization.UiTranslator.Text("Beliebig");
DownPaymentTextBox.Text = Format(customer.MaximumDownPaymentPercent);
InstallmentTextBox.Text = customer.MinimumInstallmentMonths?.ToString(CultureInfo.CurrentCulture) ?? "";
SeaViewCheckBox.IsChecked = customer.RequiresSeaView;
SeaAccessCheckBox.IsChecked = customer.RequiresSeaAccess;
PrivateBeachCheckBox.IsChecked = customer.RequiresPrivateBeach;
PoolViewCheckBox.IsChecked = customer.RequiresPoolView;
ElevatorCheckBox.IsChecked = customer.RequiresElevator;
ExcludeTopFloorCheckBox.IsChecked = customer.ExcludesTopFloor;
WaterFilterCheckBox.IsChecked = customer.RequiresWaterFilter;
FurnishedCheckBox.IsChecked = customer.RequiresFurnished;
BalconyCheckBox.IsChecked = customer.RequiresBalcony;
TerraceCheckBox.IsChecked = customer.RequiresTerrace;
GardenCheckBox.IsChecked = customer.RequiresGarden;
PoolCheckBox.IsChecked = customer.RequiresPool;
MaximumFloorWithoutElevatorTextBox.Text = customer.MaximumFloorWithoutElevator?.ToString(CultureInfo.CurrentCulture) ?? "";
NotesTextBox.Text = customer.Notes ?? "";
}
}

private async void Save_Click(object sender, RoutedEventArgs e)
{
// Re-entry guard; the finally block clears it whether saving succeeded, failed or returned early.
if (_saving) return;
_saving = true;
try { await SaveCoreAsync(); }
catch (Exception exception)
{
// CustomerSyncException messages are text keys; any other exception is shown as the generic retry
// text.
MessageBox.Show(this, CustomerSyncText.Get(exception is CustomerSyncException sync ? sync.Message : "customer_sync_retry", MainWindow.CurrentLanguageCode));
}
finally { _saving = false; }
}

private async Task SaveCoreAsync()
{
// A missing name returns without throwing, so only this message appears and the dialog stays open.
if (string.IsNullOrWhiteSpace(NameTextBox.Text))
{
MessageBox.Show("Bitte den Namen des Kunden eingeben.");
return;
}
// Access is checked before any database work and again after SaveChangesAsync, just before the
// commit.
if (!Syvania.Client.Infrastructure.CustomerImportAccess.CanImport(_companyId, Syvania.Client.Security.AppSession.Role))
throw new CustomerSyncException("customer_sync_denied");

// A separate context on the same connection string reads the current row instead of the entity
// tracked by the window's context; disposing the transaction without a commit leaves the database
// unchanged.
var options = new DbContextOptionsBuilder<ImmobilienDbContext>().UseSqlite(_database.Database.GetConnectionString()).Options;
await using var database = new ImmobilienDbContext(options);
await using var transaction = await database.Database.BeginTransactionAsync();
var customer = _customerId.HasValue
? await database.CustomerProfiles.SingleAsync(item => item.Id == _customerId.Value && item.CompanyId == _companyId)
: new CustomerProfile { CompanyId = _companyId, CreatedAtUtc = DateTime.UtcNow };
// For edits, the load-time snapshot is compared with one built from the row read inside the
// transaction; a difference aborts before any field is overwritten.
if (!_customerId.HasValue)
database.CustomerProfiles.Add(customer);
else if (_loadedData != CustomerData.From(customer))
throw new CustomerSyncException("customer_sync_changed");

customer.FullName = NameTextBox.Text.Trim();
customer.Email = EmailTextBox.Text.Trim();
customer.Phone = PhoneTextBox.Text.Trim();
customer.CurrentAddress = CurrentAddressTextBox.Text.Trim();
customer.CurrencyCode = CurrencyComboBox.SelectedItem?.ToString() ?? "EUR";
customer.PreferredLanguageCode = (ContractLanguageComboBox.SelectedItem as LanguageOption)?.Code ?? "en";
customer.PreferredLocation = LocationTextBox.Text.Trim();
// When no project option is selected, the current link is kept; the "no project" option carries a
// null id and clears it.
customer.RealEstateProjectId = ProjectComboBox.SelectedItem is ProjectOption project ? project.Id : customer.RealEstateProjectId;
customer.PropertyType = (TypeComboBox.SelectedItem as TypeOption)?.Value;
var budget = ParseDecimal(BudgetTextBox.Text);
// Only the budget is rounded, to two places with banker's rounding: 1234.567 becomes 1234.57 and
// 1234.565 becomes 1234.56.
customer.MaximumBudget = budget is null ? null : decimal.Round(budget.Value, 2);
customer.MinimumAreaSquareMeters = ParseDecimal(AreaTextBox.Text);
customer.MinimumBedrooms = ParseInt(BedroomsTextBox.Text);
customer.MinimumFloor = ParseInt(MinimumFloorTextBox.Text);
customer.MaximumFloor = ParseInt(MaximumFloorTextBox.Text);
customer.MaximumFloorWithoutElevator = ParseInt(MaximumFloorWithoutElevatorTextBox.Text);
// Succeeds only for a numeric year entry; the "any" label yields null.
customer.LatestHandoverYear = int.TryParse(HandoverYearComboBox.SelectedItem?.ToString(), out var year) ? year : null;
customer.MaximumDownPaymentPercent = ParseDecimal(DownPaymentTextBox.Text);
customer.MinimumInstallmentMonths = ParseInt(InstallmentTextBox.Text);
customer.RequiresSeaView = SeaViewCheckBox.IsChecked == true;
customer.RequiresSeaAccess = SeaAccessCheckBox.IsChecked == true;
customer.RequiresPrivateBeach = PrivateBeachCheckBox.IsChecked == true;
customer.RequiresPoolView = PoolViewCheckBox.IsChecked == true;
customer.RequiresElevator = ElevatorCheckBox.IsChecked == true;
customer.ExcludesTopFloor = ExcludeTopFloorCheckBox.IsChecked == true;
customer.RequiresWaterFilter = WaterFilterCheckBox.IsChecked == true;
customer.RequiresFurnished = FurnishedCheckBox.IsChecked == true;
customer.RequiresBalcony = BalconyCheckBox.IsChecked == true;
customer.RequiresTerrace = TerraceCheckBox.IsChecked == true;
customer.RequiresGarden = GardenCheckBox.IsChecked == true;
customer.RequiresPool = PoolCheckBox.IsChecked == true;
customer.Notes = NotesTextBox.Text.Trim();
customer.UpdatedAtUtc = DateTime.UtcNow;
// Validation runs on the updated values before SaveChangesAsync; throwing here disposes the
// transaction uncommitted.
if (!CustomerData.From(customer).IsValid()) throw new CustomerSyncException("customer_sync_invalid");
await database.SaveChangesAsync();
// If access was lost during the save, the exception skips the commit, so the written changes are
// rolled back.
if (!Syvania.Client.Infrastructure.CustomerImportAccess.CanImport(_companyId, Syvania.Client.Security.AppSession.Role))
throw new CustomerSyncException("customer_sync_denied");
await transaction.CommitAsync();
// Setting DialogResult closes a window shown with ShowDialog and reports success to the caller.
DialogResult = true;
}

/// <summary>
/// Selecting all text on focus lets typing replace the whole value.
/// </summary>
private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
{
(sender as TextBox)?.SelectAll();
}

/// <summary>
/// Uses the current culture with NumberStyles.Number, so group separators are accepted: with German
/// settings "1.250,5" parses as 1250.5. Empty or unparsable text gives null, which clears the
/// stored value.
/// </summary>
private static decimal? ParseDecimal(string text)
=> decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) ? value : null;

/// <summary>
/// Default integer parsing accepts no group separators, so "1,000" gives null.
/// </summary>
private static int? ParseInt(string text)
=> int.TryParse(text, out var value) ? value : null;

private static string Format(decimal? value) => value?.ToString(CultureInfo.CurrentCulture) ?? "";

private static string FormatWhole(decimal? value) => value?.ToString("0", CultureInfo.CurrentCulture) ?? "";

/// <summary>
/// Values without a listed label pass their enum name to the translator.
/// </summary>
private static string TypeText(PropertyType type) => Localization.UiTranslator.Text(type switch
{
PropertyType.Apartment => "Wohnung",
PropertyType.Townhouse => "Reihenhaus",
PropertyType.CommercialUnit => "Gewerbe",
PropertyType.Land => "Grundstück",
_ => type.ToString()
});

/// <summary>
/// Records give value equality, so options with the same id and name compare equal.
/// </summary>
private sealed record ProjectOption(Guid? Id, string Name);

private sealed record TypeOption(PropertyType? Value, string Label);

private sealed record LanguageOption(string Code, string Label);
}
