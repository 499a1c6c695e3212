using Syvania.Core.Communication;
using Syvania.Core.Diagnostics;
using Syvania.Core.Enums;
using Syvania.Core.Services;

namespace Syvania.ServerStub;

/// <summary>api/communication/... as CommunicationTransport calls it (GET, or POST with a JSON body).
/// Error codes carry the "communication_" prefix the transport strips.</summary>
public static partial class Program
{
    const int MaximumImageBytes = 5 * 1024 * 1024;

    static ApiException CErr(int status, string code, string detail = "") => Err(status, "communication_" + code, detail);

    static bool IsSupportOperator(Caller c) => c.IsPlatformMember;

    static bool CanManageConnections(Caller c) => !c.IsPlatformMember && (c.IsCompanyAdmin || c.User.Role == UserRole.DeveloperAdministrator);

    static bool SeesThread(Caller c, ChatThread t) => t.IsSupport
        ? IsSupportOperator(c) || t.CompanyId == c.Company.Id
        : t.CompanyId == c.Company.Id || t.OtherCompanyId == c.Company.Id;

    static ChatThread VisibleThread(Caller c, Guid id)
    {
        var thread = S.Threads.GetValueOrDefault(id);
        if (thread is null || !SeesThread(c, thread)) throw CErr(404, "missing", "No such conversation.");
        return thread;
    }

    static bool CanSend(Caller c, ChatThread t) => t.IsSupport
        ? t.Status != SupportStatus.Closed && c.User.Role != UserRole.ReadOnly
        : t.ConnectionId is { } id && S.Connections.TryGetValue(id, out var conn) && conn.Status == ConnectionStatus.Accepted && c.User.Role != UserRole.ReadOnly;

    static int Unread(Caller c, ChatThread t)
    {
        var read = S.ReadPositions.GetValueOrDefault((c.User.Id, t.Id));
        return t.Messages.Count(m => m.Sequence > read && m.SenderUserId != c.User.Id);
    }

    static CommunicationThread ThreadView(Caller c, ChatThread t) => new(
        t.Id, t.IsSupport,
        t.IsSupport ? t.Title : S.CompanyName(t.CompanyId == c.Company.Id ? t.OtherCompanyId : t.CompanyId),
        t.IsSupport ? S.CompanyName(t.CompanyId) : S.CompanyName(t.CompanyId == c.Company.Id ? t.OtherCompanyId : t.CompanyId),
        t.Status, t.UpdatedAtUtc, Unread(c, t), t.Messages.Count == 0 ? 0 : t.Messages[^1].Sequence, t.Revision,
        CanSend(c, t), t.IsSupport && IsSupportOperator(c));

    static CommunicationMessage MessageView(ChatMessage m) =>
        new(m.Id, m.Sequence, m.SenderName, m.SenderCompanyName, m.FromSupport, m.Text, m.SentAtUtc, m.ImageBytes is not null, m.ImageContentType)
        { HasDiagnostic = m.Diagnostic is not null };

    static ChatMessage Append(Caller c, ChatThread t, string text, byte[]? image, string? imageType, DiagnosticReport? report)
    {
        var message = new ChatMessage
        {
            Sequence = t.Messages.Count == 0 ? 1 : t.Messages[^1].Sequence + 1,
            SenderUserId = c.User.Id, SenderName = c.User.DisplayName, SenderCompanyName = c.Company.Name,
            FromSupport = t.IsSupport && IsSupportOperator(c), Text = text, SentAtUtc = Now,
            ImageBytes = image, ImageContentType = imageType, Diagnostic = report
        };
        t.Messages.Add(message);
        t.UpdatedAtUtc = message.SentAtUtc;
        t.Revision++;
        // The sender has read what they sent.
        S.ReadPositions[(c.User.Id, t.Id)] = message.Sequence;
        return message;
    }

