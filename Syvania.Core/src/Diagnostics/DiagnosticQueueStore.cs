/*
 * Keeps a small queue of diagnostic reports in one JSON file per user, company and API address,
 * merging repeats and handing reports out one at a time for upload. Every public call goes through
 * Access, which hashes the scope into a file path, takes an in-process lock for that path, loads
 * and cleans the file, writes it back if cleaning changed it, then runs the action. Uploads go
 * through PrepareNextUpload, which freezes the earliest entry, then Acknowledge, which removes or
 * reduces it. Any exception yields the caller's fallback value.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Syvania.Core.Diagnostics;
public sealed class DiagnosticQueueStore(string directory)
{
    public const int MaximumEvents = 20;
    public const int MaximumBytes = 131072;

    /// <summary>
    /// Static, so every store instance using the same file path shares one lock object.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Frozen marks the entry handed out for upload; Enqueue neither merges into it nor evicts it.
    /// </summary>
    private sealed record Entry(DiagnosticReport Report, bool Frozen = false);
    /// <summary>
    /// NeedsPrune is JsonIgnore, so it lives only in memory between Load and Access.
    /// </summary>
    private sealed class State { public bool AutomaticUploadEnabled { get; set; } [System.Text.Json.Serialization.JsonIgnore] public bool NeedsPrune { get; set; } public List<Entry> Events { get; set; } = []; }

    private string PathFor(DiagnosticScope scope)
    {
        // The ArgumentException is caught by Access, so a bad scope makes each public method
        // return its fallback.
        if (scope.UserId == Guid.Empty || scope.CompanyId == Guid.Empty || !Uri.TryCreate(scope.ApiBaseAddress, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0) throw new ArgumentException("Invalid diagnostic scope.");
        var api = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        // Hashing keeps ids out of the file name; trimming the trailing slash makes an address
        // with or without it share one file.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope.UserId + "|" + scope.CompanyId + "|" + api)));
        return System.IO.Path.Combine(System.IO.Path.GetFullPath(directory), "diagnostics-" + hash + ".json");
    }
    private State Load(string path)
    {
        if (!System.IO.File.Exists(path)) return new();
        // An oversized file reads as empty, and the next save overwrites it.
        if (new FileInfo(path).Length > MaximumBytes) return new State();

        // Bounded read defends against a file grown between length check and read.
        using var source = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 4096);
        // One byte beyond the limit lets a file that grew after the length check be detected by
        // total.
        var bytes = new byte[MaximumBytes + 1]; var total = 0;
        for (int read; total < bytes.Length && (read = source.Read(bytes, total, bytes.Length - total)) > 0;) total += read;

        if (total > MaximumBytes) return new State();
        State state;
        try { state = System.Text.Json.JsonSerializer.Deserialize<State>(bytes.AsSpan(0, total)) ?? new(); }
        catch (JsonException) { return new State(); }
        state.Events ??= [];
        var original = state.Events.Count;
        // Drops null or invalid entries, keeps the first per ReportId, sorts by occurrence time
        // and keeps the newest 20; with 23 valid events the oldest 3 go.
        state.Events = [.. state.Events.Where(e => e is not null && DiagnosticCapture.IsValid(e.Report)).GroupBy(e => e.Report.ReportId).Select(g => g.First()).OrderBy(e => e.Report.OccurredAtUtc).TakeLast(MaximumEvents)];
        // PrepareNextUpload only ever freezes one entry, so more than one turns automatic upload
        // off.
        if (state.Events.Count(x => x.Frozen) > 1) state.AutomaticUploadEnabled = false;
        // If anything was dropped, Access saves the cleaned state before running the action.
        state.NeedsPrune = original != state.Events.Count;
        return state;
    }
    private static void Save(string path, State state)
    {
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state);
        if (bytes.Length > MaximumBytes) throw new IOException("Diagnostic queue limit.");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Writing to a unique temp file and then moving it over the target replaces the file in
        // one step; finally removes the temp file if the move did not happen.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var output = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough)) { output.Write(bytes); output.Flush(flushToDisk: true); } System.IO.File.Move(temp, path, overwrite: true); }
        finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
    }
    private T Access<T>(DiagnosticScope scope, Func<string, State, T> action, T fallback)
    {
        try { var path = PathFor(scope); lock (Gates.GetOrAdd(path, _ => new())) { var state = Load(path); if (state.NeedsPrune) Save(path, state); return action(path, state); } }
        catch { return fallback; }
    }
    public bool GetAutomaticUploadEnabled(DiagnosticScope scope) => Access(scope, (_, state) => state.AutomaticUploadEnabled, false);
    public bool SetAutomaticUploadEnabled(DiagnosticScope scope, bool enabled) => Access(scope, (path, state) => { state.AutomaticUploadEnabled = enabled; Save(path, state); return true; }, false);
    public IReadOnlyList<DiagnosticReport> Snapshot(DiagnosticScope scope) => Access<IReadOnlyList<DiagnosticReport>>(scope, (_, state) => state.Events.Select(e => e.Report).ToArray(), Array.Empty<DiagnosticReport>());
    public DiagnosticReport? Capture(DiagnosticScope scope, Exception exception, DiagnosticPlatform platform, string appVersion, string osVersion, DiagnosticSeverity severity, DiagnosticComponent component)
    {
        // Best effort persistence: never let the failure reporter hide the original failure.
        try { return Enqueue(scope, DiagnosticCapture.Capture(exception, platform, appVersion, osVersion, severity, component)); }
        catch { return null; }
    }
    public DiagnosticReport? Enqueue(DiagnosticScope scope, DiagnosticReport report) => Access<DiagnosticReport?>(scope, (path, state) =>
    {
        if (!DiagnosticCapture.IsValid(report)) return null;

        // A frozen in-flight item is never mutated or replaced by a later failure.
        var mergeIndex = state.Events.FindIndex(e => !e.Frozen && Fingerprint(e.Report) == Fingerprint(report));
        if (mergeIndex >= 0)
        {
            var existing = state.Events[mergeIndex];
            // The merged report keeps the existing ReportId and time; counts cap at 9999, so 9998
            // plus 5 gives 9999.
            report = existing.Report with { Count = Math.Min(9999, existing.Report.Count + report.Count) };
            state.Events[mergeIndex] = new(report);
        }
        else
        {
            // A new report reusing a queued id gets a fresh one so Acknowledge can match by id.
            if (state.Events.Any(e => e.Report.ReportId == report.ReportId)) report = report with { ReportId = Guid.NewGuid() };
            // Past 20 entries, the earliest unfrozen ones are evicted.
            state.Events.Add(new(report));
            while (state.Events.Count > MaximumEvents) state.Events.RemoveAt(state.Events.FindIndex(e => !e.Frozen));
        }
        Save(path, state); return report;
    }, null);

    private static string Fingerprint(DiagnosticReport report) => string.Join('|', report.Platform, report.AppVersion, report.OsVersion, report.Severity, report.Component, report.ExceptionType, string.Join(';', report.StackMethods));
    public DiagnosticReport? PrepareNextUpload(DiagnosticScope scope) => Access<DiagnosticReport?>(scope, (path, state) =>
    {
        if (!state.AutomaticUploadEnabled || state.Events.Count == 0) return null;
        // Returning the already frozen entry makes an interrupted upload resend the same report.
        var frozen = state.Events.FirstOrDefault(e => e.Frozen); if (frozen is not null) return frozen.Report;
        // Index 0 is the earliest by occurrence time because Load sorts.
        var entry = state.Events[0] with { Frozen = true }; state.Events[0] = entry; Save(path, state);
        return entry.Report;
    }, null);
    public bool Acknowledge(DiagnosticScope scope, DiagnosticReport sent) => Access(scope, (path, state) =>
    {
        // An unknown id means the report is already gone, so it counts as acknowledged.
        var index = state.Events.FindIndex(e => e.Report.ReportId == sent.ReportId); if (index < 0) return true;
        // A sent report whose time, fingerprint or count no longer matches the queued one is
        // refused.
        var entry = state.Events[index]; if (entry.Report.OccurredAtUtc != sent.OccurredAtUtc || Fingerprint(entry.Report) != Fingerprint(sent) || sent.Count < 1 || sent.Count > entry.Report.Count) return false;
        // With 7 queued and 3 sent, the entry stays with count 4 under a new id, unfrozen and open
        // to merging.
        if (entry.Report.Count == sent.Count) state.Events.RemoveAt(index);
        else state.Events[index] = new(entry.Report with { ReportId = Guid.NewGuid(), Count = entry.Report.Count - sent.Count });
        Save(path, state); return true;
    }, false);
    /// <summary>
    /// Clear empties the events but keeps the automatic upload setting.
    /// </summary>
    public bool Clear(DiagnosticScope scope) => Access(scope, (path, state) => { state.Events.Clear(); Save(path, state); return true; }, false);
}
