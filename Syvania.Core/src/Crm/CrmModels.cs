namespace Syvania.Core.Crm;

/// <summary>
/// Only the three positional values are required; an initializer that omits any other property
/// leaves it at its default, so ExpectedRevision is 0 and each enum takes its zero value.
/// </summary>
public sealed record CrmCommand(Guid CommandId, CrmCommandKind Kind, Guid CustomerId)
{
    public Guid? TaskId { get; init; }
    public long ExpectedRevision { get; init; }
    public Guid? ResponsibleUserId { get; init; }
    /// <summary>
    /// Title and Text start as empty strings rather than null.
    /// </summary>
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
    public DateTime? DueAtUtc { get; init; }
    public DateTime? OccurredAtUtc { get; init; }
    public CrmActivityKind ActivityKind { get; init; }
    public CrmTaskStatus TaskStatus { get; init; }
    /// <summary>
    /// An omitted value stays null, which is distinct from an explicit false.
    /// </summary>
    public bool? IsContactTask { get; init; }
    public bool DoNotContact { get; init; }
    /// <summary>
    /// Unlike the other flags, this one stays true unless the initializer sets it to false.
    /// </summary>
    public bool MonthlyFollowUpEnabled { get; init; } = true;
    public DateTime? NextContactAtUtc { get; init; }
}

public sealed record CrmAck(Guid CommandId);

public sealed record CrmPage<T>(IReadOnlyList<T> Items, int? NextOffset);

public sealed record CrmMember(Guid Id, string Name);

public sealed record CrmSummary(
    string CompanyName,
    DateTime ServerTimeUtc,
    int DueToday,
    int Overdue,
    int UnassignedCustomers,
    int OpenTasks);
