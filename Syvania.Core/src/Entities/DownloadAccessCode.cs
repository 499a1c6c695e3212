/*
 * Describes an access code issued to a named recipient. It holds a 64-character CodeHash string,
 * an expiry time, a download limit beside a running count, the last download time, a revocation
 * time and an active flag.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class DownloadAccessCode : EntityBase
{
    [Required] [MaxLength(200)] public string RecipientName { get; set; } = "";
    [MaxLength(320)] public string RecipientEmail { get; set; } = "";
    [Required] [MaxLength(64)] public string CodeHash { get; set; } = "";
    public DateTime ExpiresAtUtc { get; set; }
    public int MaximumDownloads { get; set; }
    /// <summary>
    /// Starts at 0, and MaximumDownloads also defaults to 0 unless it is set.
    /// </summary>
    public int DownloadCount { get; set; }
    public DateTime? LastDownloadedAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public bool IsActive { get; set; } = true;
    public Guid CreatedByUserAccountId { get; set; }
    public UserAccount CreatedByUserAccount { get; set; } = null!;
}
