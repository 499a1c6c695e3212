/*
 * Pricing version marker for a unit; it does not derive from EntityBase.
 */
namespace Syvania.Core.Entities;

public sealed class PropertyPricingState
{
    public Guid PropertyUnitId { get; set; }
    /// <summary>
    /// Each instance gets a random Guid rather than a counter, so two revisions can be compared for
    /// equality but not ordered.
    /// </summary>
    public Guid Revision { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
