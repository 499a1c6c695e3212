using System.Text.Json;
using Syvania.Core.Crm;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;

namespace Syvania.ServerStub;

public sealed class CrmCustomerState
{
    public Guid? ResponsibleUserId { get; set; }
    public long Revision { get; set; } = 1;
    public bool DoNotContact { get; set; }
    public bool MonthlyFollowUpEnabled { get; set; } = true;
    public DateTime? NextContactAtUtc { get; set; }
    public DateTime? ResumedAtUtc { get; set; }
    public string Reason { get; set; } = "";
}

public sealed class CrmTask
{
    public Guid Id { get; init; }
    public Guid CustomerId { get; init; }
    public string Title { get; set; } = "";
    public string Details { get; set; } = "";
    public DateTime DueAtUtc { get; set; }
    public CrmTaskStatus Status { get; set; }
    public Guid? ResponsibleUserId { get; set; }
    public Guid CreatedByUserId { get; init; }
    public long Revision { get; set; } = 1;
    public bool IsContactTask { get; set; } = true;
}

public sealed partial class Store
{
    // CRM work on the customers the company has synchronized (api/customers).
    public readonly Dictionary<Guid, CrmCustomerState> CrmCustomers = new();
    public readonly Dictionary<Guid, CrmTask> CrmTasks = new();
    public readonly List<(Guid CustomerId, CrmActivityRow Row)> CrmActivities = new();
    public readonly HashSet<Guid> CrmCommands = new();
}

/// <summary>api/crm/... for the client's ICrmWorkTransport. Error codes carry the "crm_" prefix.</summary>
public static partial class Program
{
    static readonly CrmActivityKind[] ContactKinds = [CrmActivityKind.Call, CrmActivityKind.Email, CrmActivityKind.Message, CrmActivityKind.Visit, CrmActivityKind.Offer];

    static ApiException CrmErr(int status, string code, string detail = "") => Err(status, "crm_" + code, detail);

    static Caller CrmCaller(HttpContext ctx)
    {
        var c = C(ctx);
        if (c.Company.Type == CompanyType.PlatformOperator || c.License is not { IncludesCustomerManagement: true })
            throw CrmErr(403, "denied", "Customer management needs a company licence that includes it.");
        return c;
    }

    static bool IsCrmAdmin(Caller c) => c.IsCompanyAdmin;

    static CustomerSnapshot CrmCustomer(Caller c, Guid id)
    {
        var customer = S.Customers.GetValueOrDefault(id);
        if (customer is null || customer.CompanyId != c.Company.Id) throw CrmErr(404, "missing", "The customer is not on the server; synchronize customers first.");
        return customer;
    }

    static CrmCustomerState CrmState(Guid id) => S.CrmCustomers.TryGetValue(id, out var s) ? s : S.CrmCustomers[id] = new CrmCustomerState();

    static string UserName(Guid? id) => id is { } x && S.Users.TryGetValue(x, out var u) ? u.DisplayName : "";

    static CrmCustomerRow CrmRow(CustomerSnapshot customer)
    {
        var state = CrmState(customer.Id);
        var lastContact = S.CrmActivities.Where(a => a.CustomerId == customer.Id && ContactKinds.Contains(a.Row.Kind)).Select(a => (DateTime?)a.Row.OccurredAtUtc).Max();
        var open = S.CrmTasks.Values.Where(t => t.CustomerId == customer.Id && t.Status == CrmTaskStatus.Open).ToArray();
        var contactTask = open.Where(t => t.IsContactTask).Select(t => (DateTime?)t.DueAtUtc).Min();
        return new CrmCustomerRow(customer.Id, customer.Data.FullName, customer.Data.IsActive, state.ResponsibleUserId, UserName(state.ResponsibleUserId), state.Revision,
            lastContact, open.Select(t => (DateTime?)t.DueAtUtc).Min())
        {
            ContactRulesSupported = true,
            DoNotContact = state.DoNotContact,
            MonthlyFollowUpEnabled = state.MonthlyFollowUpEnabled,
            NextContactAtUtc = state.NextContactAtUtc,
            FollowUpDueAtUtc = CrmContactPolicy.Due(customer.Data.IsActive, state.DoNotContact, state.MonthlyFollowUpEnabled, customer.CreatedAtUtc,
                lastContact, state.ResumedAtUtc, state.NextContactAtUtc, contactTask),
            ContactPreferenceReason = state.Reason
        };
    }

