/*
 * Describes an uploaded contract template owned by a company: name, country and legal language,
 * version label, status and active flag, the stored file with its original name, content type and
 * size, notes, and who approved it and when.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class ContractTemplate : EntityBase
{
    public Guid CompanyId { get; set; }
    public Company? Company { get; set; }

    [Required, MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Country code, country name and language default to "EG", "Egypt" and "ar-EG", so a template
    /// built without them is set for that country.
    /// </summary>
    [Required, MaxLength(3)]
    public string CountryCode { get; set; } = "EG";

    [Required, MaxLength(100)]
    public string CountryName { get; set; } = "Egypt";

    [Required, MaxLength(10)]
    public string LegalLanguageCode { get; set; } = "ar-EG";

    [Required, MaxLength(30)]
    public string VersionLabel { get; set; } = "1.0";
    /// <summary>
    /// Status defaults to Draft and IsActive to false; the two are separate values with no link in
    /// this class.
    /// </summary>
    public ContractTemplateStatus Status { get; set; } = ContractTemplateStatus.Draft;
    public bool IsActive { get; set; }

    [Required, MaxLength(260)]
    public string OriginalFileName { get; set; } = string.Empty;

    [Required, MaxLength(1000)]
    public string StoredFilePath { get; set; } = string.Empty;

    [Required, MaxLength(150)]
    public string ContentType { get; set; } = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
    public long FileSizeBytes { get; set; }

    [MaxLength(2000)]
    public string Notes { get; set; } = string.Empty;
    public DateTime? ApprovedAtUtc { get; set; }
    public Guid? ApprovedByUserAccountId { get; set; }
    public UserAccount? ApprovedByUserAccount { get; set; }
}
