/*
 * Records one incoming payment against an outstanding amount. The constructor pre-fills the full
 * open amount and today's date and puts focus on the amount. Save_Click accepts an amount above
 * zero and no greater than the open amount, plus a received date. It then publishes Amount,
 * ReceivedDate and PaymentNotes and closes the dialog with a positive result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syvania.Client.Localization;

namespace Syvania.Client;

public partial class PaymentReceiptWindow : Window
{
    private readonly decimal _outstandingAmount;

    public PaymentReceiptWindow(string paymentLabel, decimal outstandingAmount)
    {
        _outstandingAmount = outstandingAmount;
        InitializeComponent();
        UiTranslator.Apply(this);

        // N0 shows the open amount rounded to whole units, so 1234.56 is displayed as 1,235 in an
        // en-US culture.
        PaymentInfoText.Text = $"{paymentLabel} · {UiTranslator.Text("Offener Betrag")}: {outstandingAmount:N0} EGP";
        // Formatted without group separators, so the pre-filled text passes the first, stricter
        // parse attempt unchanged.
        AmountTextBox.Text = outstandingAmount.ToString("0.##", CultureInfo.CurrentCulture);
        ReceivedDatePicker.SelectedDate = DateTime.Today;

        // Focus and selection are deferred to Loaded, so typing right away replaces the pre-filled
        // amount.
        Loaded += (_, _) =>
        {
            AmountTextBox.Focus();
            AmountTextBox.SelectAll();
        };
    }

    public decimal Amount { get; private set; }
    public DateTime ReceivedDate { get; private set; }
    public string PaymentNotes { get; private set; } = string.Empty;

    /// <summary>
    /// Selects the whole text of any TextBox that gains keyboard focus.
    /// </summary>
    private void SelectAllOnFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The upper bound is checked before rounding, so 100.004 against an open amount of 100 is
        // rejected even though it would round to 100.00.
        if (!TryParseAmount(AmountTextBox.Text, out var amount)
            || amount <= 0m
            || amount > _outstandingAmount
            || ReceivedDatePicker.SelectedDate == null)
        {
            MessageBox.Show(
                UiTranslator.Text("Bitte einen gültigen Betrag bis zur offenen Summe und ein Eingangsdatum angeben."),
                UiTranslator.Text("Zahlung erfassen"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // decimal.Round defaults to rounding half to even, so 10.125 is stored as 10.12 and 10.135
        // as 10.14.
        Amount = decimal.Round(amount, 2);
        ReceivedDate = ReceivedDatePicker.SelectedDate.Value;
        PaymentNotes = NotesTextBox.Text.Trim();
        DialogResult = true;
    }

    /// <summary>
    /// Tries the current culture without group separators first, then invariant with commas
    /// replaced by dots, so "12,5" is read as 12.5 in an en-US culture too. Values with the
    /// current culture's group separators are accepted last.
    /// </summary>
    private static bool TryParseAmount(string? text, out decimal amount) =>
        decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount)
        || decimal.TryParse(text?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
        || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount);
}