    static CrmTaskRow TaskRow(CrmTask t) => new(t.Id, t.CustomerId, S.Customers.GetValueOrDefault(t.CustomerId)?.Data.FullName ?? "", t.Title, t.Details,
        t.DueAtUtc, t.Status, t.ResponsibleUserId, UserName(t.ResponsibleUserId), t.CreatedByUserId, t.Revision) { IsContactTask = t.IsContactTask };

    static void Activity(Caller c, Guid customerId, CrmActivityKind kind, string text, DateTime occurred, object? change) =>
        S.CrmActivities.Add((customerId, new CrmActivityRow(Guid.NewGuid(), occurred, Now, kind, text, c.User.DisplayName, c.User.Id, c.User.Role, c.User.Role, null,
            change is null ? null : JsonSerializer.Serialize(change, Web))));

    static void CheckResponsible(Caller c, Guid? userId)
    {
        if (userId is { } id && !(S.Users.TryGetValue(id, out var u) && u.CompanyId == c.Company.Id && u.IsActive))
            throw CrmErr(400, "invalid", "The responsible user must be an active user of the company.");
    }

    static void MapCrm(WebApplication app)
    {
        app.MapGet("/api/crm/summary", (HttpContext ctx, DateTime? dayStartUtc, DateTime? dayEndUtc) =>
        {
            lock (S.Gate)
            {
                var c = CrmCaller(ctx);
                var start = dayStartUtc is { } s ? Utc(s) : Now.Date;
                var end = dayEndUtc is { } e ? Utc(e) : start.AddDays(1);
                var rows = S.Customers.Values.Where(x => x.CompanyId == c.Company.Id).Select(CrmRow).ToArray();
                var open = S.CrmTasks.Values.Where(t => t.Status == CrmTaskStatus.Open && rows.Any(r => r.Id == t.CustomerId)).ToArray();
                var dueToday = open.Count(t => t.DueAtUtc >= start && t.DueAtUtc < end) + rows.Count(r => r.FollowUpDueAtUtc >= start && r.FollowUpDueAtUtc < end);
                var overdue = open.Count(t => t.DueAtUtc < start) + rows.Count(r => r.FollowUpDueAtUtc < start);
                var unassigned = rows.Count(r => r.IsActive && !(r.ResponsibleUserId is { } id && S.Users.TryGetValue(id, out var u) && u.IsActive));
                return Ok(new CrmSummary(c.Company.Name, Now, dueToday, overdue, unassigned, open.Length));
            }
        });

        app.MapGet("/api/crm/team", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var c = CrmCaller(ctx);
                return Ok(S.Users.Values.Where(u => u.CompanyId == c.Company.Id && u.IsActive).OrderBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .Select(u => new CrmMember(u.Id, u.DisplayName)).ToArray());
            }
        });

        app.MapGet("/api/crm/customers", (HttpContext ctx, int? offset) =>
        {
            lock (S.Gate)
            {
                var c = CrmCaller(ctx);
                var rows = S.CustomerOrder.Select(id => S.Customers[id]).Where(x => x.CompanyId == c.Company.Id)
                    .OrderBy(x => x.Data.FullName, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Id).ToArray();
                var start = Math.Max(0, offset ?? 0);
                return Ok(new CrmPage<CrmCustomerRow>(rows.Skip(start).Take(50).Select(CrmRow).ToArray(), Next(start, 50, rows.Length)));
            }
        });

        // Customers whose follow-up is due by the end of today; CrmRow gives no due date to those who may not be contacted.
        app.MapGet("/api/crm/due-follow-ups", (HttpContext ctx, int? offset) =>
        {
            lock (S.Gate)
            {
                var c = CrmCaller(ctx);
                var end = Now.Date.AddDays(1);
                var rows = S.CustomerOrder.Select(id => S.Customers[id]).Where(x => x.CompanyId == c.Company.Id).Select(CrmRow)
                    .Where(r => r.FollowUpDueAtUtc < end).OrderBy(r => r.FollowUpDueAtUtc).ThenBy(r => r.Id).ToArray();
                var start = Math.Max(0, offset ?? 0);
                return Ok(new CrmPage<CrmCustomerRow>(rows.Skip(start).Take(50).ToArray(), Next(start, 50, rows.Length)));
            }
        });

        app.MapGet("/api/crm/customers/{id:guid}", (HttpContext ctx, Guid id) =>
        {
            lock (S.Gate) return Ok(CrmRow(CrmCustomer(CrmCaller(ctx), id)));
        });

        app.MapGet("/api/crm/customers/{id:guid}/activities", (HttpContext ctx, Guid id, int? offset) =>
        {
            lock (S.Gate)
            {
                CrmCustomer(CrmCaller(ctx), id);
                var rows = S.CrmActivities.Where(a => a.CustomerId == id).Select(a => a.Row).OrderByDescending(r => r.RecordedAtUtc).ToArray();
                var start = Math.Max(0, offset ?? 0);
                return Ok(new CrmPage<CrmActivityRow>(rows.Skip(start).Take(50).ToArray(), Next(start, 50, rows.Length)));
            }
        });

        app.MapGet("/api/crm/tasks", (HttpContext ctx, string? view, int? offset, Guid? customerId) =>
        {
            lock (S.Gate)
            {
                var c = CrmCaller(ctx);
                if (customerId is { } cid) CrmCustomer(c, cid);
                var now = Now;
                var tasks = S.CrmTasks.Values.Where(t => S.Customers.GetValueOrDefault(t.CustomerId)?.CompanyId == c.Company.Id && (customerId is null || t.CustomerId == customerId));
                tasks = (view ?? "open") switch
                {
                    "open" => tasks.Where(t => t.Status == CrmTaskStatus.Open),
                    "mine" => tasks.Where(t => t.Status == CrmTaskStatus.Open && t.ResponsibleUserId == c.User.Id),
                    "today" => tasks.Where(t => t.Status == CrmTaskStatus.Open && t.DueAtUtc >= now.Date && t.DueAtUtc < now.Date.AddDays(1)),
                    "overdue" => tasks.Where(t => t.Status == CrmTaskStatus.Open && t.DueAtUtc < now),
                    "all" => tasks,
                    _ => throw CrmErr(400, "invalid", $"Unknown task view '{view}'.")
                };
                var rows = tasks.OrderBy(t => t.DueAtUtc).ThenBy(t => t.Id).ToArray();
                var start = Math.Max(0, offset ?? 0);
                return Ok(new CrmPage<CrmTaskRow>(rows.Skip(start).Take(50).Select(TaskRow).ToArray(), Next(start, 50, rows.Length)));
            }
        });

        app.MapPost("/api/crm/commands", async (HttpContext ctx) =>
        {
            var cmd = await Body<CrmCommand>(ctx, "crm_invalid");
            lock (S.Gate)
            {
                var c = CrmCaller(ctx);
                if (S.CrmCommands.Contains(cmd.CommandId)) return Ok(new CrmAck(cmd.CommandId));
                if (cmd.CommandId == Guid.Empty || !Enum.IsDefined(cmd.Kind)) throw CrmErr(400, "invalid");
                if (c.User.Role == UserRole.ReadOnly) throw CrmErr(403, "denied", "Read-only users cannot change CRM data.");
                var customer = CrmCustomer(c, cmd.CustomerId);
                var state = CrmState(customer.Id);
                var title = cmd.Title?.Trim() ?? "";
                var text = cmd.Text?.Trim() ?? "";
                if (title.Length > 200 || text.Length > 4000) throw CrmErr(400, "invalid", "Title up to 200 and text up to 4000 characters.");
                switch (cmd.Kind)
                {
                    case CrmCommandKind.AssignCustomer:
                        if (cmd.ExpectedRevision != state.Revision) throw CrmErr(409, "conflict", "The customer changed meanwhile.");
                        if (!IsCrmAdmin(c) && state.ResponsibleUserId is { } owner && owner != c.User.Id) throw CrmErr(403, "denied", "Only administrators reassign another user's customer.");
                        if (!IsCrmAdmin(c) && cmd.ResponsibleUserId is { } target && target != c.User.Id) throw CrmErr(403, "denied", "Only administrators assign customers to others.");
                        CheckResponsible(c, cmd.ResponsibleUserId);
                        Activity(c, customer.Id, CrmActivityKind.AssignmentChanged, text, Now, new { before = state.ResponsibleUserId, after = cmd.ResponsibleUserId });
                        state.ResponsibleUserId = cmd.ResponsibleUserId;
                        break;
                    case CrmCommandKind.AddActivity:
                        if (cmd.ExpectedRevision != 0 && cmd.ExpectedRevision != state.Revision) throw CrmErr(409, "conflict", "The customer changed meanwhile.");
                        if ((int)cmd.ActivityKind >= 100 || !Enum.IsDefined(cmd.ActivityKind) || text.Length == 0) throw CrmErr(400, "invalid", "A user activity needs a kind and a text.");
                        if (state.DoNotContact && ContactKinds.Contains(cmd.ActivityKind)) throw CrmErr(409, "contact_blocked", "The customer does not want to be contacted.");
                        var occurred = cmd.OccurredAtUtc is { } o ? Utc(o) : Now;
                        if (occurred > Now.AddMinutes(5)) throw CrmErr(400, "invalid", "An activity cannot lie in the future.");
                        Activity(c, customer.Id, cmd.ActivityKind, text, occurred, null);
                        break;
                    case CrmCommandKind.CreateTask:
                        if (title.Length == 0 || cmd.DueAtUtc is null) throw CrmErr(400, "invalid", "A task needs a title and a due time.");
                        var contact = cmd.IsContactTask ?? true;
                        if (contact && state.DoNotContact) throw CrmErr(409, "contact_blocked", "The customer does not want to be contacted.");
                        CheckResponsible(c, cmd.ResponsibleUserId);
                        var id = cmd.TaskId is { } tid && tid != Guid.Empty ? tid : Guid.NewGuid();
                        if (S.CrmTasks.ContainsKey(id)) throw CrmErr(409, "conflict", "The task already exists.");
                        S.CrmTasks[id] = new CrmTask
                        {
                            Id = id, CustomerId = customer.Id, Title = title, Details = text, DueAtUtc = Utc(cmd.DueAtUtc.Value), Status = CrmTaskStatus.Open,
                            ResponsibleUserId = cmd.ResponsibleUserId ?? c.User.Id, CreatedByUserId = c.User.Id, IsContactTask = contact
                        };
                        Activity(c, customer.Id, CrmActivityKind.TaskCreated, title, Now, TaskRow(S.CrmTasks[id]));
                        break;
                    case CrmCommandKind.UpdateTask:
                        var task = cmd.TaskId is { } t && S.CrmTasks.TryGetValue(t, out var found) && found.CustomerId == customer.Id ? found : throw CrmErr(404, "missing", "No such task for this customer.");
                        if (cmd.ExpectedRevision != task.Revision) throw CrmErr(409, "conflict", "The task changed meanwhile.");
                        if (task.Status != CrmTaskStatus.Open) throw CrmErr(409, "immutable", "A completed or cancelled task cannot change.");
                        if (!(IsCrmAdmin(c) || task.ResponsibleUserId == c.User.Id || task.ResponsibleUserId is null && task.CreatedByUserId == c.User.Id))
                            throw CrmErr(403, "denied", "Only the responsible user or an administrator changes this task.");
                        if (!Enum.IsDefined(cmd.TaskStatus)) throw CrmErr(400, "invalid");
                        CheckResponsible(c, cmd.ResponsibleUserId);
                        var before = TaskRow(task);
                        if (title.Length > 0) task.Title = title;
                        if (cmd.Text is not null) task.Details = text;
                        if (cmd.DueAtUtc is { } due) task.DueAtUtc = Utc(due);
                        if (cmd.ResponsibleUserId is not null) task.ResponsibleUserId = cmd.ResponsibleUserId;
                        if (cmd.IsContactTask is { } isContact) task.IsContactTask = isContact;
                        task.Status = cmd.TaskStatus;
                        task.Revision++;
                        Activity(c, customer.Id, CrmActivityKind.TaskChanged, task.Title, Now, new { before, after = TaskRow(task) });
                        break;
                    case CrmCommandKind.SetContactPreferences:
                        if (cmd.ExpectedRevision != state.Revision) throw CrmErr(409, "conflict", "The customer changed meanwhile.");
                        Activity(c, customer.Id, CrmActivityKind.ContactPreferencesChanged, text, Now,
                            new { before = new { state.DoNotContact, state.MonthlyFollowUpEnabled, state.NextContactAtUtc }, after = new { cmd.DoNotContact, cmd.MonthlyFollowUpEnabled, cmd.NextContactAtUtc } });
                        if (state.DoNotContact && !cmd.DoNotContact) state.ResumedAtUtc = Now;
                        state.DoNotContact = cmd.DoNotContact;
                        state.MonthlyFollowUpEnabled = cmd.MonthlyFollowUpEnabled;
                        state.NextContactAtUtc = cmd.NextContactAtUtc is { } next ? Utc(next) : null;
                        state.Reason = text;
                        break;
                }
                state.Revision++;
                S.CrmCommands.Add(cmd.CommandId);
                return Ok(new CrmAck(cmd.CommandId));
            }
        });
    }
}
