/*
 * Converts property-file categories into catalog media categories, and defines the records for a
 * company inventory preview page. A page holds the company's identity, the time it was retrieved,
 * its projects and an optional next offset. Each project holds flags, private data and revision
 * strings keyed by Guid.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// Maps property file classifications to the catalog media vocabulary used
/// when media is synchronized to the company inventory preview.
/// </summary>
public static class CatalogMediaCategoryMapper
{
    /// <summary>
    /// Most categories map to the same name, but Photo becomes UnitPhoto and OwnershipProof becomes
    /// LegalDocument. Any value not listed throws ArgumentOutOfRangeException instead of falling
    /// back to a default.
    /// </summary>
    public static ProjectMediaCategory FromPropertyFileCategory(PropertyFileCategory category) => category switch
    {
        PropertyFileCategory.Photo => ProjectMediaCategory.UnitPhoto,
        PropertyFileCategory.FloorPlan => ProjectMediaCategory.FloorPlan,
        PropertyFileCategory.Expose => ProjectMediaCategory.Expose,
        PropertyFileCategory.PriceList => ProjectMediaCategory.PriceList,
        PropertyFileCategory.Document => ProjectMediaCategory.Document,
        PropertyFileCategory.OwnershipProof => ProjectMediaCategory.LegalDocument,
        _ => throw new ArgumentOutOfRangeException(nameof(category), category, "Unknown property-file category.")
    };
}

public sealed record CompanyInventoryPreviewPage(
    Guid CompanyId,
    string CompanyName,
    DateTimeOffset RetrievedAtUtc,
    IReadOnlyList<CompanyInventoryPreviewProject> Projects,
    int? NextOffset);

public sealed record CompanyInventoryPreviewProject(
    Guid Id,
    bool IsCompanyPrivate,
    bool IsBlocked,
    PrivateProjectData Data,
    bool CanEdit,
    IReadOnlyDictionary<Guid, string> UnitRevisions);
