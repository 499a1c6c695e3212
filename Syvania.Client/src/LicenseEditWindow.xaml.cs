/*
 * Lets an operator assign a licence to one company or edit its existing one, using fixed plan
 * presets whose limits and features fill the form. On Loaded, LoadLicense reads the company and,
 * when editing, the stored licence, then selects a matching plan. Each plan selection runs
 * ApplyPlan through PlanComboBox_SelectionChanged, and the _loadingLicense flag stops that pass
 * from overwriting the loaded status and dates. Save_Click checks the form, copies it onto a
 * tracked CompanyLicense, sends it to the server through CompanyLicenseSynchronizationService, and
 * only after that writes to the local database. If the server sync fails, the tracked change is
 * undone so the context keeps no half-saved licence.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class LicenseEditWindow : Window
{
    /// <summary>
    /// Context supplied by the caller; this window does not dispose it. When a server sync fails,
    /// entities tracked here are reloaded or detached so no pending change is left behind.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    /// <summary>
    /// Null means create mode, which assigns a new licence to _companyId. Otherwise it is the id of
    /// the licence to edit, which both LoadLicense and Save_Click fetch with SingleAsync.
    /// </summary>
    private readonly Guid? _licenseId;
    private readonly SyvaniaServerClient _serverClient;
    private readonly List<PlanOption> _planOptions;
    /// <summary>
    /// True only while LoadLicense fills the form. Plan selections made then show the plan's limits
    /// and features without replacing the loaded status and dates with the plan's defaults.
    /// </summary>
    private bool _loadingLicense;
    /// <summary>
    /// Stops Save_Click from running again on a second click while its awaits are pending. It is
    /// set only after validation passes and is cleared in finally.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// The plan list is built once here, so plan labels and descriptions use the language active
    /// when the window is constructed. Form values are filled later, in LoadLicense, after the
    /// window has loaded.
    /// </summary>
    public LicenseEditWindow(ImmobilienDbContext database, Guid companyId, Guid? licenseId, SyvaniaServerClient serverClient)
    {
        _database = database;
        _companyId = companyId;
        _licenseId = licenseId;
        _serverClient = serverClient;
        InitializeComponent();
        _planOptions = CreatePlanOptions();
        PlanComboBox.ItemsSource = _planOptions;
        // Every LicenseStatus value gets an entry, so the First lookups by status in LoadLicense
        // and ApplyPlan find a match for any defined status.
        StatusComboBox.ItemsSource = Enum.GetValues<LicenseStatus>().Select(status => new StatusOption(status, StatusText(status)));
        Loaded += LoadLicense;
    }

    /// <summary>
    /// The plan is selected before status and dates because selecting a plan triggers ApplyPlan,
    /// which sets the user limit and feature boxes. The statements after it then set the licence's
    /// own status and dates.
    /// </summary>
    private async void LoadLicense(object sender, RoutedEventArgs e)
    {
        _loadingLicense = true;
        try
        {
            // SingleAsync throws if the company id matches no row or more than one.
            var company = await _database.Companies.SingleAsync(item => item.Id == _companyId);
            CompanyText.Text = company.Name;
            if (_licenseId is null)
            {
                DialogTitleText.Text = Syvania.Client.Localization.UiTranslator.Text("Lizenz zuweisen");
                // Create mode starts on Basic, or on the first list entry (PerUser) if no Basic
                // preset exists. The status and one-year term below are set explicitly because
                // ApplyPlan skips defaults while loading.
                PlanComboBox.SelectedItem = _planOptions.FirstOrDefault(option => option.Id == "Basic") ?? _planOptions.First();
                StatusComboBox.SelectedItem = StatusComboBox.Items.Cast<StatusOption>().First(item => item.Status == LicenseStatus.Active);
                // A new licence runs for one year from today unless the operator changes it.
                StartDatePicker.SelectedDate = DateTime.Today;
                EndDatePicker.SelectedDate = DateTime.Today.AddYears(1);
                return;
            }

            var license = await _database.CompanyLicenses.SingleAsync(item => item.Id == _licenseId.Value);
            DialogTitleText.Text = Syvania.Client.Localization.UiTranslator.Text("Lizenz bearbeiten");
            // Plan ids are matched ignoring case. A stored name that matches no preset becomes a
            // legacy option carrying the licence's own values, so opening an older licence does
            // not reset it to a preset.
            PlanComboBox.SelectedItem = _planOptions.FirstOrDefault(option => string.Equals(option.Id, license.PlanName, StringComparison.OrdinalIgnoreCase))
                ?? CreateLegacyPlan(license);
            StatusComboBox.SelectedItem = StatusComboBox.Items.Cast<StatusOption>().First(item => item.Status == license.Status);
            // Stored times are UTC. Converting to local time and keeping the date part reverses
            // what Save_Click does, so the picker shows the day that was chosen. A null end date
            // leaves the picker empty, meaning no end.
            StartDatePicker.SelectedDate = license.StartsAtUtc.ToLocalTime().Date;
            EndDatePicker.SelectedDate = license.EndsAtUtc?.ToLocalTime().Date;
            // The per-user plan's limit is the licence's own, so its stored number replaces the
            // plan default the selection above showed.
            if (PlanComboBox.SelectedItem is PlanOption { Id: "PerUser" }) MaximumUsersTextBox.Text = license.MaximumUsers.ToString();
        }
        finally
        {
            _loadingLicense = false;
        }
    }

    /// <summary>
    /// After loading, every selection passes true, so the new plan's default status and term are
    /// also applied. During LoadLicense it passes false.
    /// </summary>
    private void PlanComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (PlanComboBox.SelectedItem is PlanOption plan)
            ApplyPlan(plan, !_loadingLicense);
    }

    /// <summary>
    /// Fills every plan-derived field from the preset. Only PerUser leaves the user limit editable;
    /// other plans show their fixed number read-only and skip it in tab order. Save_Click still
    /// reads the number from the text box either way.
    /// </summary>
    private void ApplyPlan(PlanOption plan, bool applyDefaultStatusAndDuration)
    {
        PlanDescriptionText.Text = plan.Description;
        MaximumUsersTextBox.Text = plan.MaximumUsers.ToString();
        bool allowsIndividualUserLimit = plan.Id == "PerUser";
        MaximumUsersTextBox.IsReadOnly = !allowsIndividualUserLimit;
        MaximumUsersTextBox.IsTabStop = allowsIndividualUserLimit;
        MaximumUsersTextBox.ToolTip = allowsIndividualUserLimit
            ? Syvania.Client.Localization.UiTranslator.Text("Hier wird die genaue Anzahl der gebuchten Benutzer festgelegt.")
            : Syvania.Client.Localization.UiTranslator.Text("Wird durch den gewählten Tarif festgelegt.");
        PdfImportCheckBox.IsChecked = plan.IncludesPdfImport;
        CustomerManagementCheckBox.IsChecked = plan.IncludesCustomerManagement;
        AdvancedSearchCheckBox.IsChecked = plan.IncludesAdvancedSearch;
        ForeignCurrencyPricesCheckBox.IsChecked = plan.IncludesForeignCurrencyPrices;
        BrandingLevelText.Text = BrandingLevelLabel(plan.MaximumBrandingMode);

        // Status and term defaults are applied only when the operator changes the plan, never
        // while loading.
        if (!applyDefaultStatusAndDuration) return;
        StatusComboBox.SelectedItem = StatusComboBox.Items.Cast<StatusOption>().First(item => item.Status == plan.DefaultStatus);
        // Only time-limited plans move the end date. With a start of today, Trial ends 30 days
        // later and Pilot90 ends 90 days later. Plans without a duration keep whatever end date is
        // shown, and an empty start is filled with today.
        if (plan.DefaultDurationDays is int days)
        {
            var start = StartDatePicker.SelectedDate ?? DateTime.Today;
            StartDatePicker.SelectedDate = start;
            EndDatePicker.SelectedDate = start.AddDays(days);
        }
    }

    /// <summary>
    /// Checks run in this order: second click, server session, field validation, date order. Only
    /// then is the licence changed, synced to the server and saved locally, so the local row is
    /// written only after the server accepts it.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_saving)
            return;
        if (!_serverClient.HasServerSession)
        {
            System.Windows.MessageBox.Show(this, Syvania.Core.Services.WorkspaceText.Get(
                "licenseSaveFailed", MainWindow.CurrentLanguageCode));
            return;
        }
        // The user limit must parse as an integer from 1 to 1000, the same range the PerUser
        // description gives. For example, "0", "1001" and "abc" are all rejected here.
        if (PlanComboBox.SelectedItem is not PlanOption plan ||
            !int.TryParse(MaximumUsersTextBox.Text, out int maximumUsers) || maximumUsers < 1 || maximumUsers > 1000 ||
            StatusComboBox.SelectedItem is not StatusOption status)
        {
            System.Windows.MessageBox.Show("Bitte Tarifname, Status und ein gültiges Benutzerlimit angeben.", "Eingabe prüfen",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Checked only when both dates are set, because an empty end date means an open-ended
        // licence. A start and end on the same day is allowed.
        if (StartDatePicker.SelectedDate is DateTime startDate && EndDatePicker.SelectedDate is DateTime endDate
            && endDate < startDate)
        {
            System.Windows.MessageBox.Show("Das Lizenzende darf nicht vor dem Beginn liegen.", "Eingabe prüfen",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _saving = true;
        try
        {
            CompanyLicense license;
            if (_licenseId is not null)
                license = await _database.CompanyLicenses.SingleAsync(item => item.Id == _licenseId.Value);
            else
            {
                // Checked again at save time, because a licence may have been assigned to this
                // company after the dialog opened. The early return still runs finally, which
                // clears _saving.
                if (await _database.CompanyLicenses.AnyAsync(item => item.CompanyId == _companyId))
                {
                    System.Windows.MessageBox.Show(Syvania.Client.Localization.UiTranslator.Text(
                        "Für dieses Unternehmen wurde inzwischen bereits eine Lizenz zugewiesen. Bitte schließen Sie den Dialog und öffnen Sie die Lizenz erneut."),
                        Syvania.Client.Localization.UiTranslator.Text("Lizenz bereits vorhanden"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Add puts the new entity into the Added state. It is inserted only by
                // SaveChangesAsync below, after a successful sync.
                license = new CompanyLicense { CompanyId = _companyId };
                _database.CompanyLicenses.Add(license);
            }

            license.PlanName = plan.Id;
            license.Status = status.Status;
            license.MaximumUsers = maximumUsers;
            // Picker dates carry no time zone kind, and ToUniversalTime treats such values as
            // local time, so local midnight of the chosen day is stored as UTC. An empty start
            // falls back to today.
            license.StartsAtUtc = (StartDatePicker.SelectedDate ?? DateTime.Today).ToUniversalTime();
            license.EndsAtUtc = EndDatePicker.SelectedDate?.ToUniversalTime();
            license.IncludesPdfImport = PdfImportCheckBox.IsChecked == true;
            license.IncludesCustomerManagement = CustomerManagementCheckBox.IsChecked == true;
            license.IncludesAdvancedSearch = AdvancedSearchCheckBox.IsChecked == true;
            license.IncludesForeignCurrencyPrices = ForeignCurrencyPricesCheckBox.IsChecked == true;
            // Branding always follows the plan's ceiling. For a legacy plan that is the licence's
            // stored value, so it stays unchanged.
            license.MaximumBrandingMode = plan.MaximumBrandingMode;
            license.UpdatedAtUtc = DateTime.UtcNow;
            // The server sync gets 15 seconds before its token is cancelled.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var synchronization = await CompanyLicenseSynchronizationService.SaveAsync(
                _serverClient,
                license,
                timeout.Token
            );
            if (!synchronization.IsSuccessful)
            {
                // On failure the tracked entity must lose its edits. An existing licence is
                // reloaded from the database, which discards the assignments above, and a new one
                // is detached so a later SaveChangesAsync on the same context cannot insert it.
                if (_licenseId is not null)
                    await _database.Entry(license).ReloadAsync();
                else
                    _database.Entry(license).State = EntityState.Detached;
                System.Windows.MessageBox.Show(this, Syvania.Core.Services.WorkspaceText.Get(
                    "licenseSaveFailed", MainWindow.CurrentLanguageCode));
                return;
            }

            // Runs only after a successful sync. Setting DialogResult then closes the dialog with
            // a true result for the caller.
            await _database.SaveChangesAsync();
            DialogResult = true;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// The German labels go through UiTranslator like the other UI text. A status outside the
    /// listed cases shows its enum name.
    /// </summary>
    private static string StatusText(LicenseStatus status) => Syvania.Client.Localization.UiTranslator.Text(status switch
    {
        LicenseStatus.Trial => "Testphase",
        LicenseStatus.Active => "Aktiv",
        LicenseStatus.GracePeriod => "Übergangsfrist",
        LicenseStatus.Expired => "Abgelaufen",
        LicenseStatus.Suspended => "Gesperrt",
        LicenseStatus.Cancelled => "Gekündigt",
        _ => status.ToString()
    });
    /// <summary>
    /// ToString returns Label, so the combo box can show the translated text while the code
    /// compares the Status value.
    /// </summary>
    private sealed record StatusOption(LicenseStatus Status, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Preset order matters: PerUser is first and becomes the fallback when Basic is absent. Each
    /// Id is what Save_Click stores in PlanName and what LoadLicense matches again later. PerUser's
    /// MaximumUsers of 1 is only a starting value, because its limit is edited by hand.
    /// </summary>
    private static List<PlanOption> CreatePlanOptions() =>
    [
        new(
            "PerUser",
            PlanText("Flex – pro Benutzer", "Flex – per user", "Flex – por usuario", "Flex — за пользователя", "مرن – لكل مستخدم"),
            PlanText(
                "Für Einzelmakler und kleine Büros: Die genaue Benutzerzahl wird individuell von 1 bis 1.000 festgelegt; alle Kernfunktionen sind enthalten.",
                "For individual agents and small brokerages: choose the exact number of users from 1 to 1,000; all core features are included.",
                "Para agentes individuales y pequeñas agencias: elija exactamente de 1 a 1.000 usuarios; se incluyen todas las funciones principales.",
                "Для отдельных агентов и небольших агентств: точное число пользователей от 1 до 1 000; все основные функции включены.",
                "للوسطاء الأفراد والمكاتب الصغيرة: اختر العدد الدقيق من مستخدم واحد إلى ١٠٠٠، مع كل الوظائف الأساسية."),
            MaximumUsers: 1, IncludesPdfImport: true, IncludesCustomerManagement: true, IncludesAdvancedSearch: true,
            IncludesForeignCurrencyPrices: true, MaximumBrandingMode: CompanyBrandingMode.Syvania,
            DefaultStatus: LicenseStatus.Active, DefaultDurationDays: null),
        new(
            "Trial",
            PlanText("Testversion", "Trial", "Prueba", "Пробная версия", "نسخة تجريبية"),
            PlanText("30 Tage, 5 Benutzer und alle Funktionen zum Testen.",
                "30 days, 5 users and all features for evaluation.",
                "30 días, 5 usuarios y todas las funciones para probar.",
                "30 дней, 5 пользователей и все функции для тестирования.",
                "30 يومًا و5 مستخدمين وجميع الوظائف للتجربة."),
            MaximumUsers: 5, IncludesPdfImport: true, IncludesCustomerManagement: true, IncludesAdvancedSearch: true,
            IncludesForeignCurrencyPrices: true, MaximumBrandingMode: CompanyBrandingMode.WhiteLabel,
            DefaultStatus: LicenseStatus.Trial, DefaultDurationDays: 30),
        new(
            "Pilot90",
            PlanText("Pilot – 90 Tage", "Pilot – 90 days", "Piloto – 90 días", "Пилот – 90 дней", "تجربة فعلية – ٩٠ يومًا"),
            PlanText("Kostenloser, begleiteter Pilot für echte Arbeitsabläufe: 90 Tage, 10 Benutzer, alle Funktionen und Syvania mit Kundenlogo. Keine automatische Verlängerung.",
                "Free assisted pilot for real workflows: 90 days, 10 users, all features and Syvania with the customer logo. No automatic renewal.",
                "Piloto gratuito y acompañado para flujos reales: 90 días, 10 usuarios, todas las funciones y Syvania con el logotipo del cliente. Sin renovación automática.",
                "Бесплатный сопровождаемый пилот для реальных процессов: 90 дней, 10 пользователей, все функции и Syvania с логотипом клиента. Без автопродления.",
                "تجربة مجانية بمساعدة فريق Syvania للعمل الفعلي: ٩٠ يومًا و١٠ مستخدمين وكل الوظائف مع شعار العميل. من غير تجديد تلقائي."),
            MaximumUsers: 10, IncludesPdfImport: true, IncludesCustomerManagement: true, IncludesAdvancedSearch: true,
            IncludesForeignCurrencyPrices: true, MaximumBrandingMode: CompanyBrandingMode.CoBranding,
            DefaultStatus: LicenseStatus.Trial, DefaultDurationDays: 90),
        new(
            "Basic",
            PlanText("Basis", "Basic", "Básico", "Базовый", "أساسي"),
            PlanText("Für kleine Teams: 5 Benutzer, Dokumentimport und Kundenverwaltung.",
                "For small teams: 5 users, document import and customer management.",
                "Para equipos pequeños: 5 usuarios, importación de documentos y clientes.",
                "Для небольших команд: 5 пользователей, импорт документов и клиенты.",
                "للفرق الصغيرة: 5 مستخدمين واستيراد المستندات وإدارة العملاء."),
            MaximumUsers: 5, IncludesPdfImport: true, IncludesCustomerManagement: true, IncludesAdvancedSearch: false,
            IncludesForeignCurrencyPrices: false, MaximumBrandingMode: CompanyBrandingMode.Syvania,
            DefaultStatus: LicenseStatus.Active, DefaultDurationDays: null),
        new(
            "Professional",
            PlanText("Professional", "Professional", "Profesional", "Профессиональный", "احترافي"),
            PlanText("Für Maklerbüros und Bauträger: 25 Benutzer und alle Funktionen.",
                "For brokerages and developers: 25 users and all features.",
                "Para agencias y promotores: 25 usuarios y todas las funciones.",
                "Для агентств и застройщиков: 25 пользователей и все функции.",
                "لشركات الوساطة والمطورين: 25 مستخدمًا وجميع الوظائف."),
            MaximumUsers: 25, IncludesPdfImport: true, IncludesCustomerManagement: true, IncludesAdvancedSearch: true,
            IncludesForeignCurrencyPrices: true, MaximumBrandingMode: CompanyBrandingMode.CoBranding, DefaultStatus: LicenseStatus.Active,
            DefaultDurationDays: null),
        new(
            "Enterprise",
            PlanText("Enterprise", "Enterprise", "Empresa", "Корпоративный", "مؤسسات"),
            PlanText("Für große Organisationen: 100 Benutzer und alle Funktionen.",
                "For large organizations: 100 users and all features.",
                "Para grandes organizaciones: 100 usuarios y todas las funciones.",
                "Для крупных организаций: 100 пользователей и все функции.",
                "للمؤسسات الكبيرة: 100 مستخدم وجميع الوظائف."),
            MaximumUsers: 100, IncludesPdfImport: true, IncludesCustomerManagement: true, IncludesAdvancedSearch: true,
            IncludesForeignCurrencyPrices: true, MaximumBrandingMode: CompanyBrandingMode.WhiteLabel, DefaultStatus: LicenseStatus.Active,
            DefaultDurationDays: null)
    ];

    /// <summary>
    /// Builds an option from a stored licence so ApplyPlan shows its user limit, features and
    /// branding unchanged. Saving without picking another plan writes them back as they were. Its
    /// id is not PerUser, so the limit stays read-only, and its default status is the licence's
    /// own.
    /// </summary>
    private static PlanOption CreateLegacyPlan(CompanyLicense license) =>
        new(
            license.PlanName,
        PlanText("Bestandstarif: " + license.PlanName, "Existing plan: " + license.PlanName,
            "Plan existente: " + license.PlanName, "Текущий тариф: " + license.PlanName, "الخطة الحالية: " + license.PlanName),
        PlanText("Bisherige individuelle Einstellungen. Wählen Sie einen Standardtarif, um sie zu ersetzen.",
            "Existing custom settings. Select a standard plan to replace them.",
            "Configuración personalizada existente. Seleccione un plan estándar para reemplazarla.",
            "Существующие индивидуальные настройки. Выберите стандартный тариф, чтобы заменить их.",
            "الإعدادات الفردية الحالية. اختر خطة قياسية لاستبدالها."),
        license.MaximumUsers, license.IncludesPdfImport, license.IncludesCustomerManagement,
        license.IncludesAdvancedSearch, license.IncludesForeignCurrencyPrices, license.MaximumBrandingMode,
        license.Status, null);

    /// <summary>
    /// Language codes are matched exactly. Both ar and ar-EG give Arabic, and any other code,
    /// including null, gives German.
    /// </summary>
    private static string PlanText(string german, string english, string spanish, string russian, string arabic) =>
        MainWindow.CurrentLanguageCode switch
        {
            "en" => english,
            "es" => spanish,
            "ru" => russian,
            "ar" or "ar-EG" => arabic,
            _ => german
        };

    /// <summary>
    /// Uses the same language matching as PlanText. Within each language, an undefined mode falls
    /// back to the standard Syvania label.
    /// </summary>
    private static string BrandingLevelLabel(CompanyBrandingMode mode) =>
        MainWindow.CurrentLanguageCode switch
        {
            "en" => mode switch
            {
                CompanyBrandingMode.Syvania => "Branding: Syvania standard",
                CompanyBrandingMode.CoBranding => "Branding: Syvania together with the customer logo",
                CompanyBrandingMode.WhiteLabel => "Branding: customer logo, co-branding and white-label",
                _ => "Branding: Syvania standard"
            },
            "es" => mode switch
            {
                CompanyBrandingMode.Syvania => "Marca: estándar Syvania",
                CompanyBrandingMode.CoBranding => "Marca: Syvania junto con el logotipo del cliente",
                CompanyBrandingMode.WhiteLabel => "Marca: logotipo del cliente, marca compartida y marca blanca",
                _ => "Marca: estándar Syvania"
            },
            "ru" => mode switch
            {
                CompanyBrandingMode.Syvania => "Брендинг: стандарт Syvania",
                CompanyBrandingMode.CoBranding => "Брендинг: Syvania вместе с логотипом клиента",
                CompanyBrandingMode.WhiteLabel => "Брендинг: логотип клиента, совместный и white-label",
                _ => "Брендинг: стандарт Syvania"
            },
            "ar" or "ar-EG" => mode switch
            {
                CompanyBrandingMode.Syvania => "العلامة: Syvania القياسي",
                CompanyBrandingMode.CoBranding => "العلامة: Syvania مع شعار العميل",
                CompanyBrandingMode.WhiteLabel => "العلامة: شعار العميل والعلامة المشتركة والبيضاء",
                _ => "العلامة: Syvania القياسي"
            },
            _ => mode switch
            {
                CompanyBrandingMode.Syvania => "Branding: Syvania-Standard",
                CompanyBrandingMode.CoBranding => "Branding: Syvania zusammen mit dem Kundenlogo",
                CompanyBrandingMode.WhiteLabel => "Branding: Kundenlogo, Co-Branding und White-Label",
                _ => "Branding: Syvania-Standard"
            }
        };
    /// <summary>
    /// One preset: ApplyPlan copies its limits and features into the form, and Save_Click copies
    /// MaximumBrandingMode onto the licence. DefaultStatus and DefaultDurationDays are applied only
    /// when the operator changes the plan. ToString returns Label for display.
    /// </summary>
    private sealed record PlanOption(string Id, string Label, string Description, int MaximumUsers,
        bool IncludesPdfImport, bool IncludesCustomerManagement, bool IncludesAdvancedSearch,
        bool IncludesForeignCurrencyPrices, CompanyBrandingMode MaximumBrandingMode, LicenseStatus DefaultStatus,
        int? DefaultDurationDays)
    {
        public override string ToString() => Label;
    }
}
