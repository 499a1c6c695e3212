/*
 * Keeps one current ownership row per property unit consistent with an append-only event log and
 * with ownership conflict cases, all through the caller's EF Core context. Each public operation
 * reads the current row through CurrentOwnershipAsync, which prefers entities already tracked in
 * the context. It then asks SourceWasAppliedAsync whether this source was already applied, so
 * replaying the same source id returns the stored state instead of writing twice. Mismatches are
 * not thrown but turned into an open or in-review conflict by ReportConflictAsync, which also
 * marks the unit Blocked. Every write stays pending in the change tracker until the caller saves,
 * and each outcome is returned as an Accepted, Rejected or Conflict OwnershipDecision.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Data.Ownership;

/// <summary>
/// Single owner of property ownership truth.
///
/// All reservation, sales, transfer and conflict paths must go through this service.
/// It intentionally does not call SaveChangesAsync: the caller owns the surrounding
/// database transaction so that the business event and ownership projection are
/// persisted atomically.
/// </summary>
public static class PropertyOwnershipService
{
    /// <summary>
    /// Applies a platform-administered ownership resolution.
    ///
    /// The current owner either confirms the existing owner or creates the proven
    /// initial ownership from the administrator-confirmed source. A divergent
    /// reported owner can be accepted, or a proven prior owner can be restored.
    /// The operation is idempotent per resolution operation.
    /// </summary>
    public static async Task<OwnershipDecision> ResolveConflictOwnerAsync(
        ImmobilienDbContext database,
        Guid propertyUnitId,
        OwnershipConflictResolutionAction action,
        Guid resolutionOperationId,
        string ownerName,
        string ownerEmail,
        string ownerPhone,
        string ownerAddress,
        DateTime acquiredAtUtc,
        OwnershipSourceType confirmedSourceType,
        Guid confirmedSourceEntityId,
        string? priorOwnerName,
        string priorOwnerEmail,
        string priorOwnerPhone,
        string priorOwnerAddress,
        DateTime? priorAcquiredAtUtc,
        Guid? changedByCompanyId,
        Guid? changedByUserAccountId,
        string resolutionNotes,
        CancellationToken cancellationToken = default)
    {
        // Only the name is trimmed up front because it is the field that is validated and
        // compared; the other owner fields are trimmed where they are assigned.
        var normalizedOwnerName = ownerName.Trim();
        // All four inputs are hard requirements. An empty resolutionOperationId would make the
        // idempotency key used further down meaningless, and blank notes would leave the audit
        // event without its justification. Nothing is read or written when this rejects.
        if (propertyUnitId == Guid.Empty
            || resolutionOperationId == Guid.Empty
            || string.IsNullOrWhiteSpace(normalizedOwnerName)
            || string.IsNullOrWhiteSpace(resolutionNotes))
        {
            return OwnershipDecision.Rejected(
                "Eigentümer, Entscheidung und Prüfvermerk sind erforderlich.");
        }

        var current = await CurrentOwnershipAsync(database, propertyUnitId, cancellationToken);
        // One timestamp is shared by every row written in this call, so the ownership row and its
        // event carry identical times.
        var now = DateTime.UtcNow;

        // Confirmation never overwrites owner data. It either re-verifies the existing record or,
        // when there is none, creates the first record from an administrator-confirmed source.
        if (action == OwnershipConflictResolutionAction.ConfirmRegisteredOwner)
        {
            // Guards against a stale decision. Names are compared after normalization, so
            // differences in case, accents or punctuation do not trigger this rejection, but a
            // different name does.
            if (current is not null && !OwnerNamesMatch(current.OwnerName, normalizedOwnerName))
            {
                return OwnershipDecision.Rejected(
                    "Die Eigentümerakte wurde inzwischen geändert. Bitte den Fall neu laden und erneut prüfen.");
            }

            if (current is null)
            {
                // A manual correction cannot serve as proof of original ownership, so the
                // confirmed source must be another source type with a non-empty id.
                if (confirmedSourceEntityId == Guid.Empty
                    || confirmedSourceType == OwnershipSourceType.ManualCorrection)
                {
                    return OwnershipDecision.Rejected(
                        "Die bestätigte ursprüngliche Eigentumsquelle fehlt.");
                }

                // The same source record may back ownership of only one unit, so both current rows
                // and historic events of other units are searched. Example: a sale id already
                // recorded for unit B makes a confirmation for unit A with that id fail.
                var sourceBelongsToAnotherUnit = await database.PropertyOwnerships.AnyAsync(item =>
                    (int)item.SourceType == (int)confirmedSourceType
                    && item.SourceEntityId == confirmedSourceEntityId
                    && item.PropertyUnitId != propertyUnitId, cancellationToken)
                    || await database.PropertyOwnershipEvents.AnyAsync(item =>
                        (int)item.SourceType == (int)confirmedSourceType
                        && item.SourceEntityId == confirmedSourceEntityId
                        && item.PropertyUnitId != propertyUnitId, cancellationToken);
                if (sourceBelongsToAnotherUnit)
                {
                    return OwnershipDecision.Rejected(
                        "Die bestätigte Eigentumsquelle ist bereits einer anderen Immobilie zugeordnet.");
                }

                // The new first record starts at revision 1 with the confirmed source as its
                // origin, and later resale or correction calls use it as the baseline.
                current = new PropertyOwnership
                {
                    PropertyUnitId = propertyUnitId,
                    OwnerName = normalizedOwnerName,
                    OwnerEmail = ownerEmail.Trim(),
                    OwnerPhone = ownerPhone.Trim(),
                    OwnerAddress = ownerAddress.Trim(),
                    AcquiredAtUtc = ToUtc(acquiredAtUtc),
                    LastVerifiedAtUtc = now,
                    SourceType = confirmedSourceType,
                    SourceEntityId = confirmedSourceEntityId,
                    Revision = 1,
                    CreatedAtUtc = now,
                    UpdatedAtUtc = now,
                };
                database.PropertyOwnerships.Add(current);

                // The event is added only if none exists yet for this source type and id, whether
                // tracked or saved. The ownership row is added either way.
                if (!await SourceWasAppliedAsync(
                    database,
                    confirmedSourceType,
                    confirmedSourceEntityId,
                    cancellationToken))
                {
                    database.PropertyOwnershipEvents.Add(new PropertyOwnershipEvent
                    {
                        PropertyOwnershipId = current.Id,
                        PropertyUnitId = propertyUnitId,
                        NewOwnerName = current.OwnerName,
                        SourceType = confirmedSourceType,
                        SourceEntityId = confirmedSourceEntityId,
                        ChangedByCompanyId = changedByCompanyId,
                        ChangedByUserAccountId = changedByUserAccountId,
                        OccurredAtUtc = current.AcquiredAtUtc,
                        Details = "Eigentümer durch dokumentierte Plattformprüfung bestätigt. " +
                            resolutionNotes.Trim(),
                        CreatedAtUtc = now,
                        UpdatedAtUtc = now,
                    });
                }
            }
            else
            {
                // When an existing owner is confirmed, only the verification timestamps move.
                // Revision, source and owner data stay unchanged, and no event is written.
                current.LastVerifiedAtUtc = now;
                current.UpdatedAtUtc = now;
            }

            return OwnershipDecision.Accepted(current);
        }

        // Apart from confirmation, only the two overwriting actions are allowed. Any other enum
        // value is rejected before anything is touched.
        if (action is not OwnershipConflictResolutionAction.AcceptClaimedOwner
            and not OwnershipConflictResolutionAction.CorrectOwner)
        {
            return OwnershipDecision.Rejected(
                "Die ausgewählte Eigentümerentscheidung ist ungültig.");
        }

        // This makes each resolution idempotent. The event written at the end of this method
        // carries ManualCorrection plus resolutionOperationId, so a repeated call finds it and
        // returns the current row without raising the revision again.
        if (await SourceWasAppliedAsync(
            database,
            OwnershipSourceType.ManualCorrection,
            resolutionOperationId,
            cancellationToken))
        {
            // An event without a current row is an inconsistent state. It is reported as a
            // rejection rather than repaired here.
            return current is null
                ? OwnershipDecision.Rejected("Der Entscheidungseintrag ist vorhanden, aber die aktuelle Eigentümerakte fehlt.")
                : OwnershipDecision.Accepted(current);
        }

        // When no record exists but a proven prior owner is supplied, that prior owner is first
        // restored at revision 1 with its own event. The manual change below then records a real
        // PreviousOwnerName, and the history shows both steps. All four conditions must hold;
        // otherwise the correction starts from an empty record.
        if (current is null
            && !string.IsNullOrWhiteSpace(priorOwnerName)
            && confirmedSourceEntityId != Guid.Empty
            && confirmedSourceType != OwnershipSourceType.ManualCorrection)
        {
            // This is the same cross-unit guard as in the confirmation path, here applied to the
            // prior owner's source.
            var sourceBelongsToAnotherUnit = await database.PropertyOwnerships.AnyAsync(item =>
                (int)item.SourceType == (int)confirmedSourceType
                && item.SourceEntityId == confirmedSourceEntityId
                && item.PropertyUnitId != propertyUnitId, cancellationToken)
                || await database.PropertyOwnershipEvents.AnyAsync(item =>
                    (int)item.SourceType == (int)confirmedSourceType
                    && item.SourceEntityId == confirmedSourceEntityId
                    && item.PropertyUnitId != propertyUnitId, cancellationToken);
            if (sourceBelongsToAnotherUnit)
            {
                return OwnershipDecision.Rejected(
                    "Die belegte Voreigentumsquelle ist bereits einer anderen Immobilie zugeordnet.");
            }

            // A missing prior acquisition date falls back to the new owner's date, so both events
            // then share the same OccurredAtUtc.
            var priorAcquired = ToUtc(priorAcquiredAtUtc ?? acquiredAtUtc);
            current = new PropertyOwnership
            {
                PropertyUnitId = propertyUnitId,
                OwnerName = priorOwnerName.Trim(),
                OwnerEmail = priorOwnerEmail.Trim(),
                OwnerPhone = priorOwnerPhone.Trim(),
                OwnerAddress = priorOwnerAddress.Trim(),
                AcquiredAtUtc = priorAcquired,
                LastVerifiedAtUtc = now,
                SourceType = confirmedSourceType,
                SourceEntityId = confirmedSourceEntityId,
                Revision = 1,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
            };
            database.PropertyOwnerships.Add(current);
            // This is the same duplicate-event guard as in the confirmation path. The restored row
            // is added regardless.
            if (!await SourceWasAppliedAsync(database, confirmedSourceType, confirmedSourceEntityId, cancellationToken))
            {
                database.PropertyOwnershipEvents.Add(new PropertyOwnershipEvent
                {
                    PropertyOwnershipId = current.Id,
                    PropertyUnitId = propertyUnitId,
                    NewOwnerName = current.OwnerName,
                    SourceType = confirmedSourceType,
                    SourceEntityId = confirmedSourceEntityId,
                    ChangedByCompanyId = changedByCompanyId,
                    ChangedByUserAccountId = changedByUserAccountId,
                    OccurredAtUtc = priorAcquired,
                    Details = "Belegter Eigentumsstand vor der administrativen Konfliktentscheidung übernommen.",
                    CreatedAtUtc = now,
                    UpdatedAtUtc = now,
                });
            }
        }

        // Captured before the overwrite. It stays empty when there was neither a stored nor a
        // restored owner.
        var previousOwnerName = current?.OwnerName ?? string.Empty;
        // A fresh row starts at revision 1, and an existing one goes up by one. Example: a prior
        // owner restored above at revision 1 ends this call at revision 2.
        if (current is null)
        {
            current = new PropertyOwnership
            {
                PropertyUnitId = propertyUnitId,
                CreatedAtUtc = now,
                Revision = 1,
            };
            database.PropertyOwnerships.Add(current);
        }
        else
        {
            current.Revision += 1;
        }

        var appliesReportedOwner = action == OwnershipConflictResolutionAction.AcceptClaimedOwner;
        // The manually entered owner is not linked to a customer profile, so any previous link is
        // cleared rather than left pointing at the former owner.
        current.OwnerCustomerProfileId = null;
        current.OwnerName = normalizedOwnerName;
        current.OwnerEmail = ownerEmail.Trim();
        current.OwnerPhone = ownerPhone.Trim();
        current.OwnerAddress = ownerAddress.Trim();
        current.AcquiredAtUtc = ToUtc(acquiredAtUtc);
        current.LastVerifiedAtUtc = now;
        // The source becomes ManualCorrection with the operation id, the same pair that the
        // idempotency check above and the event below use.
        current.SourceType = OwnershipSourceType.ManualCorrection;
        current.SourceEntityId = resolutionOperationId;
        current.UpdatedAtUtc = now;

        var decisionText = appliesReportedOwner
            ? "Abweichende Eigentümermeldung nach Plattformprüfung übernommen."
            : "Eigentümerdaten durch Plattformprüfung korrigiert.";
        // Unlike the earlier events, this one is added unconditionally, because the idempotency
        // check already ensured that no event with this pair exists.
        database.PropertyOwnershipEvents.Add(new PropertyOwnershipEvent
        {
            PropertyOwnershipId = current.Id,
            PropertyUnitId = propertyUnitId,
            PreviousOwnerName = previousOwnerName,
            NewOwnerName = current.OwnerName,
            SourceType = OwnershipSourceType.ManualCorrection,
            SourceEntityId = resolutionOperationId,
            ChangedByCompanyId = changedByCompanyId,
            ChangedByUserAccountId = changedByUserAccountId,
            OccurredAtUtc = current.AcquiredAtUtc,
            Details = decisionText + " " + resolutionNotes.Trim(),
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
        });

        return OwnershipDecision.Accepted(current);
    }

    /// <summary>
    /// Loads the current row so the conflict records who is registered now, then always reports a
    /// conflict. This method never accepts or rejects on its own.
    /// </summary>
    public static async Task<OwnershipDecision> ReportClaimedConflictAsync(
        ImmobilienDbContext database,
        Guid propertyUnitId,
        OwnershipSourceType sourceType,
        Guid sourceEntityId,
        string claimedOwnerName,
        string claimedOwnerEmail,
        Guid? reportedByCompanyId,
        Guid? reportedByUserAccountId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var current = await CurrentOwnershipAsync(database, propertyUnitId, cancellationToken);
        return await ReportConflictAsync(
            database,
            propertyUnitId,
            sourceType,
            sourceEntityId,
            current,
            claimedOwnerName,
            claimedOwnerEmail,
            reportedByCompanyId,
            reportedByUserAccountId,
            reason,
            cancellationToken);
    }

    /// <summary>
    /// Checks a resale offer before it proceeds: the seller must match the registered owner by
    /// normalized name. No current owner, or a different name, opens or updates a conflict and
    /// blocks the unit. A match returns Accepted without writing anything.
    /// </summary>
    public static async Task<OwnershipDecision> ValidateResaleSellerAsync(
        ImmobilienDbContext database,
        Guid propertyUnitId,
        Guid sourceEntityId,
        string sellerName,
        Guid? reportedByCompanyId,
        Guid? reportedByUserAccountId,
        string reportedContext = "",
        CancellationToken cancellationToken = default)
    {
        var current = await CurrentOwnershipAsync(database, propertyUnitId, cancellationToken);
        if (current is null)
        {
            // Only a seller name is available here, so the seller is recorded as the claimed owner
            // with an empty email.
            return await ReportConflictAsync(
                database,
                propertyUnitId,
                OwnershipSourceType.Resale,
                sourceEntityId,
                null,
                sellerName,
                string.Empty,
                reportedByCompanyId,
                reportedByUserAccountId,
                WithReportedContext("Für das Weiterverkaufsangebot ist kein bestätigter aktueller Eigentümer vorhanden.", reportedContext),
                cancellationToken);
        }

        if (!OwnerNamesMatch(current.OwnerName, sellerName))
        {
            return await ReportConflictAsync(
                database,
                propertyUnitId,
                OwnershipSourceType.Resale,
                sourceEntityId,
                current,
                sellerName,
                string.Empty,
                reportedByCompanyId,
                reportedByUserAccountId,
                WithReportedContext(
                    $"Der angebotene Verkäufer '{sellerName}' stimmt nicht "
                    + $"mit dem registrierten Eigentümer '{current.OwnerName}' überein.",
                    reportedContext),
                cancellationToken);
        }

        return OwnershipDecision.Accepted(current);
    }

    /// <summary>
    /// Establishes the first owner from a completed reservation. The checks run in a fixed order:
    /// replay of this reservation, other pending conflicts on the unit, the buyer record, then any
    /// existing owner. Only when all of them pass are a new row and its event added.
    /// </summary>
    public static async Task<OwnershipDecision> RegisterInitialSaleAsync(
        ImmobilienDbContext database,
        PropertyReservation reservation,
        Guid? changedByCompanyId,
        Guid? changedByUserAccountId,
        CancellationToken cancellationToken = default)
    {
        var current = await CurrentOwnershipAsync(
            database, reservation.PropertyUnitId, cancellationToken);

        // On a replay, an event for this reservation already exists, so only the verification
        // timestamps are refreshed. If the row itself is missing, that inconsistency becomes a
        // conflict instead of a second initial sale.
        if (await SourceWasAppliedAsync(database, OwnershipSourceType.InitialSale, reservation.Id, cancellationToken))
        {
            if (current is not null)
            {
                current.LastVerifiedAtUtc = DateTime.UtcNow;
                current.UpdatedAtUtc = DateTime.UtcNow;
                return OwnershipDecision.Accepted(current);
            }

            return await ReportConflictAsync(
                database,
                reservation.PropertyUnitId,
                OwnershipSourceType.InitialSale,
                reservation.Id,
                null,
                "Unbekannter Käufer",
                string.Empty,
                changedByCompanyId,
                changedByUserAccountId,
                "Die Verkaufshistorie ist vorhanden, aber die aktuelle Eigentümerakte fehlt.",
                cancellationToken);
        }

        // Any open or in-review conflict on the unit blocks the sale, except one raised earlier
        // for this same reservation, so the reservation's own earlier conflict does not stop its
        // retry. This returns Rejected, not Conflict, and writes nothing.
        var blockingConflict = await database.OwnershipConflicts.AnyAsync(conflict =>
            conflict.PropertyUnitId == reservation.PropertyUnitId
            && !(conflict.SourceType == OwnershipSourceType.InitialSale && conflict.SourceEntityId == reservation.Id)
            && (conflict.Status == OwnershipConflictStatus.Open || conflict.Status == OwnershipConflictStatus.InReview),
            cancellationToken);
        if (blockingConflict)
        {
            return OwnershipDecision.Rejected(
                "Der Verkauf kann erst abgeschlossen werden, nachdem die offene Eigentumsprüfung geklärt wurde. Alle übrigen Daten bleiben gespeichert.");
        }

        // The buyer comes from the loaded navigation property when present, otherwise from the
        // database by CustomerProfileId.
        var customer = reservation.CustomerProfile
            ?? await database.CustomerProfiles.FirstOrDefaultAsync(
                customer => customer.Id == reservation.CustomerProfileId,
                cancellationToken);
        if (customer is null)
        {
            return await ReportConflictAsync(
                database,
                reservation.PropertyUnitId,
                OwnershipSourceType.InitialSale,
                reservation.Id,
                null,
                "Unbekannter Käufer",
                string.Empty,
                changedByCompanyId,
                changedByUserAccountId,
                "Der Käuferdatensatz des abgeschlossenen Verkaufs fehlt.",
                cancellationToken);
        }

        // An existing owner row is acceptable only when this very reservation created it, meaning
        // the row is present but the event is not. Any other owner means a second initial sale for
        // the unit, and that becomes a conflict with the buyer as claimant.
        if (current is not null)
        {
            if (current.SourceType == OwnershipSourceType.InitialSale
                && current.SourceEntityId == reservation.Id)
            {
                current.LastVerifiedAtUtc = DateTime.UtcNow;
                current.UpdatedAtUtc = DateTime.UtcNow;
                return OwnershipDecision.Accepted(current);
            }

            return await ReportConflictAsync(
                database,
                reservation.PropertyUnitId,
                OwnershipSourceType.InitialSale,
                reservation.Id,
                current,
                customer.FullName,
                customer.Email,
                changedByCompanyId,
                changedByUserAccountId,
                "Für diese Immobilie ist bereits ein Eigentümer registriert. Ein zweiter Erstverkauf wurde blockiert.",
                cancellationToken);
        }

        // Ownership dates from contract signing. Without that timestamp, the current time is used.
        var acquiredAt = ToUtc(reservation.ContractSignedAtUtc ?? DateTime.UtcNow);
        // The new row starts at revision 1, linked to the buyer's profile, with contact data
        // copied from it and trimmed.
        var ownership = new PropertyOwnership
        {
            PropertyUnitId = reservation.PropertyUnitId,
            OwnerCustomerProfileId = customer.Id,
            OwnerName = customer.FullName.Trim(),
            OwnerEmail = customer.Email.Trim(),
            OwnerPhone = customer.Phone.Trim(),
            OwnerAddress = customer.CurrentAddress.Trim(),
            AcquiredAtUtc = acquiredAt,
            LastVerifiedAtUtc = DateTime.UtcNow,
            SourceType = OwnershipSourceType.InitialSale,
            SourceEntityId = reservation.Id,
            Revision = 1,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
        };
        database.PropertyOwnerships.Add(ownership);
        // The event has no PreviousOwnerName because this is the first owner.
        database.PropertyOwnershipEvents.Add(new PropertyOwnershipEvent
        {
            PropertyOwnershipId = ownership.Id,
            PropertyUnitId = reservation.PropertyUnitId,
            NewOwnerName = ownership.OwnerName,
            NewOwnerCustomerProfileId = customer.Id,
            SourceType = OwnershipSourceType.InitialSale,
            SourceEntityId = reservation.Id,
            ChangedByCompanyId = changedByCompanyId,
            ChangedByUserAccountId = changedByUserAccountId,
            OccurredAtUtc = acquiredAt,
            Details = "Eigentum durch abgeschlossenen Erstverkauf begründet.",
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
        });

        return OwnershipDecision.Accepted(ownership);
    }

    /// <summary>
    /// Transfers ownership to the buyer after a resale. The order is: replay check, existing row,
    /// row already from this resale, unresolved conflicts, seller name, buyer identity. Only after
    /// all of these is the row overwritten and its revision raised.
    /// </summary>
    public static async Task<OwnershipDecision> TransferResaleAsync(
        ImmobilienDbContext database,
        Guid propertyUnitId,
        Guid sourceEntityId,
        string claimedCurrentOwnerName,
        CustomerProfile buyer,
        DateTime acquiredAtUtc,
        Guid? changedByCompanyId,
        Guid? changedByUserAccountId,
        CancellationToken cancellationToken = default)
    {
        var current = await CurrentOwnershipAsync(database, propertyUnitId, cancellationToken);

        // A replay of this resale returns the current row with refreshed verification timestamps.
        // Because this check runs before the conflict check, that holds even if a conflict has
        // opened since.
        if (await SourceWasAppliedAsync(database, OwnershipSourceType.Resale, sourceEntityId, cancellationToken))
        {
            if (current is not null)
            {
                current.LastVerifiedAtUtc = DateTime.UtcNow;
                current.UpdatedAtUtc = DateTime.UtcNow;
                return OwnershipDecision.Accepted(current);
            }

            return await ReportConflictAsync(
                database,
                propertyUnitId,
                OwnershipSourceType.Resale,
                sourceEntityId,
                null,
                buyer.FullName,
                buyer.Email,
                changedByCompanyId,
                changedByUserAccountId,
                "Die Weiterverkaufshistorie ist vorhanden, aber die aktuelle Eigentümerakte fehlt.",
                cancellationToken);
        }

        // A resale requires an existing owner. Without one, the buyer is recorded as the claimant
        // in a conflict.
        if (current is null)
        {
            return await ReportConflictAsync(
                database,
                propertyUnitId,
                OwnershipSourceType.Resale,
                sourceEntityId,
                null,
                buyer.FullName,
                buyer.Email,
                changedByCompanyId,
                changedByUserAccountId,
                "Der Weiterverkauf wurde gemeldet, aber für die Immobilie existiert keine bestätigte Eigentümerakte.",
                cancellationToken);
        }

        // The row already reflects this resale even though no event was found, so it is accepted
        // unchanged.
        if (current.SourceType == OwnershipSourceType.Resale
            && current.SourceEntityId == sourceEntityId)
        {
            return OwnershipDecision.Accepted(current);
        }

        // Unlike the initial sale, every open or in-review conflict on the unit blocks here,
        // including one raised for this same resale. It is reported as Rejected and nothing is
        // written.
        var unresolvedConflict = await database.OwnershipConflicts.AnyAsync(conflict =>
            conflict.PropertyUnitId == propertyUnitId
            && (conflict.Status == OwnershipConflictStatus.Open
                || conflict.Status == OwnershipConflictStatus.InReview),
            cancellationToken);
        if (unresolvedConflict)
        {
            return OwnershipDecision.Rejected(
                "Für diese Immobilie besteht bereits ein ungeklärter Eigentumskonflikt.");
        }

        // The seller named in the offer must match the registered owner. In the resulting
        // conflict, the buyer rather than the seller is stored as the claimed owner.
        if (!OwnerNamesMatch(current.OwnerName, claimedCurrentOwnerName))
        {
            return await ReportConflictAsync(
                database,
                propertyUnitId,
                OwnershipSourceType.Resale,
                sourceEntityId,
                current,
                buyer.FullName,
                buyer.Email,
                changedByCompanyId,
                changedByUserAccountId,
                $"Der im Weiterverkaufsangebot genannte Verkäufer "
                + $"'{claimedCurrentOwnerName}' stimmt nicht mit dem "
                + $"registrierten Eigentümer '{current.OwnerName}' überein.",
                cancellationToken);
        }

        // Selling to the current owner is treated as a possible duplicate completion and becomes a
        // conflict.
        if (SameOwner(current, buyer))
        {
            return await ReportConflictAsync(
                database,
                propertyUnitId,
                OwnershipSourceType.Resale,
                sourceEntityId,
                current,
                buyer.FullName,
                buyer.Email,
                changedByCompanyId,
                changedByUserAccountId,
                "Käufer und aktueller Eigentümer sind identisch. Der Vorgang wurde als möglicher Doppelabschluss blockiert.",
                cancellationToken);
        }

        // Captured before the overwrite so the event can record who owned the unit before this
        // transfer.
        var previousOwnerName = current.OwnerName;
        current.OwnerCustomerProfileId = buyer.Id;
        current.OwnerName = buyer.FullName.Trim();
        current.OwnerEmail = buyer.Email.Trim();
        current.OwnerPhone = buyer.Phone.Trim();
        current.OwnerAddress = buyer.CurrentAddress.Trim();
        current.AcquiredAtUtc = ToUtc(acquiredAtUtc);
        current.LastVerifiedAtUtc = DateTime.UtcNow;
        current.SourceType = OwnershipSourceType.Resale;
        current.SourceEntityId = sourceEntityId;
        // The revision goes up by one per transfer, for example from 3 to 4. The row itself is
        // reused, so the unit keeps a single current record.
        current.Revision += 1;
        current.UpdatedAtUtc = DateTime.UtcNow;
        database.PropertyOwnershipEvents.Add(new PropertyOwnershipEvent
        {
            PropertyOwnershipId = current.Id,
            PropertyUnitId = propertyUnitId,
            PreviousOwnerName = previousOwnerName,
            NewOwnerName = current.OwnerName,
            NewOwnerCustomerProfileId = buyer.Id,
            SourceType = OwnershipSourceType.Resale,
            SourceEntityId = sourceEntityId,
            ChangedByCompanyId = changedByCompanyId,
            ChangedByUserAccountId = changedByUserAccountId,
            OccurredAtUtc = current.AcquiredAtUtc,
            Details = "Eigentum durch abgeschlossenen Weiterverkauf übertragen.",
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
        });

        return OwnershipDecision.Accepted(current);
    }

    /// <summary>
    /// Applies a resale the server has already confirmed, skipping the name, buyer and conflict
    /// checks that TransferResaleAsync makes. The local row is overwritten or created, matching
    /// conflicts for this resale are closed, and the unit becomes Sold when nothing else is
    /// pending.
    /// </summary>
    public static async Task<OwnershipDecision> ApplyServerConfirmedResaleAsync(
        ImmobilienDbContext database,
        Guid propertyUnitId,
        Guid sourceEntityId,
        Guid serverOwnershipId,
        CustomerProfile buyer,
        DateTime acquiredAtUtc,
        long serverRevision,
        Guid? changedByCompanyId,
        Guid? changedByUserAccountId,
        CancellationToken cancellationToken = default)
    {
        var current = await CurrentOwnershipAsync(database, propertyUnitId, cancellationToken);

        // Writes happen only once per resale id. On a replay the row is left as it is, and only
        // the conflict cleanup below runs again.
        if (!await SourceWasAppliedAsync(
            database, OwnershipSourceType.Resale, sourceEntityId, cancellationToken))
        {
            var previousOwnerName = current?.OwnerName ?? string.Empty;
            if (current is null)
            {
                // A missing local row is created with the server's ownership id when one is given,
                // so the local and server rows share an id. An empty id gets a fresh Guid instead.
                current = new PropertyOwnership
                {
                    Id = serverOwnershipId == Guid.Empty ? Guid.NewGuid() : serverOwnershipId,
                    PropertyUnitId = propertyUnitId,
                    CreatedAtUtc = DateTime.UtcNow,
                };
                database.PropertyOwnerships.Add(current);
            }

            current.OwnerCustomerProfileId = buyer.Id;
            current.OwnerName = buyer.FullName.Trim();
            current.OwnerEmail = buyer.Email.Trim();
            current.OwnerPhone = buyer.Phone.Trim();
            current.OwnerAddress = buyer.CurrentAddress.Trim();
            current.AcquiredAtUtc = ToUtc(acquiredAtUtc);
            current.LastVerifiedAtUtc = DateTime.UtcNow;
            current.SourceType = OwnershipSourceType.Resale;
            current.SourceEntityId = sourceEntityId;
            // The server's revision is adopted rather than the local one being incremented, and
            // values below 1 are raised to 1. Example: serverRevision 0 gives 1, and 7 gives 7
            // regardless of the local count.
            current.Revision = Math.Max(1, serverRevision);
            current.UpdatedAtUtc = DateTime.UtcNow;
            database.PropertyOwnershipEvents.Add(new PropertyOwnershipEvent
            {
                PropertyOwnershipId = current.Id,
                PropertyUnitId = propertyUnitId,
                PreviousOwnerName = previousOwnerName,
                NewOwnerName = current.OwnerName,
                NewOwnerCustomerProfileId = buyer.Id,
                SourceType = OwnershipSourceType.Resale,
                SourceEntityId = sourceEntityId,
                ChangedByCompanyId = changedByCompanyId,
                ChangedByUserAccountId = changedByUserAccountId,
                OccurredAtUtc = current.AcquiredAtUtc,
                Details = "Vom Server bestätigter Eigentümerwechsel.",
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow,
            });
        }

        // Reachable only on a replay where the event exists but no local row does.
        if (current is null)
        {
            return OwnershipDecision.Rejected(
                "Die Serverbestätigung konnte lokal nicht übernommen werden.");
        }

        var resolvedAt = DateTime.UtcNow;
        // Only conflicts raised for this same resale are closed. Conflicts from other sources stay
        // open and are considered in the check below.
        var outdated = await database.OwnershipConflicts
            .Where(item => item.PropertyUnitId == propertyUnitId
                && item.SourceType == OwnershipSourceType.Resale
                && item.SourceEntityId == sourceEntityId
                && (item.Status == OwnershipConflictStatus.Open
                    || item.Status == OwnershipConflictStatus.InReview))
            .ToListAsync(cancellationToken);
        foreach (var conflict in outdated)
        {
            conflict.Status = OwnershipConflictStatus.Resolved;
            conflict.ResolutionNotes = "Durch verbindliche Serverbestätigung ersetzt.";
            conflict.ResolvedAtUtc = resolvedAt;
            conflict.UpdatedAtUtc = resolvedAt;
        }

        // The owned unit is set back to Sold only when no other open or under-review conflict
        // remains on it. Conflicts closed in the loop above are not yet saved, so they are
        // excluded here by source and not by status.
        var otherConflict = await database.OwnershipConflicts.AnyAsync(item =>
            item.PropertyUnitId == propertyUnitId
            && !(item.SourceType == OwnershipSourceType.Resale
                 && item.SourceEntityId == sourceEntityId)
            && (item.Status == OwnershipConflictStatus.Open
                || item.Status == OwnershipConflictStatus.InReview),
            cancellationToken);
        if (!otherConflict)
        {
            // The status changes only if the unit is found; a missing unit does not turn the
            // decision into a rejection.
            var unit = await database.PropertyUnits.FirstOrDefaultAsync(
                item => item.Id == propertyUnitId,
                cancellationToken);
            if (unit is not null)
            {
                unit.Status = PropertyStatus.Sold;
                unit.UpdatedAtUtc = resolvedAt;
            }
        }

        return OwnershipDecision.Accepted(current);
    }

    /// <summary>
    /// Returns the aggregate row currently tracked by the unit of work before its
    /// first SaveChangesAsync call. This prevents two pending ownership changes for
    /// the same property unit creating two current rows.
    /// </summary>
    private static async Task<PropertyOwnership?> CurrentOwnershipAsync(
        ImmobilienDbContext database,
        Guid propertyUnitId,
        CancellationToken cancellationToken)
    {
        // Tracked entries in every state except Deleted are searched, including Unchanged and
        // Modified ones. An instance already changed in this context is therefore reused rather
        // than reloaded.
        var trackedAdded = database.ChangeTracker.Entries<PropertyOwnership>()
            .Where(entry => entry.State != EntityState.Deleted)
            .Select(entry => entry.Entity)
            .FirstOrDefault(item => item.PropertyUnitId == propertyUnitId);

        // Falls back to the database only when nothing matching is tracked.
        return trackedAdded ?? await database.PropertyOwnerships.FirstOrDefaultAsync(
            item => item.PropertyUnitId == propertyUnitId,
            cancellationToken);
    }

    /// <summary>
    /// Answers whether an event for this source type and entity id exists; this is the idempotency
    /// key for every sale, transfer and correction path. The tracker is searched first because
    /// events added earlier in the same unit of work are not returned by a database query until
    /// they are saved.
    /// </summary>
    private static async Task<bool> SourceWasAppliedAsync(
        ImmobilienDbContext database,
        OwnershipSourceType sourceType,
        Guid sourceEntityId,
        CancellationToken cancellationToken)
    {
        var trackedEvent = database.ChangeTracker.Entries<PropertyOwnershipEvent>()
            .Any(entry => entry.State != EntityState.Deleted
              && entry.Entity.SourceType == sourceType
              && entry.Entity.SourceEntityId == sourceEntityId);
        if (trackedEvent)
        {
            return true;
        }

        // The database check is not limited to one unit, so a source id logged for a different
        // unit also counts as applied.
        return await database.PropertyOwnershipEvents.AnyAsync(item =>
            item.SourceType == sourceType && item.SourceEntityId == sourceEntityId,
            cancellationToken);
    }

    /// <summary>
    /// Records a conflict keyed by unit, source type and source id. An open or in-review case with
    /// the same key is updated in place rather than duplicated, so repeated reports keep one case
    /// with the latest snapshot and reason. Resolved cases do not match, so a new case is opened.
    /// The unit is set to Blocked either way, and the caller receives a Conflict decision with the
    /// case id.
    /// </summary>
    private static async Task<OwnershipDecision> ReportConflictAsync(
        ImmobilienDbContext database,
        Guid propertyUnitId,
        OwnershipSourceType sourceType,
        Guid sourceEntityId,
        PropertyOwnership? current,
        string claimedOwnerName,
        string claimedOwnerEmail,
        Guid? reportedByCompanyId,
        Guid? reportedByUserAccountId,
        string reason,
        CancellationToken cancellationToken)
    {
        var existing = await database.OwnershipConflicts.FirstOrDefaultAsync(conflict =>
            conflict.PropertyUnitId == propertyUnitId
            && conflict.SourceType == sourceType
            && conflict.SourceEntityId == sourceEntityId
            && (conflict.Status == OwnershipConflictStatus.Open
                || conflict.Status == OwnershipConflictStatus.InReview),
            cancellationToken);

        if (existing is null)
        {
            // Snapshots the registered owner at detection time, using empty strings when no
            // ownership row exists.
            existing = new OwnershipConflict
            {
                PropertyUnitId = propertyUnitId,
                SourceType = sourceType,
                SourceEntityId = sourceEntityId,
                CurrentOwnerName = current?.OwnerName ?? string.Empty,
                CurrentOwnerEmail = current?.OwnerEmail ?? string.Empty,
                ClaimedOwnerName = claimedOwnerName.Trim(),
                ClaimedOwnerEmail = claimedOwnerEmail.Trim(),
                ReportedByCompanyId = reportedByCompanyId,
                ReportedByUserAccountId = reportedByUserAccountId,
                Status = OwnershipConflictStatus.Open,
                Reason = reason,
                DetectedAtUtc = DateTime.UtcNow,
                CreatedAtUtc = DateTime.UtcNow,
                UpdatedAtUtc = DateTime.UtcNow,
            };
            database.OwnershipConflicts.Add(existing);
        }
        else
        {
            existing.CurrentOwnerName = current?.OwnerName ?? string.Empty;
            existing.CurrentOwnerEmail = current?.OwnerEmail ?? string.Empty;
            existing.ClaimedOwnerName = claimedOwnerName.Trim();
            existing.ClaimedOwnerEmail = claimedOwnerEmail.Trim();
            existing.ReportedByCompanyId = reportedByCompanyId;
            existing.ReportedByUserAccountId = reportedByUserAccountId;
            existing.Reason = reason;
            existing.UpdatedAtUtc = DateTime.UtcNow;
        }

        // The unit is looked up among tracked entries first, so a unit already changed in this
        // context is updated rather than queried again. If it is not found anywhere, the status
        // step is skipped.
        var unit = database.ChangeTracker.Entries<PropertyUnit>()
            .Where(entry => entry.State != EntityState.Deleted)
            .Select(entry => entry.Entity)
            .FirstOrDefault(item => item.Id == propertyUnitId)
            ?? await database.PropertyUnits.FirstOrDefaultAsync(
                item => item.Id == propertyUnitId,
                cancellationToken);
        if (unit is not null)
        {
            unit.Status = PropertyStatus.Blocked;
            unit.UpdatedAtUtc = DateTime.UtcNow;
        }

        return OwnershipDecision.Conflict(existing.Id, reason);
    }

    /// <summary>
    /// Uses two tests of identity: the same linked customer profile, or matching normalized names
    /// plus a non-blank stored email equal to the buyer's trimmed email, ignoring case. A name
    /// match alone is not enough, and a blank stored email never satisfies the second test.
    /// </summary>
    private static bool SameOwner(PropertyOwnership ownership, CustomerProfile customer)
    {
        return ownership.OwnerCustomerProfileId == customer.Id
            || (OwnerNamesMatch(ownership.OwnerName, customer.FullName)
                && !string.IsNullOrWhiteSpace(ownership.OwnerEmail)
                && ownership.OwnerEmail.Equals(customer.Email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Names match only when their normalized forms are equal and non-empty, so two blank or
    /// punctuation-only names never count as the same owner.
    /// </summary>
    public static bool OwnerNamesMatch(string left, string right)
    {
        return NormalizeOwnerName(left) == NormalizeOwnerName(right)
            && NormalizeOwnerName(left).Length > 0;
    }

    /// <summary>
    /// Builds a comparison key: the name is trimmed, upper-cased with the invariant culture,
    /// decomposed to Unicode form D, then reduced to letters and digits with combining marks
    /// dropped. Example: " Lüdge-Bäckerei, Nord " becomes "LUDGEBACKEREINORD", as does "ludge
    /// backerei nord".
    /// </summary>
    private static string NormalizeOwnerName(string? value)
    {
        // Form D splits an accented letter into its base letter plus a non-spacing mark, which the
        // loop below then drops.
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character);
            if (category != System.Globalization.UnicodeCategory.NonSpacingMark
                && char.IsLetterOrDigit(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Appends the reporting company's note to a conflict reason and caps the result at 1000
    /// characters by cutting the end. A blank note returns the reason unchanged. Example: a
    /// 120-character reason and a 900-character note together exceed 1000 characters, so the tail
    /// of the note is cut.
    /// </summary>
    private static string WithReportedContext(string reason, string reportedContext)
    {
        var context = reportedContext.Trim();
        if (context.Length == 0)
        {
            return reason;
        }
        var combined = reason + " Hinweis des meldenden Unternehmens: " + context;
        return combined.Length <= 1000 ? combined : combined[..1000];
    }

    /// <summary>
    /// UTC values pass through, Local values are converted, and Unspecified values are relabeled as
    /// UTC without shifting the clock time. Example: an Unspecified 14:00 is stored as 14:00 UTC.
    /// </summary>
    private static DateTime ToUtc(DateTime value)
    {
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
    }
}
