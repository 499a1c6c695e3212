/*
 * Carries a subject and text together with a caller-supplied Guid that identifies the command.
 */
namespace Syvania.Core.Communication;

public sealed record SupportTicketCommand(
    Guid CommandId,
    string Subject,
    string Text);
