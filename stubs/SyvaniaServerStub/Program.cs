// SyvaniaServerStub: a STAND-IN for the Syvania platform server, made only for running and testing
// the Windows client in this repository. It is NOT the real server and is not part of the product:
// it listens on 127.0.0.1 only, keeps everything it receives in memory (lost when it stops), reads
// its accounts from accounts.json beside it, creates no licence on its own and sends no e-mail
// (codes that a real server would mail are written to its console).
//
// Start: dotnet run --project stubs/SyvaniaServerStub -- --port 5080
// Paths and shapes follow the client's SyvaniaServerClient, CommunicationTransport.cs and
// WindowsUpdateService.cs; JSON uses the ASP.NET web defaults (camelCase, enums as numbers).

using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Shared.Updates;

namespace Syvania.ServerStub;

public static partial class Program
{
    public const string ApiVersion = "stub-1";
    internal static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    internal static Store S = null!;

    public static int Main(string[] args)
    {
        var port = 5080;
        var accountsPath = Path.Combine(AppContext.BaseDirectory, "accounts.json");
        var releasesPath = Path.Combine(AppContext.BaseDirectory, "releases");
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--port" when int.TryParse(value, out var p) && p is > 0 and < 65536: port = p; i++; break;
                case "--urls":
                    // Only a loopback address is accepted; the stand-in always binds 127.0.0.1.
                    if (!Uri.TryCreate(value.Split(';')[0], UriKind.Absolute, out var uri) || !uri.IsLoopback || uri.Scheme != "http")
                    {
                        Console.Error.WriteLine("--urls must be http://127.0.0.1:<port>");
                        return 2;
                    }
                    port = uri.Port; i++; break;
                case "--accounts": accountsPath = Path.GetFullPath(value); i++; break;
                case "--releases": releasesPath = Path.GetFullPath(value); i++; break;
                default:
                    Console.Error.WriteLine($"Unknown argument '{args[i]}'. Use --port N, --urls http://127.0.0.1:N, --accounts FILE, --releases DIR.");
                    return 2;
            }
        }

        S = Store.Load(accountsPath, releasesPath);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 300L * 1024 * 1024);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 300L * 1024 * 1024);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            try
            {
                var path = ctx.Request.Path.Value ?? "";
                if (NeedsToken(path)) ctx.Items["caller"] = S.Authenticate(ctx, path);
                await next();
            }
            catch (ApiException e) { await WriteError(ctx, e.Status, e.Code, e.Detail); }
            catch (BadHttpRequestException e) { await WriteError(ctx, e.StatusCode, "invalid_request", e.Message); }
            catch (Exception e) when (!ctx.RequestAborted.IsCancellationRequested)
            {
                Console.Error.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}: {e}");
                await WriteError(ctx, 500, "server_error", e.GetType().Name + ": " + e.Message);
            }
        });

        MapAccounts(app);
        MapInventory(app);
        MapDeals(app);
        MapCommunication(app);
        MapCrm(app);
        app.MapFallback((HttpContext ctx) => Fail(404, "not_found", $"{ctx.Request.Method} {ctx.Request.Path} is not served by the stand-in."));

        Console.WriteLine($"Syvania server stand-in (not the real server) on http://127.0.0.1:{port}/ — accounts: {accountsPath}");
        app.Run();
        return 0;
    }

    /// <summary>Health, sign-in and password recovery go without a token; so do the update manifest and
    /// installer downloads, because WindowsUpdateService sends no Authorization header.</summary>
    static bool NeedsToken(string path)
    {
        var p = path.TrimEnd('/').ToLowerInvariant();
        if (p.StartsWith("/downloads/windows/", StringComparison.Ordinal)) return false;
        if (!p.StartsWith("/api/", StringComparison.Ordinal)) return false;
        return p is not ("/api/health" or "/api/auth/login" or "/api/auth/password/request" or "/api/auth/password/complete" or "/api/updates/windows/latest");
    }

    // ---- errors and JSON helpers ----

    internal sealed class ApiException(int status, string code, string detail) : Exception(detail)
    {
        public int Status { get; } = status;
        public string Code { get; } = code;
        public string Detail { get; } = detail;
    }

    internal static ApiException Err(int status, string code, string detail = "") => new(status, code, detail.Length > 0 ? detail : code.Replace('_', ' '));

    internal static IResult Fail(int status, string code, string detail = "") =>
        Results.Json(new { error = code, detail = detail.Length > 0 ? detail : code.Replace('_', ' ') }, Web, statusCode: status);

    static Task WriteError(HttpContext ctx, int status, string code, string detail)
    {
        if (ctx.Response.HasStarted) return Task.CompletedTask;
        ctx.Response.Clear();
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(new { error = code, detail }, Web);
    }

    internal static IResult Ok(object? value) => Results.Json(value, Web);

    /// <summary>Reads and deserializes the body; malformed or empty JSON is a 400 with the given code.</summary>
    internal static async Task<T> Body<T>(HttpContext ctx, string code = "invalid_request")
    {
        try
        {
            return await ctx.Request.ReadFromJsonAsync<T>(Web, ctx.RequestAborted) ?? throw Err(400, code, "The request body is empty.");
        }
        catch (JsonException e) { throw Err(400, code, "The request body is not valid JSON for this endpoint: " + e.Message); }
        catch (InvalidOperationException e) { throw Err(400, code, e.Message); }
        catch (NotSupportedException e) { throw Err(400, code, e.Message); }
    }

    internal static JsonObject Node(object value) => (JsonObject)JsonSerializer.SerializeToNode(value, value.GetType(), Web)!;

    /// <summary>Copies one record into another by property name (through JSON; null values are left
    /// out so the target's defaults stay).</summary>
    internal static T Map<T>(object value)
    {
        var node = JsonSerializer.SerializeToNode(value, value.GetType(), Web)!;
        StripNulls(node);
        return node.Deserialize<T>(Web)!;
    }

    static void StripNulls(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            foreach (var key in o.Where(p => p.Value is null).Select(p => p.Key).ToArray()) o.Remove(key);
            foreach (var p in o) StripNulls(p.Value);
        }
        else if (node is JsonArray a) foreach (var x in a) StripNulls(x);
    }

    internal static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    internal static string Sha256Hex(string text) => Sha256Hex(System.Text.Encoding.UTF8.GetBytes(text));

    internal static Caller C(HttpContext ctx) => (Caller)ctx.Items["caller"]!;

    internal static DateTime Now => DateTime.UtcNow;

    internal static DateTime Utc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    internal static int? Next(int offset, int size, int total) => offset + size < total ? offset + size : null;

    // ---- health, authentication, sessions, preferences, users, audit, download codes, updates ----

    static void MapAccounts(WebApplication app)
    {
        app.MapGet("/api/health", () => Ok(new { apiVersion = ApiVersion, databaseState = "in-memory", serverTimeUtc = DateTimeOffset.UtcNow }));

        app.MapPost("/api/auth/login", async (HttpContext ctx) =>
        {
            var body = await Body<LoginRequest>(ctx, "invalid_request");
            lock (S.Gate) return Ok(S.SignIn(body));
        });

        app.MapGet("/api/auth/me", (HttpContext ctx) => { lock (S.Gate) return Ok(S.Identity(C(ctx))); });

        app.MapPost("/api/auth/logout", (HttpContext ctx) =>
        {
            lock (S.Gate) S.Sessions.Remove(C(ctx).Session.Token);
            return Results.NoContent();
        });

        app.MapPost("/api/auth/role-session", async (HttpContext ctx) =>
        {
            var body = await Body<RoleSessionRequest>(ctx, "role_session_invalid");
            lock (S.Gate) return Ok(S.StartRoleSession(C(ctx), body));
        });

        app.MapPost("/api/auth/sessions/revoke-all", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                return Ok(new { revokedCount = S.RevokeSessions(caller.User.Id, keep: caller.Session.Id) });
            }
        });

        app.MapPost("/api/auth/password/request", async (HttpContext ctx) =>
        {
            var body = await Body<PasswordCodeRequest>(ctx, "invalid_request");
            lock (S.Gate)
            {
                var user = S.FindUser(body.Email);
                if (user is null || !user.IsActive)
                    return Ok(new { emailDeliveryAvailable = false, activeAccountFound = false, expiresAtUtc = (DateTimeOffset?)null });
                if (S.TooManyAttempts("reset:" + user.Id)) throw Err(429, "too_many_attempts");
                S.NoteAttempt("reset:" + user.Id);
                var expires = S.IssuePasswordCode(user, "password recovery");
                return Ok(new { emailDeliveryAvailable = false, activeAccountFound = true, expiresAtUtc = expires });
            }
        });

        app.MapPost("/api/auth/password/complete", async (HttpContext ctx) =>
        {
            var body = await Body<PasswordCompleteRequest>(ctx, "password_code_invalid");
            lock (S.Gate)
            {
                S.CompletePassword(body);
                return Results.NoContent();
            }
        });

        app.MapPut("/api/preferences/theme", async (HttpContext ctx) =>
        {
            var body = await Body<ThemePreferenceRequest>(ctx, "theme_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (body.CompanyId != Guid.Empty && body.CompanyId != caller.Company.Id) throw Err(403, "theme_forbidden", "The theme preference belongs to the signed-in company.");
                if (body.PreferredThemeId is { } id && !Syvania.Core.Appearance.SyvaniaThemeCatalog.IsKnown(id))
                    throw Err(400, "theme_invalid", $"Unknown theme '{id}'.");
                caller.User.PreferredThemeId = body.UseCompanyTheme ? null : body.PreferredThemeId;
                // An administrator's company theme is enforced for the company; a null theme lifts it.
                if (body.UseCompanyTheme && (caller.IsPlatformAdmin || caller.IsCompanyAdmin)) caller.Company.EnforcedThemeId = body.PreferredThemeId;
                caller.User.UpdatedAtUtc = Now;
                var identity = S.Identity(caller);
                return Ok(new { identity.PreferredThemeId, identity.CompanyThemeId, identity.EffectiveThemeId, identity.IsCompanyThemeEnforced });
            }
        });

        app.MapGet("/api/users", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (!caller.IsPlatformAdmin && !caller.IsCompanyAdmin) throw Err(403, "user_forbidden");
                return Ok(S.Users.Values.Where(u => caller.IsPlatformAdmin || u.CompanyId == caller.Company.Id)
                    .OrderBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .Select(u => new { u.Id, u.CompanyId, u.DisplayName, u.Email, u.Role, u.IsActive, u.MustSetPassword, u.EmailConfirmed }).ToArray());
            }
        });

        app.MapPut("/api/users/{id:guid}", async (HttpContext ctx, Guid id) =>
        {
            var body = await Body<UserSaveRequest>(ctx, "user_invalid");
            lock (S.Gate) return Ok(new { invitationSent = S.SaveUser(C(ctx), id, body) });
        });

        app.MapPost("/api/users/{id:guid}/password-reset", (HttpContext ctx, Guid id) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                var user = S.ManagedUser(caller, id);
                if (!user.IsActive) throw Err(409, "account_inactive");
                if (S.TooManyAttempts("reset:" + user.Id)) throw Err(429, "too_many_attempts");
                S.NoteAttempt("reset:" + user.Id);
                var expires = S.IssuePasswordCode(user, "password reset by " + caller.User.Email);
                S.Audit(caller, "UserAccount", user.DisplayName, "PasswordReset", "Password", null, "reset code issued", user.CompanyId);
                return Ok(new { expiresAtUtc = expires });
            }
        });

        app.MapPost("/api/users/{id:guid}/sessions/revoke", (HttpContext ctx, Guid id) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                var user = S.ManagedUser(caller, id);
                return Ok(new { revokedCount = S.RevokeSessions(user.Id, keep: caller.Session.Id) });
            }
        });

        app.MapGet("/api/audit", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (!caller.IsPlatformAdmin && !caller.IsCompanyAdmin) throw Err(403, "audit_forbidden");
                return Ok(S.AuditRows.Where(r => caller.IsPlatformAdmin || r.CompanyId == caller.Company.Id)
                    .OrderByDescending(r => r.OccurredAtUtc).Take(1000)
                    .Select(r => new { r.OccurredAtUtc, r.CompanyName, r.ActorName, r.ActingRole, r.EntityType, r.EntityName, r.Action, r.FieldName, r.OldValue, r.NewValue }).ToArray());
            }
        });

        app.MapGet("/api/download-codes", (HttpContext ctx) =>
        {
            lock (S.Gate)
            {
                RequirePlatformAdmin(C(ctx), "download_code_forbidden");
                return Ok(S.DownloadCodes.Values.OrderByDescending(c => c.CreatedAtUtc).Select(c => c.View()).ToArray());
            }
        });

        app.MapPost("/api/download-codes", async (HttpContext ctx) =>
        {
            var body = await Body<DownloadCodeRequest>(ctx, "download_code_invalid");
            lock (S.Gate)
            {
                var caller = C(ctx);
                RequirePlatformAdmin(caller, "download_code_forbidden");
                var name = body.RecipientName?.Trim() ?? "";
                var email = body.RecipientEmail?.Trim() ?? "";
                if (name.Length is < 1 or > 200 || email.Length > 0 && (email.Length is < 3 or > 320 || !email.Contains('@')))
                    throw Err(400, "download_code_invalid", "A recipient name is required; an e-mail, if given, must be valid.");
                if (body.ValidDays is < 1 or > 365 || body.MaximumDownloads is < 1 or > 1000)
                    throw Err(400, "download_code_invalid", "Valid days must be 1..365 and maximum downloads 1..1000.");
                var code = new DownloadCode
                {
                    RecipientName = name, RecipientEmail = email, ExpiresAtUtc = Now.AddDays(body.ValidDays),
                    MaximumDownloads = body.MaximumDownloads, AccessCode = RandomCode(12)
                };
                S.DownloadCodes[code.Id] = code;
                S.Audit(caller, "DownloadAccessCode", name, "Created", "RecipientEmail", null, email);
                return Ok(new { code.Id, code.RecipientName, code.RecipientEmail, code.ExpiresAtUtc, code.MaximumDownloads, code.AccessCode });
            }
        });

        app.MapPost("/api/download-codes/{id:guid}/revoke", (HttpContext ctx, Guid id) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                RequirePlatformAdmin(caller, "download_code_forbidden");
                var code = S.DownloadCodes.GetValueOrDefault(id) ?? throw Err(404, "download_code_not_found");
                if (code.IsActive)
                {
                    code.IsActive = false;
                    code.RevokedAtUtc = Now;
                    S.Audit(caller, "DownloadAccessCode", code.RecipientName, "Revoked", "IsActive", "True", "False");
                }
                return Results.NoContent();
            }
        });

        app.MapGet("/api/updates/windows/latest", () =>
        {
            lock (S.Gate) return S.LatestRelease() is { } release ? Ok(release.Manifest) : Fail(404, "update_not_found", "No installer in the stand-in's releases folder.");
        });

        // Internal release notes, newest first, from the .txt files beside the installers.
        app.MapGet("/api/updates/windows/notes", (HttpContext ctx, string? channel, int? page, int? pageSize) =>
        {
            lock (S.Gate)
            {
                var caller = C(ctx);
                if (!ReleaseNotesAccessPolicy.CanReadInternal(caller.Company.Type, caller.User.Role, isTestView: false)) throw Err(403, "release_notes_forbidden");
                if (!string.Equals(channel ?? "stable", "stable", StringComparison.OrdinalIgnoreCase)) return Ok(new InternalReleaseNotesPage([], 0));
                var size = Math.Clamp(pageSize ?? InternalReleaseNotesPage.MaximumPageSize, 1, InternalReleaseNotesPage.MaximumPageSize);
                var number = Math.Max(1, page ?? 1);
                var all = S.ReleaseNotes();
                return Ok(new InternalReleaseNotesPage(all.Skip((number - 1) * size).Take(size).ToArray(), all.Count));
            }
        });

        app.MapGet("/downloads/windows/{file}", (string file) =>
        {
            lock (S.Gate)
            {
                var release = S.LatestRelease();
                if (release is null || !string.Equals(release.Manifest.InstallerFileName, file, StringComparison.Ordinal)) return Fail(404, "update_not_found");
                return Results.File(release.Path, "application/octet-stream", file);
            }
        });
    }

    internal static void RequirePlatformAdmin(Caller caller, string code)
    {
        if (!caller.IsPlatformAdmin) throw Err(403, code);
    }

    internal static string RandomCode(int length)
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return string.Create(length, 0, (span, _) => { for (var i = 0; i < span.Length; i++) span[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]; });
    }
}

public sealed record LoginRequest(string Email, string Password);
public sealed record RoleSessionRequest(Guid CompanyId, UserRole Role);
public sealed record PasswordCodeRequest(string Email);
public sealed record PasswordCompleteRequest(string Email, string Code, string NewPassword);
public sealed record ThemePreferenceRequest(string? PreferredThemeId, bool UseCompanyTheme, Guid CompanyId, UserRole ActiveRole);
public sealed record UserSaveRequest(Guid CompanyId, string DisplayName, string Email, UserRole Role, bool IsActive);
public sealed record DownloadCodeRequest(string RecipientName, string RecipientEmail, int ValidDays, int MaximumDownloads);

/// <summary>The identity shape the client reads (ServerIdentity).</summary>
public sealed record IdentityView(
    Guid UserId, Guid CompanyId, string DisplayName, string Email, UserRole Role, string CompanyName, CompanyType CompanyType,
    bool IsDemoEnvironment, DateTime? DemoExpiresAtUtc, string? PreferredThemeId, string? CompanyThemeId, string? EffectiveThemeId,
    bool IsCompanyThemeEnforced, CompanyType? OrganizationType, AccountAccessSnapshot? Access);
