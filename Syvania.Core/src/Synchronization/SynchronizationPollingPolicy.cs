/*
 * Decides whether a synchronization run is due: force wins, an unexpired retry time blocks, else
 * the interval since the last attempt decides.
 */
namespace Syvania.Core.Synchronization;

public static class SynchronizationPollingPolicy
{
    public static bool IsDue(
        DateTimeOffset now,
        DateTimeOffset? lastStarted,
        DateTimeOffset? lastCompleted,
        DateTimeOffset? retryAfter,
        TimeSpan interval,
        bool force)
    {
        if (force)
        {
            return true;
        }

        if (retryAfter is { } nextAllowed && now < nextAllowed)
        {
            return false;
        }

        // Prefers completion over start time; with neither recorded, a run is due.
        var lastAttempt = lastCompleted ?? lastStarted;
        return lastAttempt is null || now - lastAttempt.Value >= interval;
    }
}
