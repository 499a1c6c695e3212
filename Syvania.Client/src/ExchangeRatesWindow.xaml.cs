/*
 * Displays the stored exchange rates that have EGP as their base and lets the user start an online
 * refresh. When the window loads and after each refresh, LoadRatesAsync queries the table again
 * without tracking and rebuilds the grid rows. Unless told otherwise, it also sets the status line
 * from the newest rate whose Source starts with Frankfurter. Refresh_Click disables its button
 * while ExchangeRateService.RefreshAsync runs, shows the result, and then reloads the grid without
 * replacing that message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Core.Entities;
using Syvania.Client.Localization;
using Syvania.Data.Persistence;

namespace Syvania.Client;

/// <summary>
/// Shows the locally stored exchange-rate snapshot and lets the user refresh
/// it intentionally. Normal calculations use this local snapshot, so the
/// application remains usable when Internet is unavailable.
/// </summary>
public partial class ExchangeRatesWindow : Window
{
    /// <summary>
    /// The context is supplied by the caller and is never disposed here; it is read directly and
    /// also passed to the refresh service.
    /// </summary>
    private readonly ImmobilienDbContext _database;

    /// <summary>
    /// Initializes the exchange-rates view.
    /// </summary>
    /// <param name="database">Open application database.</param>
    public ExchangeRatesWindow(ImmobilienDbContext database)
    {
        _database = database;
        InitializeComponent();
        // The first load runs on the Loaded event so the asynchronous query does not run inside
        // the constructor.
        Loaded += InitializeWindow;
    }

    /// <summary>
    /// Loads the stored rates when the window becomes visible.
    /// </summary>
    /// <param name="sender">Loaded event source.</param>
    /// <param name="e">Routed event arguments.</param>
    private async void InitializeWindow(object sender, RoutedEventArgs e) => await LoadRatesAsync();

    /// <summary>
    /// Starts an explicit online refresh from Frankfurter/ECB.
    /// </summary>
    /// <param name="sender">Refresh button.</param>
    /// <param name="e">Routed event arguments.</param>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshButton.IsEnabled = false;
        StatusText.Text = T("Wechselkurse werden aktualisiert …");
        StatusText.Foreground = Brush("#1E3A8A");

        var result = await ExchangeRateService.RefreshAsync(_database);

        StatusText.Text = result.Success
            ? $"{result.UpdatedCount} {T("Wechselkurse wurden aktualisiert.")}"
            : T("Die Online-Aktualisierung ist momentan nicht möglich. Die zuletzt gespeicherten Kurse bleiben aktiv.");
        StatusText.Foreground = result.Success ? Brush("#166534") : Brush("#B45309");
        RefreshButton.IsEnabled = true;

        // Passing updateStatus as false keeps the refresh result message instead of replacing it
        // with the freshness summary.
        await LoadRatesAsync(updateStatus: false);
    }

    private async Task LoadRatesAsync(bool updateStatus = true)
    {
        // Only rows with a positive rate are kept, which also protects the division by
        // BaseUnitsPerQuoteUnit when the rows are built.
        List<CurrencyExchangeRate> rates = await _database.CurrencyExchangeRates
            .AsNoTracking()
            .Where(rate => rate.BaseCurrencyCode == "EGP" && rate.QuoteCurrencyCode != "EGP" && rate.BaseUnitsPerQuoteUnit > 0)
            .OrderBy(rate => rate.QuoteCurrencyCode)
            .ToListAsync();

        // All rows share one timestamp, so every age is measured against the same moment.
        DateTime nowUtc = DateTime.UtcNow;
        RatesGrid.ItemsSource = rates.Select(rate =>
        {
            TimeSpan age = nowUtc - rate.RetrievedAtUtc;
            // ExampleValue shows what 100,000 EGP buys in the quote currency: at 50 EGP per unit,
            // 100000 / 50 gives 2,000.
            return new ExchangeRateRow(
                rate.QuoteCurrencyCode,
                rate.BaseUnitsPerQuoteUnit.ToString("N4"),
                $"{(100_000m / rate.BaseUnitsPerQuoteUnit):N0} {rate.QuoteCurrencyCode}",
                rate.Source,
                rate.RetrievedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                StatusFor(rate, age));
        }).ToList();

        if (!updateStatus)
            return;

        // Only rates whose Source starts with Frankfurter count as online rates; every other
        // source is treated as a demo or fallback rate.
        CurrencyExchangeRate? latest = rates
            .Where(rate => rate.Source.StartsWith("Frankfurter"))
            .OrderByDescending(rate => rate.RetrievedAtUtc)
            .FirstOrDefault();

        if (latest is null)
        {
            StatusText.Text = T("Noch keine Online-Kurse gespeichert. Die gekennzeichneten Demokurse bleiben bis zur ersten erfolgreichen Aktualisierung aktiv.");
            StatusText.Foreground = Brush("#B45309");
        }
        else
        {
            TimeSpan age = nowUtc - latest.RetrievedAtUtc;
            // An age of exactly 48 hours still counts as current.
            StatusText.Text = age <= TimeSpan.FromHours(48)
                ? T("Die gespeicherten Online-Kurse sind aktuell und stehen auch ohne Internetverbindung zur Verfügung.")
                : T("Die gespeicherten Online-Kurse sind älter als 48 Stunden. Bitte aktualisieren Sie die Kurse.");
            StatusText.Foreground = age <= TimeSpan.FromHours(48) ? Brush("#166534") : Brush("#B45309");
        }
    }

    /// <summary>
    /// Rows whose Source does not start with Frankfurter are labelled as demo whatever their age;
    /// the rest use the same 48-hour limit as the status line.
    /// </summary>
    private static string StatusFor(CurrencyExchangeRate rate, TimeSpan age)
    {
        if (!rate.Source.StartsWith("Frankfurter"))
            return T("Demo/Ersatz");
        return age <= TimeSpan.FromHours(48) ? T("Aktuell") : T("Veraltet");
    }

    /// <summary>
    /// Parses a hex colour string such as #166534 and creates a new brush on every call.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));
    private static string T(string text) => UiTranslator.Text(text);
    private sealed record ExchangeRateRow(string CurrencyCode, string EGPPerUnit, string ExampleValue, string Source, string RetrievedAt, string Status);
}
