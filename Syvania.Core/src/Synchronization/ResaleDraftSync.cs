/*
 * Immutable records describe a resale listing draft, a revision-tagged change to it and a snapshot
 * of it, plus the input and output shapes used to score property matches. The change and the
 * snapshot carry the same fields; only the snapshot adds a review flag.
 */
namespace Syvania.Core.Synchronization;

public sealed record ResaleDraftData
{
    public string Title { get; init; } = "";

    public string Location { get; init; } = "";

    public string SellerName { get; init; } = "";

    public string SellerContact { get; init; } = "";

    /// <summary>
    /// The nullable numeric and flag fields below let a draft leave a value unknown instead of
    /// forcing it to zero or false.
    /// </summary>
    public decimal? ReportedAreaSquareMeters { get; init; }

    public ResaleAreaBasis AreaBasis { get; init; } = ResaleAreaBasis.Unspecified;

    public decimal? AskingPrice { get; init; }

    public string CurrencyCode { get; init; } = "EGP";

    public decimal? CommissionPercent { get; init; }

    public int? Bedrooms { get; init; }

    public int? Bathrooms { get; init; }

    public int? Floor { get; init; }

    public bool? HasElevator { get; init; }

    public string SourceText { get; init; } = "";

    public string SourceDescription { get; init; } = "";

    public string Notes { get; init; } = "";
}

public sealed record ResaleDraftChange(
    Guid Id,
    Guid CompanyId,
    string SourceKey,
    long Revision,
    ResaleDraftData Data);

public sealed record ResaleDraftSnapshot(
    Guid Id,
    Guid CompanyId,
    string SourceKey,
    long Revision,
    ResaleDraftData Data)
{
    /// <summary>
    /// Hard-coded to true, so every snapshot reports itself blocked for review, whatever its data
    /// or revision.
    /// </summary>
    public bool IsBlockedForReview => true;
}

public sealed record PropertyMatchEvidence(IReadOnlyList<string> Mismatches, decimal? BudgetOverPercent);

public sealed record PropertyMatchScore(int Score, bool Included);

public sealed record PropertyMatchRequest(IReadOnlyList<PropertyMatchEvidence> Items);
