/*
 * Shows a modal, four-language help browser that lists topics, filters them through a search box,
 * renders the selected topic's numbered steps and can hand a chosen destination back to the main
 * window. ShowFor finds the MainWindow by walking the owner chain, passes the window a predicate
 * that asks it whether a destination may be opened, shows the dialog, and forwards
 * RequestedDestination only when the dialog ends with a true result. On first load ApplyLanguage
 * builds the topic list from the built-in string tables plus FeatureHelpContent articles, then
 * selects a starting topic. Searching ranks topics through HelpSearch and maps the results back to
 * items by Id. Selecting a topic fills the detail pane, and the same predicate gates the open
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Syvania.Core.Services;

namespace Syvania.Client;

public partial class HelpCenterWindow : Window
{
    /// <summary>
    /// Topic Id to preselect after loading. It is matched case-insensitively against the built
    /// list, and the first topic is used when nothing matches.
    /// </summary>
    private readonly string _initialTopicId;
    /// <summary>
    /// When true, ApplyLanguage appends the InternalUpdates article at the end of the topic list.
    /// </summary>
    private readonly bool _showInternalHelp;
    /// <summary>
    /// Permission check for destinations. It is consulted three times: for the navigation hint
    /// text, for the button's enabled state, and again in the click handler before a destination is
    /// returned.
    /// </summary>
    private readonly Func<HelpDestination, bool> _canNavigate;

    /// <summary>
    /// Set only in OpenFunctionButton_Click, immediately before DialogResult becomes true. ShowFor
    /// reads it only in that case, so otherwise its default value is never used.
    /// </summary>
    public HelpDestination RequestedDestination { get; private set; }

    /// <summary>
    /// The full, unfiltered topic list. It stays empty until ApplyLanguage runs on Loaded, and the
    /// search handler returns early while it is empty. Search results are assigned to the list box
    /// as a separate list, so this one always keeps every topic.
    /// </summary>
    private List<HelpTopicItem> _allTopics = [];

    /// <summary>
    /// The default Id "overview" matches the first built-in topic from CreateTopics.
    /// </summary>
    public HelpCenterWindow(
        string initialTopicId = "overview",
        bool showInternalHelp = false,
        Func<HelpDestination, bool>? canNavigate = null)
    {
        _initialTopicId = initialTopicId;
        _showInternalHelp = showInternalHelp;
        // A null predicate is replaced by one that allows every destination, so a window built
        // directly offers navigation for every destination other than None.
        _canNavigate = canNavigate ?? (_ => true);
        InitializeComponent();
        // Topics and localized texts are built on Loaded rather than here. The search handler's
        // empty-list guard covers any text change that happens before that.
        Loaded += OnLoaded;
    }

    public static void ShowFor(Window owner, string topicId, bool showInternalHelp = false)
    {
        // Climbs Owner links until a MainWindow is reached. For example, help opened from a dialog
        // owned by the main window resolves to that main window. With no MainWindow in the chain,
        // root ends as null, the predicate then rejects every destination, and no navigation is
        // ever requested.
        var root = owner;
        while (root is not null && root is not MainWindow)
            root = root.Owner;

        // The predicate captures root, so every permission check inside the window is answered by
        // CanNavigateFromHelp on that main window.
        var helpWindow = new HelpCenterWindow(topicId, showInternalHelp, destination =>
            root is MainWindow window && window.CanNavigateFromHelp(destination))
        {
            Owner = owner
        };
        // ShowDialog returns true only when OpenFunctionButton_Click sets DialogResult. Closing
        // through the button, Esc or F1 leaves it unset, and the method returns here.
        if (helpWindow.ShowDialog() != true) return;
        // Passes the requested destination to the main window together with the window that opened
        // help.
        if (root is MainWindow main)
            main.RequestHelpNavigation(helpWindow.RequestedDestination, owner);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes first, so the language setup, topic build and focus run only once, even if
        // Loaded is raised again.
        Loaded -= OnLoaded;
        ApplyLanguage();
        SearchTextBox.Focus();
    }

    private void ApplyLanguage()
    {
        // The language code is read once here to build titles and topics. The selection and clear
        // paths read it again for the SearchAssistanceText strings.
        var language = MainWindow.CurrentLanguageCode;
        // Right-to-left layout is chosen for exactly the two Arabic codes that L and LanguageIndex
        // also map to Arabic.
        FlowDirection = language is "ar" or "ar-EG" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = L(language, "Syvania – Hilfe", "Syvania – Help", "Syvania – Справка", "Syvania – المساعدة");
        WindowTitleText.Text = L(language, "Hilfe & Anleitungen", "Help & guides", "Справка и инструкции", "المساعدة والإرشادات");
        WindowSubtitleText.Text = L(language, "Funktionen finden und Schritt für Schritt verstehen", "Find features and understand them step by step", "Найдите функцию и изучите её шаг за шагом", "اعثر على الوظائف وافهمها خطوة بخطوة");
        SearchLabelText.Text = L(language, "Hilfethemen durchsuchen", "Search help topics", "Поиск по справке", "البحث في مواضيع المساعدة");
        TopicsLabelText.Text = L(language, "Themen", "Topics", "Темы", "المواضيع");
        StepsTitleText.Text = L(language, "So gehen Sie vor", "How to proceed", "Порядок действий", "خطوات التنفيذ");
        // These two texts come from SearchAssistanceText keys instead of the local four-way
        // helper.
        OpenFunctionButton.Content = SearchAssistanceText.Get("go", language);
        SearchExamplesText.Text = SearchAssistanceText.Get("examples", language);
        CloseButton.Content = L(language, "Schließen", "Close", "Закрыть", "إغلاق");
        KeyboardHintText.Text = L(language,
            "F1: Hilfe im Hauptfenster öffnen · Esc / F1: Hilfe schließen",
            "F1: open Help from the main window · Esc / F1: close Help",
            "F1: справка из главного окна · Esc / F1: закрыть справку",
            "F1: افتح المساعدة من النافذة الرئيسية · Esc / F1: اقفل المساعدة");

        // Order matters here. The built-in topics come first, Add appends at the end, and each
        // Insert(0) prepends. Because TextSearch is inserted before SearchAssistance, the final
        // list begins with SearchAssistance, then TextSearch, then "overview" and the remaining
        // built-in topics.
        _allTopics = CreateTopics(language);
        // Articles with HelpDestination.None are explanation-only: their open button is collapsed
        // and the hint says so.
        _allTopics.Add(FromArticle(FeatureHelpContent.PasswordAccess(language), HelpDestination.None));
        _allTopics.Add(FromArticle(FeatureHelpContent.UserDirectory(language), HelpDestination.None));
        _allTopics.Insert(0, FromArticle(FeatureHelpContent.TextSearch(language, false), HelpDestination.GlobalSearch));
        _allTopics.Insert(0, FromArticle(FeatureHelpContent.SearchAssistance(language), HelpDestination.Search));
        _allTopics.Add(FromArticle(FeatureHelpContent.ProjectBlocks(language), HelpDestination.Projects));
        _allTopics.Add(FromArticle(FeatureHelpContent.InventoryPrices(language, false), HelpDestination.Projects));
        _allTopics.Add(FromArticle(FeatureHelpContent.Workspace(language, false), HelpDestination.Dashboard));
        _allTopics.Add(FromArticle(FeatureHelpContent.DashboardCharts(language), HelpDestination.Dashboard));
        _allTopics.Add(FromArticle(FeatureHelpContent.ExchangeCalculator(language), HelpDestination.ExchangeCalculator));
        _allTopics.Add(FromArticle(FeatureHelpContent.CustomerImport(language), HelpDestination.Customers));
        _allTopics.Add(FromArticle(FeatureHelpContent.CrmWorkspace(language), HelpDestination.Customers));
        _allTopics.Add(FromArticle(FeatureHelpContent.CrmWork(language), HelpDestination.CrmWork));
        _allTopics.Add(FromArticle(FeatureHelpContent.Communication(language), HelpDestination.Communication));
        _allTopics.Add(FromArticle(FeatureHelpContent.CustomerSynchronization(language), HelpDestination.Customers));
        _allTopics.Add(FromArticle(FeatureHelpContent.PrivateInventory(language), HelpDestination.Projects));
        _allTopics.Add(FromArticle(FeatureHelpContent.ResaleDrafts(language), HelpDestination.Resales));
        _allTopics.Add(FromArticle(FeatureHelpContent.ResaleSharing(language), HelpDestination.Resales));
        _allTopics.Add(FromArticle(FeatureHelpContent.CompanyDesign(language), HelpDestination.Design));
        // The one article taken from PlatformWorkspaceText instead of FeatureHelpContent.
        _allTopics.Add(FromArticle(PlatformWorkspaceText.Help(language), HelpDestination.PlatformWorkspace));
        _allTopics.Add(FromArticle(FeatureHelpContent.RoleWorkspace(language), HelpDestination.RoleWorkspace));
        _allTopics.Add(FromArticle(FeatureHelpContent.Updates(language), HelpDestination.Updates));
        // The internal updates article shares the Updates destination with the public updates
        // article just above it.
        if (_showInternalHelp)
            _allTopics.Add(FromArticle(FeatureHelpContent.InternalUpdates(language), HelpDestination.Updates));
        // The list box is bound to the same list instance. A later search replaces this binding
        // with a new list.
        TopicsListBox.ItemsSource = _allTopics;
        // Setting SelectedItem raises SelectionChanged, which fills the detail pane.
        // FirstOrDefault takes the first Id match. The fallback _allTopics[0] cannot fail because
        // CreateTopics always returns entries.
        TopicsListBox.SelectedItem = _allTopics.FirstOrDefault(topic =>
            topic.Id.Equals(_initialTopicId, StringComparison.OrdinalIgnoreCase)) ?? _allTopics[0];
    }

    /// <summary>
    /// Each string array is ordered German, English, Russian, Arabic to match LanguageIndex. Each
    /// topic passes a title array, a summary array and three step arrays. Every array must hold
    /// four entries, otherwise Topic indexes past its end for later languages.
    /// </summary>
    private static List<HelpTopicItem> CreateTopics(string language) =>
    [
        Topic("overview", HelpDestination.Dashboard, language,
            ["Syvania im Überblick", "Syvania overview", "Обзор Syvania", "نظرة عامة على Syvania"],
            ["Die Oberfläche richtet sich nach Firma, Rolle und Lizenz. Dadurch sieht jeder Benutzer nur die Funktionen und Daten, die er benötigt.", "The interface follows the company, role and licence. Each user only sees the features and data they need.", "Интерфейс зависит от компании, роли и лицензии. Пользователь видит только нужные функции и данные.", "تتغير الواجهة حسب الشركة والدور والترخيص، فلا يرى المستخدم إلا الوظائف والبيانات التي يحتاجها."],
            ["Nutzen Sie das Hauptmenü links, um einen Arbeitsbereich zu öffnen.", "Use the main menu on the left to open a workspace.", "Используйте главное меню слева для открытия рабочего раздела.", "استخدم القائمة الرئيسية على اليسار لفتح قسم العمل."],
            ["Wählen Sie oben nur im internen Testmodus eine andere Rolle oder Firma.", "Only in internal test mode, choose another role or company at the top.", "Выбирать другую роль или компанию сверху можно только в тестовом режиме.", "في وضع الاختبار الداخلي فقط يمكنك اختيار دور أو شركة أخرى من الأعلى."],
            ["Mouse-over erklärt einzelne Begriffe; F1 öffnet die vollständige Hilfe.", "Hover explains individual terms; F1 opens the full help.", "Подсказки объясняют термины, а F1 открывает полную справку.", "يعرض تمرير المؤشر شرح المصطلحات، ويفتح F1 المساعدة الكاملة."]),

        Topic("projects", HelpDestination.Projects, language,
            ["Projekte verwalten", "Manage projects", "Управление проектами", "إدارة المشروعات"],
            ["Projekte bündeln Standort, Bauträger, Fertigstellung, Fortschritt, Einheiten, Unterlagen und Freigaben.", "Projects combine location, developer, completion, progress, units, documents and access rights.", "Проект объединяет местоположение, застройщика, готовность, ход работ, объекты, документы и доступ.", "يجمع المشروع الموقع والمطور والتسليم والتقدم والوحدات والمستندات والصلاحيات."],
            ["Öffnen Sie „Projekte“ und wählen Sie einen Eintrag per Doppelklick.", "Open Projects and double-click an entry.", "Откройте «Проекты» и дважды щёлкните запись.", "افتح «المشروعات» وانقر مرتين على السجل."],
            ["Prüfen Sie Stammdaten, Projektwährung und geplante Fertigstellung.", "Check master data, project currency and planned completion.", "Проверьте основные данные, валюту и срок завершения.", "راجع البيانات الأساسية وعملة المشروع وموعد التسليم."],
            ["Bauträger geben Projekte gezielt oder für alle Maklerbüros frei.", "Developers can release projects selectively or to all brokerages.", "Застройщик открывает проект выбранным или всем агентствам.", "يمكن للمطور إتاحة المشروع لمكاتب محددة أو لجميع المكاتب."]),

        Topic("progress", HelpDestination.Projects, language,
            ["Baufortschritt", "Construction progress", "Ход строительства", "تقدم الإنشاء"],
            ["Der Prozentwert beschreibt den gesamten bestätigten Projektstand. Er ist kein Wert, der auf den bisherigen Fortschritt addiert wird.", "The percentage is the complete confirmed project status. It is not added to the previous value.", "Процент показывает общий подтверждённый статус проекта и не прибавляется к прежнему значению.", "تمثل النسبة الحالة الكاملة المؤكدة للمشروع ولا تُضاف إلى النسبة السابقة."],
            ["Legen Sie zuerst einen gewichteten Fortschrittsplan mit Bauabschnitten an.", "First create a weighted progress plan with construction stages.", "Сначала создайте взвешенный план этапов строительства.", "أنشئ أولاً خطة تقدم موزونة بمراحل البناء."],
            ["Erfassen Sie einen Bericht mit Datum, Beschreibung und Nachweisen.", "Record a report with date, description and evidence.", "Создайте отчёт с датой, описанием и подтверждениями.", "سجل تقريراً بالتاريخ والوصف والأدلة."],
            ["Bestätigen Sie nur den tatsächlich erreichten Gesamtstand.", "Confirm only the overall status actually achieved.", "Подтверждайте только реально достигнутый общий результат.", "اعتمد فقط نسبة الإنجاز الإجمالية التي تحققت فعلياً."]),

        Topic("properties", HelpDestination.Properties, language,
            ["Immobilien, Preise und Provision", "Properties, prices and commission", "Объекты, цены и комиссия", "العقارات والأسعار والعمولات"],
            ["Der Listenpreis des Bauträgers ist zugleich der Kundenpreis. Provisionen werden daraus bezahlt; Zusatzkosten werden getrennt ausgewiesen.", "The developer list price is also the customer price. Commissions are paid from it; additional costs are shown separately.", "Цена застройщика является ценой клиента. Комиссия выплачивается из неё, дополнительные расходы показываются отдельно.", "سعر المطور هو سعر العميل أيضاً، وتُدفع العمولة منه بينما تظهر التكاليف الإضافية منفصلة."],
            ["Wählen Sie die Kundenwährung; die Basisdaten bleiben unverändert gespeichert.", "Choose the customer currency; base data remains stored unchanged.", "Выберите валюту клиента; базовые данные не меняются.", "اختر عملة العميل وتبقى البيانات الأساسية محفوظة دون تغيير."],
            ["Öffnen Sie eine Einheit per Doppelklick, um Details und Zahlungspläne zu prüfen.", "Double-click a unit to review details and payment plans.", "Дважды щёлкните объект для просмотра деталей и планов оплаты.", "انقر مرتين على الوحدة لمراجعة التفاصيل وخطط الدفع."],
            ["Zählerstatus gehört zur Einheit; Zählerpreise werden projektweit hinterlegt.", "Meter status belongs to the unit; meter costs are stored for the project.", "Статус счётчика относится к объекту, его стоимость задаётся на уровне проекта.", "حالة العداد تخص الوحدة، أما تكلفة العداد فتحدد على مستوى المشروع."]),

        Topic("search", HelpDestination.Search, language,
            ["Passende Immobilien finden", "Find matching properties", "Поиск подходящих объектов", "البحث عن العقارات المناسبة"],
            ["Die Suche bewertet harte Kriterien und Kundenwünsche und erklärt, warum ein Treffer weniger als 100 Prozent erreicht.", "Search evaluates mandatory criteria and preferences and explains why a result is below 100 percent.", "Поиск оценивает обязательные условия и пожелания и объясняет результат ниже 100%.", "يقيّم البحث الشروط الأساسية والرغبات ويشرح سبب انخفاض النتيجة عن 100٪."],
            ["Erfassen Sie Ort, Budget, Typ, Fläche, Stockwerk und gewünschte Ausstattung.", "Enter location, budget, type, area, floor and desired features.", "Укажите место, бюджет, тип, площадь, этаж и оснащение.", "أدخل الموقع والميزانية والنوع والمساحة والطابق والمزايا المطلوبة."],
            ["Starten Sie die Suche und prüfen Sie Trefferwert und Begründung.", "Run the search and review the match score and explanation.", "Запустите поиск и проверьте процент и объяснение.", "ابدأ البحث وراجع نسبة التطابق والشرح."],
            ["Verkaufte Einheiten erscheinen nicht in der Kundensuche.", "Sold units do not appear in customer search.", "Проданные объекты не отображаются в клиентском поиске.", "لا تظهر الوحدات المباعة في بحث العملاء."]),

        Topic("customers", HelpDestination.Customers, language,
            ["Kunden und Suchwünsche", "Customers and preferences", "Клиенты и пожелания", "العملاء ومتطلبات البحث"],
            ["Kundendaten gehören ausschließlich zum Maklerbüro und sind für andere Firmen nicht sichtbar.", "Customer data belongs exclusively to the brokerage and is not visible to other companies.", "Данные клиента принадлежат только агентству и не видны другим компаниям.", "تخص بيانات العميل مكتب الوساطة وحده ولا تظهر للشركات الأخرى."],
            ["Legen Sie den Kunden mit Kontakt- und Identitätsdaten an.", "Create the customer with contact and identity data.", "Создайте клиента с контактными и идентификационными данными.", "أنشئ العميل مع بيانات الاتصال والهوية."],
            ["Speichern Sie Wünsche und Prioritäten als Kundenanfrage.", "Save requirements and priorities as a customer request.", "Сохраните требования и приоритеты в запросе клиента.", "احفظ المتطلبات والأولويات في طلب العميل."],
            ["Geben Sie dem Kunden nur ausdrücklich ausgewählte Inhalte frei.", "Only share content explicitly selected for the customer.", "Передавайте клиенту только явно выбранные материалы.", "شارك مع العميل فقط المحتوى الذي تم اختياره صراحة."]),

        Topic("reservations", HelpDestination.Reservations, language,
            ["Halten und reservieren", "Hold and reserve", "Удержание и бронирование", "الحجز المؤقت والحجز المؤكد"],
            ["„Halten“ signalisiert kurzfristiges Interesse, blockiert aber keinen Verkauf. Erst eine vom Bauträger bestätigte Reservierung sperrt die Einheit.", "A hold signals short-term interest but does not block a sale. Only a developer-confirmed reservation blocks the unit.", "Удержание показывает краткосрочный интерес, но не блокирует продажу. Объект блокирует только подтверждённая застройщиком бронь.", "يشير الحجز المؤقت إلى اهتمام قصير المدة لكنه لا يمنع البيع، ولا تُحجب الوحدة إلا بعد تأكيد المطور للحجز."],
            ["Makler erfasst Halten oder Reservierungsanfrage für den Kunden.", "The broker records a hold or reservation request for the customer.", "Агент создаёт удержание или запрос бронирования для клиента.", "يسجل الوسيط حجزاً مؤقتاً أو طلب حجز للعميل."],
            ["Der Bauträger prüft und bestätigt oder lehnt die Reservierung ab.", "The developer reviews and confirms or rejects the reservation.", "Застройщик проверяет и подтверждает либо отклоняет бронь.", "يراجع المطور الطلب ويؤكده أو يرفضه."],
            ["Fristen und Statusänderungen werden in der Akte protokolliert.", "Deadlines and status changes are recorded in the case file.", "Сроки и изменения статуса фиксируются в деле.", "تُسجل المواعيد وتغييرات الحالة في الملف."]),

        Topic("commissions", HelpDestination.Employees, language,
            ["Provisionen abrechnen", "Settle commissions", "Расчёт комиссий", "تسوية العمولات"],
            ["Provision ist nach Vertragsunterschrift verdient, aber erst nach Zahlungseingang beim Maklerbüro auszahlbar.", "Commission is earned after contract signature but payable only after receipt by the brokerage.", "Комиссия заработана после подписания договора, но выплачивается после поступления агентству.", "تُستحق العمولة بعد توقيع العقد، لكنها لا تصبح قابلة للصرف إلا بعد استلام مكتب الوساطة لها."],
            ["Prüfen Sie den Verkauf und die vereinbarte Büroprovision.", "Review the sale and agreed brokerage commission.", "Проверьте продажу и согласованную комиссию агентства.", "راجع البيع وعمولة مكتب الوساطة المتفق عليها."],
            ["Markieren Sie den Provisionseingang beim Maklerbüro.", "Record receipt of the commission by the brokerage.", "Отметьте поступление комиссии агентству.", "سجل استلام مكتب الوساطة للعمولة."],
            ["Markieren Sie anschließend die Agentenprovision als ausgezahlt.", "Then mark the agent commission as paid.", "Затем отметьте комиссию агента как выплаченную.", "ثم سجل عمولة الوكيل على أنها مدفوعة."]),

        Topic("import", HelpDestination.Import, language,
            ["Dokumente und ZIP-Projekte importieren", "Import documents and ZIP projects", "Импорт документов и ZIP-проектов", "استيراد المستندات ومشروعات ZIP"],
            ["PDF-, Word-, Excel-, Bild- und ZIP-Dateien werden analysiert. Erkannte Werte müssen vor der Übernahme geprüft werden.", "PDF, Word, Excel, image and ZIP files are analysed. Detected values must be reviewed before import.", "PDF, Word, Excel, изображения и ZIP анализируются. Распознанные значения нужно проверить.", "تُحلل ملفات PDF وWord وExcel والصور وZIP، ويجب مراجعة القيم المكتشفة قبل الاستيراد."],
            ["Wählen Sie Datei oder ZIP und kontrollieren Sie das Zielprojekt.", "Choose the file or ZIP and verify the target project.", "Выберите файл или ZIP и проверьте целевой проект.", "اختر الملف أو ZIP وتحقق من المشروع الهدف."],
            ["Prüfen Sie Einheiten, Preise, Zahlungspläne und automatische Zuordnungen.", "Review units, prices, payment plans and automatic assignments.", "Проверьте объекты, цены, планы оплаты и назначения.", "راجع الوحدات والأسعار وخطط الدفع وعمليات الإسناد التلقائي."],
            ["Unklare Dateien bleiben zur manuellen Prüfung erhalten und gehen nicht verloren.", "Unresolved files remain available for manual review and are not lost.", "Неясные файлы сохраняются для ручной проверки.", "تبقى الملفات غير المحسومة متاحة للمراجعة اليدوية ولا تضيع."]),

        Topic("data-quality", HelpDestination.Onboarding, language,
            ["Datenqualität und ungeklärte Dateien", "Data quality and unresolved files", "Качество данных и неясные файлы", "جودة البيانات والملفات غير المحسومة"],
            ["Datenqualität misst den Anteil eindeutig übernommener oder geklärter Dateien. 100 Prozent bedeutet nicht automatisch, dass alle Inhalte fachlich korrekt sind.", "Data quality measures the share of clearly imported or resolved files. 100 percent does not automatically mean every fact is correct.", "Качество данных отражает долю однозначно импортированных или выясненных файлов. 100% не гарантирует фактическую точность.", "تقيس جودة البيانات نسبة الملفات التي تم استيرادها أو حسمها بوضوح، ولا تعني 100٪ أن كل المحتوى صحيح مهنياً."],
            ["Öffnen Sie den Onboarding-Auftrag und wählen Sie „Ungeklärte prüfen“.", "Open the onboarding job and select Review unresolved.", "Откройте задачу онбординга и выберите проверку неясных файлов.", "افتح مهمة الإعداد واختر مراجعة الملفات غير المحسومة."],
            ["Ordnen Sie Datei, Kategorie, Projekt, Einheit oder Einheitengruppe zu.", "Assign file, category, project, unit or unit group.", "Назначьте файл категории, проекту, объекту или группе.", "اربط الملف بالفئة أو المشروع أو الوحدة أو مجموعة الوحدات."],
            ["Speichern Sie; Kennzahlen und Prozentwert werden danach neu berechnet.", "Save; counts and percentage are then recalculated.", "Сохраните — количество и процент будут пересчитаны.", "احفظ ليعاد حساب الأعداد والنسبة."]),

        Topic("broker-access", HelpDestination.Projects, language,
            ["Maklerfreigaben", "Broker access", "Доступ агентств", "صلاحيات مكاتب الوساطة"],
            ["Ein Bauträger entscheidet pro Projekt, welche Maklerbüros es sehen und welche abweichenden Konditionen gelten. Andere Bauträger sehen diese Daten nie.", "For each project the developer decides which brokerages can see it and which special terms apply. Other developers never see this data.", "Застройщик определяет доступ агентств и особые условия. Другие застройщики эти данные не видят.", "يحدد المطور لكل مشروع مكاتب الوساطة التي يمكنها رؤيته والشروط الخاصة، ولا يراها مطورون آخرون."],
            ["Öffnen Sie das Projekt und anschließend die Maklerfreigaben.", "Open the project and then broker access.", "Откройте проект, затем доступ агентств.", "افتح المشروع ثم صلاحيات مكاتب الوساطة."],
            ["Aktivieren Sie mehrere Maklerbüros oder die Freigabe für alle.", "Enable multiple brokerages or release to all.", "Разрешите нескольким агентствам или всем.", "فعّل عدة مكاتب أو أتح المشروع للجميع."],
            ["Prüfen Sie abweichende Preiskonditionen vor dem Speichern.", "Review special price terms before saving.", "Проверьте особые ценовые условия перед сохранением.", "راجع شروط الأسعار الخاصة قبل الحفظ."]),

        Topic("backup", HelpDestination.Backup, language,
            ["Datensicherung", "Backup", "Резервное копирование", "النسخ الاحتياطي"],
            ["Eine Sicherung enthält die lokale Datenbank sowie lokal gespeicherte Fotos und Dokumente.", "A backup contains the local database plus locally stored photos and documents.", "Резервная копия содержит локальную базу, фотографии и документы.", "تتضمن النسخة الاحتياطية قاعدة البيانات المحلية والصور والمستندات المحفوظة محلياً."],
            ["Schließen Sie möglichst andere Syvania-Fenster mit Schreibvorgängen.", "If possible, close other Syvania windows that are writing data.", "По возможности закройте окна Syvania, изменяющие данные.", "أغلق قدر الإمكان نوافذ Syvania التي تكتب البيانات."],
            ["Erstellen Sie die Sicherungsdatei und bewahren Sie sie extern auf.", "Create the backup file and store it externally.", "Создайте копию и храните её отдельно.", "أنشئ ملف النسخة واحفظه في مكان خارجي."],
            ["Eine Wiederherstellung ersetzt den lokalen Stand und beendet Syvania danach.", "Restore replaces the local state and then closes Syvania.", "Восстановление заменяет локальные данные и закрывает Syvania.", "تستبدل الاستعادة البيانات المحلية ثم تغلق Syvania."]),
    ];

    /// <summary>
    /// The article summary fills both Summary and Hint, so the detail pane shows the same text in
    /// both places.
    /// </summary>
    private static HelpTopicItem FromArticle(FeatureHelpArticle article, HelpDestination destination) =>
        new(article.Id, article.Title, article.Summary, article.Summary, article.Steps, destination);

    /// <summary>
    /// The params steps argument lets each topic list any number of four-language step arrays. Each
    /// produced step is the entry at the language index.
    /// </summary>
    private static HelpTopicItem Topic(
        string id,
        HelpDestination destination,
        string language,
        string[] titles,
        string[] summaries,
        params string[][] steps)
    {
        // For example, "ru" gives index 2, so the Russian title, summary and each step's third
        // entry are chosen.
        var index = LanguageIndex(language);
        return new HelpTopicItem(
            id,
            titles[index],
            summaries[index],
            summaries[index],
            steps.Select(step => step[index]).ToArray(),
            destination);
    }

    /// <summary>
    /// Matching is exact. Codes such as "en-US" or "de" fall to index 0, which is German, as do
    /// unknown codes.
    /// </summary>
    private static int LanguageIndex(string language) => language switch
    {
        "en" => 1,
        "ru" => 2,
        "ar" or "ar-EG" => 3,
        _ => 0
    };

    /// <summary>
    /// Uses the same mapping as LanguageIndex and the right-to-left check above, so all three must
    /// change together if a language is added.
    /// </summary>
    private static string L(string language, string german, string english, string russian, string arabic) => language switch
    {
        "en" => english,
        "ru" => russian,
        "ar" or "ar-EG" => arabic,
        _ => german
    };

    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Returns before ApplyLanguage has filled the list, so no ranking runs on an empty set.
        if (_allTopics.Count == 0) return;

        var query = SearchTextBox.Text.Trim();
        // Lookup used to turn ranked articles back into topic items. ToDictionary throws on a
        // duplicate key, so topic Ids must be unique across built-in topics and all added
        // articles.
        var byId = _allTopics.ToDictionary(topic => topic.Id);
        // Each topic is converted to a FeatureHelpArticle with Id, title, summary and steps. Hint
        // and Destination are not passed to the ranker. The result order is the order
        // HelpSearch.Rank returns, and each result is mapped back through byId to keep Destination
        // and Hint.
        var filtered = HelpSearch.Rank(
                query,
                _allTopics.Select(topic => new FeatureHelpArticle(topic.Id, topic.Title, topic.Summary, topic.Steps)))
            .Select(article => byId[article.Id])
            .ToList();

        // Only the list box source changes. _allTopics keeps every topic, so each new query ranks
        // the full set again.
        TopicsListBox.ItemsSource = filtered;
        // Selecting index 0 raises SelectionChanged to show the top result. With no results,
        // ClearDetails shows the no-help message instead.
        if (filtered.Count > 0)
            TopicsListBox.SelectedIndex = 0;
        else
            ClearDetails();
    }

    private void TopicsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Returns when nothing is selected, for example after ItemsSource is replaced, and leaves
        // the current detail texts as they are.
        if (TopicsListBox.SelectedItem is not HelpTopicItem topic) return;

        DetailTitleText.Text = topic.Title;
        DetailSummaryText.Text = topic.Summary;
        DetailHintText.Text = topic.Hint;
        // Picks one of three hint keys: "explanationOnly" for None, otherwise "navigation" or
        // "noAccess" depending on the predicate.
        NavigationHintText.Text = SearchAssistanceText.Get(
            topic.Destination == HelpDestination.None
                ? "explanationOnly"
                : _canNavigate(topic.Destination) ? "navigation" : "noAccess",
            MainWindow.CurrentLanguageCode);
        // For None topics this enabled state has no visible effect, because the button is
        // collapsed at the end of this method.
        OpenFunctionButton.IsEnabled = _canNavigate(topic.Destination);

        // Schritte
        StepsPanel.Children.Clear();
        // Builds one two-column grid per step: a fixed 34-pixel column for the number badge and a
        // star column holding the wrapping step text.
        for (int i = 0; i < topic.Steps.Count; i++)
        {
            // The bottom margin of 12 separates consecutive steps.
            var stepGrid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 12) };
            stepGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(34) });
            stepGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, System.Windows.GridUnitType.Star) });

            // A 26 by 26 border with corner radius 13, half its size, renders as a circle.
            // FindResource throws if "BrandBlueBrush" cannot be resolved from this window.
            var numBadge = new System.Windows.Controls.Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = (System.Windows.Media.Brush)FindResource("BrandBlueBrush"),
                VerticalAlignment = VerticalAlignment.Top
            };
            // Displays a one-based step number, so i = 0 is shown as "1".
            numBadge.Child = new System.Windows.Controls.TextBlock
            {
                Text = (i + 1).ToString(),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            stepGrid.Children.Add(numBadge);

            // The text block's top margin of 2 and left margin of 8 offset it from the badge in
            // the first column.
            var textBlock = new System.Windows.Controls.TextBlock
            {
                Text = topic.Steps[i],
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                LineHeight = 21,
                Margin = new Thickness(8, 2, 0, 0)
            };
            // Only the text block gets a column. The badge stays in the default column 0.
            System.Windows.Controls.Grid.SetColumn(textBlock, 1);
            stepGrid.Children.Add(textBlock);

            StepsPanel.Children.Add(stepGrid);
        }

        // Hides the button entirely for explanation-only topics. This runs after the steps are
        // rebuilt, on every selection.
        OpenFunctionButton.Visibility = topic.Destination == HelpDestination.None ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ClearDetails()
    {
        // Replaces the details with "no help" and "retry" messages in the current language when a
        // search has no results.
        DetailTitleText.Text = SearchAssistanceText.Get("noHelp", MainWindow.CurrentLanguageCode);
        DetailSummaryText.Text = SearchAssistanceText.Get("retryHelp", MainWindow.CurrentLanguageCode);
        DetailHintText.Text = string.Empty;
        NavigationHintText.Text = string.Empty;
        StepsPanel.Children.Clear();
        // Collapsing the button hides it whenever no topic is shown. The click handler also checks
        // the selection itself.
        OpenFunctionButton.Visibility = Visibility.Collapsed;
    }

    private void OpenFunctionButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeats every check from the selection path: a topic must be selected, its destination
        // must not be None, and the predicate must still allow it.
        if (TopicsListBox.SelectedItem is not HelpTopicItem topic
            || topic.Destination == HelpDestination.None
            || !_canNavigate(topic.Destination))
            return;
        RequestedDestination = topic.Destination;
        // Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        // return true, which is the only path that leads ShowFor to request navigation.
        DialogResult = true;
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false, so ShowFor does not
    /// navigate.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// PreviewKeyDown tunnels, so the window sees Esc and F1 even while the search box has focus.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.F1)
        {
            // Marks the key as handled so no other handler reacts to the same key press.
            e.Handled = true;
            Close();
        }
    }

    /// <summary>
    /// Holds one fully localized topic. Id is used for initial selection and for mapping search
    /// results back, Hint is filled with the summary text, and Destination None marks an
    /// explanation-only topic.
    /// </summary>
    private sealed record HelpTopicItem(
        string Id,
        string Title,
        string Summary,
        string Hint,
        IReadOnlyList<string> Steps,
        HelpDestination Destination);
}
