/*
 * Sends locally made reservation requests to the server, sends financial data of completed
 * reservations, then pulls the shared reservation list into the local database. SynchronizeAsync
 * sets the order: pending requests first, then financials, then the download. Every step works
 * through the one injected database context and its change tracker. Pending requests and downloads
 * are saved with at most one retry after a concurrency conflict; the retry clears the tracker and
 * runs the step again. The download runs inside a transaction, so a failure leaves no partial
 * import. Listeners to the static event learn when a download has been applied.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Überträgt lokale Reservierungsanfragen an den Server und holt den
/// gemeinsamen Reservierungsspiegel ab.
/// </summary>
public sealed class ReservationSynchronizationService
{
    /// <summary>
    /// Written as a history event code when the server reports a reservation as gone, and read back
    /// by the financial query to leave such reservations out of later runs.
    /// </summary>
    private const string ServerRecordMissingEvent = "ServerRecordMissing";
    private readonly ImmobilienDbContext _database;
    private readonly SyvaniaServerClient _serverClient;

    /// <summary>
    /// Static, so subscribers hear from every instance. It is raised with a null sender, and only
    /// after a download has been applied and committed.
    /// </summary>
    public static event EventHandler? ReservationsSynchronized;

    public ReservationSynchronizationService(
        ImmobilienDbContext database,
        SyvaniaServerClient serverClient)
    {
        _database = database;
        _serverClient = serverClient;
    }

    /// <summary>
    /// Public entry for pushing pending requests alone; it allows one retry after a concurrency
    /// conflict.
    /// </summary>
    public async Task<ReservationSynchronizationSummary> SynchronizePendingAsync(
        Guid companyId,
        CancellationToken cancellationToken = default)
    {
        return await SynchronizePendingCoreAsync(companyId, cancellationToken, true);
    }

    /// <summary>
    /// Runs the full cycle. A failed pending push step does not stop the cycle, because that step
    /// reports success even without a session. A financial error also lets the download go ahead;
    /// it only marks the final summary as unsuccessful.
    /// </summary>
    public async Task<ReservationSynchronizationSummary> SynchronizeAsync(
        Guid companyId,
        CancellationToken cancellationToken = default)
    {
        var pending = await SynchronizePendingAsync(companyId, cancellationToken);
        // The pending step returns an empty successful summary when there is no session, so the
        // session is checked here to turn that case into a failure that keeps the counts.
        if (!_serverClient.HasServerSession)
        {
            return pending with
            {
                IsSuccessful = false,
                Detail = "Die Serversitzung ist nicht mehr aktiv."
            };
        }

        // Financial results are held until the download is done and are reported only in the final
        // summary.
        var (synchronizedFinancials, financialError) = await SynchronizeFinancialsAsync(companyId, cancellationToken);
        // A failed download ends the cycle with the download's detail, and the financial error is
        // dropped from the result.
        var download = await _serverClient.DownloadReservationsAsync(cancellationToken);
        if (!download.IsSuccessful || download.Payload is null)
        {
            return pending with { IsSuccessful = false, Detail = download.Detail };
        }

        // The download may throw, for example when a unit is missing locally; that exception
        // leaves this method and the event is not raised.
        var downloaded = await ApplyDownloadAsync(download.Payload.Reservations, cancellationToken);
        ReservationsSynchronized?.Invoke(null, EventArgs.Empty);
        // Detail carries the financial error, or an empty string. Success therefore means the
        // download worked and no financial error came back.
        return pending with
        {
            DownloadedCount = downloaded,
            SynchronizedFinancialCount = synchronizedFinancials,
            ServerTimeUtc = download.Payload.ServerTimeUtc,
            IsSuccessful = string.IsNullOrWhiteSpace(financialError),
            Detail = financialError
        };
    }

    /// <summary>
    /// Picks the reservations this company and role may report, sends each to the server, and
    /// returns how many were handled plus an error text. The error text is empty on success.
    /// </summary>
    private async Task<(int Count, string Detail)> SynchronizeFinancialsAsync(
        Guid companyId,
        CancellationToken cancellationToken)
    {
        // The nullable cast makes an unknown company yield null, which matches none of the
        // patterns below, so nothing is sent.
        var companyType = await _database.Companies.AsNoTracking()
            .Where(company => company.Id == companyId)
            .Select(company => (CompanyType?)company.Type)
            .SingleOrDefaultAsync(cancellationToken);
        // Pattern precedence makes this read as Role is (DeveloperAdministrator or
        // DeveloperEmployee), not as an or with the company check.
        var sourceCompanyCanSend = companyType is CompanyType.Developer or CompanyType.DeveloperAndBrokerage
            && AppSession.Role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee;
        // Brokerage-side senders qualify only as BrokerageAdministrator; a DeveloperAndBrokerage
        // company therefore reaches this branch only through that role.
        var recipientCompanyCanSend = companyType is CompanyType.Brokerage or CompanyType.DeveloperAndBrokerage
            && AppSession.Role == UserRole.BrokerageAdministrator;
        // Unlike the source check, this uses == for CompanyType, but the or pattern on Role still
        // groups on its own before the &&.
        var ownerCompanyCanSend = companyType == CompanyType.PlatformOperator
            && AppSession.Role is UserRole.SuperAdministrator or UserRole.PlatformAdministrator;
        // With no qualifying role, the result is (0, "") and SynchronizeAsync treats it as
        // success.
        if (!sourceCompanyCanSend && !recipientCompanyCanSend && !ownerCompanyCanSend)
        {
            return (0, string.Empty);
        }

        // Only completed reservations are sent. Reservations already marked as missing on the
        // server are left out, so they are not sent again after the first not-found reply.
        IQueryable<PropertyReservation> query = _database.PropertyReservations
            .Include(item => item.Payments)
            .Include(item => item.History)
            .Include(item => item.PropertyUnit)
            .ThenInclude(unit => unit.RealEstateProject)
            .Where(item => item.Status == ReservationStatus.Completed
                && !item.History.Any(history => history.EventCode == ServerRecordMissingEvent));
        // The owner check takes precedence. A user who qualifies as owner is never narrowed by
        // project ownership or by brokerage here, only by the owner filter further down.
        if (sourceCompanyCanSend && !ownerCompanyCanSend)
        {
            query = query.Where(item => item.PropertyUnit != null
                && item.PropertyUnit.RealEstateProject != null
                && item.PropertyUnit.RealEstateProject.OwnerCompanyId == companyId);
        }
        else if (recipientCompanyCanSend && !ownerCompanyCanSend)
        {
            query = query.Where(item => item.BrokerageCompanyId == companyId);
        }

        // Source and recipient senders need at least one payment. The owner sends no payments and
        // instead needs this company as brokerage plus at least one commission timestamp.
        if (!ownerCompanyCanSend)
        {
            query = query.Where(item => item.Payments.Count > 0);
        }
        else
        {
            query = query.Where(item => item.BrokerageCompanyId == companyId
                && (item.BrokerageCommissionReceivedAtUtc != null
                    || item.AgentCommissionPaidAtUtc != null));
        }

        // Oldest update first, so on a failure the reservations updated earlier have already been
        // sent.
        var financialReservations = await query.OrderBy(item => item.UpdatedAtUtc)
            .ToListAsync(cancellationToken);
        for (var index = 0; index < financialReservations.Count; index++)
        {
            var reservation = financialReservations[index];
            // The owner sends an empty payment list. Other senders send every payment ordered by
            // SequenceNumber.
            var payments = ownerCompanyCanSend
                ? new List<ReservationPaymentSyncItem>()
                : reservation.Payments.OrderBy(payment => payment.SequenceNumber)
                .Select(payment => new ReservationPaymentSyncItem(
                    payment.Id,
                    payment.SequenceNumber,
                    payment.Type,
                    payment.DueAtUtc,
                    payment.AmountDueEgp,
                    payment.AmountReceivedEgp,
                    payment.ReceivedAtUtc,
                    payment.Notes,
                    payment.CreatedAtUtc,
                    payment.UpdatedAtUtc))
                .ToList();
            // Commission timestamps go only from recipient or owner senders. A source sender
            // always passes null for both.
            var request = new ReservationFinancialSyncRequest(
                payments,
                recipientCompanyCanSend || ownerCompanyCanSend ? reservation.BrokerageCommissionReceivedAtUtc : null,
                recipientCompanyCanSend || ownerCompanyCanSend ? reservation.AgentCommissionPaidAtUtc : null);
            // A request carrying no payments and no timestamps is skipped without a server call.
            if (request.Payments.Count == 0
                && request.BrokerageCommissionReceivedAtUtc is null
                && request.AgentCommissionPaidAtUtc is null)
            {
                continue;
            }

            var sent = await _serverClient.SynchronizeReservationFinancialsAsync(
                reservation.Id,
                request,
                cancellationToken);
            if (!sent.IsSuccessful)
            {
                // A not-found reply marks the reservation and moves on instead of failing the
                // whole run.
                if (sent.ErrorCode == "reservation_not_found")
                {
                    // Eine vom Server nicht mehr vorhandene Reservierung darf nicht
                    // gelöscht oder überschrieben werden, sonst gehen Reservierung,
                    // Katalogreservierung, Zahlungen und Provisionsdaten verloren.
                    AddHistory(
                        reservation,
                        ServerRecordMissingEvent,
                        "Die Reservierung existiert auf dem Server nicht mehr. Der lokale Datensatz bleibt vollständig erhalten; weitere Finanzübertragungen für diesen Vorgang wurden beendet.");
                    continue;
                }

                // Stops at the first other failure. The returned count is the index of the failing
                // reservation, so a failure on the third one gives (2, detail).
                return (index, sent.Detail);
            }
        }

        // HasChanges here covers the ServerRecordMissing history entries added above, as well as
        // anything else this context tracks.
        if (_database.ChangeTracker.HasChanges())
        {
            await _database.SaveChangesAsync(cancellationToken);
        }

        // The count includes reservations skipped as empty or marked missing.
        return (financialReservations.Count, string.Empty);
    }

    /// <summary>
    /// Sends requested and PendingServer reservations one by one, applies the server's answers, and
    /// returns the number loaded, accepted and rejected. The flag allows a single rerun after a
    /// concurrency conflict on save.
    /// </summary>
    private async Task<ReservationSynchronizationSummary> SynchronizePendingCoreAsync(
        Guid companyId,
        CancellationToken cancellationToken,
        bool retryAfterConcurrencyConflict)
    {
        // No session counts as success with all counts zero; the caller decides whether that is an
        // error.
        if (!_serverClient.HasServerSession)
        {
            return new ReservationSynchronizationSummary(0, 0, 0, 0, 0, default, true, string.Empty);
        }

        // Requested reservations of this brokerage and those ReservationEditWindow stored as
        // PendingServer (made without the server) are sent, oldest first.
        var pendingReservations = await _database.PropertyReservations
            .Include(reservation => reservation.CustomerProfile)
            .Include(reservation => reservation.History)
            .Where(reservation => reservation.BrokerageCompanyId == companyId
                && (reservation.Status == ReservationStatus.Requested || reservation.Status == ReservationStatus.PendingServer))
            .OrderBy(reservation => reservation.CreatedAtUtc)
            .ToListAsync(cancellationToken);

        // Counters for the summary. Reservations left untouched after an unreachable server count
        // in neither.
        var accepted = 0;
        var rejected = 0;
        foreach (var reservation in pendingReservations)
        {
            // A request without a customer profile is cancelled locally, with a notification, and
            // is never sent.
            if (reservation.CustomerProfile is null)
            {
                MarkRejected(reservation, "Die Anfrage enthält kein gültiges Kundenprofil.");
                rejected++;
                continue;
            }

            // Kurzlebige Blockaden werden als Hold gekennzeichnet übertragen.
            var isHold = reservation.ReferenceCode.StartsWith("HLD-", StringComparison.OrdinalIgnoreCase);
            // Reservation fields and a snapshot of the local customer are sent, flagged as a hold
            // when the reference code carries the hold prefix.
            var response = await _serverClient.CreateReservationAsync(
                CreateRequest(reservation, reservation.CustomerProfile, isHold),
                cancellationToken);

            // A successful reply without a payload is not treated as accepted; it falls through to
            // the reachability check below.
            if (response.IsSuccessful && response.Payload is not null)
            {
                var value = response.Payload;
                // The server's reference code, status and time window replace the local values, so
                // a later run no longer sees the reservation as pending unless the server kept
                // that status.
                reservation.ReferenceCode = value.ReferenceCode;
                reservation.Status = value.Status;
                reservation.StartsAtUtc = value.StartsAtUtc;
                reservation.ExpiresAtUtc = value.ExpiresAtUtc;
                reservation.UpdatedAtUtc = DateTime.UtcNow;
                AddHistory(reservation, "ServerConfirmed", value.Message);
                accepted++;
                continue;
            }

            // When the server was not reached, the remaining requests keep their status for the next
            // run; results so far are still saved below.
            if (!response.ServerReached)
            {
                break;
            }

            // The server was reached but refused, so the reservation is cancelled with the
            // server's detail, or a default text when the detail is blank.
            MarkRejected(reservation, string.IsNullOrWhiteSpace(response.Detail)
                ? "Der Server hat die Anfrage abgelehnt."
                : response.Detail);
            rejected++;
        }

        // Saves accepted and rejected results together, including those made before a break.
        if (_database.ChangeTracker.HasChanges())
        {
            try
            {
                await _database.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateConcurrencyException) when (retryAfterConcurrencyConflict)
            {
                // Ein paralleler manueller Status- oder Zahlungsvorgang darf nicht an EF
                // Core scheitern und die gesamte Übertragung blockieren. Die Änderungen
                // werden höchstens einmal neu geladen.
                _database.ChangeTracker.Clear();
                // The rerun reloads the reservations from the database with the retry disabled, so
                // a second conflict is thrown to the caller.
                return await SynchronizePendingCoreAsync(companyId, cancellationToken, false);
            }
        }

        // The first count is every loaded reservation. For example, 5 loaded, 2 accepted, then an
        // unreachable server gives (5, 2, 0, …). The download and financial values stay empty here
        // and are filled in by SynchronizeAsync.
        return new ReservationSynchronizationSummary(pendingReservations.Count, accepted, rejected, 0, 0, default, true, string.Empty);
    }

    /// <summary>
    /// Merges the downloaded reservations with their companies, users, customers, payments and
    /// history into the local database and returns the number of items received. The flag allows
    /// one rerun after a concurrency conflict.
    /// </summary>
    private async Task<int> ApplyDownloadAsync(
        IReadOnlyList<ReservationSyncItem> incoming,
        CancellationToken cancellationToken,
        bool retryAfterConcurrencyConflict = true)
    {
        // Eine Datenbanktransaktion verhindert sichtbare Zwischenzustände.
        await using var transaction = await _database.Database.BeginTransactionAsync(cancellationToken);
        // Marks that the retry path already rolled this transaction back, so the outer catch does
        // not roll it back a second time.
        var rolledBack = false;
        try
        {
            // Ids are collected first so each table is loaded with one query instead of one query
            // per item.
            var companyIds = incoming
                .SelectMany(item => new[] { item.BrokerageCompany.Id, item.RequestedByCompany.Id })
                .Distinct()
                .ToArray();
            var userIds = incoming.Select(item => item.RequestedBy.Id).Distinct().ToArray();
            var customerIds = incoming.Select(item => item.Customer.Id).Distinct().ToArray();
            var unitIds = incoming.Select(item => item.PropertyUnitId).Distinct().ToArray();
            // Ids are not deduplicated here. Contains matches duplicates anyway, and the database
            // returns each row once.
            var reservationIds = incoming.Select(item => item.Id).ToArray();

            var companies = await _database.Companies
                .Where(item => companyIds.Contains(item.Id))
                .ToDictionaryAsync(item => item.Id, cancellationToken);
            var users = await _database.UserAccounts
                .Where(item => userIds.Contains(item.Id))
                .ToDictionaryAsync(item => item.Id, cancellationToken);
            var customers = await _database.CustomerProfiles
                .Where(item => customerIds.Contains(item.Id))
                .ToDictionaryAsync(item => item.Id, cancellationToken);
            var units = await _database.PropertyUnits
                .Where(item => unitIds.Contains(item.Id))
                .ToDictionaryAsync(item => item.Id, cancellationToken);
            var reservations = await _database.PropertyReservations
                .Include(item => item.Payments)
                .Include(item => item.History)
                .Where(item => reservationIds.Contains(item.Id))
                .ToDictionaryAsync(item => item.Id, cancellationToken);
            // Notification keys are loaded only for the signed-in user. They let
            // EnsureDecisionNotification skip decisions that were already recorded.
            var existingNotifications = await _database.ReservationDecisionNotifications
                .Where(item => item.RecipientUserAccountId == AppSession.UserId)
                .ToListAsync(cancellationToken);
            var knownNotificationKeys = new HashSet<string>(
                existingNotifications.Select(item => NotificationKey(item.RecipientUserAccountId, item.SourceHistoryEntryId)),
                StringComparer.Ordinal);
            var incomingHistoryIds = incoming.SelectMany(item => item.History).Select(item => item.Id).ToArray();
            // Users who changed history entries are checked against the local table. Together with
            // the requesting users, who are upserted below, they form the set an entry may point
            // to.
            var changedByIds = incoming.SelectMany(item => item.History).Select(item => item.ChangedByUserAccountId).OfType<Guid>().Distinct().ToArray();
            var knownUserIds = (await _database.UserAccounts.Where(item => changedByIds.Contains(item.Id)).Select(item => item.Id).ToListAsync(cancellationToken))
                .Concat(userIds).ToHashSet();
            // With no incoming history the database query is skipped and an empty set is used.
            var knownIncomingKeys = incomingHistoryIds.Length == 0
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>((await _database.ReservationDecisionNotifications
                    .Where(item => item.RecipientUserAccountId == AppSession.UserId
                        && incomingHistoryIds.Contains(item.SourceHistoryEntryId))
                    .ToListAsync(cancellationToken))
                    .Select(item => NotificationKey(item.RecipientUserAccountId, item.SourceHistoryEntryId)), StringComparer.Ordinal);
            knownNotificationKeys.UnionWith(knownIncomingKeys);

            foreach (var source in incoming)
            {
                UpsertCompany(source.BrokerageCompany, companies);
                UpsertCompany(source.RequestedByCompany, companies);
                UpsertUser(source.RequestedBy, users);
                UpsertCustomer(source.Customer, customers);

                // A missing unit aborts the whole import. The outer catch rolls back everything,
                // including items already merged in this run.
                if (!units.ContainsKey(source.PropertyUnitId))
                {
                    throw new InvalidOperationException("Die gemeinsam genutzte Wohneinheit ist lokal noch nicht vorhanden.");
                }

                // New reservations are added to the dictionary as well, so a repeated id in the
                // same download updates the same entity.
                if (!reservations.TryGetValue(source.Id, out var reservation))
                {
                    reservation = new PropertyReservation { Id = source.Id };
                    _database.PropertyReservations.Add(reservation);
                    reservations[source.Id] = reservation;
                }

                ApplyReservation(source, reservation);
                foreach (var paymentItem in source.Payments)
                {
                    // Payments are matched by SequenceNumber, not by Id. A new payment takes the
                    // server's Id.
                    var payment = reservation.Payments.SingleOrDefault(existing =>
                        existing.SequenceNumber == paymentItem.SequenceNumber);
                    if (payment is null)
                    {
                        payment = new ReservationPayment
                        {
                            Id = paymentItem.Id,
                            PropertyReservationId = reservation.Id
                        };
                        _database.ReservationPayments.Add(payment);
                        reservation.Payments.Add(payment);
                    }

                    ApplyPayment(paymentItem, payment);
                }

                foreach (var historyItem in source.History)
                {
                    // History is only added, never changed. Only entries new to this device can
                    // create a decision notification.
                    if (reservation.History.Any(existing => existing.Id == historyItem.Id))
                    {
                        continue;
                    }

                    var entry = new ReservationHistoryEntry
                    {
                        Id = historyItem.Id,
                        PropertyReservationId = reservation.Id,
                        // A user of another company is not stored on this device; the entry then
                        // names no local user.
                        ChangedByUserAccountId = historyItem.ChangedByUserAccountId is { } changedBy && knownUserIds.Contains(changedBy) ? changedBy : null,
                        EventCode = historyItem.EventCode,
                        OccurredAtUtc = historyItem.OccurredAtUtc,
                        Details = historyItem.Details,
                        CreatedAtUtc = historyItem.CreatedAtUtc,
                        UpdatedAtUtc = historyItem.UpdatedAtUtc
                    };
                    _database.ReservationHistoryEntries.Add(entry);
                    reservation.History.Add(entry);

                    EnsureDecisionNotification(source, historyItem, knownNotificationKeys);
                }
            }

            // The same single-retry pattern as the pending step. This time the transaction is
            // rolled back before the tracker is cleared and the import is rerun.
            if (_database.ChangeTracker.HasChanges())
            {
                try
                {
                    await _database.SaveChangesAsync(cancellationToken);
                }
                catch (DbUpdateConcurrencyException) when (retryAfterConcurrencyConflict)
                {
                    // CancellationToken.None lets the rollback finish even when the caller's token
                    // is already cancelled.
                    await transaction.RollbackAsync(CancellationToken.None);
                    rolledBack = true;
                    _database.ChangeTracker.Clear();
                    return await ApplyDownloadAsync(incoming, cancellationToken, false);
                }
            }

            // Commit happens only after a save, or when there was nothing to save, so readers
            // never see half an import.
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // After the retry the transaction is already rolled back; its error is the one to keep.
            if (!rolledBack) await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }

        // Every received item is counted, changed or not.
        return incoming.Count;
    }

    /// <summary>
    /// Adds a decision notification for the requesting user when a new history entry confirms or
    /// cancels a reservation of the current company. The key set stops duplicates.
    /// </summary>
    private void EnsureDecisionNotification(
        ReservationSyncItem source,
        ReservationHistorySyncItem history,
        ISet<string> existingKeys)
    {
        // Only the brokerage that owns the reservation creates notifications. Other companies just
        // store the history.
        var createsNotification = source.BrokerageCompany.Id == AppSession.CompanyId;
        // Matching is case-insensitive. "Confirmed" maps to Confirmed, "Rejected" and
        // "SupersededByConfirmation" map to Cancelled, and every other code creates no
        // notification.
        var decision = history.EventCode.ToUpperInvariant() switch
        {
            "CONFIRMED" => ReservationStatus.Confirmed,
            "REJECTED" or "SUPERSEDEDBYCONFIRMATION" => ReservationStatus.Cancelled,
            _ => (ReservationStatus?)null
        };
        if (!createsNotification || decision is null)
        {
            return;
        }

        // The key pairs the recipient with the history entry, so each entry notifies a user at
        // most once.
        var key = NotificationKey(source.RequestedBy.Id, history.Id);
        if (existingKeys.Contains(key))
        {
            return;
        }

        var now = DateTime.UtcNow;
        _database.ReservationDecisionNotifications.Add(new ReservationDecisionNotification
        {
            PropertyReservationId = source.Id,
            SourceHistoryEntryId = history.Id,
            CompanyId = source.BrokerageCompany.Id,
            RecipientUserAccountId = source.RequestedBy.Id,
            DecisionStatus = decision.Value,
            DecisionAtUtc = history.OccurredAtUtc,
            Reason = history.Details,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });
        // Adding the key right away prevents a second notification when the same history entry
        // appears twice in one download.
        existingKeys.Add(key);
    }

    /// <summary>
    /// The N format writes each Guid as 32 hex digits without hyphens, giving a 65-character key
    /// split by a colon.
    /// </summary>
    private static string NotificationKey(Guid recipientUserAccountId, Guid sourceHistoryEntryId) =>
        $"{recipientUserAccountId:N}:{sourceHistoryEntryId:N}";

    /// <summary>
    /// Inserts a company that is missing locally. Known and new companies alike then receive every
    /// listed field from the server.
    /// </summary>
    private void UpsertCompany(
        ReservationCompanySyncItem source,
        IDictionary<Guid, Company> companies)
    {
        if (!companies.TryGetValue(source.Id, out var company))
        {
            company = new Company { Id = source.Id };
            _database.Companies.Add(company);
            companies[source.Id] = company;
        }

        company.Name = source.Name;
        company.Type = source.Type;
        company.IsActive = source.IsActive;
        company.CreatedAtUtc = source.CreatedAtUtc;
        company.UpdatedAtUtc = source.UpdatedAtUtc;
    }

    /// <summary>
    /// Only inserts. A user already present locally is never updated from the server.
    /// </summary>
    private void UpsertUser(
        ReservationUserSyncItem source,
        IDictionary<Guid, UserAccount> users)
    {
        if (users.ContainsKey(source.Id))
        {
            return;
        }

        // A user copied from the server is stored inactive, with an unconfirmed email and a
        // password still to be set.
        var user = new UserAccount
        {
            Id = source.Id,
            CompanyId = source.CompanyId,
            DisplayName = source.DisplayName,
            Email = source.Email,
            Role = source.Role,
            IsActive = false,
            MustSetPassword = true,
            EmailConfirmed = false,
            CreatedAtUtc = source.CreatedAtUtc,
            UpdatedAtUtc = source.UpdatedAtUtc
        };
        _database.UserAccounts.Add(user);
        users[source.Id] = user;
    }

    /// <summary>
    /// Inserts an unknown customer and fills blank local fields from the server, unless the
    /// customer belongs to another company or has pending local changes.
    /// </summary>
    private void UpsertCustomer(
        ReservationCustomerSnapshot source,
        IDictionary<Guid, CustomerProfile> customers)
    {
        if (!customers.TryGetValue(source.Id, out var customer))
        {
            customer = new CustomerProfile
            {
                Id = source.Id,
                CompanyId = source.CompanyId,
                FullName = source.FullName,
                Email = source.Email,
                Phone = source.Phone,
                CurrentAddress = source.CurrentAddress,
                CurrencyCode = source.CurrencyCode,
                PreferredLanguageCode = source.PreferredLanguageCode,
                CreatedAtUtc = source.CreatedAtUtc
            };
            _database.CustomerProfiles.Add(customer);
            customers[source.Id] = customer;
        }

        // Lokale Änderungen an einem von diesem Gerät importierten Kunden dürfen
        // per Pull nicht durch ältere Serverstände überschrieben werden. Die
        // Kunden-Synchronisation überträgt den lokal bearbeiteten Stand gezielt.
        bool hasPendingLocalCustomerChanges = _database.CustomerSyncStates.AsNoTracking()
            .Any(item => item.CustomerProfileId == source.Id);
        // A customer of another company, or one with pending local changes, keeps its local
        // values. Only a newly inserted entity gets the server values.
        if (customer.CompanyId != source.CompanyId || hasPendingLocalCustomerChanges)
        {
            return;
        }

        // Non-blank local text wins, so the server fills only blanks: a local "" with server "A"
        // becomes "A", while a local "B" stays "B".
        customer.FullName = PreferLocal(customer.FullName, source.FullName);
        customer.Email = PreferLocal(customer.Email, source.Email);
        customer.Phone = PreferLocal(customer.Phone, source.Phone);
        customer.CurrentAddress = PreferLocal(customer.CurrentAddress, source.CurrentAddress);
        customer.CurrencyCode = PreferLocal(customer.CurrencyCode, source.CurrencyCode);
        customer.PreferredLanguageCode = PreferLocal(
            customer.PreferredLanguageCode,
            source.PreferredLanguageCode);
        // The timestamp only moves forward, so an older server copy cannot roll it back.
        if (customer.UpdatedAtUtc < source.UpdatedAtUtc)
        {
            customer.UpdatedAtUtc = source.UpdatedAtUtc;
        }
    }

    /// <summary>
    /// Copies the server state onto a reservation. Dates that the server sends as null keep their
    /// local values, ContractReference keeps a non-blank local value, and a null Notes becomes an
    /// empty string.
    /// </summary>
    private static void ApplyReservation(
        ReservationSyncItem source,
        PropertyReservation target)
    {
        target.ReferenceCode = source.ReferenceCode;
        target.BrokerageCompanyId = source.BrokerageCompany.Id;
        target.CustomerProfileId = source.Customer.Id;
        target.PropertyUnitId = source.PropertyUnitId;
        target.RequestedByUserAccountId = source.RequestedBy.Id;
        target.Status = source.Status;
        target.StartsAtUtc = source.StartsAtUtc;
        target.ExpiresAtUtc = source.ExpiresAtUtc;
        target.AgreedPriceEgp = source.AgreedPriceEgp;
        target.BrokerageCommissionEgp = source.BrokerageCommissionEgp;
        target.AgentCommissionEgp = source.AgentCommissionEgp;
        target.DownPaymentPercent = source.DownPaymentPercent;
        target.InstallmentPeriodMonths = source.InstallmentPeriodMonths;
        target.InstallmentIntervalMonths = source.InstallmentIntervalMonths;
        target.CashDiscountPercent = source.CashDiscountPercent;
        // Server values win when present, so a local contract or commission date is not erased by
        // a null from the server.
        target.ContractSignedAtUtc = source.ContractSignedAtUtc ?? target.ContractSignedAtUtc;
        target.BrokerageCommissionReceivedAtUtc = source.BrokerageCommissionReceivedAtUtc ?? target.BrokerageCommissionReceivedAtUtc;
        target.AgentCommissionPaidAtUtc = source.AgentCommissionPaidAtUtc ?? target.AgentCommissionPaidAtUtc;
        target.ContractReference = PreferLocal(target.ContractReference, source.ContractReference);
        target.Notes = source.Notes ?? string.Empty;
        target.CreatedAtUtc = source.CreatedAtUtc;
        target.UpdatedAtUtc = source.UpdatedAtUtc;
    }

    /// <summary>
    /// Copies a server payment onto a local one. Schedule fields are overwritten, while received
    /// data and the update time never go backwards.
    /// </summary>
    private static void ApplyPayment(
        ReservationPaymentSyncItem source,
        ReservationPayment target)
    {
        target.SequenceNumber = source.SequenceNumber;
        target.Type = source.Type;
        target.DueAtUtc = source.DueAtUtc;
        target.AmountDueEgp = source.AmountDueEgp;
        // Ein älterer Katalog-Hold liefert keine Zahlungswerte. Beim Upgrade
        // dürfen Zwischenzahlungen nicht auf 0,00 EGP zurückgesetzt werden.
        target.AmountReceivedEgp = Math.Max(target.AmountReceivedEgp, source.AmountReceivedEgp);
        // A null from the server keeps the local receipt date.
        target.ReceivedAtUtc = source.ReceivedAtUtc ?? target.ReceivedAtUtc;
        target.Notes = PreferLocal(target.Notes, source.Notes);
        target.CreatedAtUtc = source.CreatedAtUtc;
        // Keeps the later of the two timestamps.
        target.UpdatedAtUtc = target.UpdatedAtUtc > source.UpdatedAtUtc
            ? target.UpdatedAtUtc
            : source.UpdatedAtUtc;
    }

    /// <summary>
    /// A whitespace-only local value counts as blank, and a null server value becomes an empty
    /// string, so the result is never null.
    /// </summary>
    private static string PreferLocal(string? local, string? server) =>
        string.IsNullOrWhiteSpace(local) ? server ?? string.Empty : local;

    /// <summary>
    /// Builds the creation request, using the local customer profile as the customer snapshot.
    /// </summary>
    private static ReservationCreateRequest CreateRequest(
        PropertyReservation reservation,
        CustomerProfile customer,
        bool isHold)
    {
        return new ReservationCreateRequest(
            reservation.Id,
            reservation.ReferenceCode,
            reservation.BrokerageCompanyId,
            reservation.PropertyUnitId,
            new ReservationCustomerSyncItem(
                customer.Id,
                customer.FullName,
                customer.Email,
                customer.Phone,
                customer.CurrentAddress,
                customer.CurrencyCode,
                customer.PreferredLanguageCode),
            isHold,
            reservation.StartsAtUtc,
            reservation.ExpiresAtUtc,
            reservation.AgreedPriceEgp,
            reservation.BrokerageCommissionEgp,
            reservation.AgentCommissionEgp,
            reservation.DownPaymentPercent,
            reservation.InstallmentPeriodMonths,
            reservation.InstallmentIntervalMonths,
            reservation.CashDiscountPercent,
            reservation.Notes);
    }

    /// <summary>
    /// Cancels a reservation locally, records a ServerRejected history entry, and adds a Cancelled
    /// notification for the requesting user that points back to that entry.
    /// </summary>
    private void MarkRejected(PropertyReservation reservation, string details)
    {
        var now = DateTime.UtcNow;
        reservation.Status = ReservationStatus.Cancelled;
        reservation.UpdatedAtUtc = now;
        var history = AddHistory(reservation, "ServerRejected", details);
        _database.ReservationDecisionNotifications.Add(new ReservationDecisionNotification
        {
            PropertyReservationId = reservation.Id,
            SourceHistoryEntryId = history.Id,
            CompanyId = reservation.BrokerageCompanyId,
            RecipientUserAccountId = reservation.RequestedByUserAccountId,
            DecisionStatus = ReservationStatus.Cancelled,
            DecisionAtUtc = history.OccurredAtUtc,
            Reason = details,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });
    }

    /// <summary>
    /// Appends a history entry credited to the signed-in user and timestamped now. MarkRejected
    /// reads the returned entry's Id and time.
    /// </summary>
    private ReservationHistoryEntry AddHistory(
        PropertyReservation reservation,
        string eventCode,
        string details)
    {
        var now = DateTime.UtcNow;
        var entry = new ReservationHistoryEntry
        {
            ChangedByUserAccountId = AppSession.UserId,
            EventCode = eventCode,
            OccurredAtUtc = now,
            Details = details,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        reservation.History.Add(entry);
        // Setting the state directly means the entry is inserted on the next SaveChanges without
        // waiting for change detection on the collection.
        _database.Entry(entry).State = EntityState.Added;
        return entry;
    }
}
