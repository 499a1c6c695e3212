/*
 * Immutable push-registration reply: registration id, active flag and server time.
 */
using System;

namespace Syvania.Core.Synchronization;

public sealed record MobilePushRegistrationResponse(
    Guid RegistrationId,
    bool IsActive,
    DateTimeOffset ServerTimeUtc);
