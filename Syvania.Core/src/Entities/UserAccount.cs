/*
 * A user belonging to a company, with display name, email, role, active and email-confirmed flags,
 * password hash, salt and iteration count, a must-set-password flag and an optional theme choice.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class UserAccount : EntityBase
{
    public Guid CompanyId { get; set; }
    public Company? Company { get; set; }
    [Required, MaxLength(200)] public string DisplayName { get; set; } = string.Empty;
    [Required, MaxLength(320)] public string Email { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public bool EmailConfirmed { get; set; }
    [MaxLength(256)] public string PasswordHash { get; set; } = string.Empty;
    [MaxLength(256)] public string PasswordSalt { get; set; } = string.Empty;
    /// <summary>
    /// The iteration count is stored per account beside the hash and salt, so each hash keeps the
    /// count it was made with. New accounts default to 210000.
    /// </summary>
    public int PasswordIterations { get; set; } = 210000;
    /// <summary>
    /// New accounts start flagged to set a password, and their hash and salt start empty.
    /// </summary>
    public bool MustSetPassword { get; set; } = true;
    /// <summary>
    /// The theme id is nullable, unlike the other strings here, which default to empty.
    /// </summary>
    [MaxLength(64)] public string? PreferredThemeId { get; set; }
}
