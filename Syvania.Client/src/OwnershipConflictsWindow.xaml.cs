/*
 * Lists ownership conflict cases by merging the server's conflict list with locally stored
 * conflicts, and lets the user change a case's status or settle its binding owner.
 * LoadConflictsAsync asks the server for an integrity audit and the conflict list. When both
 * succeed, the server rows are enriched with local owner names, and local cases that match no
 * server row under IsSameLogicalCase are appended; otherwise only local cases are shown. SetItems
 * binds the rows and builds the summary and technical findings from the audit. Opening a case
 * builds a details record, shows a decision dialog, sends the chosen action to the server, mirrors
 * the server's answer into the local database and reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class OwnershipConflictsWindow : Window
{
    /// <summary>
    /// Shared by every query and save in this window; entities changed in one step stay tracked and
    /// are written by the next SaveChangesAsync on this same context.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly SyvaniaServerClient _serverClient;

    /// <summary>
    /// Both dependencies come from the caller; the window neither creates nor disposes them.
    /// </summary>
    public OwnershipConflictsWindow(ImmobilienDbContext database, SyvaniaServerClient serverClient)
    {
        _database = database;
        _serverClient = serverClient;
        InitializeComponent();
        // The first load runs on Loaded rather than in the constructor, because a constructor
        // cannot await the server and database calls.
        Loaded += LoadWindow;
    }

    /// <summary>
    /// Event handlers must be async void; exceptions thrown by LoadConflictsAsync are not caught
    /// here.
    /// </summary>
    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        await LoadConflictsAsync();
    }

    /// <summary>
    /// Reloads both sources and replaces the whole grid contents rather than updating rows in
    /// place.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadConflictsAsync();
    }

    private async Task LoadConflictsAsync()
    {
        // The audit is requested first, and the conflict list is fetched only if the audit call
        // succeeded, so a failed audit leads straight to the local fallback below.
        var audit = await _serverClient.GetOwnershipIntegrityAuditAsync();
        // The audit carries only counters; the open cases themselves come from the conflict list.
        var conflictList = audit.IsSuccessful ? await _serverClient.GetOwnershipConflictsAsync() : null;
        // All three must hold: the audit succeeded with a payload, and the conflict list succeeded
        // with a payload. If the audit succeeds but the list fails, the fallback path runs and
        // reports the list's detail.
        if (audit.IsSuccessful && audit.Payload is not null && conflictList is { IsSuccessful: true, Payload: not null })
        {
            // The unit ids of all server conflicts, so that the local owner names can be fetched
            // in one query instead of one per row.
            var unitIds = conflictList.Payload.Conflicts.Select(item => item.PropertyUnitId).ToArray();
            // Yields one local owner name per unit; ToDictionaryAsync needs unique keys, so two
            // ownership rows for the same unit make this call throw.
            var localOwnerNames = await _database.PropertyOwnerships
                .Where(item => unitIds.Contains(item.PropertyUnitId))
                .ToDictionaryAsync(item => item.PropertyUnitId, item => item.OwnerName);

            var serverItems = conflictList.Payload.Conflicts
                .Select(item =>
                {
                    // Null when no local ownership row exists for the unit; DisplayOwner then
                    // shows either the server name or a text saying the server has no owner
                    // registered.
                    var localOwner = localOwnerNames.GetValueOrDefault(item.PropertyUnitId);
                    // The second argument, true, marks IsServerRecord. That flag decides later
                    // whether status changes go through the API and whether ServerConflictId is
                    // filled in.
                    return new ConflictListItem(
                        item.Id,
                        true,
                        item.PropertyUnitId,
                        item.DetectedAtUtc.ToLocalTime().ToString("g"),
                        item.ProjectName,
                        item.UnitNumber,
                        DisplayOwner(item.CurrentOwnerName, localOwner),
                        item.CurrentOwnerName,
                        item.ClaimedOwnerName,
                        item.ReportingCompanyName,
                        item.Reason,
                        item.ResolutionNotes,
                        item.Status,
                        StatusText(item.Status),
                        item.SourceType,
                        item.SourceEntityId);
                })
                .ToList();

            // All local cases are loaded. Those that match a server row are then dropped, so the
            // same case is not listed twice.
            var localConflicts = await LoadLocalConflictsAsync();
            // For example, a local case for unit U with source Resale and id X matches a server
            // row with the same unit, type and id, so it is left out. A local case that matches no
            // server row is kept.
            var localOnly = localConflicts
                .Where(local => !serverItems.Any(server => IsSameLogicalCase(server, local)))
                .ToList();
            // Local-only cases are placed after all server rows and keep their newest-first order
            // from LoadLocalConflictsAsync.
            serverItems.AddRange(localOnly);

            // The audit payload is passed on so that SetItems can use its consistency flag and
            // counters for the summary.
            SetItems(serverItems, audit.Payload);
            return;
        }

        // Fallback when the audit or the list is unavailable: only local cases are shown, and
        // without an audit SetItems uses its generic summary.
        var fallbackConflicts = await LoadLocalConflictsAsync();
        SetItems(fallbackConflicts);
        // Appends to the summary just written by SetItems. The detail comes from the conflict-list
        // call when the audit call succeeded, and from the audit call otherwise.
        SummaryText.Text += " " + UiTranslator.Text("Serveraudit konnte nicht geladen werden: ") + (audit.IsSuccessful ? conflictList?.Detail : audit.Detail);
    }

    /// <summary>
    /// With onlyConflictIds null, every local conflict is loaded; with a set, only those ids are
    /// loaded.
    /// </summary>
    private async Task<List<ConflictListItem>> LoadLocalConflictsAsync(IReadOnlySet<Guid>? onlyConflictIds = null)
    {
        // The unit and its project are included so that project name and unit number can be read
        // without further queries; the null-forgiving operator is needed because PropertyUnit is
        // nullable.
        IQueryable<OwnershipConflict> query = _database.OwnershipConflicts
            .Include(item => item.PropertyUnit)
            .ThenInclude(item => item!.RealEstateProject);

        if (onlyConflictIds is not null)
        {
            // The set is copied to an array so that EF Core can translate Contains into an IN
            // filter in the database query.
            var ids = onlyConflictIds.ToArray();
            query = query.Where(item => ids.Contains(item.Id));
        }

        // Sorted newest first by detection time; this order carries through to the returned list.
        var conflicts = await query
            .OrderByDescending(item => item.DetectedAtUtc)
            .ToListAsync();

        // The distinct reporting company ids are collected so that all company names are looked up
        // in one query.
        var companyIds = conflicts
            .Where(item => item.ReportedByCompanyId.HasValue)
            .Select(item => item.ReportedByCompanyId!.Value)
            .Distinct()
            .ToArray();

        var companies = await _database.Companies
            .Where(item => companyIds.Contains(item.Id))
            .ToDictionaryAsync(item => item.Id, item => item.Name);

        // Builds rows with IsServerRecord false. A missing unit or project gives empty strings,
        // and the company name is empty when the id is null or unknown.
        return conflicts
            .Select(item => new ConflictListItem(
                item.Id,
                IsServerRecord: false,
                item.PropertyUnitId,
                item.DetectedAtUtc.ToLocalTime().ToString("g"),
                item.PropertyUnit?.RealEstateProject?.Name ?? string.Empty,
                item.PropertyUnit?.UnitNumber ?? string.Empty,
                DisplayOwner(item.CurrentOwnerName),
                item.CurrentOwnerName,
                item.ClaimedOwnerName,
                item.ReportedByCompanyId.HasValue && companies.TryGetValue(item.ReportedByCompanyId.Value, out var companyName)
                    ? companyName
                    : string.Empty,
                item.Reason,
                item.ResolutionNotes,
                item.Status,
                StatusText(item.Status),
                item.SourceType,
                item.SourceEntityId))
            .ToList();
    }

    /// <summary>
    /// Binds the rows and sets the summary in one of three ways: an all-clear text, an
    /// inconsistent-audit text with details, or a generic count text. The audit is null on the
    /// local fallback path.
    /// </summary>
    private void SetItems(List<ConflictListItem> conflicts, OwnershipIntegrityAuditResponse? audit = null)
    {
        ConflictsGrid.ItemsSource = conflicts;

        // A null audit or null Details gives an empty list, so the findings panel collapses.
        var technicalFindings = audit?.Details?
            .Select(item => new TechnicalFindingListItem(
                TechnicalSignalText(item.Code),
                item.ProjectName,
                item.UnitNumber,
                item.Description))
            .ToList() ?? [];
        TechnicalFindingsGrid.ItemsSource = technicalFindings;
        TechnicalFindingsPanel.Visibility = technicalFindings.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The audit details text is reset on every call; only the inconsistent-audit branch below
        // fills it and makes it visible again.
        AuditDetailsText.Visibility = Visibility.Collapsed;
        AuditDetailsText.Text = string.Empty;
        // The summary counts open and in-review cases only; closed ones stay listed.
        var openCount = conflicts.Count(item => item.Status is OwnershipConflictStatus.Open or OwnershipConflictStatus.InReview);

        // The all-clear text is shown only when the server audit reports consistency and no
        // open conflict is listed; without an audit the generic local summary below is used instead.
        if (audit is not null && audit.IsConsistent && openCount == 0)
        {
            SummaryText.Text = UiTranslator.Text("Server-Vollprüfung erfolgreich: Eigentümerakten und Historie sind konsistent. Keine ungeklärten Eigentumskonflikte.");
            return;
        }

        // An inconsistent audit replaces the summary with a count of open cases plus the audit's
        // technical signals, and shows the per-counter details.
        if (audit is not null && !audit.IsConsistent)
        {
            // Sums the eight technical counters. OpenOrInReviewConflicts is left out here because
            // open cases are counted through openCount instead. Example: 2 duplicate ownerships
            // plus 1 revision mismatch gives 3.
            var technicalCount = audit.DuplicateCurrentOwnerships
                + audit.UnitsWithMultipleCompletedInitialSales
                + audit.SoldUnitsWithoutOwnership
                + audit.CompletedInitialSalesWithoutHistory
                + audit.CompletedResalesWithoutHistory
                + audit.HistoryWithoutCurrentOwnership
                + audit.RevisionMismatches
                + audit.CurrentSourcesWithoutHistory;

            // The count comes from the grid rows, not from the audit. For example, exactly 1 open
            // or in-review row gives the singular sentence, and 0 or 3 give the plural one.
            SummaryText.Text = openCount == 1
                ? "1 offener Eigentumsfall."
                : $"{openCount} offene Eigentumsfälle.";

            // The technical sentence is added only when at least one counter is positive.
            if (technicalCount > 0)
            {
                SummaryText.Text += " Die Server-Vollprüfung meldet zusätzlich "
                    + $"{technicalCount} technische Prüfsignale. "
                    + "Diese können denselben Fall betreffen und sind daher keine zusätzlichen Eigentumsfälle.";
            }

            // Only nonzero counters appear in the details; see BuildAuditDetails.
            AuditDetailsText.Text = BuildAuditDetails(audit);
            AuditDetailsText.Visibility = Visibility.Visible;
            return;
        }

        // Reached when there is no audit, or when the audit is consistent but cases are still
        // open. For example, a consistent audit with 2 open local-only rows shows the count text
        // for 2.
        SummaryText.Text = openCount == 0
            ? UiTranslator.Text("Keine ungeklärten Eigentumskonflikte")
            : $"{openCount} {UiTranslator.Text("ungeklärte Eigentumskonflikte – betroffene Immobilien bleiben gesperrt")}";
    }

    /// <summary>
    /// A double-click and the Enter key both open the selected case through the same path.
    /// </summary>
    private async void ConflictsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedConflictAsync();
    }

    private async void ConflictsGrid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marked as handled so that the grid's own Enter handling does not also run for this key
        // press.
        e.Handled = true;
        await OpenSelectedConflictAsync();
    }

    /// <summary>
    /// Does nothing without a selected row. A resolution is started only when the dialog returns
    /// true and an action was chosen.
    /// </summary>
    private async Task OpenSelectedConflictAsync()
    {
        if (ConflictsGrid.SelectedItem is not ConflictListItem selected)
        {
            return;
        }

        // The details are built once and used both by the decision dialog and by
        // ResolveSelectedOwnerAsync.
        var details = await BuildDetailsAsync(selected);
        var decisionWindow = new OwnershipConflictDetailsWindow(details, _serverClient)
        {
            Owner = this
        };

        // Cancelling or closing the dialog without an action ends here and changes nothing.
        if (decisionWindow.ShowDialog() != true || decisionWindow.SelectedAction is null)
        {
            return;
        }

        await ResolveSelectedOwnerAsync(selected, details, decisionWindow.SelectedAction.Value);
    }

    /// <summary>
    /// Collects everything the decision dialog shows for a case. This includes the local unit and
    /// owner, the last 100 ownership events, proof documents from the server or the local store
    /// plus resale files, and company and user names for the history.
    /// </summary>
    private async Task<OwnershipConflictDetails> BuildDetailsAsync(ConflictListItem selected)
    {
        // SingleAsync throws if the unit is not in the local database, so a case can only be
        // opened for a unit known locally.
        var unit = await _database.PropertyUnits
            .Include(item => item.RealEstateProject)
            .SingleAsync(item => item.Id == selected.PropertyUnitId);

        // If several ownership rows exist for the unit, the most recently updated one is used.
        var currentOwner = await _database.PropertyOwnerships
            .Where(item => item.PropertyUnitId == selected.PropertyUnitId)
            .OrderByDescending(item => item.UpdatedAtUtc)
            .FirstOrDefaultAsync();

        // The 100 most recent events, newest first.
        var history = await _database.PropertyOwnershipEvents
            .Where(item => item.PropertyUnitId == selected.PropertyUnitId)
            .OrderByDescending(item => item.OccurredAtUtc)
            .Take(100)
            .ToListAsync();

        // Requested with the selected row's Id for local rows as well as server rows.
        var documents = await _serverClient.GetOwnershipConflictDocumentsAsync(selected.Id);
        // On success the server's document list is used: entries carry true and an empty path. On
        // any failure, the locally stored conflict documents are used instead: entries carry false
        // and a resolved file path.
        var proofDocuments = documents.IsSuccessful && documents.Payload is not null
            ? documents.Payload.Documents.Select(item => new OwnershipProofDetails(
                item.DocumentId,
                item.OriginalFileName,
                FormatFileSize(item.FileSizeBytes),
                item.UploadedAtUtc.ToLocalTime().ToString("g"),
                true,
                string.Empty)).ToList()
            : (await _database.OwnershipConflictDocuments
                .Where(item => item.OwnershipConflictId == selected.Id)
                .OrderByDescending(item => item.CreatedAtUtc)
                .ToListAsync())
                .Select(item => new OwnershipProofDetails(
                    item.Id,
                    item.OriginalFileName,
                    FormatFileSize(item.FileSizeBytes),
                    item.CreatedAtUtc.ToLocalTime().ToString("g"),
                    false,
                    ApplicationPaths.ResolveStoredFilePath(item.StoredFilePath)))
                .ToList();

        // Up to 50 resale offer files for the same unit are added in either case.
        var resaleFiles = await _database.ResaleOfferFiles
            .Include(item => item.PropertyResaleOffer)
            .Where(item => item.PropertyResaleOffer!.PropertyUnitId == selected.PropertyUnitId)
            .OrderByDescending(item => item.CreatedAtUtc)
            .Take(50)
            .ToListAsync();
        // Appended after the conflict documents, so the list holds the conflict documents newest
        // first, followed by the resale files newest first.
        proofDocuments.AddRange(resaleFiles
            .Select(item => new OwnershipProofDetails(
                item.Id,
                item.OriginalFileName,
                FormatFileSize(item.FileSizeBytes),
                item.CreatedAtUtc.ToLocalTime().ToString("g"),
                false,
                ApplicationPaths.ResolveStoredFilePath(item.StoredFilePath))));

        // Distinct company ids from the history, resolved to names in one query.
        var companyIds = history
            .Where(item => item.ChangedByCompanyId.HasValue)
            .Select(item => item.ChangedByCompanyId!.Value)
            .Distinct()
            .ToArray();
        var companies = await _database.Companies
            .Where(item => companyIds.Contains(item.Id))
            .ToDictionaryAsync(item => item.Id, item => item.Name);

        // Distinct user ids from the history, resolved to display names in one query.
        var userIds = history
            .Where(item => item.ChangedByUserAccountId.HasValue)
            .Select(item => item.ChangedByUserAccountId!.Value)
            .Distinct()
            .ToArray();
        var users = await _database.UserAccounts
            .Where(item => userIds.Contains(item.Id))
            .ToDictionaryAsync(item => item.Id, item => item.DisplayName);

        // The local conflict row exists only for cases known locally; for server-only cases it is
        // null and the claimed, local and server owner fields fall back to the current owner or to
        // empty strings. It is found by unit and source, which the server record shares with it.
        var localConflict = await _database.OwnershipConflicts
            .FirstOrDefaultAsync(item => item.PropertyUnitId == selected.PropertyUnitId
                && item.SourceType == selected.SourceType && item.SourceEntityId == selected.SourceEntityId);

        // The list row carries the server's view of the case; the local ownership row is the
        // comparison record, and the local conflict row, where one exists, supplies the contact
        // details the server list does not carry.
        var rawLocalOwnerName = localConflict?.CurrentOwnerName ?? currentOwner?.OwnerName ?? string.Empty;
        // Display fields use a dash for blank values, while Raw fields keep the untouched values
        // for the resolution request. ServerConflictId is Guid.Empty for local rows.
        // LocalComparison uses OwnerNamesMatch against the server's raw owner name.
        return new OwnershipConflictDetails(
            DetectedAt: selected.DetectedAt,
            Status: selected.StatusText,
            ProjectName: unit.RealEstateProject?.Name ?? selected.ProjectName,
            UnitNumber: unit.UnitNumber,
            PropertyStatus: PropertyStatusText(unit.Status),
            ServerOwnerDisplay: selected.CurrentOwnerName,
            RawServerOwnerName: selected.RawCurrentOwnerName,
            ServerOwnerEmail: EmptyAsDash(localConflict?.CurrentOwnerEmail ?? string.Empty),
            ClaimedOwnerName: selected.ClaimedOwnerName,
            ClaimedOwnerEmail: EmptyAsDash(localConflict?.ClaimedOwnerEmail ?? string.Empty),
            ReportingCompany: EmptyAsDash(selected.ReportingCompanyName),
            Source: SourceTypeText(selected.SourceType),
            SourceEntityId: selected.SourceEntityId == Guid.Empty ? "–" : selected.SourceEntityId.ToString(),
            Reason: EmptyAsDash(selected.Reason),
            ResolutionNotes: EmptyAsDash(selected.ResolutionNotes),
            LocalOwnerName: currentOwner is null ? "Kein Eigentümer im lokalen Bestand registriert." : EmptyAsDash(currentOwner.OwnerName),
            LocalOwnerEmail: EmptyAsDash(currentOwner?.OwnerEmail ?? string.Empty),
            LocalOwnerPhone: EmptyAsDash(currentOwner?.OwnerPhone ?? string.Empty),
            LocalOwnerAddress: EmptyAsDash(currentOwner?.OwnerAddress ?? string.Empty),
            LocalAcquiredAt: currentOwner?.AcquiredAtUtc.ToLocalTime().ToString("g") ?? "–",
            LocalRevision: currentOwner?.Revision.ToString() ?? "–",
            LocalSource: currentOwner is null ? "Kein aktueller Eigentümer" : SourceTypeText(currentOwner.SourceType),
            LocalComparison: currentOwner is null
                ? "Im lokalen Bestand ist kein Eigentümer registriert."
                : Data.Ownership.PropertyOwnershipService.OwnerNamesMatch(currentOwner.OwnerName, selected.RawCurrentOwnerName)
                    ? "Der lokale Eigentümer stimmt mit dem Server überein."
                    : "Der lokale Eigentümer weicht vom Server ab.",
            RawLocalOwnerName: rawLocalOwnerName,
            RawLocalOwnerEmail: localConflict?.CurrentOwnerEmail ?? currentOwner?.OwnerEmail ?? string.Empty,
            RawLocalOwnerPhone: currentOwner?.OwnerPhone ?? string.Empty,
            RawLocalOwnerAddress: currentOwner?.OwnerAddress ?? string.Empty,
            LocalAcquiredAtUtc: currentOwner?.AcquiredAtUtc,
            LocalSourceType: localConflict?.SourceType,
            LocalSourceEntityId: localConflict?.SourceEntityId,
            ServerConflictId: selected.IsServerRecord ? selected.Id : Guid.Empty,
            Proofs: proofDocuments,
            History: history.Select(item =>
            {
                // A dash is shown when the event has no company id or the id is not in the lookup;
                // the user name below follows the same rule.
                var companyName = item.ChangedByCompanyId.HasValue && companies.TryGetValue(item.ChangedByCompanyId.Value, out var name)
                    ? name
                    : "–";
                var userName = item.ChangedByUserAccountId.HasValue && users.TryGetValue(item.ChangedByUserAccountId.Value, out var user)
                    ? user
                    : "–";

                return new OwnershipHistoryDetails(
                    item.OccurredAtUtc.ToLocalTime().ToString("g"),
                    EmptyAsDash(item.PreviousOwnerName),
                    EmptyAsDash(item.NewOwnerName),
                    SourceTypeText(item.SourceType),
                    companyName,
                    userName,
                    EmptyAsDash(item.Details));
            }).ToList());
    }

    /// <summary>
    /// Lists only nonzero counters. For example, 2 open cases and 1 revision mismatch give the
    /// prefix followed by two entries joined with a bullet. When all counters are zero, the result
    /// is the prefix alone.
    /// </summary>
    private static string BuildAuditDetails(OwnershipIntegrityAuditResponse audit)
    {
        var details = new List<string>();
        AddAuditDetail(details, "Offene Eigentumsfälle", audit.OpenOrInReviewConflicts);
        AddAuditDetail(details, "Mehrere aktuelle Eigentümer für dieselbe Einheit", audit.DuplicateCurrentOwnerships);
        AddAuditDetail(details, "Mehrere abgeschlossene Erstverkäufe", audit.UnitsWithMultipleCompletedInitialSales);
        AddAuditDetail(details, "Als verkauft markiert, aber ohne Eigentümerakte", audit.SoldUnitsWithoutOwnership);
        AddAuditDetail(details, "Erstverkauf ohne Eintrag im Eigentumsverlauf", audit.CompletedInitialSalesWithoutHistory);
        AddAuditDetail(details, "Weiterverkauf ohne Eintrag im Eigentumsverlauf", audit.CompletedResalesWithoutHistory);
        AddAuditDetail(details, "Eigentumsverlauf ohne aktuellen Eigentümer", audit.HistoryWithoutCurrentOwnership);
        AddAuditDetail(details, "Abweichende Versionsstände der Eigentümerakte", audit.RevisionMismatches);
        AddAuditDetail(details, "Aktuelle Eigentumsquelle fehlt im Verlauf", audit.CurrentSourcesWithoutHistory);

        return "Prüfdetails: " + string.Join("  •  ", details);
    }

    /// <summary>
    /// Counts of zero or less are skipped.
    /// </summary>
    private static void AddAuditDetail(ICollection<string> details, string label, int count)
    {
        if (count > 0)
        {
            details.Add($"{label}: {count}");
        }
    }

    /// <summary>
    /// Used for local rows: a blank name becomes a text saying no owner is registered on the
    /// server; otherwise the name is trimmed.
    /// </summary>
    private static string DisplayOwner(string ownerName)
    {
        return string.IsNullOrWhiteSpace(ownerName)
            ? "Kein Eigentümer auf dem Server registriert"
            : ownerName.Trim();
    }

    /// <summary>
    /// Used for server rows: a non-blank server name wins, trimmed. Otherwise the local name is
    /// shown with a prefix saying the server value is missing, and when both are blank a no-owner
    /// text is shown.
    /// </summary>
    private static string DisplayOwner(string serverOwnerName, string? localOwnerName)
    {
        if (!string.IsNullOrWhiteSpace(serverOwnerName))
        {
            return serverOwnerName.Trim();
        }

        return string.IsNullOrWhiteSpace(localOwnerName)
            ? "Server: kein Eigentümer registriert"
            : "Server: fehlt · lokal: " + localOwnerName.Trim();
    }

    /// <summary>
    /// Blank or whitespace becomes a dash; other values are trimmed.
    /// </summary>
    private static string EmptyAsDash(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "–" : value.Trim();
    }

    /// <summary>
    /// Sizes below 1 MiB are shown in whole KB with a floor of 1, so 0 or 500 bytes give "1 KB" and
    /// 2048 give "2 KB". Larger sizes are shown in MB with one decimal, so 3,145,728 bytes give
    /// "3.0 MB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024 * 1024)
        {
            return $"{Math.Max(1, bytes / 1024.0):0} KB";
        }

        return $"{bytes / 1024.0 / 1024.0:0.0} MB";
    }

    /// <summary>
    /// Source types without a German label fall back to the enum name.
    /// </summary>
    private static string SourceTypeText(OwnershipSourceType sourceType)
    {
        return sourceType switch
        {
            OwnershipSourceType.InitialSale => "Erstverkauf",
            OwnershipSourceType.Resale => "Weiterverkauf",
            _ => sourceType.ToString()
        };
    }

    /// <summary>
    /// Unlisted statuses fall back to the enum name.
    /// </summary>
    private static string PropertyStatusText(PropertyStatus status)
    {
        return status switch
        {
            PropertyStatus.Available => "Verfügbar",
            PropertyStatus.Reserved => "Reserviert",
            PropertyStatus.Sold => "Verkauft",
            PropertyStatus.Blocked => "Gesperrt",
            _ => status.ToString()
        };
    }
    /// <summary>
    /// Marking as in review needs no note; see the note check in UpdateSelectedAsync.
    /// </summary>
    private async void MarkInReview_Click(object sender, RoutedEventArgs e)
    {
        await UpdateSelectedAsync(OwnershipConflictStatus.InReview);
    }

    private async void OpenDecision_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedConflictAsync();
    }

    /// <summary>
    /// Settles the binding owner for a server case through the API, then mirrors the server's
    /// answer locally and reloads the list. Local rows, or a missing server session, stop at the
    /// first check.
    /// </summary>
    private async Task ResolveSelectedOwnerAsync(
        ConflictListItem selected,
        OwnershipConflictDetails details,
        OwnershipConflictResolutionAction action)
    {
        // Without a server row and an active session, only a warning is shown; nothing is changed
        // locally or remotely.
        if (!selected.IsServerRecord || !_serverClient.HasServerSession)
        {
            MessageBox.Show(
                "Eine verbindliche Eigentümerentscheidung ist nur mit aktiver Serververbindung möglich. Der lokale Fall bleibt bis dahin unverändert und gesperrt.",
                "Eigentümerentscheidung",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Confirming the registered owner needs an owner on at least one side; when both the local
        // and the server owner names are blank, the action is refused.
        if (action == OwnershipConflictResolutionAction.ConfirmRegisteredOwner
            && string.IsNullOrWhiteSpace(details.RawLocalOwnerName)
            && string.IsNullOrWhiteSpace(details.RawServerOwnerName))
        {
            MessageBox.Show(
                "Es gibt noch keinen registrierten Eigentümer, der bestätigt werden könnte. Bitte die abweichende Meldung übernehmen oder die Eigentümerdaten korrigieren.",
                "Eigentümerentscheidung",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // This second dialog collects the owner data for the chosen action.
        var resolutionWindow = new OwnershipOwnerResolutionWindow(action, details)
        {
            Owner = this
        };

        if (resolutionWindow.ShowDialog() != true || resolutionWindow.Resolution is null)
        {
            return;
        }

        var input = resolutionWindow.Resolution;
        // One new Guid serves both as the operation id and, when no local conflict supplies one,
        // as the confirmed source id.
        var claimedResalePlaceholderId = Guid.NewGuid();
        // Without a local conflict row, the source type defaults to ManualCorrection.
        var fallbackSourceType = details.LocalSourceType ?? OwnershipSourceType.ManualCorrection;
        var fallbackSourceId = details.LocalSourceEntityId ?? claimedResalePlaceholderId;

        // The Prior fields carry the local owner data gathered in BuildDetailsAsync.
        var request = new OwnershipConflictOwnerResolutionRequest(
            action,
            ResolutionOperationId: claimedResalePlaceholderId,
            OwnerName: input.OwnerName,
            OwnerEmail: input.OwnerEmail,
            OwnerPhone: input.OwnerPhone,
            OwnerAddress: input.OwnerAddress,
            AcquiredAtUtc: input.AcquiredAtUtc,
            ConfirmedSourceType: fallbackSourceType,
            ConfirmedSourceEntityId: fallbackSourceId,
            ResolutionNotes: input.ResolutionNotes,
            PriorOwnerName: details.RawLocalOwnerName,
            PriorOwnerEmail: details.RawLocalOwnerEmail,
            PriorOwnerPhone: details.RawLocalOwnerPhone,
            PriorOwnerAddress: details.RawLocalOwnerAddress,
            PriorAcquiredAtUtc: details.LocalAcquiredAtUtc);

        var result = await _serverClient.ResolveOwnershipConflictOwnerAsync(selected.Id, request);
        // On failure nothing local is changed; the message includes the server's detail.
        if (!result.IsSuccessful || result.Payload is null)
        {
            MessageBox.Show(
                "Die Eigentümerentscheidung wurde nicht übernommen. Die Immobilie bleibt sicherheitshalber gesperrt."
                + Environment.NewLine + Environment.NewLine
                + result.Detail
                + Environment.NewLine + Environment.NewLine
                + "Falls der Server die Funktion noch nicht kennt, muss zuerst die vorbereitete API-Version eingespielt und neu gestartet werden.",
                "Eigentümerentscheidung",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The local copy is updated only after the server succeeded, and with the values from the
        // server's response rather than the dialog input.
        await ApplyServerOwnershipResolutionLocallyAsync(selected, action, input, result.Payload);

        // Clears the note box, reloads the list, and confirms the decision with the owner name
        // returned by the server.
        ResolutionNotesTextBox.Clear();
        await LoadConflictsAsync();
        MessageBox.Show(
            "Der verbindliche Eigentümer ist jetzt '" + result.Payload.OwnerName + "'. Die Entscheidung wurde auf dem Server und im lokalen Verlauf dokumentiert.",
            "Eigentümerentscheidung abgeschlossen",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Mirrors a server decision into the local database in three steps. It overwrites the local
    /// ownership row if one exists, closes other open local cases for the unit, then changes the
    /// unit status from Blocked to Sold.
    /// </summary>
    private async Task ApplyServerOwnershipResolutionLocallyAsync(
        ConflictListItem selected,
        OwnershipConflictResolutionAction action,
        OwnershipResolutionInput input,
        OwnershipConflictOwnerResolutionResponse response)
    {
        // SingleOrDefaultAsync throws when the unit has more than one ownership row.
        var ownership = await _database.PropertyOwnerships
            .SingleOrDefaultAsync(item => item.PropertyUnitId == selected.PropertyUnitId);

        // When no local ownership row exists, none is created here; only the conflict cases and
        // the unit status are updated.
        if (ownership is not null)
        {
            ownership.OwnerName = response.OwnerName;
            ownership.OwnerEmail = response.OwnerEmail;
            ownership.OwnerPhone = response.OwnerPhone;
            ownership.OwnerAddress = response.OwnerAddress;
            ownership.AcquiredAtUtc = response.AcquiredAtUtc;
            ownership.SourceType = response.SourceType;
            // UpdatedAtUtc uses the local clock, while AcquiredAtUtc comes from the response.
            ownership.UpdatedAtUtc = DateTime.UtcNow;
        }

        var now = DateTime.UtcNow;

        // Other open or in-review local cases for the unit, excluding the selected case and the
        // case whose id equals the response's source entity id. The unit is taken from the
        // response, not from the selected row.
        var relatedLocalCases = await _database.OwnershipConflicts
            .Where(item => item.PropertyUnitId == response.PropertyUnitId)
            .Where(item => item.Id != selected.Id)
            .Where(item => item.Id != response.SourceEntityId)
            .Where(item => item.Status == OwnershipConflictStatus.Open || item.Status == OwnershipConflictStatus.InReview)
            .ToListAsync();

        // Each case is closed with the server's resolution time, and with the server's notes or,
        // when those are blank, a default note.
        foreach (var relatedCase in relatedLocalCases)
        {
            relatedCase.Status = OwnershipConflictStatus.Resolved;
            relatedCase.ResolvedAtUtc = response.ResolvedAtUtc;
            relatedCase.ResolutionNotes = string.IsNullOrWhiteSpace(response.ResolutionNotes)
                ? "Durch eine verbindlich vereinheitlichte Eigentümerentscheidung auf dem Server geschlossen."
                : response.ResolutionNotes;
            relatedCase.UpdatedAtUtc = now;
        }

        // The first save writes the ownership and case changes before the unit status is read and
        // changed.
        await _database.SaveChangesAsync();

        // Only a Blocked unit becomes Sold; units in any other status are left as they are, and
        // the second save runs only in that case.
        var unit = await _database.PropertyUnits
            .SingleOrDefaultAsync(item => item.Id == response.PropertyUnitId);
        if (unit is not null && unit.Status == PropertyStatus.Blocked)
        {
            unit.Status = PropertyStatus.Sold;
            unit.UpdatedAtUtc = now;
            await _database.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Changes the status of the selected case. Server records go through the API only; local
    /// records are edited in the database. Resolved and Dismissed require a note.
    /// </summary>
    private async Task UpdateSelectedAsync(OwnershipConflictStatus status)
    {
        // Without a selection the user is prompted and nothing is changed.
        if (ConflictsGrid.SelectedItem is not ConflictListItem selected)
        {
            MessageBox.Show(UiTranslator.Text("Bitte zuerst einen Prüfungsfall auswählen."), UiTranslator.Text("Eigentumsprüfung"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The trimmed note is used for the check below and is stored as the resolution note.
        var notes = ResolutionNotesTextBox.Text.Trim();
        // Resolved or Dismissed with a blank note is stopped here. The InReview button never
        // reaches this branch.
        if (status is OwnershipConflictStatus.Resolved or OwnershipConflictStatus.Dismissed && string.IsNullOrWhiteSpace(notes))
        {
            MessageBox.Show(UiTranslator.Text("Bitte das Prüfergebnis kurz dokumentieren."), UiTranslator.Text("Eigentumsprüfung"), MessageBoxButton.OK, MessageBoxImage.Information);
            ResolutionNotesTextBox.Focus();
            return;
        }

        // Server rows are changed only through the API, and the local database is not touched. The
        // reload at the end shows the new state.
        if (selected.IsServerRecord)
        {
            var request = new OwnershipConflictStatusRequest(status, notes);
            var result = await _serverClient.UpdateOwnershipConflictStatusAsync(selected.Id, request);
            // On failure the method returns before clearing, so the note stays in the box.
            if (!result.IsSuccessful)
            {
                MessageBox.Show(
                    UiTranslator.Text("Der Prüfungsfall konnte nicht auf dem Server aktualisiert werden.") + Environment.NewLine + Environment.NewLine + result.Detail,
                    UiTranslator.Text("Eigentumsprüfung"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            // A local row that no longer exists leads to a reload instead of an error.
            var conflict = await _database.OwnershipConflicts
                .SingleOrDefaultAsync(item => item.Id == selected.Id);
            if (conflict is null)
            {
                await LoadConflictsAsync();
                return;
            }

            var now = DateTime.UtcNow;
            conflict.Status = status;
            conflict.ResolutionNotes = notes;
            conflict.UpdatedAtUtc = now;

            // Only the closing statuses set the resolution time and user; an empty session user id
            // is stored as null.
            if (status is OwnershipConflictStatus.Resolved or OwnershipConflictStatus.Dismissed)
            {
                conflict.ResolvedAtUtc = now;
                conflict.ResolvedByUserAccountId = AppSession.UserId == Guid.Empty ? null : AppSession.UserId;

                // The unit is changed only when no other case for it is open or in review and a
                // local ownership row exists. For example, with two open cases on one unit,
                // closing one leaves anotherOpen true and the unit status unchanged.
                var anotherOpen = await _database.OwnershipConflicts.AnyAsync(item =>
                    item.Id != conflict.Id
                    && item.PropertyUnitId == conflict.PropertyUnitId
                    && (item.Status == OwnershipConflictStatus.Open || item.Status == OwnershipConflictStatus.InReview));
                var hasOwner = await _database.PropertyOwnerships.AnyAsync(item => item.PropertyUnitId == conflict.PropertyUnitId);

                if (!anotherOpen && hasOwner)
                {
                    var unit = await _database.PropertyUnits
                        .SingleOrDefaultAsync(item => item.Id == conflict.PropertyUnitId);
                    if (unit is not null)
                    {
                        // Set to Sold whatever the current status is;
                        // ApplyServerOwnershipResolutionLocallyAsync, by contrast, changes only
                        // Blocked units.
                        unit.Status = PropertyStatus.Sold;
                        unit.UpdatedAtUtc = now;
                    }
                }
            }

            // A single save writes the case and, when changed, the unit.
            await _database.SaveChangesAsync();
        }

        ResolutionNotesTextBox.Clear();
        await LoadConflictsAsync();
    }

    /// <summary>
    /// Open and any status not listed map to the "Offen" label.
    /// </summary>
    private static string StatusText(OwnershipConflictStatus status)
    {
        return UiTranslator.Text(status switch
        {
            OwnershipConflictStatus.InReview => "In Prüfung",
            OwnershipConflictStatus.Resolved => "Geklärt",
            OwnershipConflictStatus.Dismissed => "Fehlalarm",
            _ => "Offen"
        });
    }

    /// <summary>
    /// Unknown codes are shown unchanged.
    /// </summary>
    private static string TechnicalSignalText(string code)
    {
        return code switch
        {
            "duplicate_current_ownerships" => "Mehrere Eigentümerakten",
            "multiple_completed_initial_sales" => "Mehrere Erstverkäufe",
            "sold_units_without_ownership" => "Verkauft ohne Eigentümerakte",
            "completed_initial_sales_without_history" => "Erstverkauf ohne Verlauf",
            "completed_resales_without_history" => "Weiterverkauf ohne Verlauf",
            "history_without_current_ownership" => "Verlauf ohne aktuelle Akte",
            "revision_mismatches" => "Versionsabweichung",
            "current_sources_without_history" => "Eigentumsquelle fehlt",
            _ => code
        };
    }

    /// <summary>
    /// Two rows are the same case only if they share a unit. Then matching source type and source
    /// id count, when both ids are non-empty. Otherwise the trimmed claimed owner name and reason
    /// are compared without regard to case. Differing non-empty source ids still fall through to
    /// that text comparison.
    /// </summary>
    private static bool IsSameLogicalCase(ConflictListItem left, ConflictListItem right)
    {
        if (left.PropertyUnitId != right.PropertyUnitId)
        {
            return false;
        }

        if (left.SourceEntityId != Guid.Empty
            && right.SourceEntityId != Guid.Empty
            && left.SourceType == right.SourceType
            && left.SourceEntityId == right.SourceEntityId)
        {
            return true;
        }

        return string.Equals(left.ClaimedOwnerName.Trim(), right.ClaimedOwnerName.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Reason.Trim(), right.Reason.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One grid row. Id is the server conflict id for server rows and the local id otherwise.
    /// CurrentOwnerName is the display text, and RawCurrentOwnerName the untouched name used for
    /// comparisons and requests.
    /// </summary>
    private sealed record ConflictListItem(
        Guid Id,
        bool IsServerRecord,
        Guid PropertyUnitId,
        string DetectedAt,
        string ProjectName,
        string UnitNumber,
        string CurrentOwnerName,
        string RawCurrentOwnerName,
        string ClaimedOwnerName,
        string ReportingCompanyName,
        string Reason,
        string ResolutionNotes,
        OwnershipConflictStatus Status,
        string StatusText,
        OwnershipSourceType SourceType,
        Guid SourceEntityId);

    /// <summary>
    /// One row of the technical findings grid, built from the audit details in SetItems.
    /// </summary>
    private sealed record TechnicalFindingListItem(
        string SignalText,
        string ProjectName,
        string UnitNumber,
        string Description);
}
