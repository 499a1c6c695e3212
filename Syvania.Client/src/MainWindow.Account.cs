/*
 * Provides the main window's account and header behaviour: translation maps keyed by the German
 * interface text, test-mode controls, initials for a display name, and the password, logout and
 * session-revocation handlers. The test-view presentation reads the shared fields
 * _isTestViewEnabled and _languageCode. SetTestControlsVisibility always finishes by calling
 * UpdateTestModePresentation. That method reconfigures the live role header only once
 * _viewModeInitialized is set.
 */
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Core;
using Syvania.Data.Persistence;
using Microsoft.Win32;
using Pdf = UglyToad.PdfPig;
using ExReader = ExcelDataReader;
using ExDataSet = System.Data.DataSet;
using ExDataTable = System.Data.DataTable;
using ExDataRow = System.Data.DataRow;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Syvania.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace Syvania.Client;
public partial class MainWindow : Window
{
    #region Dashboard Translations
    /// <summary>
    /// Pairs each German source string with the translation passed in the same position, so callers
    /// must supply the arguments in exactly the order of the keys below. The collection initializer
    /// adds each pair with Add, so a repeated key would throw when the map is built.
    /// </summary>
    private static Dictionary<string, string> DashboardMap(string activeProjects, string availableProperties, string customerRequests, string reservations, string currentProjects, string viewAll, string project, string location, string units, string status, string quickAccess, string search, string createProject, string addRequest, string import, string updateData, string lastSync, string syncNow, string noRequests, string noReservations)
    {
        return new Dictionary<string, string>
        {
            {"AKTIVE PROJEKTE", activeProjects},
            {"VERFÜGBARE IMMOBILIEN", availableProperties},
            {"KUNDENANFRAGEN", customerRequests},
            {"RESERVIERUNGEN", reservations},
            {"Aktuelle Projekte", currentProjects},
            {"Alle anzeigen", viewAll},
            {"Projekt", project},
            {"Standort", location},
            {"Einheiten", units},
            {"Status", status},
            {"Schnellzugriff", quickAccess},
            {"Immobilie suchen", search},
            {"Projekt anlegen", createProject},
            {"Kundenanfrage erfassen", addRequest},
            {"Bestandsdaten importieren", import},
            {"Datenbestand aktualisieren", updateData},
            {"Die letzte Synchronisierung wurde heute um 18:42 Uhr durchgeführt.", lastSync},
            {"Jetzt synchronisieren", syncNow},
            {"Noch keine Kundenanfragen", noRequests},
            {"Noch keine Reservierungen", noReservations}
        };
    }
    #endregion

    #region Admin Dashboard Translations
    /// <summary>
    /// Works like DashboardMap for the admin dashboard: the arguments are matched by position to
    /// the German keys, so their order must follow the entries below.
    /// </summary>
    private static Dictionary<string, string> AdminDashboardMap(string allCompanies, string activeCompanies, string developers, string registeredDevelopers, string brokerages, string registeredBrokerages, string users, string allUsers, string platformAdministration, string explanation, string testView, string administration, string manageCompanies, string manageUsers, string licensesAndPlans)
    {
        return new Dictionary<string, string>
        {
            {"ALLE FIRMEN", allCompanies},
            {"Aktive Kundenunternehmen", activeCompanies},
            {"BAUTRÄGER", developers},
            {"Registrierte Bauträger", registeredDevelopers},
            {"MAKLERBÜROS", brokerages},
            {"Registrierte Maklerfirmen", registeredBrokerages},
            {"BENUTZER", users},
            {"Benutzer aller Firmen", allUsers},
            {"Plattformverwaltung", platformAdministration},
            {"Hier werden Firmen, Lizenzen, Tarife und Plattformzugänge verwaltet. Unternehmen können ausschließlich durch Plattform-Administratoren oder später automatisiert beim Lizenzkauf angelegt werden.", explanation},
            {"Testansicht: Die vollständigen Verwaltungsfenster für Firmen, Lizenzen und Benutzer werden schrittweise an dieses Dashboard angeschlossen.", testView},
            {"Administration", administration},
            {"Unternehmen verwalten", manageCompanies},
            {"Benutzer verwalten", manageUsers},
            {"Lizenzen und Tarife", licensesAndPlans}
        };
    }
    #endregion

