/*
 * Pairs a read-only list of items with an optional integer offset.
 */
namespace Syvania.Core.Communication;

public sealed record CommunicationPage<T>(
    IReadOnlyList<T> Items,
    int? NextOffset);
