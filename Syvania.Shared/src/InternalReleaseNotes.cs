/*
 * Immutable record pairing a version string with its ordered release notes.
 */
namespace Syvania.Shared.Updates;

public sealed record InternalReleaseNotes(
    string Version,
    IReadOnlyList<string> Notes
);
