namespace Syvania.Shared.Updates;

/// <summary>
/// One page of internal release notes, newest version first; Total counts the entries of all
/// pages.
/// </summary>
public sealed record InternalReleaseNotesPage(
    IReadOnlyList<InternalReleaseNotes> Entries,
    int Total)
{
    public const int MaximumPageSize = 50;
}
