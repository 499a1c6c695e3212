using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// Revision is a long here and in WorkspaceAssignment but a string in WorkspaceUnitEdit, so code
/// comparing revisions across these records cannot share one type. WorkspaceDraft's
/// WorkspaceCompanyId is set once the draft has become a company.
/// </summary>
public sealed record WorkspaceDraft(
    Guid Id,
    Guid CreatedByUserAccountId,
    string CompanyName,
    CompanyType CompanyType,
    string ContactName,
    string Email,
    string? Notes,
    string Status,
    long Revision,
    Guid? WorkspaceCompanyId = null);

public sealed record WorkspaceAssignment(
    Guid UserAccountId,
    Guid CompanyId,
    bool CanEdit,
    bool IsActive,
    long Revision);

/// <summary>
/// Price, areas and Reason are plain values; the record itself does not check sign, range or
/// emptiness.
/// </summary>
public sealed record WorkspaceUnitEdit(
    Guid Id,
    string Revision,
    decimal Price,
    string CurrencyCode,
    decimal LivingAreaSquareMeters,
    decimal? GrossAreaSquareMeters,
    string? ViewDescription,
    string? Notes,
    string Reason);
