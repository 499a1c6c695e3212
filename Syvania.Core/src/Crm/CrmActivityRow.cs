/*
 * Immutable record of one CRM activity: occurrence and recording times, kind, text, actor identity
 * and roles, and optional change JSON.
 */
using System;
using Syvania.Core.Enums;

namespace Syvania.Core.Crm;

public sealed record CrmActivityRow(
    Guid Id,
    DateTime OccurredAtUtc,
    DateTime RecordedAtUtc,
    CrmActivityKind Kind,
    string Text,
    string ActorName,
    Guid ActorUserId,
    UserRole ActorRole,
    UserRole ActingRole,
    Guid? RoleSessionId,
    string? ChangeJson);
