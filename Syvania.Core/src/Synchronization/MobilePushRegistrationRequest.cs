/*
 * Immutable record a mobile installation sends to register its push token.
 */
using System;

namespace Syvania.Core.Synchronization;

public sealed record MobilePushRegistrationRequest(
    Guid InstallationId,
    string Platform,
    string PushToken,
    string? AppVersion);
