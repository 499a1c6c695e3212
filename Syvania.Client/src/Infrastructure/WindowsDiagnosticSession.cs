/*
 * Connects one scope to the diagnostic queue store. It records exceptions there and uploads them
 * through the transport, either automatically in the background or manually into a chosen thread.
 * Every operation checks IsCurrent, which combines the local stop flag with the binding check
 * supplied by the owner, and checks it again around awaits. A single-slot semaphore lets only one
 * upload run at a time, and Stop cancels transport calls through the shared token source.
 */
using Syvania.Core.Communication;
using Syvania.Core.Diagnostics;

namespace Syvania.Client.Infrastructure;

public sealed class WindowsDiagnosticSession
{
    private readonly DiagnosticQueueStore _store;
    private readonly IDiagnosticTransport _transport;
    private readonly Func<bool> _isCurrent;
    private readonly CancellationTokenSource _cancel = new();
    private readonly SemaphoreSlim _upload = new(1, 1);
    private DateTime _nextAttemptUtc;
    private volatile bool _stopped;
    private volatile bool _automaticSuppressed;
    public DiagnosticScope Scope { get; }
    public bool IsCurrent => !_stopped && _isCurrent();
    public WindowsDiagnosticSession(
        DiagnosticQueueStore store,
        DiagnosticScope scope,
        IDiagnosticTransport transport,
        Func<bool> isCurrent)
    {
        _store = store;
        Scope = scope;
        _transport = transport;
        _isCurrent = isCurrent;
    }
    public bool AutomaticEnabled =>
        IsCurrent && !_automaticSuppressed && _store.GetAutomaticUploadEnabled(Scope);
    public IReadOnlyList<DiagnosticReport> Reports =>
        IsCurrent ? _store.Snapshot(Scope) : Array.Empty<DiagnosticReport>();
    public bool SetAutomaticEnabled(bool enabled)
    {
        if (!enabled)
        {
            // Set before the store call, so automatic uploads stop at once even if saving the
            // setting fails.
            _automaticSuppressed = true;
        }
        if (!IsCurrent || !_store.SetAutomaticUploadEnabled(Scope, enabled))
        {
            return false;
        }
        if (enabled)
        {
            // Cleared only after the store accepts the change, so a failed enable leaves uploads
            // suppressed.
            _automaticSuppressed = false;
        }
        return true;
    }
    public void Stop()
    {
        _stopped = true;
        _cancel.Cancel();
    }
    public DiagnosticReport? Capture(
        Exception error,
        DiagnosticSeverity severity,
        DiagnosticComponent component)
    {
        if (!IsCurrent)
        {
            return null;
        }
        // Uses "0.0" when the assembly has no version.
        var version = typeof(App).Assembly.GetName().Version?.ToString() ?? "0.0";
        var platform = DiagnosticPlatform.Windows;
        return _store.Capture(
            Scope,
            error,
            platform,
            version,
            Environment.OSVersion.Version.ToString(),
            severity,
            component);
    }
    public async Task FlushAutomaticAsync()
    {
        // WaitAsync(0) does not wait: if another upload holds the slot, this flush is skipped
        // rather than queued.
        if (!IsCurrent || !AutomaticEnabled || DateTime.UtcNow < _nextAttemptUtc ||
            !await _upload.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Checked again after taking the slot, because state may have changed while the first
            // check ran.
            if (!IsCurrent || !AutomaticEnabled)
            {
                return;
            }
            var report = _store.PrepareNextUpload(Scope);
            if (report is null)
            {
                return;
            }
            // Throttles the next attempt to two minutes from now even if this send succeeds; the
            // catch below raises it to ten on failure.
            _nextAttemptUtc = DateTime.UtcNow.AddMinutes(2);
            if (!IsCurrent || !AutomaticEnabled)
            {
                return;
            }
            var ack = await _transport.SubmitDiagnosticAsync(
                new DiagnosticSubmitCommand(report), _cancel.Token);
            // A mismatched report id or an empty thread or message id skips Acknowledge, so the
            // report is not marked as sent.
            if (ack.ReportId != report.ReportId || ack.ThreadId == Guid.Empty ||
                ack.MessageId == Guid.Empty)
            {
                return;
            }
            if (IsCurrent && AutomaticEnabled)
            {
                _store.Acknowledge(Scope, report);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Non-cancellation failures back off for ten minutes, while cancellation from Stop
            // keeps the two-minute time.
            _nextAttemptUtc = DateTime.UtcNow.AddMinutes(10);
        }
        finally
        {
            // Runs on every path after the slot was taken, including the early returns.
            _upload.Release();
        }
    }
    public async Task SendManuallyAsync(
        DiagnosticReport original,
        DiagnosticReport preview,
        Guid threadId,
        CancellationToken ct)
    {
        // Each compared field of the preview must equal the original, or the send is refused
        // before anything is transmitted.
        if (!IsCurrent || threadId == Guid.Empty ||
            !DiagnosticCapture.IsValid(original) || !DiagnosticCapture.IsValid(preview) ||
            original.ReportId != preview.ReportId ||
            original.OccurredAtUtc != preview.OccurredAtUtc ||
            original.Platform != preview.Platform ||
            original.AppVersion != preview.AppVersion ||
            original.OsVersion != preview.OsVersion ||
            original.Severity != preview.Severity ||
            original.Component != preview.Component ||
            original.ExceptionType != preview.ExceptionType ||
            original.Count != preview.Count ||
            !original.StackMethods.SequenceEqual(preview.StackMethods))
        {
            throw new CommunicationException("denied");
        }
        // Linked so that either the caller's token or Stop cancels both the wait and the send.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cancel.Token);
        // Unlike the automatic path, a manual send waits for the slot instead of giving up.
        await _upload.WaitAsync(linked.Token);
        try
        {
            if (!IsCurrent)
            {
                throw new CommunicationException("denied");
            }
            var ack = await _transport.SubmitDiagnosticAsync(
                new DiagnosticSubmitCommand(preview, threadId), linked.Token);
            // Stricter than the automatic check: the acknowledged thread must be the one
            // requested.
            if (ack.ReportId != preview.ReportId || ack.ThreadId != threadId ||
                ack.MessageId == Guid.Empty)
            {
                throw new CommunicationException("invalid");
            }
            if (!IsCurrent)
            {
                throw new CommunicationException("denied");
            }
            // Acknowledges the original rather than the sent preview.
            _store.Acknowledge(Scope, original);
        }
        finally
        {
            _upload.Release();
        }
    }
}
