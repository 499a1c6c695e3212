/*
 * Decides whether a media file's assignment is complete and gives the German hint shown when it is
 * not, with the category deciding which fields are required.
 */
using Syvania.Core.Enums;

namespace Syvania.Client.Infrastructure;

internal static class ProjectMediaQuality
{
    public static bool IsUnresolved(ProjectMediaCategory category, Guid? propertyUnitId, PropertyType? propertyType, bool isAssignmentConfirmed, string? phase)
        => !isAssignmentConfirmed || !CanConfirmAssignment(category, propertyUnitId, propertyType, phase);

    /// <summary>
    /// Project floor plans need a property type and a non-blank phase, floor plans and unit photos
    /// need a unit, and every other category passes.
    /// </summary>
    public static bool CanConfirmAssignment(ProjectMediaCategory category, Guid? propertyUnitId, PropertyType? propertyType, string? phase) => category switch
    {
        ProjectMediaCategory.ProjectFloorPlans => propertyType.HasValue && !string.IsNullOrWhiteSpace(phase),
        ProjectMediaCategory.FloorPlan or ProjectMediaCategory.UnitPhoto => propertyUnitId.HasValue,
        _ => true
    };

    /// <summary>
    /// Returns only the first missing item, so a ProjectFloorPlans file lacking both type and phase
    /// reports the type; empty when nothing is missing.
    /// </summary>
    public static string IssueText(ProjectMediaCategory category, Guid? propertyUnitId, PropertyType? propertyType, bool isAssignmentConfirmed, string? phase)
        => !isAssignmentConfirmed ? "Zuordnung prüfen"
           : (category is ProjectMediaCategory.FloorPlan or ProjectMediaCategory.UnitPhoto) && !propertyUnitId.HasValue ? "Unit fehlt"
           : category == ProjectMediaCategory.ProjectFloorPlans && !propertyType.HasValue ? "Typ fehlt"
           : category == ProjectMediaCategory.ProjectFloorPlans && string.IsNullOrWhiteSpace(phase) ? "Phase fehlt"
           : string.Empty;
}
