/*
 * Immutable records carry send, read and support-status requests for a thread, plus an image
 * payload; send commands may add image bytes or a diagnostic report.
 */
using Syvania.Core.Diagnostics;

namespace Syvania.Core.Communication;

public sealed record CommunicationSendCommand(
    Guid CommandId,
    Guid ThreadId,
    string Text)
{
    public byte[]? ImageBytes { get; init; }

    public DiagnosticReport? DiagnosticReport { get; init; }
}

public sealed record CommunicationReadCommand(Guid ThreadId, long ThroughSequence);

public sealed record SupportStatusCommand(
    Guid CommandId,
    Guid ThreadId,
    SupportStatus Status,
    long ExpectedRevision);

public sealed record SupportImage(byte[] Bytes, string ContentType);

/// <summary>
/// The code string is passed on as the exception's message.
/// </summary>
public sealed class CommunicationException(string code) : Exception(code);
