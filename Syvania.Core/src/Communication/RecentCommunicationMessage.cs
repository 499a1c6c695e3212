/*
 * Pairs a full thread summary with the sender, preview text, send time and attachment flags.
 */
namespace Syvania.Core.Communication;

public sealed record RecentCommunicationMessage(
    CommunicationThread Thread,
    string SenderName,
    string Preview,
    DateTime SentAtUtc,
    bool HasImage,
    bool HasDiagnostic);
