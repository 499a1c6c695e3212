/*
 * Shows one ownership conflict case read-only and returns the resolution the user picks. All
 * display text comes ready-made from OwnershipConflictDetails and is set once in the constructor.
 * Proofs can be opened from the grid: local proofs open from their path, and server proofs are
 * downloaded first through the optional server client. Picking an action stores it in
 * SelectedAction and closes the dialog with a true result, so callers read SelectedAction after
 * ShowDialog returns true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syvania.Client.Infrastructure;
using Syvania.Core.Enums;
using System.Windows.Controls.Primitives;

namespace Syvania.Client;

public partial class OwnershipConflictDetailsWindow : Window
{
    /// <summary>
    /// Optional. When it is null, server-held proofs cannot be downloaded and opening them silently
    /// does nothing.
    /// </summary>
    private readonly SyvaniaServerClient? _serverClient;

    /// <summary>
    /// Guid.Empty means the case has no server id, which also blocks server proof downloads.
    /// </summary>
    private readonly Guid _serverConflictId;

    /// <summary>
    /// Stays null when the window is closed without choosing; it is set only by the three action
    /// buttons.
    /// </summary>
    public OwnershipConflictResolutionAction? SelectedAction { get; private set; }

    public OwnershipConflictDetailsWindow(OwnershipConflictDetails details, SyvaniaServerClient? serverClient = null)
    {
        _serverClient = serverClient;
        _serverConflictId = details.ServerConflictId;
        InitializeComponent();
        CaseSubtitleText.Text = details.ProjectName + " · " + details.UnitNumber;
        DetectedAtText.Text = details.DetectedAt;
        StatusText.Text = details.Status;
        ProjectText.Text = details.ProjectName;
        UnitText.Text = details.UnitNumber;
        PropertyStatusText.Text = details.PropertyStatus;
        ReporterText.Text = details.ReportingCompany;
        SourceText.Text = details.Source;
        SourceIdText.Text = details.SourceEntityId;
        ServerOwnerText.Text = details.ServerOwnerDisplay;
        ServerOwnerEmailText.Text = details.ServerOwnerEmail;
        ClaimedOwnerText.Text = details.ClaimedOwnerName;
        ClaimedOwnerEmailText.Text = details.ClaimedOwnerEmail;
        ReasonText.Text = details.Reason;
        ResolutionNotesText.Text = details.ResolutionNotes;
        LocalOwnerText.Text = details.LocalOwnerName;
        LocalOwnerEmailText.Text = details.LocalOwnerEmail;
        LocalOwnerPhoneText.Text = details.LocalOwnerPhone;
        LocalOwnerAddressText.Text = details.LocalOwnerAddress;
        AcquiredAtText.Text = details.LocalAcquiredAt;
        RevisionText.Text = details.LocalRevision;
        LocalSourceText.Text = details.LocalSource;
        ComparisonText.Text = details.LocalComparison;
        HistoryGrid.ItemsSource = details.History;
        ProofsGrid.ItemsSource = details.Proofs;
        ProofHintText.Text = ((details.Proofs.Count != 0) ? $"{details.Proofs.Count} Nachweis(e) sind der Fallakte zugeordnet." : "Kein Eigentumsnachweis vorhanden. Eine Eigentumsänderung darf ohne Nachweis nicht bestätigt werden.");
        // Accepting or correcting the owner requires at least one proof. Confirming the registered
        // owner is never disabled here.
        AcceptClaimedOwnerButton.IsEnabled = details.Proofs.Count > 0;
        CorrectOwnerButton.IsEnabled = details.Proofs.Count > 0;
        // Treats "–" the same as a blank name, since that dash is the placeholder for a missing
        // server owner.
        bool noRegisteredOwner = string.IsNullOrWhiteSpace(details.RawServerOwnerName) || details.RawServerOwnerName == "–";
        WarningText.Text = (noRegisteredOwner ? "Kritisch: Auf dem Server ist für diese Einheit kein registrierter Eigentümer hinterlegt. Der lokale Vergleichsbestand wird unten separat angezeigt." : details.LocalComparison);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OpenProof_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedProofAsync();
    }

    private async void ProofsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedProofAsync();
    }

    private async Task OpenSelectedProofAsync()
    {
        // Double-clicks or button presses with no proof row selected do nothing.
        if (!(ProofsGrid.SelectedItem is OwnershipProofDetails proof)) return;
        string? localPath = proof.LocalPath;
        if (proof.IsServerDocument)
        {
            if (_serverClient == null || _serverConflictId == Guid.Empty) return;
            // On success the payload holds the local file path of the downloaded copy, which
            // replaces LocalPath for the open step below.
            ServerCatalogResult<string> document = await _serverClient.DownloadOwnershipConflictDocumentAsync(_serverConflictId, proof.DocumentId, proof.FileName);
            if (!document.IsSuccessful || string.IsNullOrWhiteSpace(document.Payload))
            {
                MessageBox.Show("Der Eigentumsnachweis konnte nicht vom Server geladen werden." + Environment.NewLine + Environment.NewLine + document.Detail, "Eigentumsnachweis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            localPath = document.Payload;
        }
        // Also covers a local proof whose LocalPath is null, because File.Exists returns false for
        // null.
        if (!File.Exists(localPath))
        {
            MessageBox.Show("Die Nachweisdatei wurde nicht gefunden.", "Eigentumsnachweis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }
        // UseShellExecute hands the file to the program registered for its type, so a PDF opens in
        // the default viewer rather than being run as an executable.
        Process.Start(new ProcessStartInfo(localPath)
        {
            UseShellExecute = true
        });
    }

    private void ConfirmRegisteredOwner_Click(object sender, RoutedEventArgs e)
    {
        SelectAction(OwnershipConflictResolutionAction.ConfirmRegisteredOwner);
    }

    private void AcceptClaimedOwner_Click(object sender, RoutedEventArgs e)
    {
        SelectAction(OwnershipConflictResolutionAction.AcceptClaimedOwner);
    }

    private void CorrectOwner_Click(object sender, RoutedEventArgs e)
    {
        SelectAction(OwnershipConflictResolutionAction.CorrectOwner);
    }

    /// <summary>
    /// Setting DialogResult to true closes the dialog, and ShowDialog returns true only on this
    /// path.
    /// </summary>
    private void SelectAction(OwnershipConflictResolutionAction action)
    {
        SelectedAction = action;
        DialogResult = true;
    }
}
