/*
 * Declares the transports for paged download and upload of customers, private inventory and
 * private project media, plus the enums that label resale data and synchronization progress.
 * Download and read calls take an int offset into the server list, and every call takes a
 * cancellation token. Media uploads read from a local file path, while media downloads write into
 * a stream supplied by the caller.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Syvania.Core.Synchronization;

public interface ICustomerSyncTransport
{
    Task<CustomerSyncPage> DownloadCustomersAsync(int offset, CancellationToken ct);
    Task<CustomerPushResponse> UploadCustomersAsync(CustomerPushRequest request, CancellationToken ct);
}

public interface IPrivateInventoryTransport
{
    Task<PrivateInventoryPage> DownloadPrivateInventoryAsync(int offset, CancellationToken ct);
    Task<PrivateInventoryResult> UploadPrivateInventoryAsync(PrivateInventoryChange change, CancellationToken ct);
}

public interface IPrivateMediaTransport
{
    Task<PrivateMediaPage> ReadMediaAsync(Guid projectId, int offset, CancellationToken ct);
    Task<PrivateMediaItem> UploadMediaAsync(Guid projectId, PrivateMediaMetadata metadata,
        string localPath, CancellationToken ct);
    Task DownloadMediaAsync(Guid projectId, Guid mediaId, Stream destination, CancellationToken ct);
}

public enum ResaleAreaBasis
{
    Unspecified = 0,
    Living = 1,
    Gross = 2,
}

public enum ResaleAudience
{
    OwnCompany = 0,
    SelectedBrokerages = 1,
    AllBrokerages = 2,
}

public enum SynchronizationProgressUnit
{
    Projects = 0,
    Units = 1,
    Files = 2,
    Customers = 3,
}

/// <summary>
/// Stage numbers run from 0 to 19 and are set explicitly, so a new stage can be added without
/// shifting the existing values.
/// </summary>
public enum SynchronizationStage
{
    CatalogDownload = 0,
    Companies = 1,
    CatalogPrepareUpload = 2,
    CatalogUpload = 3,
    CatalogPrepare = 4,
    CatalogSave = 5,
    CatalogReady = 6,
    CatalogMediaCheck = 7,
    CatalogMediaUpload = 8,
    PrivateDownload = 9,
    PrivateUpload = 10,
    PrivateMediaList = 11,
    PrivateMediaCheck = 12,
    PrivateMediaDownload = 13,
    PrivateMediaUpload = 14,
    Customers = 15,
    Reservations = 16,
    Ownership = 17,
    Dashboard = 18,
    Notifications = 19,
}
