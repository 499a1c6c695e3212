/*
 * Holds MainWindow's shared option state: the current language code, guard checks that decide
 * whether badge and dashboard work still applies, synchronization timing constants, and a progress
 * reporter that moves synchronization progress onto the window's dispatcher while merging bursts
 * into one update. Small records wrap combo-box choices so each one shows its label. Static tables
 * map language codes to UI strings for the header and navigation, the dashboards and the shell.
 * Rows built with the same helper pass their strings by position, so each row must keep the same
 * argument order.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data;
using MessageBox = System.Windows.MessageBox;

namespace Syvania.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static, so every MainWindow and any other class can read the active language without a
    /// window reference; the private setter keeps changes inside MainWindow, and it starts as "en"
    /// until a language is chosen.
    /// </summary>
    public static string CurrentLanguageCode { get; private set; } = "en";

    /// <summary>
    /// Evaluates left to right and stops at the first false, so the caller's isScopeCurrent
    /// delegate runs only when the badge token is not cancelled and CanShowCommunication is true.
    /// </summary>
    private bool CanUpdateCommunicationBadge(Func<bool> isScopeCurrent) =>
        !_communicationBadgeCancellation.IsCancellationRequested
        && CanShowCommunication
        && isScopeCurrent();

    /// <summary>
    /// Rejects stale loads: a load that captured version 3 gets false once _dashboardLoadVersion
    /// has moved on to 4, even if the scope still matches. The company-online and session-access
    /// checks run only after both the version and the scope match.
    /// </summary>
    private bool CanLoadDashboard(long version, string scope) =>
        version == _dashboardLoadVersion
        && scope == DashboardScope
        && CanOpenCompanyOnline
        && AppSession.HasCurrentAccess;

    /// <summary>
    /// Normal spacing between automatic synchronization runs.
    /// </summary>
    private static readonly TimeSpan AutomaticSynchronizationInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Wait used after a failed run; it is twice the normal 30-second interval.
    /// </summary>
    private static readonly TimeSpan FailedSynchronizationRetryInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Progress sink that sends each update to the report action on the dispatcher thread.
    /// Off-thread bursts are merged so that only the newest value is delivered.
    /// </summary>
    private sealed class SynchronizationReporter(Dispatcher dispatcher, Action<SynchronizationProgress> report) : IProgress<SynchronizationProgress>
    {
        private readonly Dispatcher _dispatcher = dispatcher;
        private readonly Action<SynchronizationProgress> _report = report;
        /// <summary>
        /// Guards _latest and _scheduled, which reporting threads and the dispatcher thread both
        /// touch.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Newest value not yet handed to _report; Drain resets it to null after taking it.
        /// </summary>
        private SynchronizationProgress? _latest;
        /// <summary>
        /// True while a background Drain has been queued by an off-thread caller and has not yet
        /// run.
        /// </summary>
        private bool _scheduled;

        // Never let a chatty upload block inside Invoke: the async response continuation
        // also needs this dispatcher. Keep at most one dispatcher callback queued, replacing
        // it with the newest progress so the UI stays responsive without marshalling every event.
        public void Report(SynchronizationProgress value)
        {
            // Read before taking the lock; it decides whether this call drains inline or queues a
            // callback.
            var dispatcherThread = _dispatcher.CheckAccess();
            lock (_gate)
            {
                _latest = value;
                // Off-thread with a Drain already queued: the new value has just replaced _latest,
                // so the queued Drain delivers it. For example, with off-thread reports A, B and C
                // before the callback runs, only A queues Drain and only C reaches _report.
                if (!dispatcherThread && _scheduled) return;
                // A dispatcher-thread call clears the flag because it drains right away. A Drain
                // queued earlier may then find _latest null and report nothing.
                _scheduled = !dispatcherThread;
            }

            // On the dispatcher thread the value is delivered synchronously, with no queue hop.
            if (dispatcherThread) Drain();
            else if (!_dispatcher.HasShutdownStarted)
                _dispatcher.BeginInvoke(DispatcherPriority.Background, Drain);
        }

        /// <summary>
        /// Takes and clears the pending value under the lock, then calls _report outside it. A slow
        /// UI update therefore never holds _gate while reporting threads wait.
        /// </summary>
        private void Drain()
        {
            SynchronizationProgress? value;
            lock (_gate)
            {
                value = _latest;
                _latest = null;
                _scheduled = false;
            }
            // Null when another Drain or an inline dispatcher call already took the value.
            if (value is not null) _report(value);
        }
    }
    /// <summary>
    /// Language choice for a selector; ToString returns Label so a ComboBox without a template
    /// shows the label. IsRightToLeft travels with the code for layout direction.
    /// </summary>
    private sealed record LanguageOption(string Label, string Code, bool IsRightToLeft)
    {
        public override string ToString() => Label;
    }
    /// <summary>
    /// Pairs a display label with the company type and user role that the test view switches to.
    /// </summary>
    private sealed record ViewModeOption(string Label, CompanyType CompanyType, UserRole Role)
    {
        public override string ToString() => Label;
    }
    /// <summary>
    /// Theme entry; ThemeId identifies the theme and Name is what the list shows.
    /// </summary>
    private sealed record ThemeComboItem(string ThemeId, string Name)
    {
        public override string ToString() => Name;
    }
    /// <summary>
    /// Role choice for the test view, shown by its label.
    /// </summary>
    private sealed record TestRoleOption(UserRole Role, string Label)
    {
        public override string ToString() => Label;
    }


    /// <summary>
    /// Built once per process and shared by every window, not rebuilt for each instance.
    /// </summary>
    private static readonly DataTemplate NavigationTextTemplate = CreateNavigationTextTemplate();

    /// <summary>
    /// Keys are language codes. Each non-Arabic row passes fourteen strings in a fixed order:
    /// header subtitle, the language, theme and test-view labels, then ten navigation labels from
    /// Projects to Dashboard. A new language must follow this order. Both Arabic rows come from
    /// ArabicTranslations and differ only in its boolean argument.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>
    {
        ["en"] = Translation("Overview of projects, properties and customer requests", "Language:", "Theme:", "Test view:", "Projects", "Properties", "Property search", "Customer requests", "Companies", "Users", "Import and export", "Settings", "New property", "Dashboard"),
        ["de"] = Translation("Übersicht über Projekte, Immobilien und Kundenanfragen", "Sprache:", "Design:", "Testansicht:", "Projekte", "Immobilien", "Immobiliensuche", "Kundenanfragen", "Unternehmen", "Benutzer", "Import und Export", "Einstellungen", "Neue Immobilie", "Dashboard"),
        ["es"] = Translation("Resumen de proyectos, inmuebles y solicitudes de clientes", "Idioma:", "Diseño:", "Vista de prueba:", "Proyectos", "Inmuebles", "Búsqueda de inmuebles", "Solicitudes de clientes", "Empresas", "Usuarios", "Importar y exportar", "Configuración", "Nuevo inmueble", "Panel de control"),
        ["ru"] = Translation("Обзор проектов, объектов и запросов клиентов", "Язык:", "Тема:", "Тестовый вид:", "Проекты", "Недвижимость", "Поиск недвижимости", "Запросы клиентов", "Компании", "Пользователи", "Импорт и экспорт", "Настройки", "Новый объект", "Панель управления"),
        ["ar"] = ArabicTranslations(false),
        ["ar-EG"] = ArabicTranslations(true)
    };
    /// <summary>
    /// Same six language codes as Translations; the order of entries does not affect lookup. Each
    /// row passes twenty positional strings: four counter titles, the project table caption, link
    /// and column headers, quick-access labels, the sync text and button, then two empty-state
    /// messages.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> DashboardTranslations = new Dictionary<string, Dictionary<string, string>>
    {
        ["de"] = DashboardMap("AKTIVE PROJEKTE", "VERFÜGBARE IMMOBILIEN", "KUNDENANFRAGEN", "RESERVIERUNGEN", "Aktuelle Projekte", "Alle anzeigen", "Projekt", "Standort", "Einheiten", "Status", "Schnellzugriff", "Immobilie suchen", "Projekt anlegen", "Kundenanfrage erfassen", "Bestandsdaten importieren", "Datenbestand aktualisieren", "Die letzte Synchronisierung wurde heute um 18:42 Uhr durchgeführt.", "Jetzt synchronisieren", "Noch keine Kundenanfragen", "Noch keine Reservierungen"),
        ["en"] = DashboardMap("ACTIVE PROJECTS", "AVAILABLE PROPERTIES", "CUSTOMER REQUESTS", "RESERVATIONS", "Current projects", "View all", "Project", "Location", "Units", "Status", "Quick access", "Search properties", "Create project", "Add customer request", "Import inventory", "Update data", "The last synchronization was completed today at 18:42.", "Synchronize now", "No customer requests yet", "No reservations yet"),
        ["es"] = DashboardMap("PROYECTOS ACTIVOS", "INMUEBLES DISPONIBLES", "SOLICITUDES DE CLIENTES", "RESERVAS", "Proyectos actuales", "Ver todos", "Proyecto", "Ubicación", "Unidades", "Estado", "Acceso rápido", "Buscar inmuebles", "Crear proyecto", "Añadir solicitud de cliente", "Importar inventario", "Actualizar datos", "La última sincronización se completó hoy a las 18:42.", "Sincronizar ahora", "Aún no hay solicitudes de clientes", "Aún no hay reservas"),
        ["ru"] = DashboardMap("АКТИВНЫЕ ПРОЕКТЫ", "ДОСТУПНЫЕ ОБЪЕКТЫ", "ЗАПРОСЫ КЛИЕНТОВ", "БРОНИРОВАНИЯ", "Текущие проекты", "Показать все", "Проект", "Местоположение", "Объекты", "Статус", "Быстрый доступ", "Найти недвижимость", "Создать проект", "Добавить запрос клиента", "Импортировать данные", "Обновить данные", "Последняя синхронизация выполнена сегодня в 18:42.", "Синхронизировать", "Запросов клиентов пока нет", "Бронирований пока нет"),
        ["ar"] = DashboardMap("المشاريع النشطة", "العقارات المتاحة", "طلبات العملاء", "الحجوزات", "المشاريع الحالية", "عرض الكل", "المشروع", "الموقع", "الوحدات", "الحالة", "الوصول السريع", "البحث عن عقار", "إنشاء مشروع", "إضافة طلب عميل", "استيراد المخزون", "تحديث البيانات", "تمت آخر مزامنة اليوم الساعة 18:42.", "مزامنة الآن", "لا توجد طلبات عملاء بعد", "لا توجد حجوزات بعد"),
        ["ar-EG"] = DashboardMap("المشروعات النشطة", "العقارات المتاحة", "طلبات العملاء", "الحجوزات", "المشروعات الحالية", "عرض الكل", "المشروع", "الموقع", "الوحدات", "الحالة", "الوصول السريع", "البحث عن عقار", "إنشاء مشروع", "إضافة طلب عميل", "استيراد المخزون", "تحديث البيانات", "آخر مزامنة تمت النهارده الساعة 18:42.", "مزامنة دلوقتي", "مفيش طلبات عملاء لسه", "مفيش حجوزات لسه")
    };
    /// <summary>
    /// Inner keys are the German source labels, so the "de" row maps each label to itself and the
    /// other rows map the same German text to their translation. Lookups must use the German text
    /// as the key. The "ar" and "ar-EG" rows hold identical values.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> ShellTranslations =
        new Dictionary<string, Dictionary<string, string>>
        {
            ["de"] = new()
            {
                ["IMMOBILIENPLATTFORM"] = "IMMOBILIENPLATTFORM",
                ["HAUPTMENÜ"] = "HAUPTMENÜ",
                ["VERWALTUNG"] = "VERWALTUNG",
                ["Administrator"] = "Administrator"
            },
            ["en"] = new()
            {
                ["IMMOBILIENPLATTFORM"] = "REAL ESTATE PLATFORM",
                ["HAUPTMENÜ"] = "MAIN MENU",
                ["VERWALTUNG"] = "ADMINISTRATION",
                ["Administrator"] = "Administrator"
            },
            ["es"] = new()
            {
                ["IMMOBILIENPLATTFORM"] = "PLATAFORMA INMOBILIARIA",
                ["HAUPTMENÜ"] = "MENÚ PRINCIPAL",
                ["VERWALTUNG"] = "ADMINISTRACIÓN",
                ["Administrator"] = "Administrador"
            },
            ["ru"] = new()
            {
                ["IMMOBILIENPLATTFORM"] = "ПЛАТФОРМА НЕДВИЖИМОСТИ",
                ["HAUPTMENÜ"] = "ГЛАВНОЕ МЕНЮ",
                ["VERWALTUNG"] = "УПРАВЛЕНИЕ",
                ["Administrator"] = "Администратор"
            },
            ["ar"] = new()
            {
                ["IMMOBILIENPLATTFORM"] = "منصة العقارات",
                ["HAUPTMENÜ"] = "القائمة الرئيسية",
                ["VERWALTUNG"] = "الإدارة",
                ["Administrator"] = "مسؤول النظام"
            },
            ["ar-EG"] = new()
            {
                ["IMMOBILIENPLATTFORM"] = "منصة العقارات",
                ["HAUPTMENÜ"] = "القائمة الرئيسية",
                ["VERWALTUNG"] = "الإدارة",
                ["Administrator"] = "مسؤول النظام"
            }
        };
    /// <summary>
    /// Each row passes fifteen strings: four title and caption pairs for the company, developer,
    /// brokerage and user counters, then a heading with its description, a test-view notice, and a
    /// section heading followed by three action labels. Keys match the six codes used by the other
    /// tables.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> AdminDashboardTranslations =
        new Dictionary<string, Dictionary<string, string>>
        {
            ["de"] = AdminDashboardMap(
                "ALLE FIRMEN", "Aktive Kundenunternehmen",
                "BAUTRÄGER", "Registrierte Bauträger",
                "MAKLERBÜROS", "Registrierte Maklerfirmen",
                "BENUTZER", "Benutzer aller Firmen",
                "Plattformverwaltung", "Hier werden Firmen, Lizenzen, Tarife und Plattformzugänge verwaltet. Unternehmen können ausschließlich durch Plattform-Administratoren oder später automatisiert beim Lizenzkauf angelegt werden.",
                "Testansicht: Die vollständigen Verwaltungsfenster für Firmen, Lizenzen und Benutzer werden schrittweise an dieses Dashboard angeschlossen.",
                "Administration", "Unternehmen verwalten", "Benutzer verwalten", "Lizenzen und Tarife"),
            ["en"] = AdminDashboardMap(
                "ALL COMPANIES", "Active customer companies",
                "DEVELOPERS", "Registered developers",
                "BROKERAGES", "Registered brokerage firms",
                "USERS", "Users across all companies",
                "Platform administration", "Companies, licenses, plans and platform access are managed here. Companies can only be created by platform administrators or, later, automatically when a license is purchased.",
                "Test view: The complete management screens for companies, licenses and users will be connected to this dashboard step by step.",
                "Administration", "Manage companies", "Manage users", "Licenses and plans"),
            ["es"] = AdminDashboardMap(
                "TODAS LAS EMPRESAS", "Empresas cliente activas",
                "PROMOTORES", "Promotores registrados",
                "AGENCIAS", "Agencias inmobiliarias registradas",
                "USUARIOS", "Usuarios de todas las empresas",
                "Administración de la plataforma", "Aquí se gestionan las empresas, licencias, planes y accesos a la plataforma. Las empresas solo pueden ser creadas por administradores de la plataforma o, más adelante, de forma automática al adquirir una licencia.",
                "Vista de prueba: las pantallas completas de gestión de empresas, licencias y usuarios se incorporarán gradualmente a este panel.",
                "Administración", "Gestionar empresas", "Gestionar usuarios", "Licencias y planes"),
            ["ru"] = AdminDashboardMap(
                "ВСЕ КОМПАНИИ", "Активные компании-клиенты",
                "ЗАСТРОЙЩИКИ", "Зарегистрированные застройщики",
                "АГЕНТСТВА", "Зарегистрированные агентства",
                "ПОЛЬЗОВАТЕЛИ", "Пользователи всех компаний",
                "Управление платформой", "Здесь управляют компаниями, лицензиями, тарифами и доступом к платформе. Компании могут создавать только администраторы платформы или, позднее, автоматическая система при покупке лицензии.",
                "Тестовый режим: Полные разделы управления компаниями, лицензиями и пользователями будут подключаться к этой панели поэтапно.",
                "Администрирование", "Управление компаниями", "Управление пользователями", "Лицензии и тарифы"),
            ["ar"] = AdminDashboardMap(
                "جميع الشركات", "شركات العملاء النشطة",
                "المطورون", "المطورون المسجلون",
                "شركات الوساطة", "شركات الوساطة المسجلة",
                "المستخدمون", "مستخدمو جميع الشركات",
                "إدارة المنصة", "تتم هنا إدارة الشركات والتراخيص والباقات وصلاحيات الوصول إلى المنصة. لا يمكن إنشاء الشركات إلا بواسطة مسؤولي المنصة أو تلقائياً لاحقاً عند شراء الترخيص.",
                "وضع التجربة: سيتم ربط شاشات إدارة الشركات والتراخيص والمستخدمين الكاملة بهذه اللوحة تدريجياً.",
                "الإدارة", "إدارة الشركات", "إدارة المستخدمين", "التراخيص والباقات"),
            ["ar-EG"] = AdminDashboardMap(
                "كل الشركات", "شركات العملاء النشطة",
                "المطورين", "المطورين المسجلين",
                "شركات الوساطة", "شركات الوساطة المسجلة",
                "المستخدمين", "مستخدمين كل الشركات",
                "إدارة المنصة", "من هنا بتتم إدارة الشركات والتراخيص والباقات وصلاحيات الدخول للمنصة. إنشاء الشركات متاح بس لمسؤولي المنصة أو أوتوماتيك بعدين وقت شراء الترخيص.",
                "وضع التجربة: شاشات إدارة الشركات والتراخيص والمستخدمين الكاملة هتتربط بلوحة التحكم خطوة بخطوة.",
                "الإدارة", "إدارة الشركات", "إدارة المستخدمين", "التراخيص والباقات")
        };
}
