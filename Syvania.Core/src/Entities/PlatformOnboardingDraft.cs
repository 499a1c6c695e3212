/*
 * Holds a draft record for onboarding a company, created by a user account, with the company name,
 * type, contact, email and notes. Status is a free string that starts as "Draft", and Revision
 * starts at 0.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class PlatformOnboardingDraft : EntityBase
{
    public Guid CreatedByUserAccountId { get; set; }
    [MaxLength(200)] public string CompanyName { get; set; } = "";
    public CompanyType CompanyType { get; set; }
    [MaxLength(200)] public string ContactName { get; set; } = "";
    [MaxLength(320)] public string Email { get; set; } = "";
    [MaxLength(4000)] public string Notes { get; set; } = "";
    [MaxLength(24)] public string Status { get; set; } = "Draft";
    public long Revision { get; set; }
}
