/*
 * Two immutable records carry download access code data: the first holds usage counts, revocation
 * times and an IsUsable flag, and the second drops those fields but adds the AccessCode text.
 */
namespace Syvania.Client.Infrastructure;

public sealed record ServerDownloadAccessCode(
    Guid Id,
    string RecipientName,
    string RecipientEmail,
    DateTime ExpiresAtUtc,
    int MaximumDownloads,
    int DownloadCount,
    DateTime? LastDownloadedAtUtc,
    bool IsActive,
    DateTime? RevokedAtUtc,
    DateTime CreatedAtUtc,
    bool IsUsable);

public sealed record CreatedServerDownloadAccessCode(
    Guid Id,
    string RecipientName,
    string RecipientEmail,
    DateTime ExpiresAtUtc,
    int MaximumDownloads,
    string AccessCode);
