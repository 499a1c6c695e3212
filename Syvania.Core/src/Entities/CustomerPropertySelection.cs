/*
 * Links a customer profile to a property unit, with the id and the navigation for each side plus
 * notes of up to 1000 characters.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class CustomerPropertySelection : EntityBase
{
    public Guid CustomerProfileId { get; set; }
    public CustomerProfile CustomerProfile { get; set; } = null!;

    public Guid PropertyUnitId { get; set; }
    public PropertyUnit PropertyUnit { get; set; } = null!;

    [MaxLength(1000)]
    public string Notes { get; set; } = string.Empty;
}
