/*
 * Shows one company's active customer profiles in a searchable grid, and opens dialogs for import,
 * server synchronization, editing, property search, documents, protections and CRM work on them.
 * The constructor localizes the labels and enables or hides buttons based on the role, the company
 * and which optional dependencies were supplied. The Loaded event triggers the first load.
 * LoadCustomersAsync caches the profiles in _crmCustomers, and ApplyCrmSearch filters that cache
 * in memory into grid rows. Dialogs that can change data are followed by a reload, and most
 * per-customer actions require a selected row first.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Crm;
using Syvania.Core.Enums;
using Syvania.Core.Entities;
using Syvania.Core.Services;
using Syvania.Data.Import;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class CustomersWindow : Window
{
    /// <summary>
    /// Shared context used for the grid load and handed to the per-customer dialogs. Import and
    /// synchronization instead build their own contexts from its connection string.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;

    /// <summary>
    /// Set while the import dialog is being prepared or shown, so a second click during the awaits
    /// returns early instead of opening another dialog.
    /// </summary>
    private bool _customerImportOpening;
    private readonly Infrastructure.SyvaniaServerClient? _serverClient;
    private readonly Action<Window>? _openTasks;
    private readonly Action<Window>? _openReservations;

    /// <summary>
    /// Result of the last successful load. Typing in the search box filters this list without
    /// querying the database, and a failed load resets it to empty.
    /// </summary>
    private List<CustomerProfile> _crmCustomers = [];
    /// <summary>
    /// Guards against overlapping loads. A load requested while one is running is dropped, not
    /// queued.
    /// </summary>
    private bool _crmLoading;
    /// <summary>
    /// While true, ApplyCrmSearch does nothing, so the error text from the failed load stays
    /// visible until a later load succeeds.
    /// </summary>
    private bool _crmLoadFailed;

    public CustomersWindow(
        ImmobilienDbContext database,
        Guid companyId,
        UserRole role,
        Infrastructure.SyvaniaServerClient? serverClient = null,
        Action<Window>? openTasks = null,
        Action<Window>? openReservations = null)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _serverClient = serverClient;
        _openTasks = openTasks;
        _openReservations = openReservations;

        InitializeComponent();
        var language = MainWindow.CurrentLanguageCode;
        // Only the exact codes "ar" and "ar-EG" switch the whole window to right-to-left layout.
        FlowDirection = language is "ar" or "ar-EG"
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

        CrmSubtitleText.Text = CrmWorkspaceText.Get("subtitle", language);
        CrmDataScopeText.Text = CrmWorkspaceText.Get("local", language);
        CrmSearchLabel.Content = CrmWorkspaceText.Get("search", language);
        CrmSearchTextBox.ToolTip = CrmWorkspaceText.Get("searchHint", language);
        CrmHintText.Text = CrmWorkspaceText.Get("hint", language);
        CrmNewCustomerButton.Content = CrmWorkspaceText.Get("new", language);
        CrmTasksButton.Content = CrmWorkspaceText.Get("tasks", language);
        CrmReservationsButton.Content = CrmWorkspaceText.Get("reservations", language);
        CrmRefreshButton.Content = CrmWorkspaceText.Get("refresh", language);
        CrmHelpButton.Content = CrmWorkspaceText.Get("help", language);
        CrmOverviewButton.Content = CrmWorkText.Get("overview", language);
        CrmCareButton.Content = CrmWorkText.Get("entry", language);
        // The CRM overview and care buttons need both a server client and import access. The
        // synchronization button below uses the same condition.
        var canUseCrmWork = serverClient is not null
            && Infrastructure.CustomerImportAccess.CanImport(companyId, role);
        CrmOverviewButton.IsEnabled = canUseCrmWork;
        CrmCareButton.IsEnabled = canUseCrmWork;
        // Tasks and reservations are hidden entirely, not just disabled, when the caller passed no
        // callback to open them.
        CrmTasksButton.Visibility = openTasks is null ? Visibility.Collapsed : Visibility.Visible;
        CrmReservationsButton.Visibility = openReservations is null ? Visibility.Collapsed : Visibility.Visible;
        CustomerSyncButton.Content = CustomerSyncText.Get("title", MainWindow.CurrentLanguageCode);
        CustomerSyncButton.IsEnabled = serverClient is not null
            && Infrastructure.CustomerImportAccess.CanImport(companyId, role);
        ImportCustomersButton.Content = CustomerImportText.Get("title", MainWindow.CurrentLanguageCode);
        // Local file import needs only the access check, not a server client. The "denied" tooltip
        // is set whether or not the button is enabled.
        ImportCustomersButton.IsEnabled = Infrastructure.CustomerImportAccess.CanImport(_companyId, _role);
        ImportCustomersButton.ToolTip = CustomerImportText.Get("denied", MainWindow.CurrentLanguageCode);
        // Loading is deferred to Loaded so the first query runs after the window's controls exist.
        Loaded += InitializeWindow;
    }

    private async void ImportCustomers_Click(object sender, RoutedEventArgs e)
    {
        if (_customerImportOpening)
        {
            return;
        }

        // Access is checked again at click time, because the enabled state was only computed once
        // in the constructor.
        if (!Infrastructure.CustomerImportAccess.CanImport(_companyId, _role))
        {
            MessageBox.Show(this, CustomerImportText.Get("denied", MainWindow.CurrentLanguageCode));
            return;
        }

        _customerImportOpening = true;
        try
        {
            // A separate context on the same SQLite connection string is given to the import
            // service. It is disposed when this method exits, which is after the dialog closes and
            // any reload finishes.
            var options = new DbContextOptionsBuilder<ImmobilienDbContext>()
                .UseSqlite(_database.Database.GetConnectionString())
                .Options;
            await using var importDatabase = new ImmobilienDbContext(options);
            // SingleAsync throws if the company row is missing. The catch below turns that into
            // the "customerLoadError" message without opening the dialog.
            var companyName = await importDatabase.Companies
                .AsNoTracking()
                .Where(c => c.Id == _companyId)
                .Select(c => c.Name)
                .SingleAsync();
            var importWindow = new CustomerImportWindow(
                new CustomerImportService(
                    importDatabase,
                    _companyId,
                    _role,
                    () => Infrastructure.CustomerImportAccess.CanImport(_companyId, _role)),
                MainWindow.CurrentLanguageCode,
                companyName)
            {
                Owner = this,
            };
            importWindow.ShowDialog();
            // ShowDialog blocks until the dialog closes. The grid is reloaded only if at least one
            // customer was imported.
            if (importWindow.ImportedCount > 0)
            {
                await LoadCustomersAsync();
            }
        }
        catch (Exception)
        {
            MessageBox.Show(this, CustomerImportText.Get("customerLoadError", MainWindow.CurrentLanguageCode));
        }
        finally
        {
            // Reset in finally so that an exception does not leave the import button permanently
            // ignored.
            _customerImportOpening = false;
        }
    }

    private async void CustomerSync_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently, with no message, when there is no server or no permission.
        if (_serverClient is null || !Infrastructure.CustomerImportAccess.CanImport(_companyId, _role))
        {
            return;
        }

        var options = new DbContextOptionsBuilder<ImmobilienDbContext>()
            .UseSqlite(_database.Database.GetConnectionString())
            .Options;
        // The service gets a factory instead of a context, so it can create new contexts on the
        // shared connection string as needed.
        var service = new Data.Synchronization.CustomerSynchronizationService(
            () => new ImmobilienDbContext(options),
            _serverClient,
            _companyId,
            () => Infrastructure.CustomerImportAccess.CanImport(_companyId, _role));
        new CustomerSynchronizationWindow(
            service,
            MainWindow.CurrentLanguageCode)
        {
            Owner = this,
        }.ShowDialog();
        // Reloads after every synchronization dialog, whatever its outcome.
        await LoadCustomersAsync();
    }

    private async void InitializeWindow(object? sender, RoutedEventArgs e)
    {
        await LoadCustomersAsync();
    }

    private async Task LoadCustomersAsync()
    {
        if (_crmLoading)
        {
            return;
        }

        _crmLoading = true;
        // Refresh stays disabled for the duration of the load and is re-enabled in finally, even
        // on failure.
        CrmRefreshButton.IsEnabled = false;

        try
        {
            // SingleOrDefaultAsync lets a missing company show "—" in the header and title instead
            // of failing the load.
            var companyName = await _database.Companies
                .AsNoTracking()
                .Where(company => company.Id == _companyId)
                .Select(company => company.Name)
                .SingleOrDefaultAsync();
            CrmCompanyText.Text = CrmWorkspaceText.Get("company", MainWindow.CurrentLanguageCode) + ": " + (companyName ?? "—");
            Title = "CRM · " + (companyName ?? "—");

            // Only active profiles of this company are loaded, sorted by FullName, and that order
            // carries through to the grid.
            _crmCustomers = await _database.CustomerProfiles
                .AsNoTracking()
                .Where(customer => customer.CompanyId == _companyId && customer.IsActive)
                .OrderBy(customer => customer.FullName)
                .ToListAsync();
            // Cleared before ApplyCrmSearch, which would otherwise return early after a previous
            // failure.
            _crmLoadFailed = false;
            ApplyCrmSearch();
        }
        catch (Exception)
        {
            // On failure the grid is unbound, and the same error text is shown as both summary and
            // hint.
            _crmCustomers = [];
            _crmLoadFailed = true;
            CustomersGrid.ItemsSource = null;
            SummaryText.Text = CrmWorkspaceText.Get("error", MainWindow.CurrentLanguageCode);
            CrmHintText.Text = SummaryText.Text;
        }
        finally
        {
            _crmLoading = false;
            CrmRefreshButton.IsEnabled = true;
        }
    }

    private void ApplyCrmSearch()
    {
        // The null check covers a TextChanged call that arrives before InitializeComponent has
        // assigned the grid.
        if (CustomersGrid is null || _crmLoadFailed)
        {
            return;
        }

        // Replacing ItemsSource drops the selection, so the selected Id is remembered here and
        // restored at the end.
        var selected = (CustomersGrid.SelectedItem as CustomerListItem)?.Id;
        var visibleCustomers = _crmCustomers
            .Where(customer => CrmCustomerSearch.Matches(customer, CrmSearchTextBox.Text))
            .ToList();
        // A null PropertyType shows the translated "all types" text, and a null budget shows
        // "open". A budget of 250000 with currency code EUR renders as "250,000 EUR" under an
        // English culture.
        CustomersGrid.ItemsSource = visibleCustomers
            .Select(customer => new CustomerListItem(
                customer.Id,
                customer.FullName,
                ContactText(customer),
                customer.PreferredLocation,
                customer.PropertyType is null ? Localization.UiTranslator.Text("Alle Typen") : TypeText(customer.PropertyType.Value),
                customer.MaximumBudget is null ? Localization.UiTranslator.Text("Offen") : $"{customer.MaximumBudget:N0} {customer.CurrencyCode}",
                CriteriaText(customer)))
            .ToList();
        // The localized format string receives the visible count then the total. For example, a
        // filter matching 3 of 40 loaded customers passes 3 and 40.
        SummaryText.Text = string.Format(
            CrmWorkspaceText.Get("summary", MainWindow.CurrentLanguageCode),
            visibleCustomers.Count,
            _crmCustomers.Count);
        // Uses "empty" when nothing was loaded, "noResults" when the filter hides every loaded
        // customer, and the normal hint otherwise.
        CrmHintText.Text = CrmWorkspaceText.Get(
            _crmCustomers.Count == 0 ? "empty" : visibleCustomers.Count == 0 ? "noResults" : "hint",
            MainWindow.CurrentLanguageCode);
        if (selected is not null)
        {
            // If the previously selected customer is filtered out, FirstOrDefault yields null and
            // the selection is cleared.
            CustomersGrid.SelectedItem = CustomersGrid.Items.Cast<CustomerListItem>()
                .FirstOrDefault(c => c.Id == selected.Value);
        }
    }

    private void CrmSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyCrmSearch();

    /// <summary>
    /// Passing null opens CRM work without a specific customer, while the care button passes the
    /// selected customer's Id.
    /// </summary>
    private void CrmOverview_Click(object sender, RoutedEventArgs e) => OpenCrmWork(null);

    private void CrmCare_Click(object sender, RoutedEventArgs e)
    {
        if (CustomersGrid.SelectedItem is not CustomerListItem item)
        {
            MessageBox.Show(this, CrmWorkText.Get("select", MainWindow.CurrentLanguageCode));
            return;
        }

        OpenCrmWork(item.Id);
    }

    private void OpenCrmWork(Guid? customerId)
    {
        // Repeats the constructor's enablement condition and returns silently if it no longer
        // holds.
        if (_serverClient is null || !Infrastructure.CustomerImportAccess.CanImport(_companyId, _role))
        {
            return;
        }

        // The dialog receives the current session's user Id together with the role and the
        // optional customer.
        new CrmWorkWindow(_serverClient, _role, Client.Security.AppSession.UserId, customerId)
        {
            Owner = this,
        }.ShowDialog();
    }

    private async void CrmRefresh_Click(object sender, RoutedEventArgs e) => await LoadCustomersAsync();

    private void CrmHelp_Click(object sender, RoutedEventArgs e) => HelpCenterWindow.ShowFor(this, "crm", false);

    private void CrmTasks_Click(object sender, RoutedEventArgs e) => _openTasks?.Invoke(this);

    private void CrmReservations_Click(object sender, RoutedEventArgs e) => _openReservations?.Invoke(this);

    private async void NewCustomer_Click(object sender, RoutedEventArgs e)
    {
        // A null Id opens the editor for a new customer. The list reloads only when the dialog
        // returns true.
        var window = new CustomerEditWindow(_database, _companyId, null) { Owner = this };
        if (window.ShowDialog() == true)
        {
            await LoadCustomersAsync();
        }
    }

    private async void EditCustomer_Click(object sender, RoutedEventArgs e)
    {
        await EditSelectedAsync();
    }

    private async void CustomersGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        await EditSelectedAsync();
    }

    /// <summary>
    /// Shared by the Edit button and a double-click on the grid, so both have the same selection
    /// check and reload rule.
    /// </summary>
    private async Task EditSelectedAsync()
    {
        if (CustomersGrid.SelectedItem is not CustomerListItem selected)
        {
            MessageBox.Show("Bitte zuerst eine Kundenanfrage auswählen.");
            return;
        }

        var window = new CustomerEditWindow(_database, _companyId, selected.Id) { Owner = this };
        if (window.ShowDialog() == true)
        {
            await LoadCustomersAsync();
        }
    }

    private async void SearchForCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (CustomersGrid.SelectedItem is not CustomerListItem selected)
        {
            MessageBox.Show("Bitte zuerst eine Kundenanfrage auswählen.");
            return;
        }

        // The profile is re-read by Id rather than rebuilt from the row. If it no longer exists,
        // the handler returns without a message.
        var profile = await _database.CustomerProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.Id == selected.Id);
        if (profile is null)
        {
            return;
        }

        new PropertySearchWindow(_database, _companyId, _role, profile) { Owner = this }.ShowDialog();
    }

    private async void OpenSelections_Click(object sender, RoutedEventArgs e)
    {
        if (CustomersGrid.SelectedItem is not CustomerListItem selected)
        {
            MessageBox.Show("Bitte zuerst eine Kundenanfrage auswählen.");
            return;
        }

        var profile = await _database.CustomerProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.Id == selected.Id);
        if (profile is null)
        {
            return;
        }

        new CustomerSelectionsWindow(_database, _companyId, profile) { Owner = this }.ShowDialog();
    }

    private async void OpenCustomerPreview_Click(object sender, RoutedEventArgs e)
    {
        if (CustomersGrid.SelectedItem is not CustomerListItem selected)
        {
            MessageBox.Show(Localization.UiTranslator.Text("Bitte zuerst eine Kundenanfrage auswählen."));
            return;
        }

        // Unlike the search and selections handlers, this lookup also requires the profile to
        // belong to the current company.
        var profile = await _database.CustomerProfiles.AsNoTracking()
            .SingleOrDefaultAsync(p => p.Id == selected.Id && p.CompanyId == _companyId);
        if (profile is null)
        {
            return;
        }

        new CustomerPreviewWindow(_database, _companyId, profile) { Owner = this }.ShowDialog();
    }

    private void OpenDocuments_Click(object sender, RoutedEventArgs e)
    {
        if (CustomersGrid.SelectedItem is not CustomerListItem selected)
        {
            MessageBox.Show(Localization.UiTranslator.Text("Bitte zuerst eine Kundenanfrage auswählen."));
            return;
        }

        // The files window gets a read-only flag that is true only for the ReadOnly role.
        new CustomerFilesWindow(_database, _companyId, selected.Id, _role == UserRole.ReadOnly) { Owner = this }.ShowDialog();
    }

    private void OpenCustomerProtection_Click(object sender, RoutedEventArgs e)
    {
        if (CustomersGrid.SelectedItem is not CustomerListItem selected)
        {
            MessageBox.Show(Localization.UiTranslator.Text("Bitte zuerst eine Kundenanfrage auswählen."));
            return;
        }

        new CustomerProtectionsWindow(_database, _companyId, _role, selected.Id) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Joins phone and email with " · ", skipping blank values. When both are blank the result is
    /// an empty string.
    /// </summary>
    private static string ContactText(CustomerProfile customer)
    {
        return string.Join(" · ", new[] { customer.Phone, customer.Email }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Builds the criteria summary in a fixed order, one entry per set filter. Each floor bound
    /// that is missing prints as "offen", so MinimumFloor 2 with no maximum gives "Stockwerk
    /// 2–offen". Area uses format 0.##, so 85.50 prints as 85.5. With no criteria set, a fixed
    /// fallback text is returned.
    /// </summary>
    internal static string CriteriaText(CustomerProfile customer)
    {
        var items = new List<string>();
        if (customer.MinimumBedrooms is not null)
        {
            items.Add($"ab {customer.MinimumBedrooms} SZ");
        }

        if (customer.MinimumAreaSquareMeters is not null)
        {
            items.Add($"ab {customer.MinimumAreaSquareMeters:0.##} m²");
        }

        if (customer.MinimumFloor is not null || customer.MaximumFloor is not null)
        {
            items.Add($"Stockwerk {customer.MinimumFloor?.ToString() ?? "offen"}–{customer.MaximumFloor?.ToString() ?? "offen"}");
        }

        if (customer.ExcludesTopFloor)
        {
            items.Add("keine Dachwohnung");
        }

        if (customer.RequiresElevator)
        {
            items.Add("Aufzug");
        }

        if (customer.RequiresSeaView)
        {
            items.Add("Meerblick");
        }

        if (customer.RequiresSeaAccess)
        {
            items.Add("Meerzugang");
        }

        if (customer.RequiresPrivateBeach)
        {
            items.Add("Privatstrand");
        }

        if (customer.RequiresPoolView)
        {
            items.Add("Poolblick");
        }

        if (customer.RequiresFurnished)
        {
            items.Add("möbliert");
        }

        if (customer.RequiresPool)
        {
            items.Add("Pool");
        }

        if (customer.RequiresWaterFilter)
        {
            items.Add("Wasserfilter");
        }

        return items.Count == 0 ? "Keine besonderen Wünsche" : string.Join(", ", items);
    }

    /// <summary>
    /// Four property types map to fixed German labels before translation. Any other value passes
    /// its enum name to the translator.
    /// </summary>
    internal static string TypeText(PropertyType type) => type switch
    {
        PropertyType.Apartment => Localization.UiTranslator.Text("Wohnung"),
        PropertyType.CommercialUnit => Localization.UiTranslator.Text("Gewerbe"),
        PropertyType.Land => Localization.UiTranslator.Text("Grundstück"),
        PropertyType.Townhouse => Localization.UiTranslator.Text("Reihenhaus"),
        _ => Localization.UiTranslator.Text(type.ToString())
    };

    /// <summary>
    /// Display row bound to the grid. All fields are preformatted strings except Id, which is used
    /// to restore the selection and to look up the profile for each action.
    /// </summary>
    private sealed record CustomerListItem(
        Guid Id,
        string Name,
        string Contact,
        string Location,
        string PropertyType,
        string Budget,
        string Criteria);
}
