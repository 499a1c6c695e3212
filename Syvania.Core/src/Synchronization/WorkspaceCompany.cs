/*
 * Pairs a company's id and name with a CanEdit flag; equality compares all three values.
 */
namespace Syvania.Core.Synchronization;

public sealed record WorkspaceCompany(
    Guid Id,
    string Name,
    bool CanEdit);
