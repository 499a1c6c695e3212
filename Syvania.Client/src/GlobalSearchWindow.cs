/*
 * A modal WPF dialog that searches projects, property units, customers, reservations and companies
 * the user may see, and hands the chosen hit back to the caller. ExecuteSearchAsync is started by
 * the button or Enter and calls the Add*ResultsAsync methods one after another. Each of them loads
 * rows from the EF Core context, keeps the rows the text matcher accepts and appends them to one
 * shared list. The list is then sorted with exact hits first, capped at 100 and bound to the grid.
 * Choosing a row sets SelectedArea, SelectedResult and DialogResult, so the caller must open the
 * window with ShowDialog and read those properties afterwards.
 */
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Input;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;

namespace Syvania.Client;

public partial class GlobalSearchWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly CompanyType _companyType;
    private readonly UserRole _role;
    /// <summary>
    /// Stops a second Enter or click from starting another search while one is still awaiting. The
    /// async void handlers can re-enter, and both searches would then run on the same context.
    /// </summary>
    private bool _searchInProgress;

    /// <summary>
    /// Set only in OpenSelected. It stays null when the window is closed with Close or Escape.
    /// </summary>
    public GlobalSearchArea? SelectedArea { get; private set; }
    public GlobalSearchResult? SelectedResult { get; private set; }

    public GlobalSearchWindow(ImmobilienDbContext database, Guid companyId, CompanyType companyType, UserRole role)
    {
        _database = database; _companyId = companyId; _companyType = companyType; _role = role;
        InitializeComponent();
        // Runs after InitializeComponent because it writes to named XAML elements, which exist
        // only after that call.
        ApplyLanguage();
        // Focus is deferred to Loaded because the text box cannot take keyboard focus before the
        // window is shown.
        Loaded += (_, _) => SearchBox.Focus();
    }

    private bool IsPlatform => _role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator or UserRole.PlatformEmployee;
    /// <summary>
    /// A ReadOnly user counts as developer or brokerage depending on the company type. A ReadOnly
    /// user of any other company type matches none of the three flags, so only projects and
    /// properties are searched.
    /// </summary>
    private bool IsDeveloper => _role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee || (_role == UserRole.ReadOnly && _companyType == CompanyType.Developer);
    private bool IsBrokerage => _role is UserRole.BrokerageAdministrator or UserRole.Agent || (_role == UserRole.ReadOnly && _companyType == CompanyType.Brokerage);

    private void ApplyLanguage()
    {
        var code = MainWindow.CurrentLanguageCode;
        // Both Arabic codes mirror the whole window layout.
        FlowDirection = code is "ar" or "ar-EG" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = T("Globale Suche", "Global search", "Глобальный поиск", "البحث الشامل");
        TitleText.Text = Title;
                SubtitleText.Text = T("Projekte, Immobilien und Geschäftsvorgänge zentral finden", "Find projects, properties and business records in one place", "Поиск проектов, объектов и операций в одном месте", "البحث عن المشاريع والعقارات والمعاملات في مكان واحد");
        SearchBox.ToolTip = T("Mindestens zwei Zeichen eingeben", "Enter at least two characters", "Введите не менее двух символов", "أدخل حرفين على الأقل");
        SearchButton.Content = T("Suchen", "Search", "Найти", "بحث");
        ScopeText.Text = T("Beispiel: 1 Schlafzimmer mit Meerblick / one bedroom sea view. Mehrsprachig, mit Tippfehlertoleranz. Nur freigegebene Daten; Zahlen werden exakt geprüft.", "Example: one bedroom sea view / 1 Schlafzimmer Meerblick. Multilingual, typo-tolerant. Authorized data only; numbers are matched exactly.", "Пример: 1 спальня вид на море. Поиск на разных языках с учётом опечаток. Только доступные данные; числа проверяются точно.", "مثال: ١ غرفة نوم مع فيو بحر. بحث بلغات مختلفة مع تصحيح أخطاء الكتابة البسيطة. البيانات المسموح بها فقط؛ الأرقام لازم تطابق بالضبط.");
        // For Spanish, a fixed text replaces the one that T produced.
        if (code == "es") ScopeText.Text = "Ejemplo: 1 dormitorio con vista al mar. Búsqueda multilingüe con tolerancia a errores. Solo datos autorizados; números exactos.";
        CategoryColumn.Header = T("Bereich", "Area", "Раздел", "القسم");
        TitleColumn.Header = T("Treffer", "Result", "Результат", "النتيجة");
        DetailsColumn.Header = T("Details", "Details", "Подробности", "التفاصيل");
        StatusColumn.Header = T("Status", "Status", "Статус", "الحالة");
        ResultSummaryText.Text = T("Suchbegriff eingeben und Enter drücken.", "Enter a search term and press Enter.", "Введите запрос и нажмите Enter.", "أدخل عبارة البحث واضغط Enter.");
        CloseButton.Content = T("Schließen", "Close", "Закрыть", "إغلاق");
        OpenButton.Content = WorkspaceText.Get("openResult", code);
    }

    /// <summary>
    /// Picks one of the four given strings. Spanish is produced from the German text by
    /// UiTranslator, and any other or unknown language code falls back to German.
    /// </summary>
    private string T(string de, string en, string ru, string ar) => MainWindow.CurrentLanguageCode switch { "en" => en, "es" => Syvania.Client.Localization.UiTranslator.Text(de, "es"), "ru" => ru, "ar" or "ar-EG" => ar, _ => de };

    private async void Search_Click(object sender, RoutedEventArgs e) => await ExecuteSearchAsync();

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marks Enter as handled so no other handler processes the same key press.
        e.Handled = true;
        await ExecuteSearchAsync();
    }

    private async Task ExecuteSearchAsync()
    {
        if (_searchInProgress) return;
        // Trimming happens before the length check, so " a " becomes "a" with length 1 and is
        // rejected.
        var term = SearchBox.Text.Trim();
        if (term.Length < 2)
        {
            ResultSummaryText.Text = T("Bitte mindestens zwei Zeichen eingeben.", "Please enter at least two characters.", "Введите не менее двух символов.", "يرجى إدخال حرفين على الأقل.");
            SearchBox.Focus();
            return;
        }

        _searchInProgress = true;
        // The button stays disabled until the finally block, whatever the outcome.
        SearchButton.IsEnabled = false;
        ResultSummaryText.Text = T("Suche läuft …", "Searching …", "Поиск …", "جارٍ البحث …");
        try
        {
            var results = new List<GlobalSearchResult>();
            // The sources are awaited one at a time because they share one context, and the order
            // in which results are added does not matter since the list is sorted afterwards.
            await AddProjectResultsAsync(results, term);
            await AddPropertyResultsAsync(results, term);
            if (IsBrokerage) await AddCustomerResultsAsync(results, term);
            if (IsBrokerage || IsDeveloper) await AddReservationResultsAsync(results, term);
            if (IsPlatform) await AddCompanyResultsAsync(results, term);

            // false sorts before true, so exact matches come first, then hits are grouped by
            // category and sorted by title. Only the first 100 are kept.
            var ordered = results
                .OrderBy(result => result.Approximate)
                .ThenBy(result => result.Category)
                .ThenBy(result => result.Title)
                .Take(100)
                .ToList();
            ResultsGrid.ItemsSource = ordered;
            // When there are hits, the next statement overwrites this text with the count and the
            // hint from WorkspaceText.
            ResultSummaryText.Text = ordered.Count == 0
                ? T("Keine Treffer gefunden.", "No results found.", "Ничего не найдено.", "لم يتم العثور على نتائج.")
                : string.Format(T("{0} Treffer – Doppelklick öffnet den Bereich.", "{0} results.", "Результатов: {0}. Двойной щелчок открывает раздел.", "عدد النتائج: {0} — انقر نقراً مزدوجاً لفتح القسم."), ordered.Count);
            if (ordered.Count > 0) ResultSummaryText.Text = $"{ordered.Count} · {WorkspaceText.Get("resultHint", MainWindow.CurrentLanguageCode)}";
            if (ordered.Any(item => item.Approximate))
                ResultSummaryText.Text += " " + T("Ähnliche Schreibweisen sind mit ≈ markiert.", "Similar spellings are marked ≈.", "Похожие написания отмечены ≈.", "الكتابة المتشابهة متعلمة بعلامة ≈.");
            // results holds the count before the cut, so 130 matches show 100 rows plus this note.
            if (results.Count > 100)
                ResultSummaryText.Text += " " + T("Die ersten 100 Treffer werden angezeigt; bitte Suche eingrenzen.", "Showing the first 100 results; please narrow your search.", "Первые 100 результатов; уточните поиск.", "أول ١٠٠ نتيجة؛ ضيق نطاق البحث.");
        }
        catch (Exception ex)
        {
            ResultSummaryText.Text = T("Die Suche konnte nicht abgeschlossen werden.", "The search could not be completed.", "Не удалось выполнить поиск.", "تعذر إكمال البحث.");
            MessageBox.Show(ResultSummaryText.Text + "\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SearchButton.IsEnabled = true;
            // Reset in finally so that a failed search does not block all later searches.
            _searchInProgress = false;
        }
    }

    private async Task AddProjectResultsAsync(ICollection<GlobalSearchResult> results, string term)
    {
        // The catalog rules are applied inside the query, but text matching runs in memory on each
        // streamed project. Projects have no row limit, unlike the other sources.
        IQueryable<RealEstateProject> query = _database.RealEstateProjects.AsNoTracking().Include(project => project.OwnerCompany);
        query = CompanyCatalogQuery.Apply(query, _database, _companyId, _companyType, _role);
        await foreach (var project in query.AsAsyncEnumerable())
        {
            var match = SearchText.Match(term, project.Name, project.DeveloperName, project.City, project.District, project.Country, project.Description);
            if (!match.Matched) continue;
            results.Add(new GlobalSearchResult
            {
                Area = GlobalSearchArea.Projects, EntityId = project.Id,
                Category = T("Projekt", "Project", "Проект", "مشروع"),
                Title = (match.Approximate ? "≈ " : "") + project.Name, Approximate = match.Approximate,
                Details = Join(project.OwnerCompany?.Name ?? project.DeveloperName, project.City, project.District),
                Status = project.IsGloballyBlocked ? T("Gesperrt", "Blocked", "Заблокирован", "محظور") : project.Status.ToString()
            });
        }
    }

    private async Task AddPropertyResultsAsync(ICollection<GlobalSearchResult> results, string term)
    {
        IQueryable<PropertyUnit> query = _database.PropertyUnits.AsNoTracking()
            .Include(unit => unit.RealEstateProject)
            .Include(unit => unit.PaymentPlans);
        // visibleProjectIds stays an unexecuted query and is composed into the unit query as a
        // subquery through Contains.
        var visibleProjectIds = CompanyCatalogQuery.Apply(_database.RealEstateProjects, _database, _companyId, _companyType, _role).Select(project => project.Id);
        query = query.Where(unit => visibleProjectIds.Contains(unit.RealEstateProjectId));
        // Units of globally blocked projects are left out entirely, whereas the project search
        // still lists such projects as blocked.
        query = query.Where(unit => !unit.RealEstateProject!.IsGloballyBlocked);
        // A brokerage does not see units of projects for which it holds an active access record
        // that it has itself marked as blocked.
        if (IsBrokerage)
            query = query.Where(unit => !_database.ProjectBrokerAccesses.Any(access => access.RealEstateProjectId == unit.RealEstateProjectId && access.BrokerageCompanyId == _companyId && access.IsActive && access.IsBlockedByBrokerage));

        await foreach (var unit in query.AsAsyncEnumerable())
        {
            // Skips units without a loaded project, because the matcher and the title both need
            // one.
            if (unit.RealEstateProject is null) continue;
            // Matching on a unit uses PropertyTextSearch with the project and the unit, rather
            // than the plain field list used by the other sources.
            var match = PropertyTextSearch.Match(term, unit.RealEstateProject, unit);
            if (!match.Matched) continue;
            results.Add(new GlobalSearchResult
            {
                Area = GlobalSearchArea.Properties, EntityId = unit.Id,
                Category = T("Immobilie", "Property", "Объект", "عقار"),
                Title = (match.Approximate ? "≈ " : "") + unit.RealEstateProject?.Name + " · " + unit.UnitNumber,
                Details = Join(unit.RealEstateProject?.City, unit.Building,
                    $"{unit.Bedrooms} " + T("Schlafzimmer", "bedroom(s)", "спальня/спальни", "غرفة نوم"),
                    PropertyAreaText.Summary(unit.LivingAreaSquareMeters, unit.GrossAreaSquareMeters, MainWindow.CurrentLanguageCode), unit.ViewDescription),
                Status = unit.Status.ToString(), Approximate = match.Approximate
            });
        }
    }

    private async Task AddCustomerResultsAsync(ICollection<GlobalSearchResult> results, string term)
    {
        // Only the first 1000 customers of the user's own company are loaded, in no set order,
        // before matching, so a matching customer outside that set is not found.
        var customers = await _database.CustomerProfiles.AsNoTracking().Where(customer => customer.CompanyId == _companyId).Take(1000).ToListAsync();
        foreach (var customer in customers)
        {
            var match = SearchText.Match(term, customer.FullName, customer.Email, customer.Phone, customer.CurrentAddress, customer.PreferredLocation, customer.Notes);
            if (!match.Matched) continue;
            results.Add(new GlobalSearchResult
            {
                Area = GlobalSearchArea.Customers,
                Category = T("Kunde", "Customer", "Клиент", "عميل"),
                Title = (match.Approximate ? "≈ " : "") + customer.FullName, Approximate = match.Approximate,
                Details = Join(customer.Email, customer.Phone, customer.PreferredLocation),
                Status = customer.IsActive ? T("Aktiv", "Active", "Активен", "نشط") : T("Inaktiv", "Inactive", "Неактивен", "غير نشط")
            });
        }
    }

    private async Task AddReservationResultsAsync(ICollection<GlobalSearchResult> results, string term)
    {
        IQueryable<PropertyReservation> query = _database.PropertyReservations.AsNoTracking().Include(reservation => reservation.CustomerProfile).Include(reservation => reservation.PropertyUnit).ThenInclude(unit => unit!.RealEstateProject);
        // Brokerages see the reservations they made, and developers see reservations on units in
        // projects their company owns. The method is called only for these two groups.
        if (IsBrokerage) query = query.Where(reservation => reservation.BrokerageCompanyId == _companyId);
        else if (IsDeveloper) query = query.Where(reservation => reservation.PropertyUnit!.RealEstateProject!.OwnerCompanyId == _companyId);
        // The 1000-row cap applies before text matching, as with customers.
        foreach (var reservation in await query.Take(1000).ToListAsync())
        {
            var match = SearchText.Match(term, reservation.ReferenceCode, reservation.CustomerProfile?.FullName, reservation.PropertyUnit?.UnitNumber, reservation.PropertyUnit?.RealEstateProject?.Name, reservation.ContractReference, reservation.Notes);
            if (!match.Matched) continue;
            results.Add(new GlobalSearchResult
            {
                Area = GlobalSearchArea.Reservations,
                Category = T("Reservierung", "Reservation", "Бронирование", "حجز"),
                Title = (match.Approximate ? "≈ " : "") + reservation.ReferenceCode, Approximate = match.Approximate,
                Details = Join(reservation.CustomerProfile?.FullName, reservation.PropertyUnit?.RealEstateProject?.Name, reservation.PropertyUnit?.UnitNumber),
                Status = reservation.Status.ToString()
            });
        }
    }

    private async Task AddCompanyResultsAsync(ICollection<GlobalSearchResult> results, string term)
    {
        // Platform users search across all companies, limited to the first 1000 loaded. The type
        // name is matched too, so a query for a company type returns every company of that type.
        var companies = await _database.Companies.AsNoTracking().Take(1000).ToListAsync();
        foreach (var company in companies)
        {
            var match = SearchText.Match(term, company.Name, company.Type.ToString());
            if (!match.Matched) continue;
            results.Add(new GlobalSearchResult
            {
                Area = GlobalSearchArea.Companies,
                Category = T("Unternehmen", "Company", "Компания", "شركة"),
                Title = (match.Approximate ? "≈ " : "") + company.Name, Approximate = match.Approximate,
                Details = company.Type.ToString(),
                Status = company.IsActive ? T("Aktiv", "Active", "Активна", "نشطة") : T("Inaktiv", "Inactive", "Неактивна", "غير نشطة")
            });
        }
    }

    /// <summary>
    /// Skips null and blank parts: Join("Dubai", null, " ", "A-12") gives "Dubai · A-12".
    /// </summary>
    private static string Join(params string?[] values) => string.Join(" · ", values.Where(value => !string.IsNullOrWhiteSpace(value)));

    private void Open_Click(object sender, RoutedEventArgs e) => OpenSelected();

    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void OpenSelected()
    {
        // Without a selection the dialog stays open and only shows the hint.
        if (ResultsGrid.SelectedItem is not GlobalSearchResult result)
        {
            ResultSummaryText.Text = T("Bitte zuerst einen Treffer auswählen.", "Please select a result first.", "Сначала выберите результат.", "يرجى اختيار نتيجة أولاً.");
            return;
        }

        SelectedArea = result.Area;
        SelectedResult = result;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// PreviewKeyDown fires before child controls see the key, so Escape closes the window even
    /// while the search box has focus. The dialog then returns without a result.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close();
    }
}
