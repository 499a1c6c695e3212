/*
 * Searches property units for a user's company and role, and ranks them through a server-side
 * match score, optionally prefilled from a customer profile. When the window loads, it reads
 * exchange rates and the projects visible to the company, fills every filter control, copies the
 * customer's preferences into them and then runs a first search if a customer is set. A search
 * loads matching units from the database and prices each one in the chosen currency. It records
 * per-unit exclusion codes and readable differences, adds extra rows for the brokerage's own
 * resale offers, and then asks the server to score that evidence. A revision counter and a running
 * flag let filter edits discard stale results and fold overlapping searches into one rerun.
 * Double-click opens an editor, and the customer button stores a selection or a resale interest.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;

namespace Syvania.Client;

public partial class PropertySearchWindow : Window
{
    /// <summary>
    /// Shared context used for every read and for the writes in SelectForCustomer_Click, so
    /// selections and interests are saved through this same instance.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly CustomerProfile? _customer;
    /// <summary>
    /// Set only after InitializeWindow has filled the filters; until then InvalidateResults and the
    /// currency handler ignore the control changes made during setup.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True while SearchAsync's loop runs; double-click and the customer button do nothing while it
    /// is set.
    /// </summary>
    private bool _searchRunning;
    /// <summary>
    /// Set when a search is requested during a running one, so the loop in SearchAsync runs one
    /// more pass instead of starting a parallel search.
    /// </summary>
    private bool _searchAgain;
    /// <summary>
    /// Bumped by every filter change; SearchCoreAsync copies it at the start and drops its results
    /// if the number has moved by the time they are ready.
    /// </summary>
    private int _filterRevision;
    /// <summary>
    /// Exchange rates read once at load; CurrencyDivisor, ConvertCurrency and the rate info line
    /// all use this list and do not reload it per search.
    /// </summary>
    private List<CurrencyExchangeRate> _rates = [];
    /// <summary>
    /// Projects cached at load for the city suggestions and the project dropdown; searches query
    /// the visible projects again instead of using this list.
    /// </summary>
    private List<RealEstateProject> _visibleProjects = [];

    /// <summary>
    /// The customer is optional: without one, the window is a plain search, and with one it is
    /// prefilled, starts on available stock and shows the select button.
    /// </summary>
    public PropertySearchWindow(ImmobilienDbContext database, Guid companyId, UserRole role, CustomerProfile? customer = null)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _customer = customer;
        InitializeComponent();
        // An editable ComboBox has no TextChanged event of its own, so the routed event bubbling
        // up from its inner TextBox is caught here to follow typed text.
        CityComboBox.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(CityTextChanged));
        // Project and stock changes only clear the results; a new search waits for the search
        // button, unlike currency changes, which search at once.
        ProjectComboBox.SelectionChanged += (_, _) => InvalidateResults();
        StockComboBox.SelectionChanged += (_, _) => InvalidateResults();
        ScopeHintText.Text = SearchAssistanceText.Get("scopeHint", MainWindow.CurrentLanguageCode);
        // Any language code other than English or Arabic falls back to the German label.
        MinAreaLabelText.Text = MainWindow.CurrentLanguageCode switch
        {
            "en" => "Min. living / net area m²",
            "ar" or "ar-EG" => "أقل مساحة سكن / صافي م²",
            _ => "Min. Wohn-/Nettofläche m²"
        };
        // Filter data is loaded asynchronously when the window has loaded, not in the constructor.
        Loaded += InitializeWindow;
    }

    /// <summary>
    /// Agents and brokerage administrators get broker data: access price adjustments, commissions,
    /// resale offers and the brokerage block list.
    /// </summary>
    private bool IsBrokerView => _role is UserRole.Agent or UserRole.BrokerageAdministrator;

    private async void InitializeWindow(object sender, RoutedEventArgs e)
    {
        // Filters are filled first, and _initialized is set only afterwards, so none of the setup
        // changes count as user edits.
        await InitializeFiltersAsync();
        _initialized = true;
        if (_customer is not null)
            await SearchAsync();
    }

    private async Task InitializeFiltersAsync()
    {
        // Rates are read without tracking and kept for the whole window lifetime.
        var rates = await _database.CurrencyExchangeRates.AsNoTracking().ToListAsync();
        _rates = rates;
        // Lists EGP plus every currency that has a positive EGP-based rate, sorted by code; for
        // rates to EUR and USD this gives EGP, EUR, USD.
        var currencies = _rates
            .Where(rate => rate.BaseCurrencyCode == "EGP" && rate.BaseUnitsPerQuoteUnit > 0)
            .Select(rate => rate.QuoteCurrencyCode)
            .Append("EGP")
            .Distinct()
            .OrderBy(code => code)
            .ToList();
        CurrencyComboBox.ItemsSource = currencies;
        // Prefers EUR, otherwise the first code; the list always holds EGP, so First cannot fail.
        CurrencyComboBox.SelectedItem = currencies.Contains("EUR") ? "EUR" : currencies.First();

        var types = Enum.GetValues<PropertyType>()
            .Select(type => new TypeOption(type, TypeText(type)))
            .ToList();
        // The null-valued entry at index 0 means no type filter; SearchCoreAsync skips the type
        // check when the selected value is null.
        TypeComboBox.ItemsSource = new[] { new TypeOption(null, Localization.UiTranslator.Text("Alle Typen")) }.Concat(types);
        TypeComboBox.SelectedIndex = 0;

        // Treat projects as named areas. The free-text area also matches the project
        // district and city, so users can search by area without requiring an exact project name.
        _visibleProjects = await VisibleProjectsQuery()
            .OrderBy(project => project.Name)
            .ToListAsync();
        // City suggestions come from both the city and the district of every visible project,
        // blanks dropped and duplicates removed regardless of case.
        CityComboBox.ItemsSource = _visibleProjects
            .SelectMany(project => new[] { project.City, project.District })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value)
            .ToList();
        // The stock options map to PropertySearchStock values that LoadSearchUnitsAsync and
        // PropertySearchScope.Includes use to pick units.
        StockComboBox.ItemsSource = new[]
        {
            new StockOption(PropertySearchStock.All, SearchAssistanceText.Get("allStock", MainWindow.CurrentLanguageCode)),
            new StockOption(PropertySearchStock.Available, SearchAssistanceText.Get("available", MainWindow.CurrentLanguageCode)),
            new StockOption(PropertySearchStock.Blocked, SearchAssistanceText.Get("blocked", MainWindow.CurrentLanguageCode))
        };
        // Customer property matching is about purchasable stock, so a customer search
        // starts with available units instead of all records.
        StockComboBox.SelectedIndex = _customer is null ? 0 : 1;
        // Builds the project dropdown from the cached projects against the current city text.
        UpdateProjectChoices();

        // Offers the current year and the fifteen after it, 16 years in all, after a leading
        // label; the search reads the year by parsing the selected text, and the label entry
        // leaves the handover filter unset when it does not parse.
        HandoverYearComboBox.ItemsSource = new[] { Localization.UiTranslator.Text("Beliebig") }.Concat(
            Enumerable.Range(DateTime.Today.Year, 16).Select(year => year.ToString()));
        HandoverYearComboBox.SelectedIndex = 0;

        // Runs while _initialized is still false, so the customer values it writes neither clear
        // results nor start searches; InitializeWindow runs the single search afterwards.
        ApplyCustomerProfile();
    }

    /// <summary>
    /// Copies every stored customer preference into the matching filter control; nullable numbers
    /// become empty text, which the parse helpers read back as no filter.
    /// </summary>
    private void ApplyCustomerProfile()
    {
        if (_customer is null)
            return;
        Title = "Immobiliensuche – " + _customer.FullName;
        SelectForCustomerButton.Visibility = Visibility.Visible;
        CurrencyComboBox.SelectedItem = _customer.CurrencyCode;
        CityComboBox.Text = _customer.PreferredLocation;
        // Rebuilds the project list against the customer's location before the customer's project
        // is looked up, so that project is found only if it matches that location.
        UpdateProjectChoices();
        if (_customer.RealEstateProjectId.HasValue)
            ProjectComboBox.SelectedItem = ProjectComboBox.Items.Cast<ProjectOption>().FirstOrDefault(option => option.Id == _customer.RealEstateProjectId);
        // The type list holds a null entry plus every PropertyType value, so a null or defined
        // customer type finds its option.
        TypeComboBox.SelectedItem = TypeComboBox.Items.Cast<TypeOption>().First(option => option.Value == _customer.PropertyType);
        // The budget is shown without decimals, while area and down payment keep theirs through
        // FormatFilter.
        BudgetTextBox.Text = FormatWhole(_customer.MaximumBudget);
        MinAreaTextBox.Text = FormatFilter(_customer.MinimumAreaSquareMeters);
        MinBedroomsTextBox.Text = _customer.MinimumBedrooms?.ToString() ?? "";
        MinimumFloorTextBox.Text = _customer.MinimumFloor?.ToString() ?? "";
        MaximumFloorTextBox.Text = _customer.MaximumFloor?.ToString() ?? "";
        MaximumFloorWithoutElevatorTextBox.Text = _customer.MaximumFloorWithoutElevator?.ToString() ?? "";
        ExcludeTopFloorCheckBox.IsChecked = _customer.ExcludesTopFloor;
        ElevatorCheckBox.IsChecked = _customer.RequiresElevator;
        if (_customer.LatestHandoverYear.HasValue)
            HandoverYearComboBox.SelectedItem = _customer.LatestHandoverYear.Value.ToString();
        MaxDownPaymentTextBox.Text = FormatFilter(_customer.MaximumDownPaymentPercent);
        MinInstallmentMonthsTextBox.Text = _customer.MinimumInstallmentMonths?.ToString() ?? "";
        SeaViewCheckBox.IsChecked = _customer.RequiresSeaView;
        SeaAccessCheckBox.IsChecked = _customer.RequiresSeaAccess;
        PrivateBeachCheckBox.IsChecked = _customer.RequiresPrivateBeach;
        PoolViewCheckBox.IsChecked = _customer.RequiresPoolView;
        WaterFilterCheckBox.IsChecked = _customer.RequiresWaterFilter;
        FurnishedCheckBox.IsChecked = _customer.RequiresFurnished;
        BalconyCheckBox.IsChecked = _customer.RequiresBalcony;
        TerraceCheckBox.IsChecked = _customer.RequiresTerrace;
        GardenCheckBox.IsChecked = _customer.RequiresGarden;
        PoolCheckBox.IsChecked = _customer.RequiresPool;
    }

    /// <summary>
    /// Builds, without running it, the project query that decides what this company and role may
    /// see; the dropdowns, the search and the customer selection check all use it.
    /// </summary>
    private IQueryable<RealEstateProject> VisibleProjectsQuery()
    {
        // Globally blocked projects are removed for every role before the company catalog rules
        // are applied.
        var query = _database.RealEstateProjects.AsNoTracking().Where(project => !project.IsGloballyBlocked);
        // FirstOrDefault runs this company type lookup immediately and synchronously; the type is
        // passed to CompanyCatalogQuery.Apply with the role.
        var type = _database.Companies.AsNoTracking().Where(company => company.Id == _companyId).Select(company => company.Type).FirstOrDefault();
        query = CompanyCatalogQuery.Apply(query, _database, _companyId, type, _role);
        // Brokers also lose projects that their brokerage has blocked through an active access
        // record of its own.
        if (IsBrokerView)
            query = query.Where(project => !_database.ProjectBrokerAccesses.Any(access =>
                access.RealEstateProjectId == project.Id && access.BrokerageCompanyId == _companyId && access.IsActive &&
                access.IsBlockedByBrokerage));
        return query;
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private void SearchHelp_Click(object sender, RoutedEventArgs e) => HelpCenterWindow.ShowFor(this, "search-assistance", false);

    /// <summary>
    /// Changing currency re-prices every row, so after setup it clears results and searches again
    /// straight away.
    /// </summary>
    private async void CurrencyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initialized)
        {
            InvalidateResults();
            await SearchAsync();
        }
    }

    private void CityTextChanged(object sender, TextChangedEventArgs e)
    {
        // The free-text area intentionally searches more than one dataset. Keep the optional
        // project dropdown aligned with the current text so it never presents project names
        // that cannot belong to the typed city / district / area.
        UpdateProjectChoices();
        // Clears results so that rows for the old location text are not shown under the new one.
        InvalidateResults();
    }

    /// <summary>
    /// Rebuilds the project dropdown from the cached projects that match the current location text,
    /// keeping the previous selection by Id if it is still present and falling back to the
    /// all-projects entry at index 0.
    /// </summary>
    private void UpdateProjectChoices()
    {
        var selectedId = (ProjectComboBox.SelectedItem as ProjectOption)?.Id;
        var projects = new List<ProjectOption> { new(null, Localization.UiTranslator.Text("Alle Projekte")) };
        projects.AddRange(_visibleProjects
            .Where(project => PropertySearchScope.MatchesLocation(project, CityComboBox.Text))
            .Select(project => new ProjectOption(project.Id, project.Name)));
        ProjectComboBox.ItemsSource = projects;
        ProjectComboBox.SelectedItem = projects.FirstOrDefault(option => option.Id == selectedId) ?? projects[0];
    }

    /// <summary>
    /// Does nothing before setup ends; afterwards it bumps the revision so any running search
    /// throws its results away, and shows the changed-filter hint in place of rows.
    /// </summary>
    private void InvalidateResults()
    {
        if (!_initialized)
            return;
        _filterRevision++;
        ResultsGrid.ItemsSource = Array.Empty<SearchResultItem>();
        SummaryText.Text = SearchAssistanceText.Get("changed", MainWindow.CurrentLanguageCode);
    }

    /// <summary>
    /// Folds overlapping requests: a call made during a running search only sets _searchAgain and
    /// returns at once, before any search has run for it. The loop then repeats until no new
    /// request arrived or the window is hidden, and the flag is always reset in finally, even if a
    /// pass throws.
    /// </summary>
    private async Task SearchAsync()
    {
        if (_searchRunning)
        {
            _searchAgain = true;
            return;
        }
        _searchRunning = true;
        try
        {
            do
            {
                _searchAgain = false;
                await SearchCoreAsync();
            } while (_searchAgain && IsVisible);
        }
        finally
        {
            _searchRunning = false;
        }
    }

    /// <summary>
    /// Loads units in the visible projects that match the location text and the chosen project,
    /// then narrows by stock. Projects are queried again here, the location and project checks run
    /// in memory, and the resulting id list restricts the unit query.
    /// </summary>
    private async Task<List<PropertyUnit>> LoadSearchUnitsAsync(string city, Guid? projectId, PropertySearchStock stock)
    {
        // Projects and payment plans are included because pricing, the owner check and the payment
        // plan filter in SearchCoreAsync read them from each unit.
        var unitsQuery = _database.PropertyUnits.AsNoTracking()
            .Include(unit => unit.RealEstateProject)
            .Include(unit => unit.PaymentPlans)
            .AsQueryable();
        var projects = await VisibleProjectsQuery().ToListAsync();
        var visibleProjectIds = projects
            .Where(project => PropertySearchScope.MatchesLocation(project, city) && (projectId is null || project.Id == projectId.Value))
            .Select(project => project.Id)
            .ToList();
        // An empty id list yields no units.
        unitsQuery = unitsQuery.Where(unit => visibleProjectIds.Contains(unit.RealEstateProjectId));
        // Blocked is a genuine filter. Choosing available / all must not implicitly
        // include blocked records, but management brokers still see their own resale stock.
        if (stock == PropertySearchStock.Blocked)
            unitsQuery = unitsQuery.Where(unit => unit.Status == PropertyStatus.Blocked);
        else if (stock == PropertySearchStock.Available)
            unitsQuery = unitsQuery.Where(unit =>
                (int)unit.Status == (int)PropertyStatus.Available ||
                (int)unit.Status == (int)PropertyStatus.Reserved ||
                IsBrokerView && _database.PropertyResaleOffers.Any(offer =>
                    offer.PropertyUnitId == unit.Id && offer.BrokerageCompanyId == _companyId && offer.IsActive));
        // With All stock, no status filter is added here; PropertySearchScope.Includes later
        // decides which loaded units become rows.
        return await unitsQuery.ToListAsync();
    }

    /// <summary>
    /// Runs one search pass: it reads the filters, loads units and side data, prices each unit and
    /// records why it misses the filters, then sends that evidence for scoring and shows the
    /// included rows ranked by score. Each await is followed by a revision and visibility check
    /// before the UI is touched.
    /// </summary>
    private async Task SearchCoreAsync()
    {
        // Captured before any await, so a filter change during the pass is detected at the checks
        // below.
        var filterRevision = _filterRevision;
        var city = CityComboBox.Text.Trim();
        var projectId = (ProjectComboBox.SelectedItem as ProjectOption)?.Id;
        // With no stock option selected, the search covers all stock.
        var stock = (StockComboBox.SelectedItem as StockOption)?.Value ?? PropertySearchStock.All;

        var typeValue = (TypeComboBox.SelectedItem as TypeOption)?.Value;
        var minimumArea = ParseDecimal(MinAreaTextBox.Text);
        var minimumBedrooms = ParseInt(MinBedroomsTextBox.Text);
        var minimumFloor = ParseInt(MinimumFloorTextBox.Text);
        var maximumFloor = ParseInt(MaximumFloorTextBox.Text);
        // The filter values read after this await come from the controls as they are then; a
        // change made meanwhile also bumps the revision, so that pass is discarded.
        var units = await LoadSearchUnitsAsync(city, projectId, stock);

        var unitIds = units.Select(unit => unit.Id).ToList();
        // Units with a reservation that is Held and not yet expired; the set marks rows as held
        // for a customer below.
        var reservedUnitIds = (await _database.PropertyReservations.AsNoTracking()
            .Where(reservation => unitIds.Contains(reservation.PropertyUnitId) &&
                (int)reservation.Status == (int)ReservationStatus.Held && reservation.ExpiresAtUtc > DateTime.UtcNow)
            .Select(reservation => reservation.PropertyUnitId)
            .Distinct()
            .ToListAsync()).ToHashSet();
        // Resale offers, access records and commission agreements are broker data; other roles get
        // empty lists, so the lookups find nothing and prices stay unadjusted.
        var resales = IsBrokerView
            ? await _database.PropertyResaleOffers.AsNoTracking().Where(offer => offer.BrokerageCompanyId == _companyId && offer.IsActive && unitIds.Contains(offer.PropertyUnitId)).ToListAsync()
            : [];
        var currencyPrices = await _database.PropertyCurrencyPrices.AsNoTracking().Where(price => unitIds.Contains(price.PropertyUnitId)).ToListAsync();
        var accessRecords = IsBrokerView
            ? await _database.ProjectBrokerAccesses.AsNoTracking().Where(access => access.BrokerageCompanyId == _companyId && access.IsActive).ToListAsync()
            : [];
        var commissionAgreements = IsBrokerView
            ? await _database.CommissionAgreements.AsNoTracking().Where(item => item.BrokerageCompanyId == _companyId).ToListAsync()
            : [];
        var targetCurrency = CurrencyComboBox.SelectedItem?.ToString() ?? "EGP";
        var maximumBudget = ParseDecimal(BudgetTextBox.Text);
        var maximumDownPayment = ParseDecimal(MaxDownPaymentTextBox.Text);
        var minimumInstallmentMonths = ParseInt(MinInstallmentMonthsTextBox.Text);
        var handoverYear = int.TryParse(HandoverYearComboBox.SelectedItem?.ToString(), out var year) ? (int?)year : null;
        var results = new List<SearchResultItem>();
        var matchEvidence = new List<PropertyMatchEvidence>();
        var offers = new PropertyOfferLookup(currencyPrices, accessRecords, commissionAgreements, resales);
        // Computed once per pass; 0 means no rate is known for the target currency.
        var divisor = CurrencyDivisor(targetCurrency);
        var maximumFloorWithoutElevator = ParseInt(MaximumFloorWithoutElevatorTextBox.Text);

        foreach (var unit in units)
        {
            // The brokerage's access record for the project supplies a price adjustment; with no
            // record the value is 0m and AdjustPrice returns the price unchanged.
            var access = offers.Access(unit.RealEstateProjectId);
            var commission = offers.Commission(unit.RealEstateProjectId);
            var adjustedPrice = AdjustPrice(unit.Price, access?.PriceAdjustmentType, access?.PriceAdjustmentValue ?? 0m);
            // Unit prices are stored in EGP and divided by EGP-per-unit; with 5,000,000 EGP and a
            // rate of 50, the price is 100,000 in the target currency. With divisor 0, the
            // adjusted amount is used as it is.
            var price = divisor > 0 ? adjustedPrice / divisor : adjustedPrice;
            // A fixed price that offers.FixedPrice finds for the project owner and target currency
            // replaces the converted price, and the access adjustment is still applied to it.
            var fixedPrice = offers.FixedPrice(unit.Id, unit.RealEstateProject!.OwnerCompanyId, targetCurrency);
            if (fixedPrice is not null)
                price = AdjustPrice(fixedPrice.Amount, access?.PriceAdjustmentType, access?.PriceAdjustmentValue ?? 0m);
            // A brokerage's own fixed price in the target currency comes last and wins over both,
            // with no adjustment.
            var brokerageFixedPrice = IsBrokerView ? offers.FixedPrice(unit.Id, _companyId, targetCurrency) : null;
            if (brokerageFixedPrice is not null)
                price = brokerageFixedPrice.Amount;
            // The agent's share of the brokerage commission: price 2,000,000 at 2 percent gives
            // 40,000, and an agent share of 50 gives 20,000. A fixed commission is converted with
            // the same divisor, and with no agreement the result is 0.
            var commissionDelivered = (commission is null ? 0m : commission.BrokerageCommissionType == AdjustmentType.Percentage ? price * commission.BrokerageCommissionValue / 100m : divisor > 0 ? commission.BrokerageCommissionValue / divisor : commission.BrokerageCommissionValue) * (commission?.AgentSharePercent ?? 0m) / 100m;
            // Exclusion codes go to the server as evidence, while differences become the visible
            // explanation; the budget check adds only a difference and an over-budget percent.
            var exclusions = new List<string>();
            var differences = new List<string>();
            decimal? budgetOverPercent = null;
            string? budgetDifference = null;

            if (typeValue.HasValue && unit.PropertyType != typeValue.Value)
            {
                exclusions.Add("type");
                differences.Add(PropertyTypeDifferenceText(TypeText(unit.PropertyType)));
            }
            if (minimumArea.HasValue && unit.LivingAreaSquareMeters < minimumArea.Value)
            {
                exclusions.Add("area");
                differences.Add(AreaDifferenceText(unit.LivingAreaSquareMeters));
            }
            if (minimumBedrooms.HasValue && unit.Bedrooms < minimumBedrooms.Value)
            {
                exclusions.Add("bedrooms");
                differences.Add(BedroomDifferenceText(unit.Bedrooms));
            }
            // A unit with an unknown floor fails any set minimum or maximum floor.
            if (minimumFloor.HasValue && (unit.Floor is null || unit.Floor.Value < minimumFloor.Value))
            {
                exclusions.Add("minFloor");
                differences.Add(FloorRangeDifferenceText(unit.Floor));
            }
            if (maximumFloor.HasValue && (unit.Floor is null || unit.Floor.Value > maximumFloor.Value))
            {
                exclusions.Add("maxFloor");
                differences.Add(FloorRangeDifferenceText(unit.Floor));
            }
            // Example: price 1,200,000 against budget 1,000,000 gives an overage of 200,000 and 20
            // percent; a budget of 0 counts as 100 percent over.
            if (maximumBudget.HasValue && price > maximumBudget.Value)
            {
                var over = price - maximumBudget.Value;
                budgetOverPercent = maximumBudget.Value > 0 ? over / maximumBudget.Value * 100m : 100m;
                budgetDifference = OverBudgetText(over, targetCurrency);
                differences.Add(budgetDifference);
            }
            // Each feature check counts only when its box is ticked.
            ScoreFeature(SeaViewCheckBox, unit.HasSeaView, Localization.UiTranslator.Text("kein Meerblick"), differences, exclusions);
            ScoreFeature(SeaAccessCheckBox, unit.HasSeaAccess, Localization.UiTranslator.Text("kein Meerzugang"), differences, exclusions);
            ScoreFeature(PrivateBeachCheckBox, unit.HasPrivateBeach, Localization.UiTranslator.Text("kein Privatstrand"), differences, exclusions);
            ScoreFeature(PoolViewCheckBox, unit.HasPoolView, Localization.UiTranslator.Text("kein Poolblick"), differences, exclusions);
            ScoreFeature(WaterFilterCheckBox, unit.HasWaterFilter, Localization.UiTranslator.Text("kein Trinkwasserfilter"), differences, exclusions);
            ScoreFeature(ElevatorCheckBox, unit.HasElevator, Localization.UiTranslator.Text("kein Aufzug"), differences, exclusions);
            ScoreFeature(FurnishedCheckBox, unit.IsFurnished, Localization.UiTranslator.Text("nicht möbliert"), differences, exclusions);
            ScoreFeature(BalconyCheckBox, unit.HasBalcony, Localization.UiTranslator.Text("kein Balkon"), differences, exclusions);
            ScoreFeature(TerraceCheckBox, unit.HasTerrace, Localization.UiTranslator.Text("keine Terrasse"), differences, exclusions);
            ScoreFeature(GardenCheckBox, unit.HasGarden, Localization.UiTranslator.Text("kein Garten"), differences, exclusions);
            // Either a private or a shared pool satisfies the pool requirement.
            ScoreFeature(PoolCheckBox, unit.HasPrivatePool || unit.HasSharedPool, Localization.UiTranslator.Text("kein Pool"), differences, exclusions);
            if (ExcludeTopFloorCheckBox.IsChecked == true && unit.IsTopFloor) { exclusions.Add("topFloor"); differences.Add(Localization.UiTranslator.Text("Dachwohnung")); }
            // Units with an elevator always pass; without one, an unknown floor or a floor above
            // the limit fails, so limit 2 rejects floor 3.
            if (maximumFloorWithoutElevator.HasValue && !unit.HasElevator && (unit.Floor is null || unit.Floor.Value > maximumFloorWithoutElevator.Value))
            {
                exclusions.Add("floorWithoutElevator");
                differences.Add(FloorWithoutElevatorText(maximumFloorWithoutElevator.Value));
            }
            // Only the year is compared: for a chosen year Y, a handover in December of Y passes,
            // a handover in January of Y+1 fails, and an unknown handover date fails.
            if (handoverYear.HasValue && (unit.HandoverDate is null || unit.HandoverDate.Value.Year > handoverYear.Value))
            {
                exclusions.Add("handover");
                differences.Add(unit.HandoverDate is { } handover ? LateHandoverText(handover) : Localization.UiTranslator.Text("Übergabetermin unbekannt"));
            }
            // At least one plan must meet both limits together; a unit with no plans fails
            // whenever either limit is set.
            if (maximumDownPayment.HasValue || minimumInstallmentMonths.HasValue)
            {
                var paymentPlanMatches = unit.PaymentPlans.Any(plan =>
                    (!maximumDownPayment.HasValue || plan.DownPaymentPercent <= maximumDownPayment.Value) &&
                    (!minimumInstallmentMonths.HasValue || plan.InstallmentPeriodMonths >= minimumInstallmentMonths.Value));
                if (!paymentPlanMatches)
                {
                    exclusions.Add("paymentPlan");
                    differences.Add(Localization.UiTranslator.Text("kein Zahlungsplan erfüllt Anzahlung/Laufzeit"));
                }
            }

            // Rows and evidence are appended in pairs, so index i of matchEvidence belongs to
            // results[i]. A unit loaded only through a broker's resale offer may fail this check
            // and then appear only as its resale rows.
            if (PropertySearchScope.Includes(unit.Status, stock))
            {
                // A held row shows the held status text and the kind Held instead of the unit's
                // own status.
                var heldForCustomer = PropertySearchScope.CanSelectForCustomer(unit.Status) && reservedUnitIds.Contains(unit.Id);
                matchEvidence.Add(new PropertyMatchEvidence(exclusions.ToArray(), budgetOverPercent));
                results.Add(new SearchResultItem(unit.Id, unit.RealEstateProject?.OwnerCompanyId, string.Empty, unit.Status == PropertyStatus.Blocked
                        ? SearchAssistanceText.Get("scopeHint", MainWindow.CurrentLanguageCode) + (differences.Count > 0 ? " · " + string.Join(" · ", differences) : "")
                        : differences.Count == 0 ? Localization.UiTranslator.Text("Alle Kriterien erfüllt") : string.Join(" · ", differences), unit.RealEstateProject?.Name ?? string.Empty,
                    unit.UnitNumber, unit.RealEstateProject?.City ?? string.Empty, TypeText(unit.PropertyType),
                    PropertyAreaText.Summary(unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, MainWindow.CurrentLanguageCode),
                    RoomsText(unit), FloorText(unit.Floor), DisplayOrDash(unit.ProjectPhase),
                    FormatMoney(price, targetCurrency), IsBrokerView ? FormatMoney(commissionDelivered, targetCurrency) : "–",
                    unit.HandoverDate?.ToString("MM/yyyy") ?? "–", 0, heldForCustomer ? Localization.UiTranslator.Text("Gehalten") : StatusText(unit.Status), heldForCustomer ? "Held" : unit.Status.ToString())
                { ResaleOfferId = null, SourceText = IsBrokerView && unit.RealEstateProject?.OwnerCompanyId == _companyId ? Localization.UiTranslator.Text("Private Immobilie") : Localization.UiTranslator.Text("Bauträgerangebot") });
            }
            // Blocked stock searches show no resale rows; otherwise each active offer of this
            // brokerage for the unit adds its own row after the unit's row.
            foreach (var resale in stock == PropertySearchStock.Blocked ? [] : offers.Resales(unit.Id))
            {
                // Resale prices keep their own currency and are converted here; if either currency
                // has no rate, ConvertCurrency yields 0.
                var resalePrice = ConvertCurrency(resale.AskingPrice, resale.CurrencyCode, targetCurrency);
                var resaleCommission = resale.BrokerageCommissionType == AdjustmentType.Percentage ? resalePrice * resale.BrokerageCommissionValue / 100m : ConvertCurrency(resale.BrokerageCommissionValue, resale.CurrencyCode, targetCurrency);
                // The unit's budget text was computed from the developer price, so it is removed
                // and the budget is checked again against the resale price.
                var resaleDifferences = new List<string>(differences);
                if (budgetDifference is not null)
                    resaleDifferences.Remove(budgetDifference);
                var resaleBudgetOverPercent = ApplyBudget(maximumBudget, resalePrice, targetCurrency, resaleDifferences);
                // Reuses the unit's exclusion codes, because only the price differs between a unit
                // and its resale row.
                matchEvidence.Add(new PropertyMatchEvidence(exclusions.ToArray(), resaleBudgetOverPercent));
                // Resale rows are credited to this company, always show an active, available
                // status, and show commission only for the Agent role.
                results.Add(new SearchResultItem(unit.Id, _companyId, string.Empty, resaleDifferences.Count == 0 ? Localization.UiTranslator.Text("Alle Kriterien erfüllt") : string.Join(" · ", resaleDifferences), unit.RealEstateProject?.Name ?? string.Empty,
                    unit.UnitNumber, unit.RealEstateProject?.City ?? string.Empty, TypeText(unit.PropertyType),
                    PropertyAreaText.Summary(unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, MainWindow.CurrentLanguageCode),
                    RoomsText(unit), FloorText(unit.Floor), DisplayOrDash(unit.ProjectPhase),
                    FormatMoney(resalePrice, targetCurrency), _role == UserRole.Agent ? FormatMoney(resaleCommission, targetCurrency) : "–",
                    unit.HandoverDate?.ToString("MM/yyyy") ?? "–", 0, Localization.UiTranslator.Text("Aktiv"), "Available")
                    { ResaleOfferId = resale.Id, SourceText = Localization.UiTranslator.Text("Weiterverkauf") });
            }
        }

        // Stale or hidden passes stop here, before any server call.
        if (filterRevision != _filterRevision || !IsVisible)
            return;
        // With nothing to score, the server is not called and the empty-result text is shown.
        if (results.Count == 0)
        {
            ResultsGrid.ItemsSource = Array.Empty<SearchResultItem>();
            SummaryText.Text = SearchAssistanceText.Get("empty", MainWindow.CurrentLanguageCode);
            return;
        }

        List<PropertyMatchScore> verifiedScores;
        try
        {
            // Scoring happens on the server; verifiedScores is read by index and has to be in the
            // same order as matchEvidence.
            verifiedScores = await ((App)Application.Current).ServerClient.GetPropertyMatchScoresAsync(matchEvidence);
        }
        catch
        {
            // Any failure, of any exception type, clears the rows, and the message is shown only
            // if this pass is still current.
            if (filterRevision != _filterRevision || !IsVisible)
                return;
            ResultsGrid.ItemsSource = Array.Empty<SearchResultItem>();
            SummaryText.Text = MainWindow.CurrentLanguageCode switch
            {
                "en" => "Matching requires a server connection and an active search licence.",
                "ar" or "ar-EG" => "البحث بالنسبة المئوية محتاج اتصال بالسيرفر وترخيص بحث ساري.",
                _ => "Für die Prozent-Suche sind eine Serververbindung und eine gültige Suchlizenz erforderlich.",
            };
            return;
        }
        if (filterRevision != _filterRevision || !IsVisible)
            return;
        // Pairs each row with its score by index, drops those the server marks as not included,
        // and fills in Score and the percent text that were left empty at build time. It sorts by
        // score descending, then project name, then unit number.
        var ranked = results.Select((item, index) => (item, score: verifiedScores[index]))
            .Where(value => value.score.Included)
            .Select(value => value.item with { Score = value.score.Score, MatchText = $"{value.score.Score} %" })
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.ProjectName)
            .ThenBy(item => item.UnitNumber)
            .ToList();
        ResultsGrid.ItemsSource = ranked;
        if (ranked.Count == 0)
        {
            SummaryText.Text = SearchAssistanceText.Get("empty", MainWindow.CurrentLanguageCode);
            return;
        }

        SummaryText.Text = MainWindow.CurrentLanguageCode switch
        {
            "en" => $"{ranked.Count} matching properties",
            "es" => $"{ranked.Count} inmuebles coincidentes",
            "ru" => $"{ranked.Count} подходящих объектов",
            "ar" or "ar-EG" => $"{ranked.Count} عقارات مطابقة",
            _ => $"{ranked.Count} passende Immobilien"
        };
        // Shows the rate source and its local retrieval time only for a non-EGP currency with a
        // known rate; otherwise the line is cleared.
        var selectedRate = _rates.FirstOrDefault(item => item.BaseCurrencyCode == "EGP" && item.QuoteCurrencyCode == targetCurrency);
        RateInfoText.Text = selectedRate is null || targetCurrency == "EGP"
            ? string.Empty
            : Localization.UiTranslator.Text(selectedRate.Source) + " · " + selectedRate.RetrievedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>
    /// The overage is shown as a whole number with group separators.
    /// </summary>
    private static string OverBudgetText(decimal amount, string currency) => MainWindow.CurrentLanguageCode switch
    {
        "en" => $"{amount:N0} {currency} over budget",
        "es" => $"{amount:N0} {currency} por encima del presupuesto",
        "ru" => $"{amount:N0} {currency} сверх бюджета",
        "ar" or "ar-EG" => $"{amount:N0} {currency} فوق الميزانية",
        _ => $"{amount:N0} {currency} über Budget"
    };

    private static string LocationDifferenceText(string location) => MainWindow.CurrentLanguageCode switch
    {
        "en" => "different location: " + location,
        "es" => "ubicación diferente: " + location,
        "ru" => "другое местоположение: " + location,
        "ar" or "ar-EG" => "موقع مختلف: " + location,
        _ => "anderer Standort: " + location
    };

    private static string ProjectDifferenceText(string project) => MainWindow.CurrentLanguageCode switch
    {
        "en" => "different project: " + project,
        "es" => "proyecto diferente: " + project,
        "ru" => "другой проект: " + project,
        "ar" or "ar-EG" => "مشروع مختلف: " + project,
        _ => "anderes Projekt: " + project
    };

    private static string PropertyTypeDifferenceText(string type) => MainWindow.CurrentLanguageCode switch
    {
        "en" => "different property type: " + type,
        "es" => "tipo de inmueble diferente: " + type,
        "ru" => "другой тип недвижимости: " + type,
        "ar" or "ar-EG" => "نوع عقار مختلف: " + type,
        _ => "anderer Immobilientyp: " + type
    };

    private static string AreaDifferenceText(decimal area) => MainWindow.CurrentLanguageCode switch
    {
        "en" => $"only {area:0.##} m²",
        "es" => $"solo {area:0.##} m²",
        "ru" => $"только {area:0.##} м²",
        "ar" or "ar-EG" => $"المساحة {area:0.##} م² فقط",
        _ => $"nur {area:0.##} m²"
    };

    private static string BedroomDifferenceText(int bedrooms) => MainWindow.CurrentLanguageCode switch
    {
        "en" => $"only {bedrooms} bedrooms",
        "es" => $"solo {bedrooms} dormitorios",
        "ru" => $"только {bedrooms} спален",
        "ar" or "ar-EG" => $"{bedrooms} غرف نوم فقط",
        _ => $"nur {bedrooms} Schlafzimmer"
    };

    private static string FloorRangeDifferenceText(int? floor) => MainWindow.CurrentLanguageCode switch
    {
        "en" => $"floor {floor?.ToString() ?? "unknown"} outside preferred range",
        "es" => $"planta {floor?.ToString() ?? "desconocida"} fuera del rango deseado",
        "ru" => $"этаж {floor?.ToString() ?? "неизвестен"} вне желаемого диапазона",
        "ar" or "ar-EG" => $"الطابق {floor?.ToString() ?? "غير معروف"} خارج النطاق المطلوب",
        _ => $"Stockwerk {floor?.ToString() ?? "unbekannt"} außerhalb des Wunschbereichs"
    };

    private static string FloorWithoutElevatorText(int floor) => MainWindow.CurrentLanguageCode switch
    {
        "en" => $"without elevator above floor {floor}",
        "es" => $"sin ascensor por encima de la planta {floor}",
        "ru" => $"без лифта выше {floor}-го этажа",
        "ar" or "ar-EG" => $"بدون مصعد أعلى من الطابق {floor}",
        _ => $"ohne Aufzug höher als Stockwerk {floor}"
    };

    /// <summary>
    /// Only month and year are shown, matching the year-only comparison in SearchCoreAsync.
    /// </summary>
    private static string LateHandoverText(DateTime handover) => MainWindow.CurrentLanguageCode switch
    {
        "en" => $"handover not until {handover:MM/yyyy}",
        "es" => $"entrega no antes de {handover:MM/yyyy}",
        "ru" => $"передача только {handover:MM/yyyy}",
        "ar" or "ar-EG" => $"التسليم ليس قبل {handover:MM/yyyy}",
        _ => $"Übergabe erst {handover:MM/yyyy}"
    };

    /// <summary>
    /// Studio arms come first, so a studio shows only bathrooms whatever the language; other types
    /// show bedrooms and bathrooms.
    /// </summary>
    private static string RoomsText(PropertyUnit unit) => MainWindow.CurrentLanguageCode switch
    {
        "en" when unit.PropertyType == PropertyType.Studio => $"{unit.Bathrooms} bath",
        "es" when unit.PropertyType == PropertyType.Studio => $"{unit.Bathrooms} baño",
        "ru" when unit.PropertyType == PropertyType.Studio => $"{unit.Bathrooms} ванная",
        "ar" or "ar-EG" when unit.PropertyType == PropertyType.Studio => $"{unit.Bathrooms} حمام",
        _ when unit.PropertyType == PropertyType.Studio => $"{unit.Bathrooms} Bad",
        "en" => $"{unit.Bedrooms} bed / {unit.Bathrooms} bath",
        "es" => $"{unit.Bedrooms} dorm. / {unit.Bathrooms} baños",
        "ru" => $"{unit.Bedrooms} сп. / {unit.Bathrooms} ван.",
        "ar" or "ar-EG" => $"{unit.Bedrooms} نوم / {unit.Bathrooms} حمام",
        _ => $"{unit.Bedrooms} SZ / {unit.Bathrooms} Bad"
    };

    /// <summary>
    /// Restores the defaults set at load, including available stock for a customer search, and
    /// clears results without searching.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        CityComboBox.Text = string.Empty;
        ProjectComboBox.SelectedIndex = 0;
        StockComboBox.SelectedIndex = _customer is null ? 0 : 1;
        TypeComboBox.SelectedIndex = 0;
        BudgetTextBox.Clear();
        MinAreaTextBox.Clear();
        MinBedroomsTextBox.Clear();
        MinimumFloorTextBox.Clear();
        MaximumFloorTextBox.Clear();
        MaximumFloorWithoutElevatorTextBox.Clear();
        ExcludeTopFloorCheckBox.IsChecked = false;
        ElevatorCheckBox.IsChecked = false;
        HandoverYearComboBox.SelectedIndex = 0;
        MaxDownPaymentTextBox.Clear();
        MinInstallmentMonthsTextBox.Clear();
        SeaViewCheckBox.IsChecked = false;
        SeaAccessCheckBox.IsChecked = false;
        PrivateBeachCheckBox.IsChecked = false;
        PoolViewCheckBox.IsChecked = false;
        WaterFilterCheckBox.IsChecked = false;
        FurnishedCheckBox.IsChecked = false;
        BalconyCheckBox.IsChecked = false;
        TerraceCheckBox.IsChecked = false;
        GardenCheckBox.IsChecked = false;
        PoolCheckBox.IsChecked = false;
        InvalidateResults();
    }

    private void ResultsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Ignored while a search runs or when no result row is selected.
        if (_searchRunning || ResultsGrid.SelectedItem is not SearchResultItem item)
            return;
        // Resale rows open the resale offer editor; every other row opens the unit editor.
        if (item.ResaleOfferId is Guid resaleId)
            new ResaleOfferEditWindow(_database, _companyId, _role, resaleId, ((App)Application.Current).ServerClient) { Owner = this }.ShowDialog();
        else
            new PropertyEditWindow(_database, _companyId, item.Id, readOnly: !((_role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator) || ((_role is UserRole.DeveloperAdministrator or UserRole.BrokerageAdministrator or UserRole.Agent) && item.OwnerCompanyId == _companyId))) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Checks the selected row again against the database before storing anything for the customer,
    /// and refuses duplicates. A resale row stores an interest for this brokerage, while any other
    /// row stores a property selection.
    /// </summary>
    private async void SelectForCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (_customer is null || ResultsGrid.SelectedItem is not SearchResultItem item)
        {
            MessageBox.Show("Bitte zuerst eine Immobilie auswählen.");
            return;
        }
        if (_searchRunning)
            return;

        // Left as a query, so the visible-project check runs inside the single unit lookup.
        var selectableProjectIds = VisibleProjectsQuery().Select(project => project.Id);
        var unit = await _database.PropertyUnits.AsNoTracking().SingleOrDefaultAsync(unit => unit.Id == item.Id && selectableProjectIds.Contains(unit.RealEstateProjectId));
        // A resale row needs its offer to be still active, for this unit and owned by this
        // brokerage; a unit row needs the unit's current status to pass CanSelectForCustomer.
        var selectable = unit is not null && (item.ResaleOfferId.HasValue
            ? await _database.PropertyResaleOffers.AsNoTracking().AnyAsync(offer => offer.Id == item.ResaleOfferId.Value && offer.PropertyUnitId == item.Id && offer.BrokerageCompanyId == _companyId && offer.IsActive)
            : PropertySearchScope.CanSelectForCustomer(unit.Status));
        if (!selectable)
        {
            MessageBox.Show(SearchAssistanceText.Get("selectBlocked", MainWindow.CurrentLanguageCode));
            return;
        }
        if (item.ResaleOfferId is Guid offerId)
        {
            // A customer can be marked as interested in a resale offer only once per brokerage.
            var alreadyInterested = await _database.ResaleOfferInterests.AnyAsync(interest => interest.PropertyResaleOfferId == offerId && interest.CustomerProfileId == _customer.Id && interest.BrokerageCompanyId == _companyId);
            if (alreadyInterested)
            {
                MessageBox.Show(Localization.UiTranslator.Text("Dieser Kunde ist für das Weiterverkaufsangebot bereits als Interessent vorgemerkt."), Localization.UiTranslator.Text("Bereits vorgemerkt"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _database.ResaleOfferInterests.Add(new ResaleOfferInterest
            {
                PropertyResaleOfferId = offerId,
                BrokerageCompanyId = _companyId,
                CustomerProfileId = _customer.Id,
                CreatedByUserAccountId = AppSession.UserId,
                Status = ResaleInterestStatus.Interested
            });
            // Saves through the shared context right after adding.
            await _database.SaveChangesAsync();
            MessageBox.Show(string.Format(Localization.UiTranslator.Text("{0} wurde als Interessent für den Weiterverkauf vorgemerkt."), _customer.FullName), Localization.UiTranslator.Text("Interessent vorgemerkt"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A property selection is unique per customer and unit.
        var alreadySelected = await _database.CustomerPropertySelections.AnyAsync(selection => selection.CustomerProfileId == _customer.Id && selection.PropertyUnitId == item.Id);
        if (alreadySelected)
        {
            MessageBox.Show("Diese Immobilie ist für den Kunden bereits vorgemerkt.", "Bereits vorgemerkt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _database.CustomerPropertySelections.Add(new CustomerPropertySelection
        {
            CustomerProfileId = _customer.Id,
            PropertyUnitId = item.Id
        });
        await _database.SaveChangesAsync();
        MessageBox.Show($"Die Einheit {item.UnitNumber} wurde für {_customer.FullName} vorgemerkt.", "Immobilie vorgemerkt", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns EGP per unit of the target currency: 1 for EGP itself and 0 when no EGP-based rate
    /// exists, which callers treat as no conversion.
    /// </summary>
    private decimal CurrencyDivisor(string targetCurrency)
    {
        if (targetCurrency == "EGP") return 1m;
        return _rates.FirstOrDefault(rate => rate.BaseCurrencyCode == "EGP" && rate.QuoteCurrencyCode == targetCurrency)?.BaseUnitsPerQuoteUnit ?? 0m;
    }

    /// <summary>
    /// Converts through EGP: 100,000 at 50 EGP each is 5,000,000 EGP, and at 48 per target unit
    /// that is about 104,167. If either rate is missing, the result is 0.
    /// </summary>
    private decimal ConvertCurrency(decimal amount, string sourceCurrency, string targetCurrency)
    {
        if (sourceCurrency == targetCurrency)
            return amount;
        var sourceDivisor = CurrencyDivisor(sourceCurrency);
        var targetDivisor = CurrencyDivisor(targetCurrency);
        return sourceDivisor > 0 && targetDivisor > 0 ? amount * sourceDivisor / targetDivisor : 0m;
    }

    /// <summary>
    /// Adds the over-budget text and returns the percent over, with the same rules as the unit
    /// check in SearchCoreAsync; it returns null when no budget is set or the price is within it.
    /// </summary>
    private static decimal? ApplyBudget(decimal? budget, decimal price, string currency, ICollection<string> differences)
    {
        if (!budget.HasValue || price <= budget.Value)
            return null;
        var over = price - budget.Value;
        differences.Add(OverBudgetText(over, currency));
        return budget.Value > 0 ? over / budget.Value * 100m : 100m;
    }

    /// <summary>
    /// Adds an exclusion code made from the checkbox name, such as feature:SeaViewCheckBox,
    /// together with the readable text.
    /// </summary>
    private static void ScoreFeature(CheckBox checkBox, bool available, string explanation, ICollection<string> differences, ICollection<string> mismatches)
    {
        if (checkBox.IsChecked == true && !available)
        {
            mismatches.Add("feature:" + checkBox.Name);
            differences.Add(explanation);
        }
    }

    /// <summary>
    /// A percentage raises or lowers the price by that share, so 5 on 1,000,000 gives 1,050,000; an
    /// absolute value is added; a missing type or zero value leaves the price as it is.
    /// </summary>
    private static decimal AdjustPrice(decimal price, AdjustmentType? type, decimal value)
        => type.HasValue && value != 0m
            ? type.Value == AdjustmentType.Percentage ? price * (1m + value / 100m) : price + value
            : price;

    /// <summary>
    /// Uses the current culture and allows group separators; empty or unparsable text gives null,
    /// which means no filter.
    /// </summary>
    private static decimal? ParseDecimal(string text) => decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) ? value : null;
    /// <summary>
    /// Uses default integer parsing, so empty or non-numeric text gives null and leaves the filter
    /// unset.
    /// </summary>
    private static int? ParseInt(string text) => int.TryParse(text, out var value) ? value : null;
    private static string FormatMoney(decimal amount, string currency) => $"{amount:N0} {currency}";
    private static string DisplayOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "–" : value.Trim();
    /// <summary>
    /// Floor 0 gets the ground floor label in each language; an unknown floor shows a dash.
    /// </summary>
    private string FloorText(int? floor) => floor is null ? "–" : MainWindow.CurrentLanguageCode switch
    {
        "de" => floor == 0 ? "EG" : $"{floor}. OG",
        "es" => floor == 0 ? "Planta baja" : $"Planta {floor}",
        "ru" => floor == 0 ? "1-й этаж" : $"{floor}-й этаж",
        "ar" or "ar-EG" => floor == 0 ? "أرضي" : $"الدور {floor}",
        _ => floor == 0 ? "Ground" : $"Floor {floor}",
    };
    /// <summary>
    /// Writes with the current culture, so ParseDecimal reads the value back the same way.
    /// </summary>
    private static string FormatFilter(decimal? value) => value?.ToString(CultureInfo.CurrentCulture) ?? "";
    private static string FormatWhole(decimal? value) => value?.ToString("0", CultureInfo.CurrentCulture) ?? "";
    /// <summary>
    /// Named types use German keys for the translator; other types fall back to their enum name as
    /// the key.
    /// </summary>
    private static string TypeText(PropertyType type) => Localization.UiTranslator.Text(type switch
    {
        PropertyType.Apartment => "Wohnung",
        PropertyType.CommercialUnit => "Gewerbe",
        PropertyType.Land => "Grundstück",
        PropertyType.Townhouse => "Reihenhaus",
        _ => type.ToString()
    });

    /// <summary>
    /// Statuses not named here all show the not-available text.
    /// </summary>
    private static string StatusText(PropertyStatus status) => Localization.UiTranslator.Text(status switch
    {
        PropertyStatus.Available => "Verfügbar",
        PropertyStatus.Reserved => "Reserviert",
        PropertyStatus.Sold => "Verkauft",
        PropertyStatus.Blocked => "Gesperrt",
        _ => "Nicht verfügbar"
    });

    private sealed record TypeOption(PropertyType? Value, string Label);
    private sealed record ProjectOption(Guid? Id, string Name);
    private sealed record StockOption(PropertySearchStock Value, string Label);
    /// <summary>
    /// Id is always the unit id, even on resale rows. Score and MatchText start as 0 and empty, and
    /// are filled by the with expression after server scoring.
    /// </summary>
    private sealed record SearchResultItem(Guid Id, Guid? OwnerCompanyId, string MatchText, string Explanation, string ProjectName, string UnitNumber, string City, string TypeText, string AreaText, string RoomsText, string FloorText, string ProjectPhase, string CustomerPriceText, string CommissionText, string HandoverText, int Score, string StatusText, string StatusKind)
    {
        /// <summary>
        /// Null for developer rows; a value marks a resale row and sends double-click and selection
        /// down the resale path.
        /// </summary>
        public Guid? ResaleOfferId { get; init; }
        public string SourceText { get; init; } = string.Empty;
    }
}
