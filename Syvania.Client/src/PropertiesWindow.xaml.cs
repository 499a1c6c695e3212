/*
 * Shows the property units a company may see in a grid, with prices converted into a currency
 * picked from a list, and opens the edit, media, pricing, ownership and deletion dialogs for the
 * selected rows. When the window loads, exchange rates are read first to fill the currency list.
 * LoadPropertiesAsync then queries units filtered by role and by the company catalog, computes
 * developer price, customer price and agent commission for each unit, and for brokerage users
 * appends their active resale offers as extra rows. The _currencyInitialized flag stops currency
 * selection changes from starting reloads until the first load has finished. Dialogs that can
 * change data are followed by a full reload of the grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class PropertiesWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly bool _licenseAllowsChanges;
    private readonly bool _includesForeignCurrencyPrices;
    private readonly bool _includesAdvancedSearch;
    private readonly SyvaniaServerClient? _serverClient;
    /// <summary>
    /// Every exchange rate row as loaded by LoadRatesAsync; both the per-unit price conversion and
    /// ConvertCurrency search this list instead of querying again.
    /// </summary>
    private List<Core.Entities.CurrencyExchangeRate> _rates = [];
    /// <summary>
    /// Stays false until the first load completes and is cleared while rates are reloaded, so
    /// selection changes raised by filling the combo box do not start a reload.
    /// </summary>
    private bool _currencyInitialized;
    /// <summary>
    /// Unit to select and scroll to after the next load; it is cleared after the first attempt, so
    /// later reloads keep whatever the user selected.
    /// </summary>
    private Guid? _selectedUnitId;

    public PropertiesWindow(ImmobilienDbContext database, Guid companyId, UserRole role, bool licenseAllowsChanges = true, bool includesForeignCurrencyPrices = true, bool includesAdvancedSearch = true, SyvaniaServerClient? serverClient = null, Guid? selectedUnitId = null)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _licenseAllowsChanges = licenseAllowsChanges;
        _includesForeignCurrencyPrices = includesForeignCurrencyPrices;
        _includesAdvancedSearch = includesAdvancedSearch;
        _serverClient = serverClient;
        _selectedUnitId = selectedUnitId;
        InitializeComponent();
        // The price-per-area column header follows the current UI language.
        PricePerAreaColumn.Header = Core.Services.PropertyPricePerArea.Label(MainWindow.CurrentLanguageCode, true);
        SearchPropertiesButton.Visibility = _includesAdvancedSearch ? Visibility.Visible : Visibility.Collapsed;
        // Create, delete, batch edit and data quality are offered only to roles that may manage
        // their own inventory, and only when the license allows changes.
        CreatePropertyButton.Visibility = CanManageOwn ? Visibility.Visible : Visibility.Collapsed;
        DeletePropertyButton.Visibility = CanManageOwn ? Visibility.Visible : Visibility.Collapsed;
        BatchEditButton.Visibility = CanManageOwn ? Visibility.Visible : Visibility.Collapsed;
        DataQualityButton.Visibility = CanManageOwn ? Visibility.Visible : Visibility.Collapsed;
        CurrencyPricesButton.Visibility = CanManageCurrencyPrices ? Visibility.Visible : Visibility.Collapsed;
        // Ownership change requests are offered only to the two developer roles, independent of
        // CanManageOwn.
        OwnershipChangeRequestButton.Visibility = _licenseAllowsChanges && (_role == UserRole.DeveloperAdministrator || _role == UserRole.DeveloperEmployee)
            ? Visibility.Visible : Visibility.Collapsed;
        SubtitleText.Text = IsBrokerView ? "Freigegebene Einheiten und berechnete Kundenpreise" : "Eigene Einheiten, Preise und Verfügbarkeit verwalten";
        CurrencyPanel.Visibility = Visibility.Visible;
        // Data loading waits for Loaded because it is asynchronous and needs the combo box and
        // grid to exist.
        Loaded += InitializeWindow;
    }

    /// <summary>
    /// Agents and roles outside this list can only view; a license without change rights disables
    /// managing for every role.
    /// </summary>
    private bool CanManageOwn => _licenseAllowsChanges && (_role is UserRole.DeveloperAdministrator or UserRole.PlatformAdministrator or UserRole.DeveloperEmployee or UserRole.BrokerageAdministrator or UserRole.SuperAdministrator);
    /// <summary>
    /// Brokerage administrators and agents see shared inventory, customer prices and commissions
    /// instead of their own developer listings.
    /// </summary>
    private bool IsBrokerView => _role is UserRole.BrokerageAdministrator or UserRole.Agent;
    /// <summary>
    /// The whole `or` list is one pattern for a single `is` test, so both license flags must hold
    /// as well as the role check.
    /// </summary>
    private bool CanManageCurrencyPrices => _licenseAllowsChanges && _includesForeignCurrencyPrices
        && _role is UserRole.DeveloperAdministrator or UserRole.PlatformAdministrator or UserRole.BrokerageAdministrator or UserRole.SuperAdministrator;

    /// <summary>
    /// Rates must be loaded before properties, because the property load reads the selected
    /// currency and the rate list that LoadRatesAsync fills.
    /// </summary>
    private async void InitializeWindow(object sender, RoutedEventArgs e)
    {
        await LoadRatesAsync();
        await LoadPropertiesAsync();
        _currencyInitialized = true;
    }

    private async Task LoadRatesAsync(string? preferredCurrency = null)
    {
        // Keeps the current selection across reloads; EUR is the default when nothing is selected
        // yet.
        preferredCurrency ??= CurrencyComboBox.SelectedItem?.ToString() ?? "EUR";
        var loadedRates = await _database.CurrencyExchangeRates.AsNoTracking().ToListAsync();
        _rates = loadedRates;
        // The list offers every currency that has a positive EGP-based rate, plus EGP itself, so
        // it is never empty and First() below cannot throw.
        var currencies = _rates
            .Where(rate => rate.BaseCurrencyCode == "EGP" && rate.BaseUnitsPerQuoteUnit > 0)
            .Select(rate => rate.QuoteCurrencyCode)
            .Append("EGP")
            .Distinct()
            .OrderBy(code => code)
            .ToList();

        CurrencyComboBox.ItemsSource = currencies;
        // Falls back from the preferred currency to EUR and then to the first code alphabetically.
        // Setting ItemsSource and SelectedItem raises SelectionChanged, which is why the reload
        // flag guards that handler.
        CurrencyComboBox.SelectedItem = currencies.Contains(preferredCurrency) ? preferredCurrency
            : currencies.Contains("EUR") ? "EUR" : currencies.First();
    }

    private async Task LoadPropertiesAsync()
    {
        IQueryable<Core.Entities.PropertyUnit> query = _database.PropertyUnits
            .AsNoTracking()
            .Include(unit => unit.RealEstateProject);
        // Developer roles see only units of projects their company owns. Other roles not matched
        // here get no role filter at this step, but the catalog filter below still applies to
        // them.
        if (_role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee)
        {
            query = query.Where(unit => unit.RealEstateProject.OwnerCompanyId == _companyId);
        }
        else if (IsBrokerView)
        {
            // Arbeit/Portfolio ist unabhängig vom globalen Brokerage-Block:
            // Eigene Objekte und bereits freigegebene Projekte bleiben sichtbar.
            query = query.Where(unit => unit.RealEstateProject.OwnerCompanyId == _companyId ||
                                        _database.ProjectBrokerAccesses.Any(access =>
                                            access.RealEstateProjectId == unit.RealEstateProjectId &&
                                            access.BrokerageCompanyId == _companyId &&
                                            access.IsActive) ||
                                        unit.RealEstateProject.IsVisibleToAllBrokerages);
            // Sold units are hidden from the broker view even when the project itself is visible.
            query = query.Where(unit => unit.Status != Core.Enums.PropertyStatus.Sold);
        }

        // Outside the broker view these lists stay empty, so the lookup finds no access and no
        // agreement, which leaves prices unadjusted and commission at zero.
        var commissionAgreements = new List<Core.Entities.CommissionAgreement>();
        var brokerAccesses = new List<Core.Entities.ProjectBrokerAccess>();
        var targetCurrency = CurrencyComboBox.SelectedItem?.ToString() ?? "EUR";
        if (IsBrokerView)
        {
            commissionAgreements = await _database.CommissionAgreements.AsNoTracking()
                .Where(agreement => agreement.BrokerageCompanyId == _companyId).ToListAsync();
            brokerAccesses = await _database.ProjectBrokerAccesses.AsNoTracking()
                .Where(access => access.BrokerageCompanyId == _companyId && access.IsActive).ToListAsync();
        }

        // SingleAsync throws when no company with this id exists; its Type is needed by the
        // catalog query.
        var brokerageCompany = await _database.Companies.AsNoTracking().SingleAsync(company => company.Id == _companyId);
        // The project filter stays a query, so the Contains below becomes part of the unit query
        // rather than a separate list loaded in memory.
        var visibleProjects = Data.Synchronization.CompanyCatalogQuery
            .Apply(_database.RealEstateProjects, _database, _companyId, brokerageCompany.Type, _role)
            .Select(project => project.Id);
        query = query.Where(unit => visibleProjects.Contains(unit.RealEstateProjectId))
            .OrderBy(unit => unit.RealEstateProject.Name).ThenBy(unit => unit.UnitNumber);

        var units = await query.ToListAsync();
        var displayLanguage = LocalizedTextService.NormalizeLanguageCode(MainWindow.CurrentLanguageCode);
        // For ar-EG, plain ar translations are loaded as a fallback alongside the exact language.
        var blockReasonTranslations = await _database.LocalizedTextTranslations.AsNoTracking()
            .Where(item => item.LanguageCode == displayLanguage || (displayLanguage == "ar-EG" && item.LanguageCode == "ar"))
            .ToListAsync();

        // Picks a translation for one field of one entity, preferring an exact language match:
        // sorting by the bool descending puts true first. Without any translation the original
        // text is returned.
        string LocalizeText(string entityType, Guid entityId, string fieldName, string original)
        {
            return blockReasonTranslations
                .Where(item => item.EntityType == entityType && item.EntityId == entityId && item.FieldName == fieldName)
                .OrderByDescending(item => item.LanguageCode == displayLanguage)
                .Select(item => item.Text)
                .FirstOrDefault() ?? original;
        }

        var unitIds = units.Select(unit => unit.Id).ToList();
        // Only holds that are still Held and not yet expired count; when a unit has several, the
        // latest expiry is kept for display.
        var reservations = await _database.PropertyReservations.AsNoTracking()
            .Where(reservation => unitIds.Contains(reservation.PropertyUnitId) && reservation.Status == ReservationStatus.Held && reservation.ExpiresAtUtc > DateTime.UtcNow)
            .ToListAsync();
        var holdUntilByUnit = reservations
            .GroupBy(reservation => reservation.PropertyUnitId)
            .ToDictionary(group => group.Key, group => group.Max(item => item.ExpiresAtUtc));
        var currencyPrices = await _database.PropertyCurrencyPrices.AsNoTracking()
            .Where(price => unitIds.Contains(price.PropertyUnitId)).ToListAsync();
        var offers = new Core.Services.PropertyOfferLookup(currencyPrices, brokerAccesses, commissionAgreements);
        var rows = units.Select(unit =>
        {
            var access = offers.Access(unit.RealEstateProjectId);
            var agreement = offers.Commission(unit.RealEstateProjectId);
            // unit.Price is in the unit's own currency; the adjustment from the broker access is
            // applied there before conversion.
            var projectCurrencyPrice = unit.Price;
            var adjustedProjectCurrencyPrice = CalculateAdjustedPrice(projectCurrencyPrice, access?.PriceAdjustmentType, access?.PriceAdjustmentValue ?? 0);
            // A rate converts from base to quote by dividing: 5,000,000 EGP with 50 base units per
            // EUR gives 100,000 EUR. Same currency without a rate row uses 1; a missing rate
            // otherwise yields 0, so both prices show as 0.
            var projectRate = _rates.FirstOrDefault(rate => rate.BaseCurrencyCode == unit.CurrencyCode && rate.QuoteCurrencyCode == targetCurrency);
            var projectRateValue = projectRate?.BaseUnitsPerQuoteUnit ?? (unit.CurrencyCode == targetCurrency ? 1 : 0);
            var displayedPrice = projectRateValue > 0 ? adjustedProjectCurrencyPrice / projectRateValue : 0;
            var developerPrice = projectRateValue > 0 ? projectCurrencyPrice / projectRateValue : 0;
            // When the lookup yields a fixed price for the owner company in the target currency,
            // it replaces both converted prices, and the access adjustment is applied to that
            // fixed amount directly.
            var fixedPrice = offers.FixedPrice(unit.Id, unit.RealEstateProject.OwnerCompanyId, targetCurrency);
            if (fixedPrice != null)
            {
                developerPrice = fixedPrice.Amount;
                displayedPrice = CalculateAdjustedPrice(fixedPrice.Amount, access?.PriceAdjustmentType, access?.PriceAdjustmentValue ?? 0);
            }

            // Ein für das eigene Maklerbüro erfasster Festpreis ist der Kundenpreis (ohne Preisanpassung)
            var brokerOwnFixed = IsBrokerView ? offers.FixedPrice(unit.Id, _companyId, targetCurrency) : null;
            // Set after the owner's fixed price, so the brokerage's own fixed price wins over it
            // and is shown without any adjustment.
            if (brokerOwnFixed != null)
            {
                displayedPrice = brokerOwnFixed.Amount;
            }
            // Percentage commission is taken from the final customer price; a fixed commission is
            // converted like the unit price. The agent's share is then a percentage of that:
            // 110,000 at 3% is 3,300, and a 50% share gives 1,650.
            var brokerCommissionAmount = agreement == null ? 0
                : agreement.BrokerageCommissionType == AdjustmentType.Percentage ? displayedPrice * agreement.BrokerageCommissionValue / 100
                : projectRateValue > 0 ? agreement.BrokerageCommissionValue / projectRateValue : 0;
            var brokerCommission = brokerCommissionAmount * (agreement?.AgentSharePercent ?? 0) / 100;
            var status = StatusText(unit.Status);
            // Units flagged for import review show the review label instead of the status name,
            // and the review hint is added to the block reason below.
            var needsReview = Core.Services.PropertyReviewStatus.IsImportReview(unit.Status, unit.Notes);
            if (needsReview)
            {
                status = Core.Services.PropertyReviewStatus.Label(MainWindow.CurrentLanguageCode);
            }
            var isHeld = holdUntilByUnit.TryGetValue(unit.Id, out var heldUntilUtc);
            if (isHeld)
            {
                // The hold end time is shown in local time after the status text.
                status = $"{status} · {Localization.UiTranslator.Text("Gehalten bis")} {heldUntilUtc.ToLocalTime():dd.MM. HH:mm}";
            }
            var globallyBlocked = unit.RealEstateProject?.IsGloballyBlocked == true;
            // A platform-wide block also counts as blocked for the brokerage; the text names the
            // platform block first when both apply.
            var brokerageBlocked = globallyBlocked || access?.IsBlockedByBrokerage == true;
            var blockText = unit.RealEstateProject?.IsGloballyBlocked == true ? Localization.UiTranslator.Text("Plattformweit gesperrt")
                : access?.IsBlockedByBrokerage == true ? Localization.UiTranslator.Text("Für unser Maklerbüro gesperrt") : string.Empty;
            // The reason comes from the project when it is globally blocked, otherwise from the
            // brokerage's access entry, and is empty when there is no access entry.
            var blockReason = unit.RealEstateProject?.IsGloballyBlocked == true
                ? LocalizeText("RealEstateProject", unit.RealEstateProject.Id, nameof(Core.Entities.RealEstateProject.GlobalBlockReason), unit.RealEstateProject.GlobalBlockReason)
                : access is null
                    ? string.Empty
                    : LocalizeText("ProjectBrokerAccess", access.Id, nameof(Core.Entities.ProjectBrokerAccess.BrokerageBlockReason), access.BrokerageBlockReason);
            if (needsReview)
            {
                // Empty parts are dropped before joining, so a unit without a block reason shows
                // only the hint, without a leading line break.
                blockReason = string.Join("\n", new[] { blockReason, Core.Services.PropertyReviewStatus.Hint(MainWindow.CurrentLanguageCode) }.Where(text => text.Length > 0));
            }
            // Developer rows have no resale offer id; in the broker view, units of the brokerage's
            // own company are labelled as private property.
            return new PropertyListItem(
                unit.Id,
                null,
                unit.RealEstateProject?.OwnerCompanyId,
                IsBrokerView && unit.RealEstateProject?.OwnerCompanyId == _companyId
                    ? Localization.UiTranslator.Text("Private Immobilie")
                    : Localization.UiTranslator.Text("Bauträgerangebot"),
                unit.RealEstateProject?.Name ?? "",
                unit.UnitNumber,
                DisplayOrDash(unit.ProjectPhase),
                unit.RealEstateProject?.City ?? "",
                TypeText(unit.PropertyType),
                Core.Services.PropertyAreaText.Summary(unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, MainWindow.CurrentLanguageCode),
                $"{unit.Bedrooms} SZ / {unit.Bathrooms} Bad",
                FormatMoney(developerPrice, targetCurrency),
                FormatMoney(displayedPrice, targetCurrency),
                Core.Services.PropertyPricePerArea.Summary(displayedPrice, unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, targetCurrency, MainWindow.CurrentLanguageCode),
                !IsBrokerView ? "–" : FormatMoney(brokerCommission, targetCurrency),
                status,
                isHeld ? "Held" : unit.Status.ToString(), brokerageBlocked, blockText, blockReason);
        }).ToList();
        // Resale offers appear only in the broker view and only when active and belonging to this
        // brokerage; they become extra rows next to the developer rows.
        if (IsBrokerView)
        {
            var resaleOffers = await _database.PropertyResaleOffers.AsNoTracking()
                .Include(offer => offer.PropertyUnit).ThenInclude(unit => unit.RealEstateProject)
                .Where(offer => offer.BrokerageCompanyId == _companyId && offer.IsActive).OrderBy(offer => offer.PropertyUnit.RealEstateProject.Name).ThenBy(offer => offer.PropertyUnit.UnitNumber).ToListAsync();
            foreach (var offer in resaleOffers)
            {
                var unit = offer.PropertyUnit;
                // Offers whose unit or project did not load are skipped rather than shown with
                // empty fields.
                if (unit?.RealEstateProject == null) continue;
                // The asking price is converted through EGP rates; a percentage commission is
                // taken from the converted price, a fixed one is converted from the offer
                // currency.
                var askingPrice = ConvertCurrency(offer.AskingPrice, offer.CurrencyCode, targetCurrency);
                var commission = offer.BrokerageCommissionType == AdjustmentType.Percentage ? askingPrice * offer.BrokerageCommissionValue / 100 : ConvertCurrency(offer.BrokerageCommissionValue, offer.CurrencyCode, targetCurrency);
                var access = brokerAccesses.FirstOrDefault(item => item.RealEstateProjectId == unit.RealEstateProjectId);
                var resaleAnyLocked = unit.RealEstateProject.IsGloballyBlocked
                    || (access is { IsBlockedByBrokerage: true });
                // Resale rows carry the brokerage as owner, show no developer price, always report
                // Available, and show the commission only to brokerage administrators.
                rows.Add(new PropertyListItem(
                    unit.Id, offer.Id, _companyId, Localization.UiTranslator.Text("Weiterverkauf"), unit.RealEstateProject.Name, unit.UnitNumber,
                    DisplayOrDash(unit.ProjectPhase), unit.RealEstateProject.City, TypeText(unit.PropertyType),
                    Core.Services.PropertyAreaText.Summary(unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, MainWindow.CurrentLanguageCode),
                    $"{unit.Bedrooms} SZ / {unit.Bathrooms} Bad", "–", FormatMoney(askingPrice, targetCurrency),
                    Core.Services.PropertyPricePerArea.Summary(askingPrice, unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, targetCurrency, MainWindow.CurrentLanguageCode),
                    _role == UserRole.BrokerageAdministrator ? FormatMoney(commission, targetCurrency) : "–",
                    Localization.UiTranslator.Text("Aktiv"), "Available", resaleAnyLocked,
                    resaleAnyLocked
                        ? (unit.RealEstateProject.IsGloballyBlocked
                            ? Localization.UiTranslator.Text("Plattformweit gesperrt")
                            : (access is { IsBlockedByBrokerage: true } ? Localization.UiTranslator.Text("Für unser Maklerbüro gesperrt") : string.Empty))
                        : string.Empty,
                    unit.RealEstateProject.IsGloballyBlocked
                        ? LocalizeText("RealEstateProject", unit.RealEstateProject.Id, nameof(Core.Entities.RealEstateProject.GlobalBlockReason), unit.RealEstateProject.GlobalBlockReason)
                        : (access is not null
                            ? LocalizeText("ProjectBrokerAccess", access.Id, nameof(Core.Entities.ProjectBrokerAccess.BrokerageBlockReason), access.BrokerageBlockReason)
                            : string.Empty)));
            }
        }

        // For the same project and unit number, the developer row sorts before the resale row;
        // both carry the unit id, so the requested selection below lands on the developer row when
        // both exist.
        rows = rows.OrderBy(row => row.ProjectName).ThenBy(row => row.UnitNumber).ThenBy(row => row.ResaleOfferId.HasValue ? 1 : 0).ToList();
        PropertiesGrid.ItemsSource = rows;
        if (_selectedUnitId is Guid requested)
        {
            var requestedRow = rows.FirstOrDefault(row => row.Id == requested);
            // Cleared before the lookup, so a missing unit is reported once and later reloads do
            // not retry.
            _selectedUnitId = null;
            if (requestedRow is not null)
            {
                PropertiesGrid.SelectedItem = requestedRow;
                PropertiesGrid.ScrollIntoView(requestedRow);
            }
            else
            {
                // The subtitle is replaced to tell the user the requested unit is not in the
                // visible inventory.
                SubtitleText.Text = Core.Services.SynchronizationStatusText.Get("sourceUnavailable", MainWindow.CurrentLanguageCode);
            }
        }
        // Only the German default distinguishes singular from plural.
        SummaryText.Text = MainWindow.CurrentLanguageCode switch
        {
            "en" => $"{rows.Count} properties in visible inventory",
            "es" => $"{rows.Count} inmuebles en el inventario visible",
            "ru" => $"{rows.Count} объектов в видимом списке",
            "ar" or "ar-EG" => $"{rows.Count} عقارات في القائمة الظاهرة",
            _ => $"{rows.Count} {(rows.Count == 1 ? "Immobilie" : "Immobilien")} im sichtbaren Bestand"
        };
        // The info line uses the EGP-based rate for the target currency; without such a row,
        // including when EGP itself is selected, the line is blank.
        var rate = _rates.FirstOrDefault(candidate => candidate.BaseCurrencyCode == "EGP" && candidate.QuoteCurrencyCode == targetCurrency);
        RateInfoText.Text = rate is null
            ? ""
            : $"{Localization.UiTranslator.Text("Projektwährung")} → {targetCurrency} · {rate.Source} · {rate.RetrievedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}";
    }

    private async void CurrencyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes raised while the rate list is being filled, which would otherwise start
        // overlapping loads.
        if (_currencyInitialized)
        {
            await LoadPropertiesAsync();
        }
    }

    private async void CreateProperty_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here in addition to the hidden button.
        if (!CanManageOwn) return;
        var window = new PropertyEditWindow(_database, _companyId, serverClient: _serverClient) { Owner = this };
        if (window.ShowDialog() == true)
        {
            await LoadPropertiesAsync();
        }
    }

    private void SearchProperties_Click(object sender, RoutedEventArgs e)
    {
        // Opens the search as a modal dialog; the grid is not reloaded afterwards.
        var window = new PropertySearchWindow(_database, _companyId, _role) { Owner = this };
        window.ShowDialog();
    }

    private async void PropertiesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PropertiesGrid.SelectedItem is not PropertyListItem item)
        {
            return;
        }
        // Resale rows open their own offer editor; developer rows open the unit editor, read-only
        // when the user may not edit that unit.
        if (item.ResaleOfferId.HasValue)
        {
            var offerWindow = new ResaleOfferEditWindow(_database, _companyId, _role, item.ResaleOfferId.Value, _serverClient) { Owner = this };
            if (offerWindow.ShowDialog() == true)
            {
                await LoadPropertiesAsync();
            }
            return;
        }
        var readOnly = !CanEditProperty(item);
        var window = new PropertyEditWindow(_database, _companyId, item.Id, readOnly, _serverClient)
        {
            Owner = this
        };
        if (window.ShowDialog() == true)
        {
            await LoadPropertiesAsync();
        }
    }

    private bool CanEditProperty(PropertyListItem item)
    {
        // Super and platform administrators may edit any listed unit; other managing roles only
        // units owned by their company.
        return CanManageOwn && (_role is UserRole.SuperAdministrator or UserRole.PlatformAdministrator || item.OwnerCompanyId == _companyId);
    }

    private void PropertiesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Media is enabled only for exactly one selected row, because the media dialog works on a
        // single unit or offer.
        PropertyMediaButton.IsEnabled = PropertiesGrid.SelectedItems.Count == 1;
    }

    private void PropertyMedia_Click(object sender, RoutedEventArgs e)
    {
        if (PropertiesGrid.SelectedItem is not PropertyListItem item) return;
        if (item.ResaleOfferId.HasValue)
        {
            // Resale offer files are editable only for brokerage administrators with a license
            // that allows changes.
            var offerWindow = new ResaleOfferFilesWindow(_database, item.ResaleOfferId.Value, !_licenseAllowsChanges || _role != UserRole.BrokerageAdministrator) { Owner = this };
            offerWindow.ShowDialog();
            return;
        }
        var window = new PropertyFilesWindow(_database, item.Id, readOnly: !CanEditProperty(item), serverClient: _serverClient) { Owner = this };
        window.ShowDialog();
    }

    private async void DeleteProperty_Click(object sender, RoutedEventArgs e)
    {
        // The cast holds because the grid is always bound to a list of PropertyListItem.
        var selectedItems = PropertiesGrid.SelectedItems.Cast<PropertyListItem>().ToList();
        if (selectedItems.Count == 0)
        {
            MessageBox.Show("Bitte zuerst mindestens eine Immobilie auswählen.");
            return;
        }
        // Resale offers are managed in their own area, so a mixed selection is refused as a whole.
        if (selectedItems.Any(item => item.ResaleOfferId.HasValue))
        {
            MessageBox.Show(Localization.UiTranslator.Text("Weiterverkaufsangebote werden im Bereich Weiterverkäufe deaktiviert oder bearbeitet."));
            return;
        }

        // Applies the same ownership rule as CanEditProperty to every selected row; one foreign
        // unit blocks the whole deletion.
        if (!CanManageOwn || (_role is not UserRole.SuperAdministrator and not UserRole.PlatformAdministrator &&
            selectedItems.Any(item => item.OwnerCompanyId != _companyId)))
        {
            MessageBox.Show("Mindestens eine ausgewählte Immobilie gehört einer anderen Firma und kann nicht gelöscht werden.",
                "Keine Berechtigung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var text = selectedItems.Count == 1
            ? $"Soll die Einheit „{selectedItems[0].UnitNumber}“ wirklich gelöscht werden?"
            : $"Sollen die {selectedItems.Count} ausgewählten Immobilien wirklich gelöscht werden?";
        if (MessageBox.Show(text, "Immobilie löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        var selectedIds = selectedItems.Select(item => item.Id).ToList();
        // Loaded with tracking so RemoveRange and SaveChangesAsync can delete them; units already
        // gone are simply not found, and nothing is saved when none remain.
        var units = await _database.PropertyUnits.Where(value => selectedIds.Contains(value.Id)).ToListAsync();
        if (units.Count > 0)
        {
            _database.PropertyUnits.RemoveRange(units);
            await _database.SaveChangesAsync();
            await LoadPropertiesAsync();
        }
    }

    private async void BatchEdit_Click(object sender, RoutedEventArgs e)
    {
        var selectedItems = PropertiesGrid.SelectedItems.Cast<PropertyListItem>().ToList();
        if (selectedItems.Count == 0)
        {
            MessageBox.Show(Localization.UiTranslator.Text("Bitte zuerst mindestens eine Immobilie auswählen."));
            return;
        }
        if (selectedItems.Any(item => item.ResaleOfferId.HasValue))
        {
            MessageBox.Show(Localization.UiTranslator.Text("Weiterverkaufsangebote können nicht mit Bauträgereinheiten gemeinsam bearbeitet werden."));
            return;
        }

        // Same ownership rule as deletion: every selected unit must belong to the company unless
        // the role is super or platform administrator.
        if (!CanManageOwn || (_role is not (UserRole.SuperAdministrator or UserRole.PlatformAdministrator) && selectedItems.Any(item => item.OwnerCompanyId != _companyId)))
        {
            MessageBox.Show(Localization.UiTranslator.Text("Mindestens eine ausgewählte Immobilie gehört einer anderen Firma und kann nicht geändert werden."),
                Localization.UiTranslator.Text("Keine Berechtigung"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var unitIds = selectedItems.Select(item => item.Id).ToList();
        var editor = new BatchPropertyEditWindow(_database, _companyId, unitIds) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            await LoadPropertiesAsync();
        }
    }

    private async void OwnershipChangeRequest_Click(object sender, RoutedEventArgs e)
    {
        // Ownership requests go through the server connection, so they cannot be started without
        // it.
        if (_serverClient is null)
        {
            MessageBox.Show("Die Serververbindung für Eigentumsanträge ist nicht verfügbar.",
                "Eigentümeränderung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var selected = PropertiesGrid.SelectedItems.Cast<PropertyListItem>().ToList();
        // Exactly one developer row is required; resale rows are refused.
        if (selected.Count != 1 || selected[0].ResaleOfferId.HasValue)
        {
            MessageBox.Show("Bitte wählen Sie genau eine eigene Bauträgereinheit aus.",
                "Eigentümeränderung", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (selected[0].OwnerCompanyId != _companyId)
        {
            MessageBox.Show("Eine Eigentümeränderung kann nur für eine eigene Einheit gemeldet werden.",
                "Keine Berechtigung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var request = new OwnershipChangeRequestWindow(_database, _serverClient, selected[0].Id, _companyId) { Owner = this };
        if (request.ShowDialog() == true) await LoadPropertiesAsync();
    }

    private async void DataQuality_Click(object sender, RoutedEventArgs e)
    {
        // The grid is reloaded after closing whatever the dialog result, since data quality
        // changes are not reported back.
        var window = new DataQualityWindow(_database, _companyId, _role) { Owner = this };
        window.ShowDialog();
        await LoadPropertiesAsync();
    }

    private async void CurrencyPrices_Click(object sender, RoutedEventArgs e)
    {
        if (PropertiesGrid.SelectedItem is not PropertyListItem item)
        {
            MessageBox.Show("Bitte zuerst eine Immobilie auswählen.");
            return;
        }
        // Currency prices exist only for developer units; a resale offer has a single asking price
        // kept on the offer.
        if (item.ResaleOfferId.HasValue)
        {
            MessageBox.Show(Localization.UiTranslator.Text("Der Preis eines Weiterverkaufs wird direkt im Weiterverkaufsangebot gepflegt."));
            return;
        }

        var editor = new CurrencyPricesWindow(_database, item.Id, _companyId, _role) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            await LoadPropertiesAsync();
        }
    }

    private async void ExchangeRates_Click(object sender, RoutedEventArgs e)
    {
        var selectedCurrency = CurrencyComboBox.SelectedItem?.ToString() ?? "EUR";
        var window = new ExchangeRatesWindow(_database) { Owner = this };
        window.ShowDialog();
        // Rates are reloaded first, so the previous currency can be kept if it is still offered.
        // Selection changes raised while the rates are reset must not start a second load.
        _currencyInitialized = false;
        // The finally block restores the flag even if loading the rates throws, so later currency
        // changes still reload the grid.
        try
        {
            await LoadRatesAsync(selectedCurrency);
        }
        finally
        {
            _currencyInitialized = true;
        }
        await LoadPropertiesAsync();
    }

    /// <summary>
    /// A null type or a zero value leaves the price unchanged. Percentage: 100,000 with 10 gives
    /// 110,000; any other type adds the value, so 100,000 with 5,000 gives 105,000.
    /// </summary>
    private static decimal CalculateAdjustedPrice(decimal price, AdjustmentType? type, decimal value)
    {
        if (type is null || value == 0)
        {
            return price;
        }

        return type == AdjustmentType.Percentage ? price * (1 + value / 100) : price + value;
    }

    private static string FormatMoney(decimal value, string currency)
    {
        // Rounds to whole units and uses the group separator of the current culture.
        return $"{value:N0} {currency}";
    }

    private static string DisplayOrDash(string value)
    {
        // Blank or whitespace-only text becomes a dash; other text is trimmed.
        return string.IsNullOrWhiteSpace(value) ? "–" : value.Trim();
    }

    /// <summary>
    /// Converts between any two currencies through their EGP rates: 100,000 EUR at 50 EGP per EUR
    /// is 5,000,000 EGP, which at 45 EGP per USD is about 111,111 USD. A missing rate on either
    /// side yields 0.
    /// </summary>
    private decimal ConvertCurrency(decimal amount, string sourceCurrency, string targetCurrency)
    {
        if (sourceCurrency == targetCurrency) return amount;
        var sourceRate = sourceCurrency == "EGP" ? 1 : _rates.FirstOrDefault(rate => rate.BaseCurrencyCode == "EGP" && rate.QuoteCurrencyCode == sourceCurrency)?.BaseUnitsPerQuoteUnit ?? 0;
        var targetRate = targetCurrency == "EGP" ? 1 : _rates.FirstOrDefault(rate => rate.BaseCurrencyCode == "EGP" && rate.QuoteCurrencyCode == targetCurrency)?.BaseUnitsPerQuoteUnit ?? 0;
        return sourceRate > 0 && targetRate > 0 ? amount * sourceRate / targetRate : 0;
    }

    private static string TypeText(PropertyType type)
    {
        // Unknown types fall back to the enum name, which still goes through the translator.
        return Localization.UiTranslator.Text(type switch
        {
            PropertyType.Studio => "Studio",
            PropertyType.Apartment => "Wohnung",
            PropertyType.Penthouse => "Penthouse",
            PropertyType.Duplex => "Duplex",
            PropertyType.Townhouse => "Reihenhaus",
            PropertyType.Villa => "Villa",
            PropertyType.Chalet => "Chalet",
            PropertyType.CommercialUnit => "Gewerbe",
            PropertyType.Land => "Grundstück",
            _ => type.ToString()
        });
    }

    private static string StatusText(PropertyStatus status)
    {
        // Any status not listed here is shown as not available.
        return Localization.UiTranslator.Text(status switch
        {
            PropertyStatus.Available => "Verfügbar",
            PropertyStatus.Reserved => "Reserviert",
            PropertyStatus.Sold => "Verkauft",
            PropertyStatus.Blocked => "Gesperrt",
            _ => "Nicht verfügbar"
        });
    }

    /// <summary>
    /// One grid row, for a developer unit or a resale offer; Id is always the unit id and
    /// ResaleOfferId tells the two kinds apart. StatusKind holds an untranslated key such as Held,
    /// Available or the status enum name, while StatusText is the localized display text.
    /// </summary>
    private sealed record PropertyListItem(
        Guid Id,
        Guid? ResaleOfferId,
        Guid? OwnerCompanyId,
        string SourceText,
        string ProjectName,
        string UnitNumber,
        string ProjectPhase,
        string City,
        string TypeText,
        string AreaText,
        string RoomsText,
        string DeveloperPriceText,
        string CustomerPriceText,
        string PricePerAreaText,
        string AgentCommissionText,
        string StatusText,
        string StatusKind,
        bool IsProjectBlocked,
        string ProjectBlockText,
        string ProjectBlockReason);
}
