/*
 * Stores one app installation's push token for a user account and company, with a platform that
 * defaults to "android", the app version, an active flag and a last-seen time set at construction.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class MobilePushRegistration : EntityBase
{
    public Guid UserAccountId { get; set; }
    public Guid CompanyId { get; set; }
    public Guid InstallationId { get; set; }
    [Required, MaxLength(20)] public string Platform { get; set; } = "android";
    [Required, MaxLength(4096)] public string PushToken { get; set; } = string.Empty;
    [MaxLength(40)] public string AppVersion { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime LastSeenAtUtc { get; set; } = DateTime.UtcNow;
}
