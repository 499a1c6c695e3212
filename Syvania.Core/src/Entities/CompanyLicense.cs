/*
 * Holds one company's license: plan, status, start and optional end, user limit, feature flags and
 * highest branding mode allowed.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class CompanyLicense : EntityBase
{
    public Guid CompanyId { get; set; }
    public Company? Company { get; set; }

    /// <summary>
    /// A license built with nothing set starts as a "Trial" plan now with no end, up to 5 users,
    /// all four feature flags on and branding capped at CoBranding.
    /// </summary>
    [Required, MaxLength(100)]
    public string PlanName { get; set; } = "Trial";
    public LicenseStatus Status { get; set; } = LicenseStatus.Trial;
    public DateTime StartsAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? EndsAtUtc { get; set; }
    public int MaximumUsers { get; set; } = 5;
    public bool IncludesPdfImport { get; set; } = true;
    public bool IncludesCustomerManagement { get; set; } = true;
    public bool IncludesAdvancedSearch { get; set; } = true;
    public bool IncludesForeignCurrencyPrices { get; set; } = true;
    public CompanyBrandingMode MaximumBrandingMode { get; set; } = CompanyBrandingMode.CoBranding;
}
