/*
 * Builds privacy-limited crash reports from exceptions, checks received reports, and renders them
 * as text for preview. Capture unwraps wrapper exceptions, keeps only method names from Syvania
 * assemblies, and maps versions and exception type names onto fixed patterns and an allowlist.
 * IsValid checks a report against the same regexes, allowlist and size limits, and also enforces a
 * time window. DiagnosticPreviewText turns a report into labelled lines whose labels come from
 * CommunicationUiText.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Syvania.Core.Communication;

namespace Syvania.Core.Diagnostics;

/// <summary>
/// Deserialization fails on any JSON property that is not one of these parameters.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DiagnosticReport(
    Guid ReportId, DateTime OccurredAtUtc, DiagnosticPlatform Platform,
    string AppVersion, string OsVersion, DiagnosticSeverity Severity,
    DiagnosticComponent Component, string ExceptionType,
    IReadOnlyList<string> StackMethods, int Count = 1);

public sealed record DiagnosticSubmitCommand(DiagnosticReport Report, Guid? ThreadId = null);
public sealed record DiagnosticSubmitAck(Guid ReportId, Guid ThreadId, Guid MessageId);

public sealed record DiagnosticScope(Guid UserId, Guid CompanyId, string ApiBaseAddress);

public static partial class DiagnosticCapture
{
    /// <summary>
    /// Accepts one to four dot-separated parts of one to six digits each, so "10.0.19045" matches
    /// but "1.2.3-beta" and "v1" do not; \z also rejects a trailing newline.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]{1,6}(\.[0-9]{1,6}){0,3}\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();
    /// <summary>
    /// Total length is at most 189 characters: the 8-character "Syvania." prefix, one leading
    /// letter or underscore, and up to 180 more.
    /// </summary>
    [GeneratedRegex(@"\ASyvania\.[A-Za-z_][A-Za-z0-9_.]{0,180}\z", RegexOptions.CultureInvariant)]
    private static partial Regex MethodPattern();
    [GeneratedRegex(@"`[0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex GenericArity();
    /// <summary>
    /// Names are compared ordinally against the short type name without its namespace; any other
    /// name is reported as "OtherException".
    /// </summary>
    private static readonly HashSet<string> ExceptionTypes = new(StringComparer.Ordinal)
    {
        "Exception","OtherException","InvalidOperationException","ArgumentException","ArgumentNullException",
        "ArgumentOutOfRangeException","NullReferenceException","IndexOutOfRangeException","KeyNotFoundException",
        "IOException","FileNotFoundException","DirectoryNotFoundException","UnauthorizedAccessException",
        "HttpRequestException","TimeoutException","TaskCanceledException","OperationCanceledException",
        "ObjectDisposedException","NotSupportedException","NotImplementedException","FormatException",
        "TargetInvocationException","OverflowException","OutOfMemoryException","AggregateException",
        "XamlParseException","JsonException","DbUpdateException","DbUpdateConcurrencyException",
        "PostgresException","SqliteException"
    };

    /// <summary>
    /// Null, anything over 32 characters or anything that does not match the pattern becomes "0.0".
    /// </summary>
    public static string NumericVersion(string? value) =>
        value is { Length: <= 32 } && VersionPattern().IsMatch(value) ? value : "0.0";

    public static DiagnosticReport Capture(Exception exception, DiagnosticPlatform platform, string appVersion, string osVersion,
        DiagnosticSeverity severity, DiagnosticComponent component)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var original = exception;
        // Unwraps at most four levels: an AggregateException with exactly one inner exception, a
        // TargetInvocationException, or any type whose short name is XamlParseException. The loop
        // stops early on a null inner exception or one that refers to itself.
        for (var depth = 0; depth < 4; depth++)
        {
            Exception? next = exception is AggregateException { InnerExceptions.Count: 1 } aggregate
                ? aggregate.InnerExceptions[0]
                : exception is TargetInvocationException invocation
                    ? invocation.InnerException
                    : exception.GetType().Name == "XamlParseException"
                        ? exception.InnerException
                        : null;
            if (next == null || ReferenceEquals(next, exception)) break;
            exception = next;
        }
        var methods = new List<string>();
        try
        {
            // Frames from the unwrapped exception come first, then frames from the original
            // wrapper, with at most 64 per exception; false skips file and line information.
            foreach (var frame in (ReferenceEquals(original, exception) ? [exception]
                         : new Exception?[] { exception, original })
                     .SelectMany(source => new StackTrace(source!, false).GetFrames()?.Take(64) ?? []))
            {
                var method = frame.GetMethod();
                var declaring = method?.DeclaringType;
                var assembly = declaring?.Assembly.GetName().Name;
                if (declaring is not { Name: var _ }) continue;
                // Only frames from an assembly named Syvania or starting with "Syvania." are
                // kept, so library and framework method names never reach the report.
                if (assembly != "Syvania" && assembly?.StartsWith("Syvania.", StringComparison.Ordinal) != true) continue;
                var name = method!.Name;
                // A MoveNext declared on a type named like "<Run>d__5" is reported as "Run" on the
                // enclosing type, and a method named like "<Run>b__0" becomes "Run"; declaring
                // types with angle-bracket names are then walked outward.
                if (name == "MoveNext" && declaring.Name.StartsWith('<')) { name = BetweenAngles(declaring.Name); declaring = declaring.DeclaringType; }
                else if (name.StartsWith('<')) { name = BetweenAngles(name); }
                while (declaring?.Name.StartsWith('<') == true) declaring = declaring.DeclaringType;
                if (declaring?.FullName is not { } typeName) continue;
                // Nested type separators become dots and generic arity is removed, so
                // "Syvania.A`1+B" plus "Run" becomes "Syvania.A.B.Run".
                var value = GenericArity().Replace(typeName.Replace('+', '.'), "") + "." + name;
                // Duplicates are dropped and first-seen order is kept, so the method list never
                // exceeds 12 entries.
                if (MethodPattern().IsMatch(value) && !methods.Contains(value)) methods.Add(value);
                if (methods.Count == 12) break;
            }
        }
        catch { }

        // The type is taken from the unwrapped exception, not from the wrapper.
        var type = exception.GetType().Name;
        return new DiagnosticReport(Guid.NewGuid(), DateTime.UtcNow, platform, NumericVersion(appVersion),
            NumericVersion(osVersion), severity, component, ExceptionTypes.Contains(type) ? type : "OtherException",
            methods.ToArray(), 1);
    }

    /// <summary>
    /// For "&lt;Run&gt;d__5" the '&gt;' is at index 4, so this returns "Run"; a missing '&gt;' (-1)
    /// or an empty name as in "&lt;&gt;" gives "Unknown".
    /// </summary>
    private static string BetweenAngles(string value)
    {
        var end = value.IndexOf('>');
        return end <= 1 ? "Unknown" : value.Substring(1, end - 1);
    }

    /// <summary>
    /// A null report is rejected. The timestamp must be of UTC kind and lie between 30 days before
    /// and 5 minutes after nowUtc, which defaults to the current UTC time. Count must be 1 to 9999,
    /// and there may be at most 12 methods of up to 190 characters, each matching MethodPattern.
    /// </summary>
    public static bool IsValid(DiagnosticReport report, DateTime? nowUtc = null) => report is not null &&
        report.ReportId != Guid.Empty && report.OccurredAtUtc.Kind == DateTimeKind.Utc &&
        report.OccurredAtUtc >= (nowUtc ?? DateTime.UtcNow).AddDays(-30) &&
        report.OccurredAtUtc <= (nowUtc ?? DateTime.UtcNow).AddMinutes(5) &&
        Enum.IsDefined(report.Platform) && Enum.IsDefined(report.Severity) && Enum.IsDefined(report.Component) &&
        report.AppVersion is { Length: <= 32 } && VersionPattern().IsMatch(report.AppVersion) &&
        report.OsVersion is { Length: <= 32 } && VersionPattern().IsMatch(report.OsVersion) &&
        report.ExceptionType is not null && ExceptionTypes.Contains(report.ExceptionType) && report.Count is >= 1 and <= 9999 &&
        report.StackMethods is { Count: <= 12 } &&
        report.StackMethods.All(m => m is { Length: <= 190 } && MethodPattern().IsMatch(m));
}

public static class DiagnosticPreviewText
{
    /// <summary>
    /// Each field goes on its own labelled line, with the date and count formatted invariantly; a
    /// blank line and a methods label follow, then one method per line.
    /// </summary>
    public static string Format(DiagnosticReport report, string? language) => string.Join(Environment.NewLine, [
        L("id", language) + ": " + report.ReportId.ToString("D"),
        L("date", language) + ": " + report.OccurredAtUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture),
        L("platform", language) + ": " + report.Platform,
        L("app", language) + ": " + report.AppVersion,
        L("os", language) + ": " + report.OsVersion,
        L("severity", language) + ": " + report.Severity,
        L("component", language) + ": " + report.Component,
        L("exception", language) + ": " + report.ExceptionType,
        L("count", language) + ": " + report.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "",
        L("methods", language) + ":",
        string.Join(Environment.NewLine, report.StackMethods)]);

    /// <summary>
    /// Labels are looked up under keys prefixed with "diagnostics_", so "id" is looked up as
    /// "diagnostics_id".
    /// </summary>
    private static string L(string key, string? language) => CommunicationUiText.Get("diagnostics_" + key, language);
}
