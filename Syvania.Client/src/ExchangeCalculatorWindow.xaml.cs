/*
 * Converts an amount between two currencies using saved reference rates, freshly fetched rates or
 * a rate the user types in. The constructor localizes every label, selects EUR to EGP with an
 * amount of 1000 and computes once from the saved rates. It then fetches new rates when the window
 * loads. Recalculate is the one place that rebuilds the rate line, status, result and validation
 * text from the controls and _rates. Flags stop handlers from recalculating during setup or a
 * swap, stop fetches from overlapping, and stop the window from being touched once it closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Syvania.Client.Infrastructure;
using Syvania.Core.Services;

namespace Syvania.Client
{
    public partial class ExchangeCalculatorWindow : Window
    {
        private readonly string _language;
        private readonly CultureInfo _culture;
        /// <summary>
        /// Defaults to ExchangeRateService.FetchCalculatorRatesAsync; an empty list from it is
        /// treated as offline.
        /// </summary>
        private readonly Func<CancellationToken, Task<IReadOnlyList<ExchangeReferenceRate>>> _fetch;
        private readonly CancellationTokenSource _lifetime = new();
        private IReadOnlyList<ExchangeReferenceRate> _rates;
        /// <summary>
        /// Stays false until defaults are assigned, so change events raised by InitializeComponent
        /// and the initial selections do not recalculate against half-set controls.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// True during a swap, so the two selection changes and the manual-rate edit neither clear
        /// the manual rate nor recalculate midway.
        /// </summary>
        private bool _changingPair;
        private bool _refreshing;
        private bool _closed;
        /// <summary>
        /// True while _rates still holds the rates passed in; a successful fetch clears it, which
        /// makes DescribeRate label the rates as online instead of saved.
        /// </summary>
        private bool _saved = true;

        private string T(string key) => ExchangeCalculatorText.Get(key, _language);

        public ExchangeCalculatorWindow(
            string language,
            IReadOnlyList<ExchangeReferenceRate> savedRates,
            Func<CancellationToken, Task<IReadOnlyList<ExchangeReferenceRate>>> fetch = null)
        {
            _language = language;
            _culture = ExchangeCalculator.Culture(language);
            _rates = savedRates;
            _fetch = fetch ?? ExchangeRateService.FetchCalculatorRatesAsync;
            InitializeComponent();
            FlowDirection = language is "ar" or "ar-EG" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Title = Heading.Text = T("title");
            Subtitle.Text = T("subtitle");
            AmountLabel.Text = T("amount");
            FromLabel.Text = T("from");
            ToLabel.Text = T("to");
            SwapLabel.Text = T("swap");
            ManualLabel.Text = T("manual");
            ManualHint.Text = T("manualHint");
            // Shows the culture's decimal separator, so the user knows whether to type "," or ".".
            InputHint.Text = string.Format(_culture, T("inputHint"),
                _culture.NumberFormat.NumberDecimalSeparator);
            ResultLabel.Text = T("result");
            RefreshLabel.Text = T("refresh");
            Notice.Text = T("notice");
            HelpButton.Content = T("help");
            CloseButton.Content = T("close");
            FromCurrency.ItemsSource = ToCurrency.ItemsSource = ExchangeCalculator.Currencies;
            FromCurrency.SelectedItem = "EUR";
            ToCurrency.SelectedItem = "EGP";
            AmountBox.Text = "1000";
            AutomationProperties.SetName(AmountBox, T("amount"));
            AutomationProperties.SetName(FromCurrency, T("from"));
            AutomationProperties.SetName(ToCurrency, T("to"));
            ManualRateBox.ToolTip = InputHint.Text + "\n" + T("manualHint");
            // Set only after all defaults are in place, followed by one explicit calculation.
            _ready = true;
            Recalculate();
            // The first display uses saved rates; the network fetch waits until the window is
            // shown.
            Loaded += async (_, _) => await RefreshRatesAsync();
            // _closed is set before cancelling, so the catch filter in RefreshRatesAsync already
            // sees the window as closed.
            Closed += (_, _) => { _closed = true; _lifetime.Cancel(); _lifetime.Dispose(); };
            PreviewKeyDown += (_, e) =>
            {
                // F1 does the same as the Help button and stops the key from going further.
                if (e.Key == Key.F1) { Help_Click(this, new RoutedEventArgs()); e.Handled = true; }
            };
        }

        private string Source => FromCurrency.SelectedItem as string ?? "EUR";
        private string Target => ToCurrency.SelectedItem as string ?? "EGP";

        private void InputChanged(object sender, TextChangedEventArgs e)
        {
            if (_ready && !_changingPair) Recalculate();
        }

        private void ModeChanged(object sender, RoutedEventArgs e)
        {
            if (_ready) Recalculate();
        }

        private void CurrencyChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready || _changingPair) return;
            // A manual rate belongs to the old pair, so any currency change discards it.
            ManualRateBox.Clear();
            Recalculate();
        }

        private void Swap_Click(object sender, RoutedEventArgs e)
        {
            // The manual rate is carried over only if it parses and TryInverse accepts it. For
            // example, 50 (EGP per EUR) becomes 0.02 (EUR per EGP), and G29 drops the trailing
            // zeros.
            var manualValid = ExchangeCalculator.TryParse(ManualRateBox.Text, _culture, out var currentRate) &&
                              ExchangeCalculator.TryInverse(currentRate, out _);
            _changingPair = true;
            (FromCurrency.SelectedItem, ToCurrency.SelectedItem) = (ToCurrency.SelectedItem, FromCurrency.SelectedItem);
            ManualRateBox.Text = manualValid
                ? (1m / currentRate).ToString("G29", _culture)
                : "";
            _changingPair = false;
            Recalculate();
        }

        private void Recalculate()
        {
            var source = Source;
            var target = Target;
            var same = source == target;
            // Manual mode is ignored and its checkbox disabled while both currencies match,
            // because the rate is then fixed at 1.
            var manual = ManualMode.IsChecked == true && !same;
            ManualMode.IsEnabled = !same;
            ManualPanel.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
            RatePrefix.Text = "1 " + source + " =";
            RateSuffix.Text = target;
            AutomationProperties.SetName(ManualRateBox, T("manual") + " · 1 " + source + " = ? " + target);
            // Outputs are reset first, so each early return below leaves a dash and only its own
            // message.
            ResultText.Text = "—";
            EquationText.Text = "";
            ValidationText.Text = "";

            var hasRate = false;
            decimal rate = 0;
            if (same)
            {
                rate = 1;
                hasRate = true;
                RateStatus.Text = T("identity");
            }
            else if (manual)
            {
                // A manual rate must parse and be above zero; 0 or a negative value gives
                // invalidRate.
                hasRate = ExchangeCalculator.TryParse(ManualRateBox.Text, _culture, out rate) && rate > 0;
                RateStatus.Text = T("manualStatus");
            }
            else
            {
                hasRate = ExchangeCalculator.TryRate(source, target, _rates, out rate);
                RateStatus.Text = hasRate ? DescribeRate(source, target) : T("unavailable");
            }

            // The equation is shown even when the amount below turns out to be invalid.
            if (hasRate)
                EquationText.Text = "1 " + source + " = " +
                                     rate.ToString("G29", _culture) + " " + target;

            // The amount is checked before the rate, so an invalid amount message takes precedence
            // over an invalid rate.
            if (!ExchangeCalculator.TryParse(AmountBox.Text, _culture, out var amount))
            {
                ValidationText.Text = T("invalidAmount");
                return;
            }
            if (!hasRate)
            {
                // A missing market rate already shows "unavailable" in the status, so no
                // validation text is added.
                if (manual) ValidationText.Text = T("invalidRate");
                return;
            }
            if (!ExchangeCalculator.TryConvert(amount, rate, out var result))
            {
                ValidationText.Text = T("tooLarge");
                return;
            }
            // N2 gives two decimals with the culture's grouping, for example 52,345.60 in en-US.
            ResultText.Text = result.ToString("N2", _culture) + " " + target;
        }

        private string DescribeRate(string source, string target)
        {
            // Uses the entries for either currency of the pair; the retrieval time shown is the
            // oldest of them.
            var selected = _rates.Where(r => r.Currency == source || r.Currency == target).ToArray();
            var retrieved = selected.Min(r => r.RetrievedAtUtc);
            var dates = selected.Where(r => r.RateDate.HasValue).Select(r => r.RateDate!.Value)
                .Order().ToArray();
            // A date appears only when every selected entry has one. Equal dates collapse to one,
            // and different dates show as "first – last".
            var date = dates.Length == selected.Length
                ? string.Join(" – ", dates.Distinct().Select(d => d.ToString("d", _culture)))
                : T("unknownDate");
            // The rates count as stale if the oldest retrieval is over 48 hours ago or any rate
            // date is more than 3 days before today in UTC.
            var stale = DateTime.UtcNow - retrieved > TimeSpan.FromHours(48) ||
                        dates.Any(d => DateOnly.FromDateTime(DateTime.UtcNow).DayNumber - d.DayNumber > 3);
            var state = _saved ? T("saved") : T("online");
            var detail = T("rateDate") + ": " + date + "\n" +
                         T("retrieved") + ": " + retrieved.ToLocalTime().ToString("g", _culture) +
                         (stale ? "\n" + T("stale") : "");
            return state + "\n" + detail;
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshRatesAsync();

        private async Task RefreshRatesAsync()
        {
            // Blocks a second fetch while one is running or after close, whether it comes from
            // Loaded or the Refresh button.
            if (_refreshing || _closed) return;
            _refreshing = true;
            RefreshButton.IsEnabled = false;
            NetworkStatus.Text = T("loading");
            try
            {
                var latest = await _fetch(_lifetime.Token);
                // The window may have closed during the await, so controls are left alone.
                if (_closed) return;
                // An empty result keeps the current rates and reports offline.
                if (latest.Count == 0)
                {
                    NetworkStatus.Text = T("offline");
                    return;
                }
                _rates = latest;
                _saved = false;
                NetworkStatus.Text = "";
                Recalculate();
            }
            catch (OperationCanceledException) when (_closed) { }
            catch (Exception)
            {
                // Any other failure also keeps the current rates.
                if (!_closed) NetworkStatus.Text = T("offline");
            }
            finally
            {
                _refreshing = false;
                if (!_closed) RefreshButton.IsEnabled = true;
            }
        }

        private void Help_Click(object sender, RoutedEventArgs e) =>
            HelpCenterWindow.ShowFor(this, "exchange-calculator", false);

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
