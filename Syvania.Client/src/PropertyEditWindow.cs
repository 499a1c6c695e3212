/*
 * A WPF dialog that creates a new property unit or edits or views a stored one, working directly
 * on a shared Entity Framework context. The constructor builds the whole form in code and wires
 * the events. Loading waits for the Loaded event: it reads exchange rates, then either fills the
 * fields from the stored unit (with its project fixed) or lists the company's own projects for a
 * new unit. The fields _loaded, _switchingCurrency and _currentCurrency work together so that
 * filling or reverting the currency box never triggers a conversion. SaveAsync validates every
 * input, copies the values onto a tracked or newly added entity, adds audit entries and saves them
 * in one call, clearing the change tracker if that fails.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data.Persistence;

namespace Syvania.Client;

/// <summary>
/// Creates or edits one property unit. With no unit id a new unit is created in one of the
/// company's own projects. ShowDialog returns true only after a save. A read-only window shows
/// the same fields disabled and offers no save. The stored price keeps its currency; only an
/// explicit currency switch converts it, and only with a valid saved exchange rate.
/// </summary>
public sealed class PropertyEditWindow : Window
{
    /// <summary>
    /// Default choices for the currency box. Fill appends a stored code that is not in this list,
    /// so an unusual currency stays selectable and is saved unchanged.
    /// </summary>
    private static readonly string[] CurrencyCodes = ["EGP", "AED", "EUR", "USD", "GBP", "CHF", "RUB", "SAR", "QAR"];

    /// <summary>
    /// The shared context: SaveAsync adds or modifies entities on it, and its catch clears the
    /// tracker so failed changes are not carried into a later save by another window.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    /// <summary>
    /// Null means create mode. This choice drives the title, whether the files and exposé buttons
    /// are visible, which load path runs, and which audit entries are written.
    /// </summary>
    private readonly Guid? _propertyUnitId;
    private readonly bool _readOnly;
    private readonly SyvaniaServerClient? _serverClient;
    /// <summary>
    /// Captured once at construction. A code starting with "ar" switches the layout to
    /// right-to-left, and the code selects the localized messages and price-per-area labels.
    /// </summary>
    private readonly string _language = MainWindow.CurrentLanguageCode;
    /// <summary>
    /// Filled once in LoadAsync and empty until then, so a currency switch finds no rate if loading
    /// failed before this line.
    /// </summary>
    private IReadOnlyList<ExchangeReferenceRate> _rates = [];
    /// <summary>
    /// The currency the price text is currently in, and the code SaveAsync stores. It changes only
    /// after a successful conversion or in Fill, so after a refused switch it still names the old
    /// currency.
    /// </summary>
    private string _currentCurrency = "EGP";
    /// <summary>
    /// Set in LoadAsync's finally block, even after a failure. SwitchCurrency ignores every
    /// selection change that happens before it.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Once set, SaveAsync returns at once, and its finally block leaves the save button disabled.
    /// </summary>
    private bool _loadFailed;
    /// <summary>
    /// Raised around programmatic SelectedItem changes on the currency box, so the SelectionChanged
    /// handler returns early instead of converting again.
    /// </summary>
    private bool _switchingCurrency;
    /// <summary>
    /// Blocks a second SaveAsync while the first is still awaiting the database.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Holds ProjectOption records. In edit mode it contains only the unit's own project and is
    /// disabled.
    /// </summary>
    private readonly ComboBox _project = new() { DisplayMemberPath = nameof(ProjectOption.Name) };
    private readonly TextBox _unitNumber = new() { MaxLength = 100 };
    private readonly TextBox _building = new() { MaxLength = 100 };
    private readonly TextBox _phase = new() { MaxLength = 100 };
    private readonly TextBox _floor = new();
    /// <summary>
    /// The type, status and maintenance-frequency boxes hold Option&lt;T&gt; records and display
    /// their Label. SaveAsync casts their SelectedItem back to the matching Option&lt;T&gt;.
    /// </summary>
    private readonly ComboBox _type = new() { DisplayMemberPath = "Label" };
    private readonly ComboBox _status = new() { DisplayMemberPath = "Label" };
    private readonly TextBox _living = new();
    private readonly TextBox _gross = new();
    private readonly TextBox _land = new();
    private readonly TextBox _garden = new();
    private readonly TextBox _roof = new();
    private readonly TextBox _bedrooms = new();
    private readonly TextBox _bathrooms = new();
    private readonly TextBox _price = new();
    private readonly ComboBox _currency = new();
    /// <summary>
    /// Rewritten by UpdatePricePerArea on every change to the price, living area or gross area
    /// text, and after loading and after each currency switch.
    /// </summary>
    private readonly TextBlock _pricePerArea = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBox _downPayment = new();
    private readonly TextBox _installmentMonths = new();
    private readonly TextBox _installmentInterval = new();
    private readonly TextBox _cashDiscount = new();
    private readonly DatePicker _handover = new();
    private readonly TextBox _maintenanceFee = new();
    private readonly ComboBox _maintenanceFrequency = new() { DisplayMemberPath = "Label" };
    private readonly TextBox _view = new() { MaxLength = 200 };
    private readonly TextBox _notes = new() { MaxLength = 3000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly CheckBox _balcony = new(), _terrace = new(), _gardenFlag = new(), _privatePool = new(), _sharedPool = new(),
        _seaView = new(), _poolView = new(), _seaAccess = new(), _privateBeach = new(), _elevator = new(), _topFloor = new(),
        _waterFilter = new(), _furnished = new();
    /// <summary>
    /// Shows validation, load and save errors. It is cleared at the start of each save attempt.
    /// </summary>
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.Firebrick, Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// IsDefault lets Enter trigger a save, just as IsCancel on the cancel button lets Escape close
    /// the window.
    /// </summary>
    private readonly Button _save = new() { IsDefault = true };
    private readonly Button _files = new();
    private readonly Button _expose = new();
    private readonly Button _help = new();
    private readonly Button _cancel = new() { IsCancel = true };
    /// <summary>
    /// Section and Fields append their headings and field panels here in reading order. For a
    /// read-only window the whole panel is disabled at once.
    /// </summary>
    private readonly StackPanel _form = new();

    public PropertyEditWindow(ImmobilienDbContext db, Guid companyId, Guid? propertyUnitId = null, bool readOnly = false, SyvaniaServerClient? serverClient = null)
    {
        _database = db;
        _companyId = companyId;
        _propertyUnitId = propertyUnitId;
        _readOnly = readOnly;
        _serverClient = serverClient;
        // A null id takes precedence over readOnly, so a read-only window without an id is still
        // titled as a new unit.
        Title = UiTranslator.Text(propertyUnitId is null ? "Neue Immobilie" : readOnly ? "Immobilie ansehen" : "Immobilie bearbeiten");
        Width = 900;
        Height = 760;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        FlowDirection = _language.StartsWith("ar", StringComparison.Ordinal) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // Each enum box lists every value of its enum with a translated label. Index 0 is
        // preselected so the casts in SaveAsync always find an Option.
        _type.ItemsSource = Enum.GetValues<PropertyType>().Select(value => new Option<PropertyType>(value, ProjectMediaLibraryWindow.PropertyTypeText(value))).ToList();
        _status.ItemsSource = Enum.GetValues<PropertyStatus>().Select(value => new Option<PropertyStatus>(value, StatusText(value))).ToList();
        _maintenanceFrequency.ItemsSource = Enum.GetValues<RecurringChargeFrequency>().Select(value => new Option<RecurringChargeFrequency>(value, FrequencyText(value))).ToList();
        _type.SelectedIndex = 0;
        _status.SelectedIndex = 0;
        _maintenanceFrequency.SelectedIndex = 0;
        // EGP is preselected for new units, matching the initial _currentCurrency. This assignment
        // happens before _loaded is set, so it converts nothing.
        _currency.ItemsSource = CurrencyCodes.ToList();
        _currency.SelectedItem = "EGP";

        // Headings and field groups are appended in display order. Section gives every heading
        // except the first child a top margin.
        Section("Einheit");
        Fields(("Projekt", _project), ("Einheitsnummer", _unitNumber), ("Gebäude", _building), ("Bauphase", _phase),
            ("Etage", _floor), ("Immobilientyp", _type), ("Status", _status));
        Section("Flächen und Räume");
        Fields(("Wohnfläche m²", _living), ("Bruttofläche m²", _gross), ("Grundstücksfläche m²", _land), ("Gartenfläche m²", _garden),
            ("Dachfläche m²", _roof), ("Schlafzimmer", _bedrooms), ("Badezimmer", _bathrooms));
        Section("Preis und Zahlung");
        Fields(("Preis", _price), ("Währung", _currency), ("Anzahlung %", _downPayment), ("Laufzeit (Monate)", _installmentMonths),
            ("Ratenintervall (Monate)", _installmentInterval), ("Barzahlungsrabatt %", _cashDiscount), ("Übergabe", _handover),
            ("Wartungsgebühr", _maintenanceFee), ("Wartungsintervall", _maintenanceFrequency));
        // The price-per-area line sits directly below the price and payment fields it is computed
        // from.
        _form.Children.Add(_pricePerArea);
        Section("Ausstattung");
        Fields(("Ausblick", _view));
        var features = new WrapPanel();
        // Each tuple pairs a check box with the untranslated label that is shown as its content.
        // The exposé uses the same labels for its feature list.
        foreach (var (box, label) in new[]
        {
            (_balcony, "Balkon"), (_terrace, "Terrasse"), (_gardenFlag, "Garten"), (_privatePool, "Privatpool"), (_sharedPool, "Gemeinschaftspool"),
            (_seaView, "Meerblick"), (_poolView, "Poolblick"), (_seaAccess, "Meerzugang"), (_privateBeach, "Privatstrand"), (_elevator, "Aufzug"),
            (_topFloor, "Oberste Etage"), (_waterFilter, "Wasserfilter"), (_furnished, "Möbliert")
        })
        {
            box.Content = UiTranslator.Text(label);
            box.Margin = new Thickness(0, 4, 18, 4);
            features.Children.Add(box);
        }
        _form.Children.Add(features);
        Section("Notizen");
        _form.Children.Add(_notes);

        _save.Content = UiTranslator.Text("Speichern");
        _files.Content = UiTranslator.Text("Dateien und Medien");
        _expose.Content = UiTranslator.Text("Exposé");
        _help.Content = UiTranslator.Text("Hilfe");
        _cancel.Content = UiTranslator.Text(readOnly ? "Schließen" : "Abbrechen");
        // The save and exposé handlers await async methods that catch their own exceptions, so a
        // failure ends up in the message text or a message box.
        _save.Click += async (_, _) => await SaveAsync();
        _files.Click += (_, _) => OpenFiles();
        _expose.Click += async (_, _) => await ShowExposeAsync();
        _help.Click += (_, _) => MessageBox.Show(this, PropertyAreaText.Help(_language), Title, MessageBoxButton.OK, MessageBoxImage.Information);
        _cancel.Click += (_, _) => Close();
        _save.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
        // Files belong to a stored unit, so the button appears only when editing one.
        _files.Visibility = propertyUnitId is null ? Visibility.Collapsed : Visibility.Visible;
        // The exposé is built from the stored unit, so it shares the visibility of the files
        // button.
        _expose.Visibility = _files.Visibility;

        // With LastChildFill off, the last right-docked button keeps its natural width instead of
        // stretching across the gap.
        var footer = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 12, 0, 0) };
        foreach (var button in new[] { _files, _expose, _help })
        {
            button.Padding = new Thickness(14, 6, 14, 6);
            button.Margin = new Thickness(0, 0, 8, 0);
            footer.Children.Add(button);
        }
        // Right-docked children are placed from the right edge in order, so Cancel ends up
        // outermost and Save sits to its left.
        foreach (var button in new[] { _cancel, _save })
        {
            button.Padding = new Thickness(14, 6, 14, 6);
            button.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(button, Dock.Right);
            footer.Children.Add(button);
        }

        var bottom = new StackPanel();
        bottom.Children.Add(_message);
        bottom.Children.Add(footer);
        // The bottom panel is added before the scroll viewer, so the scroll viewer fills the
        // remaining space and the message and buttons always stay visible.
        DockPanel.SetDock(bottom, Dock.Bottom);
        var root = new DockPanel { Margin = new Thickness(18) };
        root.Children.Add(bottom);
        root.Children.Add(new ScrollViewer { Content = _form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // Only the price, living area and gross area feed the price-per-area summary, so only
        // these boxes trigger an update.
        foreach (var box in new[] { _price, _living, _gross })
            box.TextChanged += (_, _) => UpdatePricePerArea();
        // This fires for programmatic changes too. SwitchCurrency filters those out through
        // _loaded and _switchingCurrency.
        _currency.SelectionChanged += (_, _) => SwitchCurrency();
        SourceInitialized += (_, _) => WindowViewport.FitToOwnerMonitor(this, Owner);
        // Data loads only once the window is shown, so the form appears first and is filled
        // asynchronously.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // The raw rate rows pass through ExchangeCalculator.SavedOnlineRates before being kept
            // for later currency switches.
            _rates = ExchangeCalculator.SavedOnlineRates(await _database.CurrencyExchangeRates.AsNoTracking().ToListAsync());
            List<ProjectOption> projects;
            if (_propertyUnitId is { } unitId)
            {
                // SingleAsync throws for a unit that no longer exists; that ends in loadFailed.
                var unit = await _database.PropertyUnits.AsNoTracking()
                    .Include(item => item.RealEstateProject)
                    .SingleAsync(item => item.Id == unitId);
                // The list holds only the unit's own project, with an empty name if the navigation
                // is missing. It is disabled so an edit cannot move the unit to another project.
                projects = [new ProjectOption(unit.RealEstateProjectId, unit.RealEstateProject?.Name ?? string.Empty)];
                _project.ItemsSource = projects;
                _project.SelectedIndex = 0;
                _project.IsEnabled = false;
                Fill(unit);
            }
            else
            {
                // New units go into the company's own projects only.
                projects = await _database.RealEstateProjects.AsNoTracking()
                    .Where(project => project.OwnerCompanyId == _companyId)
                    .OrderBy(project => project.Name)
                    .Select(project => new ProjectOption(project.Id, project.Name))
                    .ToListAsync();
                _project.ItemsSource = projects;
                // With no own projects nothing is selected, so SaveAsync stops at its project
                // check until a project exists.
                _project.SelectedIndex = projects.Count > 0 ? 0 : -1;
                if (projects.Count == 0)
                    _message.Text = UiTranslator.Text("Es gibt noch kein eigenes Projekt. Bitte zuerst ein Projekt anlegen.");
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a missing unit, disables saving for good. The exception is
            // logged, and a localized load error replaces whatever message was set.
            _loadFailed = true;
            _save.IsEnabled = false;
            _message.Text = PropertyEditorText.Get("loadFailed", _language);
            ApplicationDiagnostics.LogException("PropertyEditWindow", ex);
        }
        finally
        {
            // Runs after success or failure. Setting _loaded here activates currency switching, a
            // read-only window disables the whole form, and the price-per-area label is computed
            // from the filled values.
            _loaded = true;
            if (_readOnly) _form.IsEnabled = false;
            UpdatePricePerArea();
        }
    }

    /// <summary>
    /// Copies a stored unit into the controls. Decimals pass through Number, so a stored value with
    /// more decimals is shown rounded, for example 1234.567 as 1234.57, and a later save writes
    /// that shown value back.
    /// </summary>
    private void Fill(PropertyUnit unit)
    {
        _unitNumber.Text = unit.UnitNumber;
        _building.Text = unit.Building;
        _phase.Text = unit.ProjectPhase;
        // A null floor becomes empty text, which the Integer helper in SaveAsync reads back as
        // null.
        _floor.Text = unit.Floor?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        Select(_type, unit.PropertyType);
        Select(_status, unit.Status);
        _living.Text = Number(unit.LivingAreaSquareMeters);
        _gross.Text = Number(unit.GrossAreaSquareMeters);
        _land.Text = Number(unit.LandAreaSquareMeters);
        _garden.Text = Number(unit.GardenAreaSquareMeters);
        _roof.Text = Number(unit.RoofAreaSquareMeters);
        // Bedrooms and bathrooms are plain integers, so a stored 0 is shown as 0 rather than left
        // empty.
        _bedrooms.Text = unit.Bedrooms.ToString(CultureInfo.CurrentCulture);
        _bathrooms.Text = unit.Bathrooms.ToString(CultureInfo.CurrentCulture);
        _price.Text = Number(unit.Price);
        // A stored currency outside the usual list is added, so it is shown unchanged.
        if (!CurrencyCodes.Contains(unit.CurrencyCode))
            _currency.ItemsSource = CurrencyCodes.Append(unit.CurrencyCode).ToList();
        // _currentCurrency is set before the selection changes, and the guard is raised around it,
        // so selecting the stored currency never converts the price.
        _currentCurrency = unit.CurrencyCode;
        _switchingCurrency = true;
        _currency.SelectedItem = unit.CurrencyCode;
        _switchingCurrency = false;
        _downPayment.Text = Number(unit.DownPaymentPercent);
        _installmentMonths.Text = unit.InstallmentPeriodMonths?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        _installmentInterval.Text = unit.InstallmentIntervalMonths?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        _cashDiscount.Text = Number(unit.CashDiscountPercent);
        _handover.SelectedDate = unit.HandoverDate;
        _maintenanceFee.Text = Number(unit.MaintenanceFee);
        // If the stored frequency has no matching option, Select keeps the preselected first
        // entry, so a later save would store that entry.
        Select(_maintenanceFrequency, unit.MaintenanceFeeFrequency);
        _view.Text = unit.ViewDescription;
        _balcony.IsChecked = unit.HasBalcony;
        _terrace.IsChecked = unit.HasTerrace;
        _gardenFlag.IsChecked = unit.HasGarden;
        _privatePool.IsChecked = unit.HasPrivatePool;
        _sharedPool.IsChecked = unit.HasSharedPool;
        _seaView.IsChecked = unit.HasSeaView;
        _poolView.IsChecked = unit.HasPoolView;
        _seaAccess.IsChecked = unit.HasSeaAccess;
        _privateBeach.IsChecked = unit.HasPrivateBeach;
        _elevator.IsChecked = unit.HasElevator;
        _topFloor.IsChecked = unit.IsTopFloor;
        _waterFilter.IsChecked = unit.HasWaterFilter;
        _furnished.IsChecked = unit.IsFurnished;
        _notes.Text = unit.Notes;
    }

    /// <summary>
    /// Only an explicit switch converts the price, with a valid saved rate. Without a valid price
    /// or rate the previous currency is selected again and amount and currency stay unchanged.
    /// </summary>
    private void SwitchCurrency()
    {
        // Returns early for programmatic changes, before loading has finished, when nothing is
        // selected, or when the selection equals the price's current currency.
        if (_switchingCurrency || !_loaded || _currency.SelectedItem is not string target || target == _currentCurrency) return;
        string? notice = null;
        // The amount must parse and be positive; blank, zero, negative or unparsable text is
        // refused with a notice.
        if (!TryDecimal(_price.Text, out var amount) || amount is not > 0)
            notice = PropertyEditorText.Get("invalidAmount", _language);
        else if (ExchangeCalculator.TryRate(_currentCurrency, target, _rates, out var rate) && ExchangeCalculator.TryConvert(amount.Value, rate, out var converted))
        {
            _price.Text = Number(converted);
            _currentCurrency = target;
        }
        else
            notice = string.Format(PropertyEditorText.Get("rateMissing", _language), _currentCurrency, target);

        // On any refusal the old currency is reselected under the guard, so this handler does not
        // run a second conversion. Amount and _currentCurrency are left untouched.
        if (notice is not null)
        {
            _switchingCurrency = true;
            _currency.SelectedItem = _currentCurrency;
            _switchingCurrency = false;
            MessageBox.Show(this, notice, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Runs in every case, so the label shows the currency the price is actually in.
        UpdatePricePerArea();
    }

    private void UpdatePricePerArea()
    {
        // The return values are ignored. Unparsable text leaves null, just like blank text, so the
        // label falls back to zero values instead of failing while the user types. Price and
        // living area default to 0; gross area stays nullable.
        TryDecimal(_price.Text, out var price);
        TryDecimal(_living.Text, out var living);
        TryDecimal(_gross.Text, out var gross);
        _pricePerArea.Text = PropertyPricePerArea.Label(_language) + ": " +
            PropertyPricePerArea.Summary(price ?? 0, living ?? 0, gross, _currentCurrency, _language);
    }

    private async Task SaveAsync()
    {
        // Read-only windows, failed loads and saves already in progress are ignored, even if Enter
        // triggers the default button.
        if (_readOnly || _loadFailed || _saving) return;
        _message.Text = string.Empty;
        if (_project.SelectedItem is not ProjectOption project)
        {
            _message.Text = UiTranslator.Text("Bitte ein Projekt auswählen.");
            return;
        }
        // Whitespace-only unit numbers count as empty and are refused.
        var unitNumber = _unitNumber.Text.Trim();
        if (unitNumber.Length == 0)
        {
            _message.Text = UiTranslator.Text("Bitte eine Einheitsnummer eingeben.");
            return;
        }

        // Collects the translated labels of every invalid field, so one message lists all of them
        // at once.
        var invalid = new List<string>();
        // A blank box yields an accepted null. Unparsable or negative text records the label and
        // yields null; for example "-5" parses to -5, fails the ">= 0" test, and its label is
        // recorded.
        decimal? Decimal(TextBox box, string label)
        {
            if (TryDecimal(box.Text, out var value) && value is null or >= 0) return value;
            invalid.Add(UiTranslator.Text(label));
            return null;
        }
        // Parses a whole number in the current culture. Blank yields null, and negatives pass only
        // with allowNegative, which only the floor uses, so "-1" is a valid basement floor but not
        // a bedroom count.
        int? Integer(TextBox box, string label, bool allowNegative = false)
        {
            if (string.IsNullOrWhiteSpace(box.Text)) return null;
            if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) && (allowNegative || value >= 0)) return value;
            invalid.Add(UiTranslator.Text(label));
            return null;
        }

        // Every field is parsed before the check below, so a single message reports all bad fields
        // rather than only the first.
        var floor = Integer(_floor, "Etage", allowNegative: true);
        var living = Decimal(_living, "Wohnfläche m²");
        var gross = Decimal(_gross, "Bruttofläche m²");
        var land = Decimal(_land, "Grundstücksfläche m²");
        var garden = Decimal(_garden, "Gartenfläche m²");
        var roof = Decimal(_roof, "Dachfläche m²");
        var bedrooms = Integer(_bedrooms, "Schlafzimmer");
        var bathrooms = Integer(_bathrooms, "Badezimmer");
        var price = Decimal(_price, "Preis");
        var downPayment = Decimal(_downPayment, "Anzahlung %");
        var installmentMonths = Integer(_installmentMonths, "Laufzeit (Monate)");
        var installmentInterval = Integer(_installmentInterval, "Ratenintervall (Monate)");
        var cashDiscount = Decimal(_cashDiscount, "Barzahlungsrabatt %");
        var maintenanceFee = Decimal(_maintenanceFee, "Wartungsgebühr");
        if (invalid.Count > 0)
        {
            _message.Text = UiTranslator.Text("Bitte gültige Zahlen eingeben:") + " " + string.Join(", ", invalid);
            return;
        }
        // A blank price is an accepted null in Decimal, so this separate check enforces a positive
        // price; zero also fails here.
        if (price is not > 0)
        {
            _message.Text = UiTranslator.Text("Bitte einen gültigen Preis eingeben.");
            return;
        }
        // At least one positive area is required; gross area is never turned into living area.
        if (living is not > 0 && gross is not > 0)
        {
            _message.Text = UiTranslator.Text("Bitte mindestens eine positive Fläche angeben (Wohn- oder Bruttofläche).");
            return;
        }

        // The flag and the disabled button cover the whole database round trip.
        _saving = true;
        _save.IsEnabled = false;
        try
        {
            // One timestamp serves both the creation time and the update time of the same save.
            var now = DateTime.UtcNow;
            PropertyUnit unit;
            string? oldPrice = null, oldCurrency = null, oldStatus = null;
            if (_propertyUnitId is { } unitId)
            {
                // Loaded with tracking this time, so the assignments below become an update on
                // SaveChangesAsync.
                var existing = await _database.PropertyUnits.SingleOrDefaultAsync(item => item.Id == unitId);
                // A unit deleted since loading is treated as a failed load; the finally block then
                // keeps saving disabled.
                if (existing is null)
                {
                    _loadFailed = true;
                    _message.Text = PropertyEditorText.Get("loadFailed", _language);
                    return;
                }
                unit = existing;
                // Old values are captured before being overwritten, for the audit entries. The
                // price uses the invariant culture, so entries do not depend on the user's locale.
                oldPrice = unit.Price.ToString(CultureInfo.InvariantCulture);
                oldCurrency = unit.CurrencyCode;
                oldStatus = unit.Status.ToString();
            }
            else
            {
                // A new unit takes its project from the selection and is added to the context
                // before its fields are set.
                unit = new PropertyUnit { RealEstateProjectId = project.Id, CreatedAtUtc = now };
                _database.PropertyUnits.Add(unit);
            }

            unit.UnitNumber = unitNumber;
            unit.Building = _building.Text.Trim();
            unit.ProjectPhase = _phase.Text.Trim();
            unit.Floor = floor;
            // These casts rely on each enum box having a selection, which the constructor
            // preselects and Select never clears.
            unit.PropertyType = ((Option<PropertyType>)_type.SelectedItem).Value;
            unit.Status = ((Option<PropertyStatus>)_status.SelectedItem).Value;
            // A blank living area is stored as 0, while gross and the other areas keep null.
            unit.LivingAreaSquareMeters = living ?? 0;
            unit.GrossAreaSquareMeters = gross;
            unit.LandAreaSquareMeters = land;
            unit.GardenAreaSquareMeters = garden;
            unit.RoofAreaSquareMeters = roof;
            unit.Bedrooms = bedrooms ?? 0;
            unit.Bathrooms = bathrooms ?? 0;
            unit.Price = price.Value;
            // The stored code is the currency the price text was last converted into, so price and
            // code always match.
            unit.CurrencyCode = _currentCurrency;
            unit.DownPaymentPercent = downPayment;
            unit.InstallmentPeriodMonths = installmentMonths;
            unit.InstallmentIntervalMonths = installmentInterval;
            unit.CashDiscountPercent = cashDiscount;
            unit.HandoverDate = _handover.SelectedDate;
            unit.MaintenanceFee = maintenanceFee;
            unit.MaintenanceFeeFrequency = ((Option<RecurringChargeFrequency>)_maintenanceFrequency.SelectedItem).Value;
            unit.ViewDescription = _view.Text.Trim();
            // "== true" maps both unchecked and indeterminate boxes to false.
            unit.HasBalcony = _balcony.IsChecked == true;
            unit.HasTerrace = _terrace.IsChecked == true;
            unit.HasGarden = _gardenFlag.IsChecked == true;
            unit.HasPrivatePool = _privatePool.IsChecked == true;
            unit.HasSharedPool = _sharedPool.IsChecked == true;
            unit.HasSeaView = _seaView.IsChecked == true;
            unit.HasPoolView = _poolView.IsChecked == true;
            unit.HasSeaAccess = _seaAccess.IsChecked == true;
            unit.HasPrivateBeach = _privateBeach.IsChecked == true;
            unit.HasElevator = _elevator.IsChecked == true;
            unit.IsTopFloor = _topFloor.IsChecked == true;
            unit.HasWaterFilter = _waterFilter.IsChecked == true;
            unit.IsFurnished = _furnished.IsChecked == true;
            unit.Notes = _notes.Text.Trim();
            unit.UpdatedAtUtc = now;

            // A new unit gets one creation entry. An edit gets entries for price, currency and
            // status, each with its old and new value.
            if (_propertyUnitId is null)
            {
                AuditLogWriter.AddCreated(_database, _companyId, "PropertyUnit", unit.Id, unit.UnitNumber);
            }
            else
            {
                AuditLogWriter.AddChange(_database, _companyId, "PropertyUnit", unit.Id, unit.UnitNumber, "Price", oldPrice, unit.Price.ToString(CultureInfo.InvariantCulture));
                AuditLogWriter.AddChange(_database, _companyId, "PropertyUnit", unit.Id, unit.UnitNumber, "CurrencyCode", oldCurrency, unit.CurrencyCode);
                AuditLogWriter.AddChange(_database, _companyId, "PropertyUnit", unit.Id, unit.UnitNumber, "Status", oldStatus, unit.Status.ToString());
            }

            // The unit and its audit entries are written together in this single call.
            await _database.SaveChangesAsync();
            // Setting DialogResult closes the dialog and makes ShowDialog return true; this is the
            // only place that happens.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Pending changes are dropped so a later save on the shared context does not carry them.
            _database.ChangeTracker.Clear();
            ApplicationDiagnostics.LogException("PropertyEditWindow", ex);
            // The exception text is appended to the translated failure message so the user sees
            // the cause.
            _message.Text = UiTranslator.Text("Die Immobilie konnte nicht gespeichert werden.") + " " + ex.Message;
        }
        finally
        {
            // The button comes back unless a load failure was detected, for example a unit that
            // was deleted while the window was open.
            _saving = false;
            _save.IsEnabled = !_loadFailed;
        }
    }

    /// <summary>
    /// Opens the files window modally for the stored unit, passing on the read-only flag and the
    /// server client; for a new unit it does nothing.
    /// </summary>
    private void OpenFiles()
    {
        if (_propertyUnitId is not { } unitId) return;
        new PropertyFilesWindow(_database, unitId, _readOnly, _serverClient) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Builds the exposé from the stored unit, not from unsaved edits, and shows it; the viewer's print
    /// button prints the document with its own footer. Offer fields without a column (contact) stay empty.
    /// </summary>
    private async Task ShowExposeAsync()
    {
        if (_propertyUnitId is not { } unitId) return;
        // Disabled while the exposé is built, so repeated clicks cannot start parallel loads.
        _expose.IsEnabled = false;
        try
        {
            // Reloads the unit with its project and payment plans, so unsaved edits in the form
            // never reach the exposé. A missing unit throws and is reported below.
            var unit = await _database.PropertyUnits.AsNoTracking().Include(item => item.RealEstateProject).Include(item => item.PaymentPlans)
                .SingleAsync(item => item.Id == unitId);
            var project = unit.RealEstateProject!;
            // The unit's own files plus all media of its project; later steps pick the categories
            // they need from both lists.
            var files = await _database.PropertyFiles.AsNoTracking().Where(file => file.PropertyUnitId == unitId).ToListAsync();
            var media = await _database.ProjectMediaFiles.AsNoTracking().Where(file => file.RealEstateProjectId == project.Id).ToListAsync();
            // The brokerage is the current company's name, or empty if no row matches.
            var brokerage = await _database.Companies.AsNoTracking().Where(company => company.Id == _companyId).Select(company => company.Name).SingleOrDefaultAsync() ?? string.Empty;
            // Sources chosen by ExposeMediaLoader.SelectSources are loaded once, then split below
            // into floor plans and payment-plan originals by IsPaymentPlan.
            var plans = await ExposeMediaLoader.LoadAsync(ExposeMediaLoader.SelectSources(unit, files, media), UiTranslator.Text);
            // Project floor plans are the project's media that are not assigned to any unit.
            var projectPlans = await ExposeMediaLoader.LoadAsync(media.Where(file => file.PropertyUnitId is null && file.Category == ProjectMediaCategory.ProjectFloorPlans)
                .Select(file => new ExposeMediaSource(file.StoredFilePath, file.OriginalFileName, false)).ToArray(), UiTranslator.Text);
            // The unit's own photos come first, then the project's; cover images lead each group.
            var pictureFiles = files.Where(file => file.Category == PropertyFileCategory.Photo).OrderByDescending(file => file.IsCoverImage)
                .Select(file => (file.StoredFilePath, file.OriginalFileName, ProjectMediaCategory.UnitPhoto))
                .Concat(media.Where(file => file.PropertyUnitId == unitId ? file.IsAssignmentConfirmed && file.Category == ProjectMediaCategory.UnitPhoto
                        : file.PropertyUnitId is null && file.Category is ProjectMediaCategory.ProjectOverview or ProjectMediaCategory.MarketingRender)
                    .OrderByDescending(file => file.PropertyUnitId == unitId).ThenByDescending(file => file.IsCoverImage)
                    .Select(file => (file.StoredFilePath, file.OriginalFileName, file.Category)));
            // Each picture file is loaded on its own; pages without an image are skipped. The
            // caption is the translated category, a middle dot and the original file name.
            var pictures = new List<ExposePicture>();
            foreach (var (path, name, category) in pictureFiles)
                foreach (var page in await ExposeMediaLoader.LoadAsync([new ExposeMediaSource(path, name, false)], UiTranslator.Text))
                    if (page.Image is { } image) pictures.Add(new ExposePicture(image, ProjectMediaLibraryWindow.CategoryText(category) + " · " + name));

            // Zero or negative values become empty text, so those facts are dropped by the length
            // filter below. Integer counts such as bedrooms convert implicitly to decimal?.
            string Positive(decimal? value) => Number(value is > 0 ? value : null);
            // Facts with empty values are removed before translation, so the exposé lists only
            // filled fields.
            var facts = new[]
            {
                ("Immobilientyp", ProjectMediaLibraryWindow.PropertyTypeText(unit.PropertyType)), ("Wohnfläche m²", Positive(unit.LivingAreaSquareMeters)),
                ("Bruttofläche m²", Positive(unit.GrossAreaSquareMeters)), ("Grundstücksfläche m²", Positive(unit.LandAreaSquareMeters)),
                ("Gartenfläche m²", Positive(unit.GardenAreaSquareMeters)), ("Dachfläche m²", Positive(unit.RoofAreaSquareMeters)),
                ("Schlafzimmer", Positive(unit.Bedrooms)), ("Badezimmer", Positive(unit.Bathrooms)),
                ("Etage", unit.Floor?.ToString(CultureInfo.CurrentCulture) ?? string.Empty), ("Gebäude", unit.Building), ("Bauphase", unit.ProjectPhase)
            }.Where(fact => fact.Item2.Length > 0).Select(fact => new ExposeFact(UiTranslator.Text(fact.Item1), fact.Item2)).ToArray();
            // Only the features set on the unit are kept, translated with the same labels as the
            // form's check boxes.
            var features = new[]
            {
                (unit.HasBalcony, "Balkon"), (unit.HasTerrace, "Terrasse"), (unit.HasGarden, "Garten"), (unit.HasPrivatePool, "Privatpool"), (unit.HasSharedPool, "Gemeinschaftspool"),
                (unit.HasSeaView, "Meerblick"), (unit.HasPoolView, "Poolblick"), (unit.HasSeaAccess, "Meerzugang"), (unit.HasPrivateBeach, "Privatstrand"), (unit.HasElevator, "Aufzug"),
                (unit.IsTopFloor, "Oberste Etage"), (unit.HasWaterFilter, "Wasserfilter"), (unit.IsFurnished, "Möbliert")
            }.Where(feature => feature.Item1).Select(feature => UiTranslator.Text(feature.Item2));
            // As in the reservation window, the unit's own payment fields stand in only when it has
            // no plan rows and at least a down payment or period is set.
            var terms = unit.PaymentPlans.OrderBy(plan => plan.DownPaymentPercent).ThenBy(plan => plan.InstallmentPeriodMonths)
                .Select(plan => ((decimal?)plan.DownPaymentPercent, (int?)plan.InstallmentPeriodMonths, (int?)plan.InstallmentIntervalMonths, plan.CashDiscountPercent)).ToList();
            // For example, a unit without plan rows but with a 10 % down payment yields exactly
            // one column built from its own fields.
            if (terms.Count == 0 && (unit.DownPaymentPercent.HasValue || unit.InstallmentPeriodMonths.HasValue))
                terms.Add((unit.DownPaymentPercent, unit.InstallmentPeriodMonths, unit.InstallmentIntervalMonths, unit.CashDiscountPercent));
            // Each term becomes a column titled "Zahlungsplan 1", "Zahlungsplan 2" and so on, in
            // the sorted order; rows with empty values are dropped from each column.
            var options = terms.Select((plan, index) => new ExposePlanColumn($"{UiTranslator.Text("Zahlungsplan")} {index + 1}", new[]
            {
                ("Anzahlung %", Number(plan.Item1)), ("Laufzeit (Monate)", plan.Item2?.ToString(CultureInfo.CurrentCulture) ?? string.Empty),
                ("Ratenintervall (Monate)", plan.Item3?.ToString(CultureInfo.CurrentCulture) ?? string.Empty), ("Barzahlungsrabatt %", Number(plan.Item4))
            }.Where(row => row.Item2.Length > 0).Select(row => new ExposeFact(UiTranslator.Text(row.Item1), row.Item2)).ToArray())).ToArray();
            // The handover date uses the UI culture's short date format, and the maintenance fee
            // shows its amount, currency and frequency. Empty lines are filtered out and the rest
            // are joined by line breaks.
            var costs = new[]
            {
                unit.HandoverDate is { } handover ? UiTranslator.Text("Übergabe") + ": " + handover.ToString("d", UiTranslator.Culture) : string.Empty,
                unit.MaintenanceFee is { } fee ? UiTranslator.Text("Wartungsgebühr") + ": " + InventoryPriceExport.Money(fee, unit.CurrencyCode, _language) + " · " + FrequencyText(unit.MaintenanceFeeFrequency) : string.Empty
            }.Where(line => line.Length > 0);

            // The location joins only the non-empty district, city and country parts with commas.
            var offer = new StandardExposeOffer
            {
                Project = project.Name,
                Unit = UiTranslator.Text("Einheit") + " " + unit.UnitNumber,
                Location = string.Join(", ", new[] { project.District, project.City, project.Country }.Where(part => part.Length > 0)),
                Brokerage = brokerage,
                Price = InventoryPriceExport.Money(unit.Price, unit.CurrencyCode, _language),
                Summary = unit.ViewDescription,
                Features = string.Join(" · ", features),
                ProjectDescription = project.Description,
                Developer = project.DeveloperName,
                AdditionalCosts = string.Join("\n", costs),
                Status = StatusText(unit.Status),
                Facts = facts,
                Pictures = pictures,
                FloorPlans = plans.Where(page => !page.IsPaymentPlan).ToArray(),
                ProjectPlans = projectPlans,
                PaymentOriginals = plans.Where(page => page.IsPaymentPlan).ToArray(),
                PaymentOptions = options
            };
            // The document is right-to-left exactly when this window is, and receives the
            // company's personalization access.
            var document = new StandardExposeDocument(UiTranslator.Text, UiTranslator.Culture, FlowDirection == FlowDirection.RightToLeft,
                _companyId, ThemeManager.PersonalizationAccessFor(_companyId)).Create([offer]);
            var title = UiTranslator.Text("Exposé") + " · " + offer.Unit;
            // Shown without a modal loop, so the exposé can stay open next to the editor; it
            // closes with its owner.
            var window = new Window { Title = title, Owner = this, Width = 1100, Height = 800, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new DocumentViewer { Document = document } };
            window.Show();
        }
        catch (Exception ex)
        {
            // Missing or unreadable media files do not end up here; the loader shows them as a note in the exposé.
            ApplicationDiagnostics.LogException("PropertyEditWindow", ex);
            // Any failure is logged and shown as a warning; the editor stays usable.
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Re-enabled after success or failure.
            _expose.IsEnabled = true;
        }
    }

    /// <summary>
    /// Adds a translated heading. Only the very first child of the form gets no top margin.
    /// </summary>
    private void Section(string heading)
        => _form.Children.Add(new TextBlock
        {
            Text = UiTranslator.Text(heading),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, _form.Children.Count == 0 ? 0 : 16, 0, 6)
        });

    /// <summary>
    /// Wraps each control in a 260-wide column with its translated label above it. The WrapPanel
    /// reflows the columns when the window width changes, and every control gets a minimum height
    /// of 30.
    /// </summary>
    private void Fields(params (string Label, Control Input)[] fields)
    {
        var panel = new WrapPanel();
        foreach (var (label, input) in fields)
        {
            input.MinHeight = 30;
            var field = new StackPanel { Width = 260, Margin = new Thickness(0, 0, 14, 10) };
            field.Children.Add(new TextBlock { Text = UiTranslator.Text(label), Margin = new Thickness(0, 0, 0, 3) });
            field.Children.Add(input);
            panel.Children.Add(field);
        }
        _form.Children.Add(panel);
    }

    /// <summary>
    /// The box's items must all be Option&lt;T&gt;. If no option matches the value, the current
    /// selection is kept rather than cleared.
    /// </summary>
    private static void Select<T>(ComboBox box, T value)
        => box.SelectedItem = box.Items.Cast<Option<T>>().FirstOrDefault(option => EqualityComparer<T>.Default.Equals(option.Value, value)) ?? box.SelectedItem;

    /// <summary>
    /// Blank text is a valid null; anything else must parse in the current culture.
    /// </summary>
    private static bool TryDecimal(string text, out decimal? value)
    {
        // The value is reset first, so both blank input (true) and unparsable input (false) leave
        // null. NumberStyles.Number accepts group separators; in a German culture "1.234,5" reads
        // as 1234.5.
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed)) return false;
        value = parsed;
        return true;
    }

    /// <summary>
    /// Formats with at most two decimals in the current culture, for example 1250.5 as "1250.5" and
    /// 3 as "3"; null becomes empty text.
    /// </summary>
    private static string Number(decimal? value) => value?.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// Translated status label. An unlisted status falls back to its enum name, which is also
    /// passed through the translator.
    /// </summary>
    internal static string StatusText(PropertyStatus status) => UiTranslator.Text(status switch
    {
        PropertyStatus.Available => "Verfügbar",
        PropertyStatus.Reserved => "Reserviert",
        PropertyStatus.Sold => "Verkauft",
        PropertyStatus.Blocked => "Gesperrt",
        PropertyStatus.Unavailable => "Nicht verfügbar",
        _ => status.ToString()
    });

    /// <summary>
    /// Translated frequency label; any unlisted value is shown as "Keine / unbekannt".
    /// </summary>
    private static string FrequencyText(RecurringChargeFrequency value) => UiTranslator.Text(value switch
    {
        RecurringChargeFrequency.OneTime => "Einmalig",
        RecurringChargeFrequency.Monthly => "Monatlich",
        RecurringChargeFrequency.Quarterly => "Vierteljährlich",
        RecurringChargeFrequency.Yearly => "Jährlich",
        RecurringChargeFrequency.EveryFiveYears => "Alle 5 Jahre",
        _ => "Keine / unbekannt"
    });

    /// <summary>
    /// Project choice shown in the project box by its Name.
    /// </summary>
    private sealed record ProjectOption(Guid Id, string Name);
    /// <summary>
    /// Pairs an enum value with its display label. Select matches entries by Value, not by record
    /// equality.
    /// </summary>
    private sealed record Option<T>(T Value, string Label);
}
