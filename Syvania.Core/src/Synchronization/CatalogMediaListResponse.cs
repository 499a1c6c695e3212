/*
 * Immutable response pairing the server's UTC time and a delivery-configured flag with catalog
 * media items.
 */
namespace Syvania.Core.Synchronization;

public sealed record CatalogMediaListResponse(DateTimeOffset ServerTimeUtc, bool IsDeliveryConfigured, IReadOnlyList<CatalogMediaItem> Items);
