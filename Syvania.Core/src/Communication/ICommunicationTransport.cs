/*
 * Declares the asynchronous calls a client makes for support tickets and company connection
 * messaging. Reads return an overview, pages, threads, messages or an image, while each write
 * takes one command object and returns a CommunicationAck. Every call accepts an optional
 * cancellation token, and paged lists are addressed by an int offset that defaults to 0.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Syvania.Core.Communication;

/// <summary>
/// Support ticket and company connection messaging boundary.
/// </summary>
public interface ICommunicationTransport
{
    Task<CommunicationOverview> GetCommunicationOverviewAsync(CancellationToken ct = default);
    Task<IReadOnlyList<RecentCommunicationMessage>> GetRecentCommunicationMessagesAsync(
        CancellationToken ct = default);
    Task<IReadOnlyList<CommunicationCompany>> SearchCommunicationCompaniesAsync(
        string? search, CancellationToken ct = default);
    Task<CommunicationPage<ConnectionRow>> GetCommunicationConnectionsAsync(
        int offset = 0, CancellationToken ct = default);
    Task<CommunicationAck> SaveCommunicationConnectionAsync(
        ConnectionCommand command, CancellationToken ct = default);
    /// <summary>
    /// The support flag chooses which set of threads is paged through, and offset defaults to 0
    /// like the connection list.
    /// </summary>
    Task<CommunicationPage<CommunicationThread>> GetCommunicationThreadsAsync(
        bool support, int offset = 0, CancellationToken ct = default);
    Task<CommunicationThread> GetCommunicationThreadAsync(
        Guid threadId, CancellationToken ct = default);
    Task<CommunicationAck> CreateSupportTicketAsync(
        SupportTicketCommand command, CancellationToken ct = default);
    /// <summary>
    /// Message history is addressed by beforeSequence, a long sequence number that defaults to 0,
    /// rather than by the int offset the list pages use.
    /// </summary>
    Task<CommunicationMessages> GetCommunicationMessagesAsync(
        Guid threadId, long beforeSequence = 0, CancellationToken ct = default);
    Task<CommunicationAck> SendCommunicationMessageAsync(
        CommunicationSendCommand command, CancellationToken ct = default);
    Task<CommunicationAck> MarkCommunicationReadAsync(
        CommunicationReadCommand command, CancellationToken ct = default);
    Task<CommunicationAck> SetSupportTicketStatusAsync(
        SupportStatusCommand command, CancellationToken ct = default);
    Task<SupportImage> GetSupportImageAsync(
        Guid messageId, CancellationToken ct = default);
}
