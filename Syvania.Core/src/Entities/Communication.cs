/*
 * Holds the stored shapes of company messaging: links between two companies, conversations, their
 * messages, each user's read position, receipts of processed commands and support diagnostic
 * reports. None of these classes derives from EntityBase; each carries its own key values, and
 * Revision, sequence and timestamp fields are plain values with no logic here, so the code that
 * writes a row must set them.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Communication;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class CompanyConversationConnection
{
    public Guid Id { get; set; }
    public Guid CompanyAId { get; set; }
    public Guid CompanyBId { get; set; }
    public Guid RequestedByCompanyId { get; set; }
    public ConnectionStatus Status { get; set; }
    public long Revision { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

public sealed class CommunicationConversation
{
    public Guid Id { get; set; }
    public bool IsSupport { get; set; }
    public Guid CompanyId { get; set; }
    public Guid? OtherCompanyId { get; set; }
    public Guid CreatedByUserId { get; set; }
    [MaxLength(160)] public string Title { get; set; } = "";
    public SupportStatus Status { get; set; }
    public long LastSequence { get; set; }
    public long Revision { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

public sealed class ConversationMessage
{
    public Guid Id { get; set; }
    public Guid ConversationId { get; set; }
    /// <summary>
    /// Sequence is a long, as are the conversation's LastSequence and a read state's
    /// ThroughSequence, so they can be compared directly.
    /// </summary>
    public long Sequence { get; set; }
    public Guid SenderUserId { get; set; }
    public Guid SenderCompanyId { get; set; }
    [MaxLength(200)] public string SenderName { get; set; } = "";
    [MaxLength(200)] public string SenderCompanyName { get; set; } = "";
    /// <summary>
    /// Besides the sender's ids and display names, each message keeps the company and role actually
    /// held, the role acted under and an optional role session, so both identities are recorded.
    /// </summary>
    public Guid ActualCompanyId { get; set; }
    public UserRole ActualRole { get; set; }
    public UserRole ActingRole { get; set; }
    public Guid? RoleSessionId { get; set; }
    public bool FromSupport { get; set; }
    [MaxLength(4000)] public string Text { get; set; } = "";
    public DateTime SentAtUtc { get; set; }
    /// <summary>
    /// An image is optional: the bytes and the content type, which is capped at 32 characters, may
    /// both be null.
    /// </summary>
    public byte[]? ImageBytes { get; set; }
    [MaxLength(32)] public string? ImageContentType { get; set; }
}

public sealed class ConversationReadState
{
    public Guid ConversationId { get; set; }
    public Guid UserId { get; set; }
    public Guid CompanyId { get; set; }
    public long ThroughSequence { get; set; }
}

public sealed class CommunicationCommandReceipt
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid CompanyId { get; set; }
    [MaxLength(64)] public string Hash { get; set; } = "";
    public Guid EntityId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

public sealed class SupportDiagnosticRecord
{
    public Guid ReportId { get; set; }
    public Guid MessageId { get; set; }
    public Guid CompanyId { get; set; }
    public Guid UserId { get; set; }
    public bool IsAutomatic { get; set; }
    [MaxLength(8192)] public string ReportJson { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
}

public sealed class SupportDiagnosticBatch
{
    public Guid CompanyId { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// DayUtc is a full DateTime, so any time of day given is kept as is.
    /// </summary>
    public DateTime DayUtc { get; set; }
    public Guid ConversationId { get; set; }
}
