/*
 * Holds one integrity finding: a code and description for a property unit, with its project name
 * and unit number.
 */
namespace Syvania.Core.Synchronization;

public sealed record OwnershipIntegrityFindingItem(
    string Code,
    Guid PropertyUnitId,
    string ProjectName,
    string UnitNumber,
    string Description);
