/*
 * Holds whether a text search matched and whether the match was only approximate; it is exact by
 * default.
 */
namespace Syvania.Core.Services;

public readonly record struct TextSearchMatch(
    bool Matched,
    bool Approximate = false);
