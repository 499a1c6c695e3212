/*
 * Entitles one company to one official design profile.
 */
using System;

namespace Syvania.Core.Appearance;

public enum PersonalizationGrantKind
{
    /// <summary>
    /// Starts at 1, so an unset kind 0 fails the defined-value check in CompanyDesignCatalog.Grant
    /// and is never granted access.
    /// </summary>
    Paid = 1,
    Complimentary = 2,
}

public sealed record PersonalizationGrant(
    Guid CompanyId,
    string ProfileId,
    PersonalizationGrantKind Kind,
    bool Enabled = true,
    DateTimeOffset? EndsAtUtc = null);
