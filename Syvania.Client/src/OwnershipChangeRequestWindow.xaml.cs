/*
 * Lets the user report a new claimed owner for one property unit as an ownership conflict,
 * optionally with a proof file, and then pushes pending conflicts to the server. When the window
 * loads, it reads the unit, its most recent recorded ownership and any newest open or in-review
 * conflict from the local database, and pre-fills the form from that conflict. On submit it checks
 * the input, asks PropertyOwnershipService to record the conflict, and saves. Only then does it
 * copy the proof into a folder for that conflict, add a document row, and run the upload.
 * _currentOwnership and _existingConflict are set during loading and read again on submit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Ownership;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Syvania.Data.Persistence;
using System.Windows;

namespace Syvania.Client;

public partial class OwnershipChangeRequestWindow : Window
{
    /// <summary>
    /// Local database context that is shared by loading, conflict creation, proof registration and
    /// the upload call.
    /// </summary>
    private readonly ImmobilienDbContext _database;

    private readonly SyvaniaServerClient _serverClient;

    private readonly Guid _propertyUnitId;

    private readonly Guid _companyId;

    /// <summary>
    /// Newest ownership of the unit by AcquiredAtUtc, or null when none is recorded; submit uses it
    /// to reject a claim that names the current owner.
    /// </summary>
    private PropertyOwnership? _currentOwnership;

    /// <summary>
    /// Newest conflict for this unit that is still Open or InReview, or null. It supplies
    /// pre-filled fields and the source id to reuse, and is excluded from the duplicate check.
    /// </summary>
    private OwnershipConflict? _existingConflict;

    /// <summary>
    /// Case-insensitive, so "Scan.PDF" passes just like "scan.pdf"; it holds the same five
    /// extensions as the dialog filter, because a typed file name can bypass the filter.
    /// </summary>
    private static readonly HashSet<string> PermittedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".pdf", ".jpg", ".jpeg", ".png", ".webp" };

    /// <summary>
    /// Stays empty until a valid proof is picked; File.Exists on an empty path is false, so submit
    /// then skips the proof copy.
    /// </summary>
    private string _proofPath = string.Empty;

    public OwnershipChangeRequestWindow(ImmobilienDbContext database, SyvaniaServerClient serverClient, Guid propertyUnitId, Guid companyId)
    {
        _database = database;
        _serverClient = serverClient;
        _propertyUnitId = propertyUnitId;
        _companyId = companyId;
        InitializeComponent();
        // Data is loaded on Loaded rather than in the constructor so the queries can be awaited
        // after the XAML controls exist.
        Loaded += InitializeWindow;
    }

    private async void InitializeWindow(object sender, RoutedEventArgs e)
    {
        PropertyUnit? propertyUnit = await _database.PropertyUnits.FirstOrDefaultAsync((PropertyUnit item) => item.Id == _propertyUnitId);
        // Ordering by AcquiredAtUtc descending and taking the first row gives the latest owner;
        // earlier ownerships are ignored.
        _currentOwnership = await _database.PropertyOwnerships.Where((PropertyOwnership item) => item.PropertyUnitId == _propertyUnitId).OrderByDescending((PropertyOwnership item) => item.AcquiredAtUtc).FirstOrDefaultAsync();
        // Includes PropertyUnit and RealEstateProject, and takes the most recently detected
        // unresolved conflict when there are several.
        _existingConflict = await _database.OwnershipConflicts.Include((OwnershipConflict item) => item.PropertyUnit).ThenInclude((PropertyUnit item) => item.RealEstateProject).Where((OwnershipConflict item) => item.PropertyUnitId == _propertyUnitId && (item.Status == OwnershipConflictStatus.Open || item.Status == OwnershipConflictStatus.InReview)).OrderByDescending((OwnershipConflict item) => item.DetectedAtUtc).FirstOrDefaultAsync();
        // Without the unit row, submit is disabled and the form is left empty.
        if (propertyUnit == null)
        {
            SubtitleText.Text = "Einheit nicht verfügbar";
            CurrentOwnerText.Text = "Der Datensatz ist auf diesem Arbeitsplatz nicht verfügbar.";
            SubmitButton.IsEnabled = false;
            return;
        }
        SubtitleText.Text = (propertyUnit.RealEstateProject?.Name ?? "–") + " · " + propertyUnit.UnitNumber;
        CurrentOwnerText.Text = _currentOwnership?.OwnerName ?? "Kein Eigentümer im lokalen Bestand registriert.";
        NewOwnerNameTextBox.Text = _existingConflict?.ClaimedOwnerName ?? string.Empty;
        NewOwnerEmailTextBox.Text = _existingConflict?.ClaimedOwnerEmail ?? string.Empty;
        ReasonTextBox.Text = _existingConflict?.Reason ?? string.Empty;
    }

    private void SelectProof_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.Title = "Eigentumsnachweis auswählen";
        openFileDialog.Filter = "Eigentumsnachweis (PDF oder Bild)|*.pdf;*.jpg;*.jpeg;*.png;*.webp";
        if (!openFileDialog.ShowDialog(this).GetValueOrDefault())
        {
            return;
        }
        FileInfo fileInfo = new FileInfo(openFileDialog.FileName);
        // 15728640 bytes is 15 × 1024 × 1024, the 15 MB limit named in the message. Zero-byte
        // files are rejected as well, and a rejected pick keeps any earlier valid proof.
        if (!PermittedExtensions.Contains(fileInfo.Extension) || fileInfo.Length == 0L || fileInfo.Length > 15728640L)
        {
            MessageBox.Show("Bitte wählen Sie eine PDF- oder Bilddatei mit höchstens 15 MB.", "Eigentumsnachweis ungültig", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }
        _proofPath = fileInfo.FullName;
        ProofPathTextBox.Text = fileInfo.Name;
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        string ownerName = NewOwnerNameTextBox.Text.Trim();
        string ownerEmail = NewOwnerEmailTextBox.Text.Trim();
        string reason = ReasonTextBox.Text.Trim();
        // The email is optional. The reason must be 10 to 900 characters after trimming, so a
        // 9-character reason is refused, and so is an empty owner name.
        if (ownerName.Length == 0 || reason.Length < 10 || reason.Length > 900)
        {
            MessageBox.Show("Bitte geben Sie den neuen Eigentümer und eine kurze, nachvollziehbare Begründung an. Ein Nachweis kann später ergänzt werden.", "Angaben unvollständig", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Compares with the service's own name matching, not plain string equality, so only what
        // that method treats as the same owner is refused.
        if (_currentOwnership != null && PropertyOwnershipService.OwnerNamesMatch(_currentOwnership.OwnerName, ownerName))
        {
            MessageBox.Show("Der gemeldete Name entspricht bereits dem registrierten Eigentümer.", "Keine Eigentümeränderung", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Queries the database again instead of trusting the loaded state. The loaded conflict is
        // excluded, so re-submitting for it goes ahead, while any other open or in-review case for
        // the unit blocks submission.
        if (await _database.OwnershipConflicts.AnyAsync((OwnershipConflict item) => item.PropertyUnitId == _propertyUnitId && (_existingConflict == null || item.Id != _existingConflict.Id) && (item.Status == OwnershipConflictStatus.Open || item.Status == OwnershipConflictStatus.InReview)))
        {
            MessageBox.Show("Für diese Immobilie ist bereits eine Eigentumsprüfung bei der Plattformverwaltung offen. Sie müssen keinen zweiten Fall anlegen und können Ihre übrige Arbeit fortsetzen.", "Eigentumsprüfung bereits offen", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }
        // Disabled while the awaits run so a second click cannot start a parallel submission;
        // finally turns it back on for every outcome.
        SubmitButton.IsEnabled = false;
        try
        {
            // An existing conflict's SourceEntityId is reused, otherwise a fresh Guid is used. An
            // empty session user id is passed as null rather than as Guid.Empty.
            OwnershipDecision decision = await PropertyOwnershipService.ReportClaimedConflictAsync(database: _database, propertyUnitId: _propertyUnitId, sourceType: OwnershipSourceType.ManualCorrection, sourceEntityId: _existingConflict?.SourceEntityId ?? Guid.NewGuid(), claimedOwnerName: ownerName, claimedOwnerEmail: ownerEmail, reportedByCompanyId: _companyId, reportedByUserAccountId: AppSession.UserId == Guid.Empty ? null : AppSession.UserId, reason: reason);
            // With no conflict id there is nothing to attach proof to or report, so this throws
            // into the catch below.
            if (!decision.ConflictId.HasValue)
            {
                throw new InvalidOperationException("Der Eigentumsfall konnte nicht angelegt werden.");
            }
            // Saves before the proof is copied, so the conflict row exists before a document row
            // references it and before the upload reads pending conflicts.
            await _database.SaveChangesAsync();
            bool proofAttached = File.Exists(_proofPath);
            if (proofAttached)
            {
                FileInfo sourceFile = new FileInfo(_proofPath);
                // Folder name is the conflict id in "N" format (32 hex digits, no hyphens), giving
                // each conflict its own folder.
                string targetFolder = Path.Combine(ApplicationPaths.FilesFolder, "ownership-requests", decision.ConflictId.Value.ToString("N"));
                Directory.CreateDirectory(targetFolder);
                Guid proofId = Guid.NewGuid();
                // The stored name is a new Guid plus the lowercased extension; the user's file
                // name survives only in OriginalFileName. With overwrite false, a name clash
                // throws instead of replacing a file.
                string targetPath = Path.Combine(targetFolder, $"{proofId:N}{sourceFile.Extension.ToLowerInvariant()}");
                File.Copy(sourceFile.FullName, targetPath, overwrite: false);
                _database.OwnershipConflictDocuments.Add(new OwnershipConflictDocument
                {
                    Id = proofId,
                    OwnershipConflictId = decision.ConflictId.Value,
                    OriginalFileName = sourceFile.Name,
                    StoredFilePath = targetPath,
                    ContentType = ContentType(sourceFile.Extension),
                    FileSizeBytes = sourceFile.Length
                });
                await _database.SaveChangesAsync();
            }
            // Uploads every pending conflict, not only this one. The returned set tells which
            // conflicts failed to transfer.
            HashSet<Guid> failedConflictIds = await OwnershipConflictSynchronizationService.UploadPendingAsync(_database, _serverClient);
            // A failed upload for this conflict shows the "kept locally, retried later" text.
            // Otherwise the text depends on whether a proof was attached.
            string uploadResultText = (failedConflictIds.Contains(decision.ConflictId.Value) ? "Der Antrag ist lokal sicher vorgemerkt und wird bei erreichbarem Server erneut übertragen." : (proofAttached ? "Der Antrag und der Nachweis wurden an die Plattformverwaltung übertragen." : "Der Antrag wurde an die Plattformverwaltung übertragen. Ein Nachweis kann später ergänzt werden."));
            MessageBox.Show("Die Eigentümeränderung wurde zur Prüfung eingereicht. Sie können normal weiterarbeiten; nur die verbindliche Eigentumsübernahme und ein Abschluss bleiben bis zur Entscheidung geschützt.\n\n" + uploadResultText, "Eigentümeränderung eingereicht", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            // Setting DialogResult closes the window and lets the caller see that a request was
            // filed.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any error, including the missing-conflict-id case, only shows its message. The
            // window stays open, although data saved before the failure is not rolled back here.
            MessageBox.Show("Der Antrag konnte nicht vollständig gespeichert werden. " + ex.Message, "Eigentümeränderung", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Maps the extension to a MIME type without regard to case, for example ".JPEG" to
    /// "image/jpeg"; any unlisted extension gets "application/octet-stream".
    /// </summary>
    private static string ContentType(string extension)
    {
        string value;
        switch (extension.ToLowerInvariant())
        {
            case ".jpg":
            case ".jpeg":
                value = "image/jpeg";
                break;
            case ".png":
                value = "image/png";
                break;
            case ".webp":
                value = "image/webp";
                break;
            case ".pdf":
                value = "application/pdf";
                break;
            default:
                value = "application/octet-stream";
                break;
        }
        return value;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
