/*
 * Declares two immutable value-equality records: one holds an ownership proof document's details,
 * the other one ownership history entry, with sizes and timestamps kept as strings.
 */
using System;
using System.Windows;

namespace Syvania.Client;

public sealed record OwnershipProofDetails(
    Guid DocumentId,
    string FileName,
    string SizeText,
    string UploadedAt,
    bool IsServerDocument,
    string LocalPath);

public sealed record OwnershipHistoryDetails(
    string OccurredAt,
    string PreviousOwner,
    string NewOwner,
    string Source,
    string Company,
    string User,
    string Details);
