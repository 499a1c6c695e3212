/*
 * Summarizes one conversation in an immutable record; the status may be null and sits alongside
 * counts, sequence, revision and permission flags.
 */
namespace Syvania.Core.Communication;

public sealed record CommunicationThread(
    Guid Id,
    bool IsSupport,
    string Title,
    string? CompanyName,
    SupportStatus? Status,
    DateTime UpdatedAtUtc,
    int UnreadCount,
    long LastSequence,
    long Revision,
    bool CanSend,
    bool CanChangeStatus);
