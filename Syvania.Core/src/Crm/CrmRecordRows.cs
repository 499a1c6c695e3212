/*
 * Immutable row records carry CRM customer and task data. Constructor parameters hold the core
 * fields, and init-only properties with defaults hold the contact-rule fields, which callers may
 * omit.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Syvania.Core.Crm;

public sealed record CrmCustomerRow(
    Guid Id,
    string Name,
    bool IsActive,
    Guid? ResponsibleUserId,
    string ResponsibleName,
    long Revision,
    DateTime? LastContactUtc,
    DateTime? NextActionUtc)
{
    public bool ContactRulesSupported { get; init; }
    public bool DoNotContact { get; init; }
    /// <summary>
    /// Defaults to true, so a customer row built without this property keeps monthly follow-up
    /// enabled.
    /// </summary>
    public bool MonthlyFollowUpEnabled { get; init; } = true;
    public DateTime? NextContactAtUtc { get; init; }
    public DateTime? FollowUpDueAtUtc { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null when no reason is supplied.
    /// </summary>
    public string ContactPreferenceReason { get; init; } = "";
}

public sealed record CrmTaskRow(
    Guid Id,
    Guid CustomerId,
    string CustomerName,
    string Title,
    string Details,
    DateTime DueAtUtc,
    CrmTaskStatus Status,
    Guid? ResponsibleUserId,
    string ResponsibleName,
    Guid CreatedByUserId,
    long Revision)
{
    /// <summary>
    /// A task row counts as a contact task unless its initializer sets this to false.
    /// </summary>
    public bool IsContactTask { get; init; } = true;
}
