/*
 * Keeps at most one process-wide diagnostic session, tied to a server client and a user and
 * company scope, and forwards error captures and automatic uploads to it. Bind reuses a matching
 * session, replaces it when the scope or client changes, and clears it when the client lacks an
 * authenticated, non-role-workspace server session. ClearBinding stops it. The session and owner
 * fields are read and written only under one lock. Capture and FlushAutomaticAsync swallow every
 * exception, so reporting failures do not reach their callers.
 */
using System.IO;
using System.Windows;
using Syvania.Client.Security;
using Syvania.Core.Diagnostics;

namespace Syvania.Client.Infrastructure;

public static class WindowsDiagnosticReporting
{
    private static readonly object Gate = new();
    /// <summary>
    /// Built lazily, so the queue store is created when Bind first makes a session.
    /// </summary>
    private static readonly Lazy<DiagnosticQueueStore> Queue = new(() =>
        new DiagnosticQueueStore(Path.Combine(ApplicationPaths.DataFolder, "TechnicalDiagnostics")));
    private static WindowsDiagnosticSession? _current;
    private static SyvaniaServerClient? _owner;
    public static WindowsDiagnosticSession? Current
    {
        get
        {
            lock (Gate)
            {
                // Yields null once the session has stopped or its binding check fails, even while
                // the field still holds it.
                return _current?.IsCurrent == true ? _current : null;
            }
        }
    }
    public static void Bind(SyvaniaServerClient client, Guid user, Guid company)
    {
        if (client.IsRoleWorkspace || !client.HasServerSession ||
            !AppSession.IsServerAuthenticated || user == Guid.Empty || company == Guid.Empty)
        {
            ClearBinding();
            return;
        }

        var scope = new DiagnosticScope(user, company, client.ServerAddress.AbsoluteUri);
        lock (Gate)
        {
            // Same scope, same client and still current: the running session is kept instead of
            // restarted.
            if (_current?.Scope == scope && ReferenceEquals(_owner, client) && _current.IsCurrent)
            {
                return;
            }

            _current?.Stop();
            var captured = client.CreateDiagnosticSession();
            _owner = client;
            _current = new WindowsDiagnosticSession(
                Queue.Value,
                scope,
                captured.Transport,
                () =>
                {
                    // Evaluated on every IsCurrent check, so the session goes inert as soon as
                    // authentication, user, company or workspace mode changes, even before Bind
                    // runs again.
                    return captured.IsCurrent() &&
                           AppSession.IsServerAuthenticated &&
                           AppSession.UserId == user &&
                           AppSession.CompanyId == company &&
                           !client.IsRoleWorkspace &&
                           Application.Current is not App { IsRoleWorkspace: true };
                });
        }
    }
    public static void ClearBinding()
    {
        lock (Gate)
        {
            _current?.Stop();
            _current = null;
            _owner = null;
        }
    }
    public static void Capture(
        Exception error,
        DiagnosticSeverity severity,
        DiagnosticComponent component)
    {
        try
        {
            // Goes through Current rather than the field, so a stale session is skipped.
            Current?.Capture(error, severity, component);
        }
        catch
        {
        }
    }
    public static async Task FlushAutomaticAsync()
    {
        try
        {
            var session = Current;
            if (session is not null)
            {
                await session.FlushAutomaticAsync();
            }
        }
        catch
        {
        }
    }
}
