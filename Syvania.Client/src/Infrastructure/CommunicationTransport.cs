/*
 * Sends the client's communication and diagnostic calls to the server as JSON over HTTP under the
 * "api/communication/" route. Each public method only builds a relative path and hands it to
 * Request. Request sends a GET when there is no body and a POST with a JSON body otherwise, and it
 * uses the bearer token captured when the object was created. It refuses to start or finish a call
 * unless that token still matches the live session token. Transport, status and parse failures all
 * come back as CommunicationException with a short code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Syvania.Core.Communication;
using Syvania.Core.Diagnostics;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// The token is fixed for this instance, while currentToken is read again on every check, so a
/// later sign-in or sign-out makes this instance reject all further calls.
/// </summary>
internal sealed class CommunicationTransport(HttpClient http, Func<string> currentToken, string token) : ICommunicationTransport, IDiagnosticTransport
{
    public Task<CommunicationOverview> GetCommunicationOverviewAsync(CancellationToken ct = default) => Request<CommunicationOverview>("overview", null, ct);
    public Task<IReadOnlyList<RecentCommunicationMessage>> GetRecentCommunicationMessagesAsync(CancellationToken ct = default) => Request<IReadOnlyList<RecentCommunicationMessage>>("recent", null, ct);
    /// <summary>
    /// The search text is escaped so that spaces or '&amp;' stay inside the query value; for
    /// example "a&amp;b" is sent as "a%26b".
    /// </summary>
    public Task<IReadOnlyList<CommunicationCompany>> SearchCommunicationCompaniesAsync(string search, CancellationToken ct = default) => Request<IReadOnlyList<CommunicationCompany>>("companies?search=" + Uri.EscapeDataString(search), null, ct);
    public Task<CommunicationPage<ConnectionRow>> GetCommunicationConnectionsAsync(int offset = 0, CancellationToken ct = default) => Request<CommunicationPage<ConnectionRow>>($"connections?offset={offset}", null, ct);
    public Task<CommunicationAck> SaveCommunicationConnectionAsync(ConnectionCommand command, CancellationToken ct = default) => Request<CommunicationAck>("connections", command, ct);
    /// <summary>
    /// bool.ToString gives "True" or "False", so it is lowercased to send "true" or "false".
    /// </summary>
    public Task<CommunicationPage<CommunicationThread>> GetCommunicationThreadsAsync(bool support, int offset = 0, CancellationToken ct = default) => Request<CommunicationPage<CommunicationThread>>($"threads?support={support.ToString().ToLowerInvariant()}&offset={offset}", null, ct);
    public Task<CommunicationThread> GetCommunicationThreadAsync(Guid threadId, CancellationToken ct = default) => Request<CommunicationThread>($"threads/{threadId:D}", null, ct);
    public Task<CommunicationAck> CreateSupportTicketAsync(SupportTicketCommand command, CancellationToken ct = default) => Request<CommunicationAck>("support", command, ct);
    public Task<CommunicationMessages> GetCommunicationMessagesAsync(Guid threadId, long beforeSequence = 0, CancellationToken ct = default) => Request<CommunicationMessages>($"threads/{threadId:D}/messages?beforeSequence={beforeSequence}", null, ct);
    public Task<CommunicationAck> SendCommunicationMessageAsync(CommunicationSendCommand command, CancellationToken ct = default) => Request<CommunicationAck>("messages", command, ct);
    public Task<CommunicationAck> MarkCommunicationReadAsync(CommunicationReadCommand command, CancellationToken ct = default) => Request<CommunicationAck>("read", command, ct);
    public Task<CommunicationAck> SetSupportTicketStatusAsync(SupportStatusCommand command, CancellationToken ct = default) => Request<CommunicationAck>("support/status", command, ct);
    public Task<SupportImage> GetSupportImageAsync(Guid messageId, CancellationToken ct = default) => Request<SupportImage>($"support/images/{messageId:D}", null, ct);
    public Task<DiagnosticSubmitAck> SubmitDiagnosticAsync(DiagnosticSubmitCommand command, CancellationToken ct = default) => Request<DiagnosticSubmitAck>("support/diagnostics", command, ct);
    public Task<DiagnosticReport> GetSupportDiagnosticAsync(Guid messageId, CancellationToken ct = default) => Request<DiagnosticReport>($"support/diagnostics/{messageId:D}", null, ct);

    private void CheckSession()
    {
        // A blank token, or one that differs by even one character from the live token, fails with
        // "denied".
        if (string.IsNullOrWhiteSpace(token) || !string.Equals(token, currentToken(), StringComparison.Ordinal)) throw new CommunicationException("denied");
    }

    private async Task<T> Request<T>(string path, object? body, CancellationToken ct)
    {
        CheckSession();
        // The linked source cancels when the caller cancels or when 45 seconds pass, whichever
        // comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        // The path is relative, so the HttpClient must have a BaseAddress set.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, "api/communication/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Serializing with the runtime type keeps the properties of the actual command type, not
        // just those of object.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType());
        // A network failure becomes "connection", and so does a cancellation when the caller's
        // token is not cancelled, which is the timeout case. A cancellation from the caller passes
        // through unchanged, and bad JSON becomes "invalid".
        try
        {
            using var response = await http.SendAsync(request, timeout.Token);
            // This check runs again after the response arrives, so a session that changed during
            // the call is reported as "denied" rather than returning data.
            CheckSession();
            if (!response.IsSuccessStatusCode)
            {
                // The code is taken from the status first: 401 or 403 gives "denied", 404 gives
                // "server_update", 409 gives "conflict", 429 or 413 gives "limit", and any other
                // status, such as 500, gives "connection".
                var code = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? "denied"
                    : response.StatusCode == HttpStatusCode.NotFound ? "server_update"
                    : response.StatusCode == HttpStatusCode.Conflict ? "conflict"
                    : response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.RequestEntityTooLarge ? "limit" : "connection";
                try
                {
                    // An empty or non-JSON error body throws JsonException, which is ignored here,
                    // so the code taken from the status stays.
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
                    // The 14-character prefix is removed, so a body of
                    // {"error":"communication_conflict"} gives the code "conflict".
                    if (doc.RootElement.TryGetProperty("error", out var serverCode) && serverCode.GetString() is { } raw && raw.StartsWith("communication_", StringComparison.Ordinal)) code = raw[14..];
                }
                catch (JsonException) { }
                throw new CommunicationException(code);
            }
            // A JSON body that is the literal null deserializes to null and is reported as
            // "invalid".
            var value = await response.Content.ReadFromJsonAsync<T>(timeout.Token) ?? throw new CommunicationException("invalid");
            CheckSession();
            return value;
        }
        catch (HttpRequestException) { throw new CommunicationException("connection"); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new CommunicationException("connection"); }
        catch (JsonException) { throw new CommunicationException("invalid"); }
    }
}
