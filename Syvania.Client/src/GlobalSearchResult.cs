namespace Syvania.Client;

public enum GlobalSearchArea
{
    Projects,
    Properties,
    Customers,
    Reservations,
    Companies,
}

/// <summary>One hit of the global search; Approximate marks a fuzzy match.</summary>
public sealed class GlobalSearchResult
{
    public GlobalSearchArea Area { get; init; }
    public Guid EntityId { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public bool Approximate { get; init; }
}
