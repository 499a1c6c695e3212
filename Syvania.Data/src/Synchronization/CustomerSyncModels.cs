using Syvania.Core.Synchronization;

namespace Syvania.Data.Synchronization;

/// <summary>
/// Ergebnis einer bidirektionalen Kundensynchronisation.
/// </summary>
public sealed record CustomerSyncSummary(
    int Uploaded,
    int Downloaded,
    int Pending,
    int Conflicts,
    string? Error = null)
{
    /// <summary>
    /// Success requires no error, nothing still pending and no conflicts; uploads or downloads
    /// alone do not make a run successful.
    /// </summary>
    public bool IsSuccessful => Error is null && Pending == 0 && Conflicts == 0;
}

/// <summary>
/// Fachliche Kundenansicht für die Strategy-Funktionen.
/// </summary>
public sealed record CustomerSyncEntry(
    Guid Id,
    string Name,
    CustomerData? Local,
    CustomerSnapshot? Remote,
    string Status);
