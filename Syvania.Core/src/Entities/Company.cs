/*
 * Holds a company: its name, type and active flag (true by default), whether it is a demo with an
 * optional expiry, and branding settings: a forced theme id, a branding mode and an optional
 * custom logo stored as bytes with its content type.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class Company : EntityBase
{
    [Required, MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    public CompanyType Type { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDemoEnvironment { get; set; }
    public DateTime? DemoExpiresAtUtc { get; set; }

    [MaxLength(64)]
    public string? EnforcedThemeId { get; set; }
    public CompanyBrandingMode BrandingMode { get; set; }
    public byte[]? CustomLogoData { get; set; }
    [MaxLength(64)]
    public string? CustomLogoContentType { get; set; }
}