    static string CheckText(string? text, bool allowEmpty)
    {
        var value = (text ?? "").Trim();
        if (!allowEmpty && value.Length == 0 || value.Length > 4000 || value.Any(ch => char.IsControl(ch) && ch is not '\n' and not '\r' and not '\t'))
            throw CErr(400, "invalid", "Text must have 1 to 4000 characters.");
        return value;
    }

    static string? ImageType(byte[] bytes) =>
        bytes.Length >= 8 && bytes.AsSpan().StartsWith<byte>([137, 80, 78, 71, 13, 10, 26, 10]) ? "image/png"
        : bytes.Length >= 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff ? "image/jpeg" : null;

    /// <summary>Replays an already processed command id instead of doing it twice.</summary>
    static bool Replay(Guid commandId, out CommunicationAck ack)
    {
        ack = S.Commands.TryGetValue(commandId, out var id) ? new CommunicationAck(id) : null!;
        return ack is not null;
    }

    static ChatThread CompanyThread(Connection connection)
    {
        var thread = S.Threads.Values.FirstOrDefault(t => t.ConnectionId == connection.Id);
        if (thread is not null) return thread;
        thread = new ChatThread { IsSupport = false, CompanyId = connection.FromCompanyId, OtherCompanyId = connection.ToCompanyId, ConnectionId = connection.Id };
        S.Threads[thread.Id] = thread;
        return thread;
    }

    static ChatThread NewSupportThread(Caller c, string subject)
    {
        var thread = new ChatThread { IsSupport = true, Title = subject, CompanyId = c.Company.Id, Status = SupportStatus.Open };
        S.Threads[thread.Id] = thread;
        return thread;
    }

