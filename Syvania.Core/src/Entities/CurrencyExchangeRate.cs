using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

/// <summary>
/// Cached exchange rate storing how many units of the base currency are required for one unit of the quote currency.
/// </summary>
public sealed class CurrencyExchangeRate : EntityBase
{
    [Required]
    [MaxLength(3)]
    public string BaseCurrencyCode { get; set; } = "EGP";

    [Required]
    [MaxLength(3)]
    public string QuoteCurrencyCode { get; set; } = string.Empty;

    /// <summary>
    /// Example: base EGP, quote EUR, value 50 means 50 EGP buy 1 EUR; a zero here would make any
    /// division by this rate fail.
    /// </summary>
    public decimal BaseUnitsPerQuoteUnit { get; set; }

    [Required]
    [MaxLength(100)]
    public string Source { get; set; } = string.Empty;

    public DateTime RetrievedAtUtc { get; set; }
}
