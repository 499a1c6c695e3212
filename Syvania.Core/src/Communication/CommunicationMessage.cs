/*
 * Holds one message as an immutable record; HasDiagnostic is outside the constructor, so it stays
 * false unless set in an initializer.
 */
namespace Syvania.Core.Communication;

public sealed record CommunicationMessage(
    Guid Id,
    long Sequence,
    string SenderName,
    string? SenderCompanyName,
    bool FromSupport,
    string Text,
    DateTime SentAtUtc,
    bool HasImage,
    string? ImageContentType)
{
    public bool HasDiagnostic { get; init; }
}