    /// <summary>
    /// The toggle button depends only on permission. The six selector controls need both permission
    /// and an enabled test view. For example, a permitted user with the test view off sees the
    /// button, while the selectors stay collapsed.
    /// </summary>
    private void SetTestControlsVisibility(bool canUseTestView)
    {
        TestModeToggleButton.Visibility = canUseTestView
            ? Visibility.Visible
            : Visibility.Collapsed;
        var testControlVisibility = canUseTestView && _isTestViewEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;
        ViewModeLabelText.Visibility = testControlVisibility;
        ViewModeComboBox.Visibility = testControlVisibility;
        TestCompanyLabelText.Visibility = testControlVisibility;
        TestCompanyComboBox.Visibility = testControlVisibility;
        TestRoleLabelText.Visibility = testControlVisibility;
        TestRoleComboBox.Visibility = testControlVisibility;
        // Refreshes the button label, tooltip and tone so they match the current flag after a
        // visibility change.
        UpdateTestModePresentation();
    }

    private void UpdateTestModePresentation()
    {
        // Returns early while the toggle button is still null, so an early call does nothing
        // instead of throwing.
        if (TestModeToggleButton is null)
        {
            return;
        }

        // Any language code not listed, German included, falls through to the German label.
        TestModeToggleButton.Content = _languageCode switch
        {
            "en" => _isTestViewEnabled ? "TEST MODE" : "PRODUCTION",
            "es" => _isTestViewEnabled ? "MODO DE PRUEBA" : "PRODUCCIÓN",
            "ru" => _isTestViewEnabled ? "ТЕСТ" : "РАБОЧИЙ",
            "ar" or "ar-EG" => _isTestViewEnabled ? "وضع الاختبار" : "وضع الإنتاج",
            _ => _isTestViewEnabled ? "TESTMODUS" : "PRODUKTIV"
        };
        // The tooltip is German in every language; only the button content is localized.
        TestModeToggleButton.ToolTip = _isTestViewEnabled
            ? "Testansicht ausschalten und zum eigenen Konto zurückkehren"
            : "Testansicht für andere Firmen und Rollen einschalten";
        // A Warning tone marks test mode and a Success tone marks production, so the header shows
        // at a glance which view is active.
        ApplyHeaderBadgeTone(TestModeToggleButton, null, null,
            _isTestViewEnabled ? HeaderBadgeTone.Warning : HeaderBadgeTone.Success);

        // Skips the role header until view mode has been initialized, because the header depends
        // on that setup.
        if (_viewModeInitialized)
        {
            ConfigureLiveRoleHeader();
        }
    }

    /// <summary>
    /// Splits on spaces, dropping empty entries, and uppercases the first character of at most two
    /// words. For example, "anna maria schmidt" gives "AM". An empty or all-space name gives an
    /// empty string, and a null name throws.
    /// </summary>
    private static string CreateInitials(string displayName)
    {
        return string.Concat(displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(part => char.ToUpperInvariant(part[0])));
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is owned by this window and receives the shared database. ShowDialog blocks
        // until the dialog closes, and its result is ignored.
        var window = new ChangePasswordWindow(_database)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Möchten Sie sich jetzt abmelden?",
            "Abmelden",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes, including closing the box, cancels the logout.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Sign-out is handed to the application only when the current application is App;
        // otherwise nothing happens.
        if (Application.Current is App app)
        {
            app.SignOut(this);
        }
    }

    private async void RevokeOtherSessions_Click(object sender, RoutedEventArgs e)
    {
        // Only English and the two Arabic codes have their own question; every other code, such as
        // es or ru, gets German.
        string question = _languageCode switch
        {
            "en" => "Sign out all other Windows and Android devices? This device remains signed in.",
            "ar" or "ar-EG" => "تسجيل الخروج من كل أجهزة Windows وAndroid التانية؟ الجهاز ده هيفضل مسجل.",
            _ => "Alle anderen Windows- und Android-Geräte abmelden? Dieses Gerät bleibt angemeldet."
        };
        // The dialog title reuses the navigation button's caption and falls back to "Sessions"
        // when the content is null.
        var title = SessionsNavigationButton.Content?.ToString() ?? "Sessions";
        var confirm = MessageBox.Show(question, title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // The button stays disabled while the request is pending, so repeated clicks cannot start
        // overlapping revocations.
        SessionsNavigationButton.IsEnabled = false;
        var result = await _serverClient.RevokeOtherSessionsAsync();
        SessionsNavigationButton.IsEnabled = true;

        // On success the message reports the revoked count; for example, 3 in English gives "3
        // other session(s) signed out." On failure the server's Detail text is shown unchanged.
        string message = result.IsSuccessful
            ? _languageCode switch
            {
                "en" => $"{result.RevokedCount} other session(s) signed out.",
                "ar" or "ar-EG" => $"تم تسجيل الخروج من {result.RevokedCount} جلسة تانية.",
                _ => $"{result.RevokedCount} andere Sitzung(en) wurden abgemeldet."
            }
            : result.Detail;

        // The icon follows the outcome: Information on success and Error on failure.
        MessageBox.Show(
            message,
            title,
            MessageBoxButton.OK,
            result.IsSuccessful ? MessageBoxImage.Information : MessageBoxImage.Error);
    }
}
