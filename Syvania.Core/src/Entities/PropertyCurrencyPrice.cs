/*
 * Stores a price for a property unit as an amount in one currency for a company. The currency code
 * defaults to "EUR".
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class PropertyCurrencyPrice : EntityBase
{
    public Guid PropertyUnitId { get; set; }
    public PropertyUnit PropertyUnit { get; set; } = null!;

    public Guid CompanyId { get; set; }

    [Required]
    [MaxLength(3)]
    public string CurrencyCode { get; set; } = "EUR";

    public decimal Amount { get; set; }
}