    static void MapCommunication(WebApplication app)
    {
        const string P = "/api/communication/";

        app.MapGet(P + "overview", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var c = C(ctx);
                return Ok(new CommunicationOverview(c.Company.Id, c.Company.Name, CanManageConnections(c), !c.IsPlatformMember, IsSupportOperator(c),
                    S.Threads.Values.Count(t => SeesThread(c, t) && Unread(c, t) > 0),
                    S.Connections.Values.Count(x => x.ToCompanyId == c.Company.Id && x.Status == ConnectionStatus.Pending)));
            }
        });

        app.MapGet(P + "recent", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var c = C(ctx);
                return Ok(S.Threads.Values.Where(t => SeesThread(c, t) && t.Messages.Count > 0)
                    .Select(t => (t, m: t.Messages[^1])).OrderByDescending(x => x.m.SentAtUtc).Take(20)
                    .Select(x => new RecentCommunicationMessage(ThreadView(c, x.t), x.m.SenderName, x.m.Text.Length > 160 ? x.m.Text[..160] : x.m.Text,
                        x.m.SentAtUtc, x.m.ImageBytes is not null, x.m.Diagnostic is not null)).ToArray());
            }
        });

        app.MapGet(P + "companies", (HttpContext ctx, string? search) =>
        {
            lock (S.Gate)
            {
                var c = C(ctx);
                var term = search?.Trim() ?? "";
                return Ok(S.Companies.Values.Where(x => x.Id != c.Company.Id && x.IsActive && x.Type != CompanyType.PlatformOperator
                        && (term.Length == 0 || x.Name.Contains(term, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Take(50).Select(x => new CommunicationCompany(x.Id, x.Name)).ToArray());
            }
        });

        app.MapGet(P + "connections", (HttpContext ctx, int? offset) =>
        {
            lock (S.Gate)
            {
                var c = C(ctx);
                var manage = CanManageConnections(c);
                var rows = S.Connections.Values.Where(x => x.FromCompanyId == c.Company.Id || x.ToCompanyId == c.Company.Id)
                    .Select(x =>
                    {
                        var incoming = x.ToCompanyId == c.Company.Id;
                        return new ConnectionRow(x.Id, x.Other(c.Company.Id), S.CompanyName(x.Other(c.Company.Id)), x.Status, incoming, x.Revision,
                            manage && incoming && x.Status == ConnectionStatus.Pending,
                            manage && x.Status is ConnectionStatus.Declined or ConnectionStatus.Revoked,
                            manage && x.Status != ConnectionStatus.Blocked);
                    })
                    .OrderBy(r => r.OtherCompanyName, StringComparer.OrdinalIgnoreCase).ToArray();
                var start = Math.Max(0, offset ?? 0);
                return Ok(new CommunicationPage<ConnectionRow>(rows.Skip(start).Take(50).ToArray(), Next(start, 50, rows.Length)));
            }
        });

        app.MapPost(P + "connections", async (HttpContext ctx) =>
        {
            var cmd = await Body<ConnectionCommand>(ctx, "communication_invalid");
            lock (S.Gate)
            {
                var c = C(ctx);
                if (Replay(cmd.CommandId, out var ack)) return Ok(ack);
                if (!CanManageConnections(c)) throw CErr(403, "denied", "Only company administrators manage connections.");
                if (cmd.CommandId == Guid.Empty || !Enum.IsDefined(cmd.Action) || cmd.OtherCompanyId == c.Company.Id) throw CErr(400, "invalid");
                var other = S.Companies.GetValueOrDefault(cmd.OtherCompanyId);
                if (other is null || other.Type == CompanyType.PlatformOperator) throw CErr(404, "missing", "Unknown company.");
                var conn = S.Connections.Values.FirstOrDefault(x => x.FromCompanyId == c.Company.Id && x.ToCompanyId == other.Id || x.FromCompanyId == other.Id && x.ToCompanyId == c.Company.Id);
                if (conn is not null && cmd.ExpectedRevision != 0 && cmd.ExpectedRevision != conn.Revision) throw CErr(409, "conflict", "The connection changed meanwhile.");
                switch (cmd.Action)
                {
                    case ConnectionAction.Invite:
                        if (conn is null) { conn = new Connection { FromCompanyId = c.Company.Id, ToCompanyId = other.Id, Status = ConnectionStatus.Pending }; S.Connections[conn.Id] = conn; break; }
                        if (conn.Status is ConnectionStatus.Pending or ConnectionStatus.Accepted or ConnectionStatus.Blocked) throw CErr(409, "conflict", $"The connection is {conn.Status}.");
                        (conn.FromCompanyId, conn.ToCompanyId, conn.Status) = (c.Company.Id, other.Id, ConnectionStatus.Pending);
                        break;
                    case ConnectionAction.Accept or ConnectionAction.Decline:
                        if (conn is null || conn.Status != ConnectionStatus.Pending || conn.ToCompanyId != c.Company.Id) throw CErr(409, "conflict", "There is no invitation to answer.");
                        conn.Status = cmd.Action == ConnectionAction.Accept ? ConnectionStatus.Accepted : ConnectionStatus.Declined;
                        if (conn.Status == ConnectionStatus.Accepted) CompanyThread(conn);
                        break;
                    case ConnectionAction.Revoke:
                        if (conn is null || conn.Status is not (ConnectionStatus.Accepted or ConnectionStatus.Pending)) throw CErr(409, "conflict", "There is nothing to revoke.");
                        conn.Status = ConnectionStatus.Revoked;
                        break;
                    case ConnectionAction.Block:
                        if (conn is null) { conn = new Connection { FromCompanyId = c.Company.Id, ToCompanyId = other.Id }; S.Connections[conn.Id] = conn; }
                        else if (conn.Status == ConnectionStatus.Blocked) throw CErr(409, "conflict", "The connection is already blocked.");
                        conn.Status = ConnectionStatus.Blocked;
                        conn.BlockedByCompanyId = c.Company.Id;
                        break;
                }
                conn.Revision++;
                S.Commands[cmd.CommandId] = conn.Id;
                return Ok(new CommunicationAck(conn.Id));
            }
        });

        app.MapGet(P + "threads", (HttpContext ctx, bool? support, int? offset) =>
        {
            lock (S.Gate)
            {
                var c = C(ctx);
                var rows = S.Threads.Values.Where(t => t.IsSupport == (support ?? false) && SeesThread(c, t) && (t.IsSupport || t.Messages.Count > 0 || CanSend(c, t)))
                    .OrderByDescending(t => t.UpdatedAtUtc).Select(t => ThreadView(c, t)).ToArray();
                var start = Math.Max(0, offset ?? 0);
                return Ok(new CommunicationPage<CommunicationThread>(rows.Skip(start).Take(50).ToArray(), Next(start, 50, rows.Length)));
            }
        });

        app.MapGet(P + "threads/{id:guid}", (HttpContext ctx, Guid id) =>
        {
            lock (S.Gate)
            {
                var c = C(ctx);
                return Ok(ThreadView(c, VisibleThread(c, id)));
            }
        });

        app.MapGet(P + "threads/{id:guid}/messages", (HttpContext ctx, Guid id, long? beforeSequence) =>
        {
            lock (S.Gate)
            {
                var thread = VisibleThread(C(ctx), id);
                var before = beforeSequence is > 0 ? beforeSequence.Value : long.MaxValue;
                var older = thread.Messages.Where(m => m.Sequence < before).ToArray();
                var page = older.Skip(Math.Max(0, older.Length - 50)).ToArray();
                return Ok(new CommunicationMessages(page.Select(MessageView).ToArray(), older.Length > page.Length ? page[0].Sequence : null));
            }
        });

        app.MapPost(P + "support", async (HttpContext ctx) =>
        {
            var cmd = await Body<SupportTicketCommand>(ctx, "communication_invalid");
            lock (S.Gate)
            {
                var c = C(ctx);
                if (Replay(cmd.CommandId, out var ack)) return Ok(ack);
                if (cmd.CommandId == Guid.Empty) throw CErr(400, "invalid");
                var subject = (cmd.Subject ?? "").Trim();
                if (subject.Length is < 1 or > 200) throw CErr(400, "invalid", "The subject needs 1 to 200 characters.");
                var text = CheckText(cmd.Text, allowEmpty: false);
                var thread = NewSupportThread(c, subject);
                Append(c, thread, text, null, null, null);
                S.Commands[cmd.CommandId] = thread.Id;
                return Ok(new CommunicationAck(thread.Id));
            }
        });

        app.MapPost(P + "messages", async (HttpContext ctx) =>
        {
            var cmd = await Body<CommunicationSendCommand>(ctx, "communication_invalid");
            lock (S.Gate)
            {
                var c = C(ctx);
                if (Replay(cmd.CommandId, out var ack)) return Ok(ack);
                if (cmd.CommandId == Guid.Empty) throw CErr(400, "invalid");
                var thread = VisibleThread(c, cmd.ThreadId);
                if (!CanSend(c, thread)) throw thread.IsSupport ? CErr(409, "closed", "The ticket is closed.") : CErr(409, "not_connected", "The companies are not connected.");
                string? type = null;
                if (cmd.ImageBytes is { } image)
                {
                    if (!thread.IsSupport) throw CErr(400, "invalid", "Images are for support tickets.");
                    if (image.Length > MaximumImageBytes) throw CErr(413, "limit", "The image is larger than 5 MB.");
                    type = ImageType(image) ?? throw CErr(400, "invalid", "Only PNG or JPEG images.");
                }
                if (cmd.DiagnosticReport is { } report && (!thread.IsSupport || !DiagnosticCapture.IsValid(report))) throw CErr(400, "invalid", "The diagnostic report is not valid.");
                var text = CheckText(cmd.Text, allowEmpty: cmd.ImageBytes is not null || cmd.DiagnosticReport is not null);
                var message = Append(c, thread, text, cmd.ImageBytes, type, cmd.DiagnosticReport);
                if (thread.IsSupport && IsSupportOperator(c) && thread.Status == SupportStatus.Open) thread.Status = SupportStatus.InProgress;
                S.Commands[cmd.CommandId] = message.Id;
                return Ok(new CommunicationAck(message.Id));
            }
        });

        app.MapPost(P + "read", async (HttpContext ctx) =>
        {
            var cmd = await Body<CommunicationReadCommand>(ctx, "communication_invalid");
            lock (S.Gate)
            {
                var c = C(ctx);
                var thread = VisibleThread(c, cmd.ThreadId);
                var last = thread.Messages.Count == 0 ? 0 : thread.Messages[^1].Sequence;
                var key = (c.User.Id, thread.Id);
                S.ReadPositions[key] = Math.Max(S.ReadPositions.GetValueOrDefault(key), Math.Clamp(cmd.ThroughSequence, 0, last));
                return Ok(new CommunicationAck(thread.Id));
            }
        });

        app.MapPost(P + "support/status", async (HttpContext ctx) =>
        {
            var cmd = await Body<SupportStatusCommand>(ctx, "communication_invalid");
            lock (S.Gate)
            {
                var c = C(ctx);
                if (Replay(cmd.CommandId, out var ack)) return Ok(ack);
                if (!IsSupportOperator(c)) throw CErr(403, "denied", "Only support staff change a ticket's status.");
                var thread = VisibleThread(c, cmd.ThreadId);
                if (!thread.IsSupport || !Enum.IsDefined(cmd.Status)) throw CErr(400, "invalid");
                if (cmd.ExpectedRevision != thread.Revision) throw CErr(409, "conflict", "The ticket changed meanwhile.");
                thread.Status = cmd.Status;
                thread.Revision++;
                thread.UpdatedAtUtc = Now;
                S.Commands[cmd.CommandId] = thread.Id;
                return Ok(new CommunicationAck(thread.Id));
            }
        });

        app.MapGet(P + "support/images/{messageId:guid}", (HttpContext ctx, Guid messageId) =>
        {
            lock (S.Gate)
            {
                var c = C(ctx);
                var message = S.Threads.Values.Where(t => t.IsSupport && SeesThread(c, t)).SelectMany(t => t.Messages).FirstOrDefault(m => m.Id == messageId);
                if (message?.ImageBytes is null) throw CErr(404, "missing", "No image for this message.");
                return Ok(new SupportImage(message.ImageBytes, message.ImageContentType!));
            }
        });

        app.MapPost(P + "support/diagnostics", async (HttpContext ctx) =>
        {
            var cmd = await Body<DiagnosticSubmitCommand>(ctx, "communication_invalid");
            lock (S.Gate)
            {
                var c = C(ctx);
                if (cmd.Report is null || !DiagnosticCapture.IsValid(cmd.Report)) throw CErr(400, "invalid", "The diagnostic report is not valid.");
                var known = S.Threads.Values.SelectMany(t => t.Messages.Select(m => (t, m))).FirstOrDefault(x => x.m.Diagnostic?.ReportId == cmd.Report.ReportId);
                if (known.m is not null) return Ok(new DiagnosticSubmitAck(cmd.Report.ReportId, known.t.Id, known.m.Id));
                var thread = cmd.ThreadId is { } id ? VisibleThread(c, id) : NewSupportThread(c, $"Diagnostic report {cmd.Report.ExceptionType}");
                if (!thread.IsSupport) throw CErr(400, "invalid", "Diagnostics go to support tickets.");
                if (thread.Status == SupportStatus.Closed) throw CErr(409, "closed", "The ticket is closed.");
                var message = Append(c, thread, "", null, null, cmd.Report);
                return Ok(new DiagnosticSubmitAck(cmd.Report.ReportId, thread.Id, message.Id));
            }
        });

        app.MapGet(P + "support/diagnostics/{messageId:guid}", (HttpContext ctx, Guid messageId) =>
        {
            lock (S.Gate)
            {
                var c = C(ctx);
                var message = S.Threads.Values.Where(t => t.IsSupport && SeesThread(c, t)).SelectMany(t => t.Messages).FirstOrDefault(m => m.Id == messageId);
                if (message?.Diagnostic is null) throw CErr(404, "missing", "No diagnostic report for this message.");
                return Ok(message.Diagnostic);
            }
        });
    }
}
