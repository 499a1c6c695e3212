/*
 * Pairs a read-only list of messages with a sequence number that may be null.
 */
namespace Syvania.Core.Communication;

public sealed record CommunicationMessages(
    IReadOnlyList<CommunicationMessage> Items,
    long? OlderThanSequence);
