/*
 * Immutable reply giving the unit's ids, whether it already existed, and server time.
 */
using System;

namespace Syvania.Core.Synchronization;

public sealed record MobilePropertyCreateResponse(
    Guid PropertyUnitId,
    Guid ProjectId,
    string UnitNumber,
    bool AlreadyExisted,
    DateTimeOffset ServerTimeUtc);
