/*
 * Lets a user decide an ownership conflict for one unit by confirming the registered owner,
 * accepting the claimed owner, or entering corrected owner data. The constructor takes the chosen
 * action and fills the heading, explanation, owner fields and acquisition date from the conflict
 * details. For a confirmation it also locks every input except the notes. Apply_Click checks that
 * a name and a justification are present, then builds an OwnershipResolutionInput. It stores that
 * in Resolution and closes the dialog with a positive result, so callers read Resolution only
 * after ShowDialog returns true.
 */
using System.Windows;
using Syvania.Core.Enums;

namespace Syvania.Client;
public sealed record OwnershipResolutionInput(
    string OwnerName,
    string OwnerEmail,
    string OwnerPhone,
    string OwnerAddress,
    DateTime AcquiredAtUtc,
    string ResolutionNotes);

public partial class OwnershipOwnerResolutionWindow : Window
{
    /// <summary>
    /// Kept so Apply_Click can tell whether the date picker's value applies or the stored
    /// acquisition time must be passed through unchanged.
    /// </summary>
    private readonly OwnershipConflictResolutionAction _action;
    /// <summary>
    /// The exact pre-filled UTC acquisition time, because the picker holds only a local calendar
    /// date and would lose the time of day.
    /// </summary>
    private readonly DateTime _originalAcquiredAtUtc;
    /// <summary>
    /// Stays null when the dialog is cancelled or closed without a valid Apply.
    /// </summary>
    public OwnershipResolutionInput? Resolution { get; private set; }

    public OwnershipOwnerResolutionWindow(
        OwnershipConflictResolutionAction action,
        OwnershipConflictDetails details)
    {
        _action = action;
        InitializeComponent();

        string ownerName;
        string ownerEmail;
        string ownerPhone;
        string ownerAddress;
        DateTime acquiredAtUtc;

        switch (action)
        {
            case OwnershipConflictResolutionAction.ConfirmRegisteredOwner:
                HeadingText.Text = "Registrierten Eigentümer bestätigen";
                ExplanationText.Text = "Die vorhandene Eigentümerakte wird verbindlich bestätigt. Die abweichende Meldung wird als unbegründet geschlossen; der Eigentumsverlauf bleibt erhalten.";
                // Prefers the locally stored owner name and falls back to the server's name only
                // when the local one is an empty string.
                ownerName = details.RawLocalOwnerName.Length > 0 ? details.RawLocalOwnerName : details.RawServerOwnerName;
                ownerEmail = details.RawLocalOwnerEmail;
                ownerPhone = details.RawLocalOwnerPhone;
                ownerAddress = details.RawLocalOwnerAddress;
                acquiredAtUtc = details.LocalAcquiredAtUtc ?? DateTime.UtcNow;
                // Confirmation must not alter the record, so the owner fields become read-only and
                // the date picker is disabled.
                SetOwnerFieldsReadOnly();
                break;
            case OwnershipConflictResolutionAction.AcceptClaimedOwner:
                HeadingText.Text = "Abweichende Meldung übernehmen";
                ExplanationText.Text = "Der gemeldete Name wird neuer verbindlicher Eigentümer. Die bisherige Eigentümerakte wird nicht gelöscht, sondern als vorheriger Stand im Verlauf erhalten.";
                ownerName = details.ClaimedOwnerName;
                // A claimed email of "–" is treated as no email and leaves the field empty.
                ownerEmail = details.ClaimedOwnerEmail == "–" ? string.Empty : details.ClaimedOwnerEmail;
                ownerPhone = string.Empty;
                ownerAddress = string.Empty;
                // The claimed owner's acquisition starts now, since the conflict details carry no
                // claimed date.
                acquiredAtUtc = DateTime.UtcNow;
                break;
            // Any other action is treated as a manual correction: it uses the same pre-fill as
            // confirmation but leaves every field editable.
            default:
                HeadingText.Text = "Eigentümerdaten korrigieren";
                ExplanationText.Text = "Die eingegebenen Daten werden als administrativ geprüfte Korrektur gespeichert. Der vorherige Stand bleibt vollständig im Eigentumsverlauf nachvollziehbar.";
                ownerName = details.RawLocalOwnerName.Length > 0 ? details.RawLocalOwnerName : details.RawServerOwnerName;
                ownerEmail = details.RawLocalOwnerEmail;
                ownerPhone = details.RawLocalOwnerPhone;
                ownerAddress = details.RawLocalOwnerAddress;
                acquiredAtUtc = details.LocalAcquiredAtUtc ?? DateTime.UtcNow;
                break;
        }

        SubtitleText.Text = $"{details.ProjectName} · {details.UnitNumber}";
        OwnerNameTextBox.Text = ownerName;
        OwnerEmailTextBox.Text = ownerEmail;
        OwnerPhoneTextBox.Text = ownerPhone;
        OwnerAddressTextBox.Text = ownerAddress;
        _originalAcquiredAtUtc = acquiredAtUtc;
        // Shows the local calendar day, so a UTC time of 23:30 appears as the next day in a UTC+2
        // time zone.
        AcquiredDatePicker.SelectedDate = acquiredAtUtc.ToLocalTime().Date;
    }

    private void SetOwnerFieldsReadOnly()
    {
        OwnerNameTextBox.IsReadOnly = true;
        OwnerEmailTextBox.IsReadOnly = true;
        OwnerPhoneTextBox.IsReadOnly = true;
        OwnerAddressTextBox.IsReadOnly = true;
        AcquiredDatePicker.IsEnabled = false;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        string name = OwnerNameTextBox.Text.Trim();
        string notes = ResolutionNotesTextBox.Text.Trim();
        // The name is checked after trimming, and a failed check returns focus to the missing
        // field so the dialog stays open.
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Bitte einen verbindlichen Eigentümer angeben.", "Eigentümerentscheidung", MessageBoxButton.OK, MessageBoxImage.Information);
            OwnerNameTextBox.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(notes))
        {
            MessageBox.Show("Bitte die Entscheidung nachvollziehbar begründen.", "Eigentümerentscheidung", MessageBoxButton.OK, MessageBoxImage.Information);
            ResolutionNotesTextBox.Focus();
            return;
        }

        // Confirmation reuses the untouched original time. Other actions read the picker's day as
        // local midnight (or today if nothing is selected) and convert it to UTC, so in UTC+2 that
        // becomes 22:00 UTC on the previous day.
        DateTime acquiredAtUtc = _action == OwnershipConflictResolutionAction.ConfirmRegisteredOwner
            ? _originalAcquiredAtUtc
            : DateTime.SpecifyKind(AcquiredDatePicker.SelectedDate ?? DateTime.Today, DateTimeKind.Local).ToUniversalTime();

        Resolution = new OwnershipResolutionInput(
            name,
            OwnerEmailTextBox.Text.Trim(),
            OwnerPhoneTextBox.Text.Trim(),
            OwnerAddressTextBox.Text.Trim(),
            acquiredAtUtc,
            notes);
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
