using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Syvania.Core.Communication;
using Syvania.Core.Crm;
using Syvania.Core.Diagnostics;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Shared.Updates;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// HTTP client of the Syvania server. One HttpClient on ServerAddress (relative request paths) and
/// the session token, which is put on each request as a Bearer header. Members that return a
/// result record never throw for server or network failures; ServerReached is false only when no
/// answer came (network error or timeout). The other members throw.
/// </summary>
public sealed class SyvaniaServerClient : ICustomerSyncTransport, IPrivateInventoryTransport, IPrivateMediaTransport, ICrmWorkTransport
{
    /// <summary>
    /// Used when server-address.txt is absent or holds no valid address.
    /// </summary>
    public const string DefaultServerAddress = "http://127.0.0.1:5080/";

    /// <summary>
    /// Marks an answer that arrived but could not be read; Unwrap, UnwrapSync and UnwrapCrm each
    /// turn it into their own exception or "invalid" code.
    /// </summary>
    private const string InvalidResponseCode = "invalid_response";
    /// <summary>
    /// Marks a request that got no answer; Describe leaves this code out of its text, so only the
    /// detail is shown.
    /// </summary>
    private const string UnavailableCode = "server_unavailable";
    /// <summary>
    /// Applies to every JSON call through SendJsonAsync and SendAsync, counted from sending until
    /// the body has been read.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(45);
    // File transfers (private media up to 256 MiB) get a longer ceiling than JSON calls.
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive reading, for bodies sent and
    /// received alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One client shared by every transport and session handed out, so they all see the token
    /// changes of this instance.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Guards the token and both inventory fields together, so a token change and the inventory
    /// reset happen as one step.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Empty means no session; requests then go without an Authorization header.
    /// </summary>
    private string _token = string.Empty;
    /// <summary>
    /// Pages collected since the last download from offset 0; null while no collection is running.
    /// </summary>
    private List<PrivateInventorySnapshot>? _privateInventoryPages;
    private IReadOnlyList<PrivateInventorySnapshot>? _privateInventory;

    public SyvaniaServerClient(Uri serverAddress, bool isRoleWorkspace = false)
    {
        ArgumentNullException.ThrowIfNull(serverAddress);
        // An address returned by ReadConfiguredServerAddress passes this check, because it is held
        // to the same rules.
        if (!IsUsableAddress(serverAddress))
            throw new ArgumentException("The server address must be an absolute http or https address without user info, query or fragment.", nameof(serverAddress));
        // Relative paths such as "api/health" only resolve below the address when it ends in '/'.
        ServerAddress = serverAddress.AbsoluteUri.EndsWith('/') ? serverAddress : new Uri(serverAddress.AbsoluteUri + "/");
        IsRoleWorkspace = isRoleWorkspace;
        // Timeouts are set per request, so the shared client itself never times out.
        _http = new HttpClient { BaseAddress = ServerAddress, Timeout = Timeout.InfiniteTimeSpan };
    }

    public Uri ServerAddress { get; }

    public bool IsRoleWorkspace { get; }

    /// <summary>
    /// Looks only at the local token; whether the server still accepts it shows only through
    /// ValidateSessionAsync.
    /// </summary>
    public bool HasServerSession => !string.IsNullOrWhiteSpace(CurrentToken);

    /// <summary>
    /// The server's private inventory as of the last complete download (all pages from offset 0);
    /// null until one finished in this session.
    /// </summary>
    public IReadOnlyList<PrivateInventorySnapshot>? CurrentPrivateInventoryStatus
    {
        // The array published by RememberPrivateInventory is replaced as a whole and never changed
        // in place.
        get { lock (_sync) return _privateInventory; }
    }

    private string CurrentToken
    {
        // Read under the lock because SetToken can run while requests on other threads read the
        // token.
        get { lock (_sync) return _token; }
    }

    /// <summary>
    /// Reads ApplicationPaths.ServerConnectionPreferencePath (server-address.txt, first non-empty
    /// line). An absent, unreadable or invalid file gives DefaultServerAddress.
    /// </summary>
    public static Uri ReadConfiguredServerAddress()
    {
        // Only IO and access errors fall back to the default; any other exception propagates.
        try
        {
            var path = ApplicationPaths.ServerConnectionPreferencePath;
            if (File.Exists(path))
            {
                // Lines are trimmed and the first non-empty one is taken; later lines are ignored,
                // and an empty file gives the default.
                var line = File.ReadLines(path).Select(text => text.Trim()).FirstOrDefault(text => text.Length > 0);
                // A relative address, another scheme, user info, a query or a fragment falls
                // through to the default instead of throwing; a missing trailing slash is added as
                // in the constructor.
                if (line is not null && Uri.TryCreate(line, UriKind.Absolute, out var address) && IsUsableAddress(address))
                    return address.AbsoluteUri.EndsWith('/') ? address : new Uri(address.AbsoluteUri + "/");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return new Uri(DefaultServerAddress);
    }

    /// <summary>
    /// A query or fragment on the base would be dropped when relative request paths are resolved
    /// against it.
    /// </summary>
    private static bool IsUsableAddress(Uri address) =>
        address.IsAbsoluteUri
        && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps)
        && string.IsNullOrEmpty(address.UserInfo)
        && string.IsNullOrEmpty(address.Query)
        && string.IsNullOrEmpty(address.Fragment);

    /// <summary>
    /// Drops the token locally; transports and sessions handed out before stop working.
    /// </summary>
    public void ClearSession() => SetToken(string.Empty);

    /// <summary>
    /// Ends the session on the server (best effort; an unreachable server is not an error) and
    /// drops the token locally.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The logout result is ignored, so an unreachable server or a refused token still ends in
        // ClearSession.
        if (HasServerSession)
            await SendAsync(HttpMethod.Post, "api/auth/logout", null, ct);
        ClearSession();
    }

    /// <summary>
    /// Inventory state belongs to one session; clearing it here keeps pages of the old token out of
    /// the next session's inventory.
    /// </summary>
    private void SetToken(string token)
    {
        lock (_sync)
        {
            _token = token;
            _privateInventoryPages = null;
            _privateInventory = null;
        }
    }

    // ----- Communication and diagnostics -----

    public ICommunicationTransport CreateCommunicationTransport()
    {
        // The token at creation and a getter for the live token are both handed over.
        var token = CurrentToken;
        return new CommunicationTransport(_http, () => CurrentToken, token);
    }

    public ServerCommunicationSession CreateCommunicationSession()
    {
        var token = CurrentToken;
        return new ServerCommunicationSession(
            new CommunicationTransport(_http, () => CurrentToken, token),
            () => IsCurrentToken(token));
    }

    public ServerDiagnosticSession CreateDiagnosticSession()
    {
        var token = CurrentToken;
        return new ServerDiagnosticSession(
            new CommunicationTransport(_http, () => CurrentToken, token),
            () => IsCurrentToken(token));
    }

    /// <summary>
    /// An empty or blank token is never current, even when the live token is empty as well.
    /// </summary>
    private bool IsCurrentToken(string token) =>
        !string.IsNullOrWhiteSpace(token) && string.Equals(token, CurrentToken, StringComparison.Ordinal);

    // ----- Health, authentication, sessions, preferences -----

    public async Task<ServerConnectionResult> CheckConnectionAsync(CancellationToken ct = default)
    {
        // Anonymous, so the check works before login and sends no token.
        var result = await SendJsonAsync<HealthResponse>(HttpMethod.Get, "api/health", null, ct, anonymous: true);
        // A missing version or database state becomes an empty string; the time is this machine's
        // clock when the answer was handled.
        return result.IsSuccessful && result.Payload is { } health
            ? new ServerConnectionResult(true, health.ApiVersion ?? string.Empty, health.DatabaseState ?? string.Empty, string.Empty, DateTimeOffset.UtcNow)
            : ServerConnectionResult.Unavailable(Describe(result));
    }

    public async Task<ServerAuthenticationResult> AuthenticateAsync(string email, string password, CancellationToken ct = default)
    {
        // Only the email is trimmed; spaces around the password count.
        var result = await SendJsonAsync<LoginResponse>(HttpMethod.Post, "api/auth/login",
            new LoginRequest(email.Trim(), password, "windows", ProductVersion.Current), ct, anonymous: true);
        // Unreachable, refused and empty answers give different results; the token is stored only
        // after all three checks pass.
        if (!result.ServerReached) return ServerAuthenticationResult.Unavailable(result.Detail);
        if (!result.IsSuccessful) return ServerAuthenticationResult.Rejected(result.ErrorCode, Describe(result));
        if (result.Payload is not { Identity: not null } login || string.IsNullOrWhiteSpace(login.Token))
            return ServerAuthenticationResult.Rejected(InvalidResponseCode, "The server returned no session.");
        // Also resets any private inventory collected under an earlier token.
        SetToken(login.Token);
        return ServerAuthenticationResult.Authenticated(login.Identity);
    }

    /// <summary>
    /// Asks the server, with this client's session, for a role session in the company and role (a
    /// platform administrator's "work in company role"). On success roleClient, a role-workspace
    /// client of the same server, holds the new session and the identity is the role's; this
    /// client keeps its own session.
    /// </summary>
    public async Task<ServerAuthenticationResult> StartRoleSessionAsync(Guid companyId, UserRole role, SyvaniaServerClient roleClient, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(roleClient);
        // A role session stored on this client would replace its own token, so a distinct
        // role-workspace client on the same address is required.
        if (!roleClient.IsRoleWorkspace || roleClient == this || roleClient.ServerAddress != ServerAddress)
            throw new ArgumentException("The role session needs a separate role-workspace client of the same server.", nameof(roleClient));
        // Sent with this client's own token.
        var result = await SendJsonAsync<LoginResponse>(HttpMethod.Post, "api/auth/role-session", new RoleSessionRequest(companyId, role), ct);
        if (!result.ServerReached) return ServerAuthenticationResult.Unavailable(result.Detail);
        if (!result.IsSuccessful) return ServerAuthenticationResult.Rejected(result.ErrorCode, Describe(result));
        if (result.Payload is not { Identity: not null } session || string.IsNullOrWhiteSpace(session.Token))
            return ServerAuthenticationResult.Rejected(InvalidResponseCode, "The server returned no session.");
        // Only roleClient changes; this client's token and inventory stay as they were.
        roleClient.SetToken(session.Token);
        return ServerAuthenticationResult.Authenticated(session.Identity);
    }

    public async Task<ServerSessionValidationResult> ValidateSessionAsync(CancellationToken ct = default)
    {
        var result = await SendJsonAsync<ServerIdentity>(HttpMethod.Get, "api/auth/me", null, ct);
        if (!result.ServerReached) return ServerSessionValidationResult.Unavailable(result.Detail);
        // Any answered failure, such as a 401, gives Invalid; only a missing answer gives
        // Unavailable.
        return result.IsSuccessful && result.Payload is not null
            ? ServerSessionValidationResult.Valid(result.Payload)
            : ServerSessionValidationResult.Invalid(result.ErrorCode, Describe(result));
    }

    public async Task<ServerSessionManagementResult> RevokeOtherSessionsAsync(CancellationToken ct = default)
    {
        var result = await SendJsonAsync<RevokedSessions>(HttpMethod.Post, "api/auth/sessions/revoke-all", null, ct);
        return result.IsSuccessful && result.Payload is not null
            ? ServerSessionManagementResult.Succeeded(result.Payload.RevokedCount)
            : ServerSessionManagementResult.Failed(Describe(result));
    }

    public async Task<ServerSessionManagementResult> RevokeSessionsAsync(Guid userId, CancellationToken ct = default)
    {
        // Guids go into paths in "D" form, 36 characters with hyphens, as in every path here.
        var result = await SendJsonAsync<RevokedSessions>(HttpMethod.Post, $"api/users/{userId:D}/sessions/revoke", null, ct);
        return result.IsSuccessful && result.Payload is not null
            ? ServerSessionManagementResult.Succeeded(result.Payload.RevokedCount)
            : ServerSessionManagementResult.Failed(Describe(result));
    }

    public async Task<PasswordRecoveryResult> RequestPasswordCodeAsync(string email, CancellationToken ct = default)
    {
        var result = await SendJsonAsync<PasswordCodeResponse>(HttpMethod.Post, "api/auth/password/request",
            new PasswordCodeRequest(email.Trim()), ct, anonymous: true);
        if (!result.ServerReached) return PasswordRecoveryResult.Unavailable(result.Detail);
        // ActiveAccountFound and ExpiresAtUtc may be null and are passed on as given.
        return result.IsSuccessful && result.Payload is { } code
            ? PasswordRecoveryResult.Succeeded(code.EmailDeliveryAvailable, code.ActiveAccountFound, code.ExpiresAtUtc)
            : PasswordRecoveryResult.Failed(result.ErrorCode, Describe(result));
    }

    public async Task<PasswordRecoveryResult> CompletePasswordRecoveryAsync(string email, string code, string newPassword, CancellationToken ct = default)
    {
        // The code is trimmed like the email; the new password is sent exactly as typed.
        var result = await SendAsync(HttpMethod.Post, "api/auth/password/complete",
            new PasswordCompleteRequest(email.Trim(), code.Trim(), newPassword), ct, anonymous: true);
        if (!result.ServerReached) return PasswordRecoveryResult.Unavailable(result.Detail);
        // Success carries no body, so no delivery, account or expiry details are known.
        return result.IsSuccessful
            ? PasswordRecoveryResult.Succeeded(false, null, null)
            : PasswordRecoveryResult.Failed(result.ErrorCode, Describe(result));
    }

    public async Task<ServerThemePreferenceResult> UpdateThemePreferenceAsync(
        string? preferredThemeId,
        bool useCompanyTheme,
        Guid companyId,
        UserRole activeRole,
        CancellationToken ct = default)
    {
        var result = await SendJsonAsync<ServerThemePreference>(HttpMethod.Put, "api/preferences/theme",
            new ThemePreferenceRequest(preferredThemeId, useCompanyTheme, companyId, activeRole), ct);
        return result.IsSuccessful && result.Payload is not null
            ? ServerThemePreferenceResult.Succeeded(result.Payload)
            : ServerThemePreferenceResult.Failed(Describe(result));
    }

    // ----- Users, audit, download codes -----

    public async Task<IReadOnlyList<OnlineUser>> ReadCompanyUsersAsync(CancellationToken ct = default) =>
        Unwrap(await SendJsonAsync<OnlineUser[]>(HttpMethod.Get, "api/users", null, ct));

    public async Task<ServerUserSaveResult> SaveUserAsync(
        Guid userId,
        Guid companyId,
        string displayName,
        string email,
        UserRole role,
        bool isActive,
        CancellationToken ct = default)
    {
        var result = await SendJsonAsync<UserSaveResponse>(HttpMethod.Put, $"api/users/{userId:D}",
            new UserSaveRequest(companyId, displayName, email, role, isActive), ct);
        return result.IsSuccessful && result.Payload is not null
            ? ServerUserSaveResult.Succeeded(result.Payload.InvitationSent)
            : ServerUserSaveResult.Failed(result.ErrorCode, Describe(result));
    }

    public async Task<ServerUserPasswordResetResult> ResetUserPasswordAsync(Guid userId, CancellationToken ct = default)
    {
        var result = await SendJsonAsync<PasswordResetResponse>(HttpMethod.Post, $"api/users/{userId:D}/password-reset", null, ct);
        return result.IsSuccessful && result.Payload is not null
            ? ServerUserPasswordResetResult.Succeeded(result.Payload.ExpiresAtUtc)
            : ServerUserPasswordResetResult.Failed(result.ErrorCode, Describe(result));
    }

    public async Task<IReadOnlyList<AuditEntry>> ReadAuditAsync(CancellationToken ct = default) =>
        Unwrap(await SendJsonAsync<AuditEntry[]>(HttpMethod.Get, "api/audit", null, ct));

    public async Task<ServerCatalogResult<IReadOnlyList<ServerDownloadAccessCode>>> GetDownloadAccessCodesAsync(CancellationToken ct = default)
    {
        var result = await SendJsonAsync<ServerDownloadAccessCode[]>(HttpMethod.Get, "api/download-codes", null, ct);
        // Payload is never null on success, because ReadJsonAsync throws on a JSON null.
        return result.IsSuccessful
            ? ServerCatalogResult<IReadOnlyList<ServerDownloadAccessCode>>.Succeeded(result.Payload!)
            : Relabel<ServerDownloadAccessCode[], IReadOnlyList<ServerDownloadAccessCode>>(result);
    }

    public Task<ServerCatalogResult<CreatedServerDownloadAccessCode>> CreateDownloadAccessCodeAsync(
        string recipientName,
        string recipientEmail,
        int validDays,
        int maximumDownloads,
        CancellationToken ct = default) =>
        SendJsonAsync<CreatedServerDownloadAccessCode>(HttpMethod.Post, "api/download-codes",
            new DownloadCodeRequest(recipientName, recipientEmail, validDays, maximumDownloads), ct);

    public async Task<ServerCatalogResult<bool>> RevokeDownloadAccessCodeAsync(Guid id, CancellationToken ct = default)
    {
        var result = await SendAsync(HttpMethod.Post, $"api/download-codes/{id:D}/revoke", null, ct);
        // A failure is returned as it is, with Payload false.
        return result.IsSuccessful ? ServerCatalogResult<bool>.Succeeded(true) : result;
    }

    // ----- Catalog, media, licences, search -----

    public Task<ServerCatalogResult<CatalogSyncResponse>> DownloadCatalogAsync(CancellationToken ct = default) =>
        SendJsonAsync<CatalogSyncResponse>(HttpMethod.Get, "api/catalog", null, ct);

    public Task<ServerCatalogResult<CatalogPushResponse>> PushCatalogAsync(CatalogSyncRequest request, CancellationToken ct = default) =>
        SendJsonAsync<CatalogPushResponse>(HttpMethod.Post, "api/catalog", request, ct);

    public async Task<Guid[]> GetDeveloperCompanyIdsAsync(CancellationToken ct = default) =>
        Unwrap(await SendJsonAsync<Guid[]>(HttpMethod.Get, "api/catalog/developer-companies", null, ct));

    /// <summary>
    /// projectId is always in the query; unitId only when given.
    /// </summary>
    public Task<ServerCatalogResult<CatalogMediaListResponse>> GetCatalogMediaAsync(Guid projectId, Guid? unitId, CancellationToken ct = default) =>
        SendJsonAsync<CatalogMediaListResponse>(HttpMethod.Get,
            $"api/catalog/media?projectId={projectId:D}" + (unitId is { } unit ? $"&unitId={unit:D}" : string.Empty), null, ct);

    /// <summary>
    /// Payload is the path of the downloaded local copy.
    /// </summary>
    public Task<ServerCatalogResult<string>> DownloadCatalogMediaAsync(Guid mediaId, string fileName, CancellationToken ct = default) =>
        DownloadFileAsync($"api/catalog/media/{mediaId:D}/content", "catalog-media", mediaId, fileName, ct);

    /// <summary>
    /// Multipart metadata and file (≤ 40 MB). A file the server already holds (same client media
    /// id, or same content for the same unit) comes back with IsExisting instead of a second copy.
    /// </summary>
    public async Task<ServerCatalogResult<CatalogMediaUploadResponse>> UploadCatalogMediaAsync(
        Guid projectId,
        CatalogMediaUploadMetadata metadata,
        string? localPath,
        string originalFileName,
        CancellationToken ct = default)
    {
        // No request is sent; the result reports ServerReached false with code media_missing.
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
            return ServerCatalogResult<CatalogMediaUploadResponse>.Failed(false, "The local media file was not found.", "media_missing");
        // Declared before the form, so it is disposed after it and stays readable for the whole
        // upload.
        await using var file = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // An unusable file name is replaced by ClientMediaId, or by projectId when that is null,
        // in 32-digit form.
        using var form = new MultipartFormDataContent
        {
            { JsonContent.Create(metadata, options: Json), "metadata" },
            { new StreamContent(file), "file", SafeFileName(originalFileName, metadata.ClientMediaId ?? projectId) }
        };
        // TransferTimeout rather than RequestTimeout, since the body is a whole file.
        return await ExchangeAsync(HttpMethod.Post, $"api/catalog/projects/{projectId:D}/media", form,
            ReadJsonAsync<CatalogMediaUploadResponse>, TransferTimeout, false, ct);
    }

    public Task<ServerCatalogResult<CompanyLicenseSyncResponse>> PushCompanyLicensesAsync(CompanyLicenseSyncRequest request, CancellationToken ct = default) =>
        SendJsonAsync<CompanyLicenseSyncResponse>(HttpMethod.Post, "api/licenses/sync", request, ct);

    /// <summary>
    /// offset is passed as given; Unwrap throws on any failure.
    /// </summary>
    public async Task<CompanyInventoryPreviewPage> GetCompanyInventoryPreviewAsync(Guid companyId, int offset, CancellationToken ct = default) =>
        Unwrap(await SendJsonAsync<CompanyInventoryPreviewPage>(HttpMethod.Get,
            $"api/platform-workspace/companies/{companyId:D}/inventory?offset={offset}", null, ct));

    /// <summary>
    /// The scores come back in the order of the evidence; a different count is refused.
    /// </summary>
    public async Task<List<PropertyMatchScore>> GetPropertyMatchScoresAsync(IReadOnlyList<PropertyMatchEvidence> items, CancellationToken ct = default)
    {
        // Unwrap throws on failure, so scores is never null here.
        var scores = Unwrap(await SendJsonAsync<List<PropertyMatchScore>>(HttpMethod.Post, "api/search/match-scores", new PropertyMatchRequest(items), ct));
        // Scores are matched to evidence by position; with a different count, later scores would
        // belong to the wrong items.
        if (scores.Count != items.Count)
            throw new InvalidOperationException("The server returned a different number of match scores.");
        return scores;
    }

    // ----- Inventory and price list -----

    public Task<ServerCatalogResult<InventoryPriceList>> GetInventoryPriceListAsync(Guid projectId, CancellationToken ct = default) =>
        SendJsonAsync<InventoryPriceList>(HttpMethod.Get, $"api/catalog/projects/{projectId:D}/inventory-prices", null, ct);

    /// <summary>
    /// The server saves all changes or none; the answer is the project's new snapshot.
    /// </summary>
    public Task<ServerCatalogResult<InventoryPriceList>> PublishInventoryPricesAsync(Guid projectId, InventoryPriceRequest request, CancellationToken ct = default) =>
        SendJsonAsync<InventoryPriceList>(HttpMethod.Post, $"api/catalog/projects/{projectId:D}/inventory-prices", request, ct);

    // ----- Reservations -----

    public Task<ServerCatalogResult<ReservationCommandResponse>> CreateReservationAsync(ReservationCreateRequest request, CancellationToken ct = default) =>
        SendJsonAsync<ReservationCommandResponse>(HttpMethod.Post, "api/reservations", request, ct);

    public Task<ServerCatalogResult<ReservationDownloadResponse>> DownloadReservationsAsync(CancellationToken ct = default) =>
        SendJsonAsync<ReservationDownloadResponse>(HttpMethod.Get, "api/reservations", null, ct);

    public Task<ServerCatalogResult<ReservationFinancialSyncResponse>> SynchronizeReservationFinancialsAsync(
        Guid reservationId,
        ReservationFinancialSyncRequest request,
        CancellationToken ct = default) =>
        SendJsonAsync<ReservationFinancialSyncResponse>(HttpMethod.Put, $"api/reservations/{reservationId:D}/financials", request, ct);

    public Task<ServerCatalogResult<ReservationStatusCommandResponse>> UpdateReservationStatusAsync(
        Guid reservationId,
        ReservationStatusCommandRequest request,
        CancellationToken ct = default) =>
        SendJsonAsync<ReservationStatusCommandResponse>(HttpMethod.Post, $"api/reservations/{reservationId:D}/status", request, ct);

    // ----- Ownership -----

    public Task<ServerCatalogResult<OwnershipConflictReportResponse>> ReportOwnershipConflictAsync(OwnershipConflictReportRequest request, CancellationToken ct = default) =>
        SendJsonAsync<OwnershipConflictReportResponse>(HttpMethod.Post, "api/ownership/conflicts", request, ct);

    /// <summary>
    /// documentId is the idempotency key: sending the same document again does not add a copy.
    /// </summary>
    public async Task<ServerCatalogResult<OwnershipConflictDocumentItem>> UploadOwnershipConflictDocumentAsync(
        Guid serverConflictId,
        Guid documentId,
        string? localPath,
        string originalFileName,
        CancellationToken ct = default)
    {
        // As for catalog media: no request is sent, ServerReached is false and the code is
        // document_missing.
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
            return ServerCatalogResult<OwnershipConflictDocumentItem>.Failed(false, "The local document file was not found.", "document_missing");
        await using var file = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var form = new MultipartFormDataContent
        {
            { new StringContent(documentId.ToString("D")), "documentId" },
            { new StreamContent(file), "file", SafeFileName(originalFileName, documentId) }
        };
        return await ExchangeAsync(HttpMethod.Post, $"api/ownership/conflicts/{serverConflictId:D}/documents", form,
            ReadJsonAsync<OwnershipConflictDocumentItem>, TransferTimeout, false, ct);
    }

    public Task<ServerCatalogResult<OwnershipConflictDocumentListResponse>> GetOwnershipConflictDocumentsAsync(Guid conflictId, CancellationToken ct = default) =>
        SendJsonAsync<OwnershipConflictDocumentListResponse>(HttpMethod.Get, $"api/ownership/conflicts/{conflictId:D}/documents", null, ct);

    /// <summary>
    /// Payload is the path of the downloaded local copy.
    /// </summary>
    public Task<ServerCatalogResult<string>> DownloadOwnershipConflictDocumentAsync(Guid conflictId, Guid documentId, string fileName, CancellationToken ct = default) =>
        DownloadFileAsync($"api/ownership/conflicts/{conflictId:D}/documents/{documentId:D}", "ownership-documents", documentId, fileName, ct);

    public Task<ServerCatalogResult<OwnershipConflictListResponse>> GetOwnershipConflictsAsync(CancellationToken ct = default) =>
        SendJsonAsync<OwnershipConflictListResponse>(HttpMethod.Get, "api/ownership/conflicts", null, ct);

    public Task<ServerCatalogResult<OwnershipIntegrityAuditResponse>> GetOwnershipIntegrityAuditAsync(CancellationToken ct = default) =>
        SendJsonAsync<OwnershipIntegrityAuditResponse>(HttpMethod.Get, "api/ownership/audit", null, ct);

    public Task<ServerCatalogResult<OwnershipConflictOwnerResolutionResponse>> ResolveOwnershipConflictOwnerAsync(
        Guid conflictId,
        OwnershipConflictOwnerResolutionRequest request,
        CancellationToken ct = default) =>
        SendJsonAsync<OwnershipConflictOwnerResolutionResponse>(HttpMethod.Post, $"api/ownership/conflicts/{conflictId:D}/owner-resolution", request, ct);

    public Task<ServerCatalogResult<OwnershipConflictStatusResponse>> UpdateOwnershipConflictStatusAsync(
        Guid conflictId,
        OwnershipConflictStatusRequest request,
        CancellationToken ct = default) =>
        SendJsonAsync<OwnershipConflictStatusResponse>(HttpMethod.Put, $"api/ownership/conflicts/{conflictId:D}/status", request, ct);

    public Task<ServerCatalogResult<OwnershipTransferResponse>> TransferOwnershipAsync(OwnershipTransferRequest request, CancellationToken ct = default) =>
        SendJsonAsync<OwnershipTransferResponse>(HttpMethod.Post, "api/ownership/transfers", request, ct);

    // ----- Resale sharing and drafts (failures throw ResaleSharingException) -----

    public async Task<ResaleSharedPage> ListSharedResalesAsync(int? offset, CancellationToken ct = default) =>
        UnwrapResale(await SendJsonAsync<ResaleSharedPage>(HttpMethod.Get,
            offset is { } start ? $"api/resale-shares?offset={start}" : "api/resale-shares", null, ct));

    /// <summary>
    /// Resale calls map every failure, an unreachable server included, to ResaleSharingException.
    /// </summary>
    public async Task<ResaleSharedOffer> GetSharedResaleAsync(Guid offerId, CancellationToken ct = default) =>
        UnwrapResale(await SendJsonAsync<ResaleSharedOffer>(HttpMethod.Get, $"api/resale-shares/{offerId:D}", null, ct));

    public async Task<ResaleSharingPartner[]> PartnersAsync(CancellationToken ct = default) =>
        UnwrapResale(await SendJsonAsync<ResaleSharingPartner[]>(HttpMethod.Get, "api/resale-shares/partners", null, ct));

    /// <summary>
    /// The empty success body is discarded; only a failure has an effect.
    /// </summary>
    public async Task ShareResaleAsync(ResaleShareChange change, CancellationToken ct = default) =>
        UnwrapResale(await SendAsync(HttpMethod.Put, $"api/resale-shares/{change.OfferId:D}", change, ct));

    public async Task WithdrawSharedResaleAsync(Guid offerId, CancellationToken ct = default) =>
        UnwrapResale(await SendAsync(HttpMethod.Delete, $"api/resale-shares/{offerId:D}", null, ct));

    /// <summary>
    /// Drafts go through Unwrap, so their failures throw HttpRequestException or
    /// InvalidOperationException, not ResaleSharingException.
    /// </summary>
    public async Task<ResaleDraftPage> GetResaleDraftsAsync(Guid companyId, int offset, CancellationToken ct) =>
        Unwrap(await SendJsonAsync<ResaleDraftPage>(HttpMethod.Get, $"api/resale-drafts?companyId={companyId:D}&offset={offset}", null, ct));

    public async Task SaveResaleDraftAsync(ResaleDraftChange change, CancellationToken ct) =>
        Unwrap(await SendAsync(HttpMethod.Post, "api/resale-drafts", change, ct));

    // ----- Platform workspace -----

    public async Task<T> WorkspaceGetAsync<T>(string path, CancellationToken ct = default) =>
        Unwrap(await SendJsonAsync<T>(HttpMethod.Get, "api/platform-workspace/" + path, null, ct));

    /// <summary>
    /// path is appended as given, so the caller has to escape any parts of it.
    /// </summary>
    public async Task WorkspacePutAsync<T>(string path, T body, CancellationToken ct = default) =>
        Unwrap(await SendAsync(HttpMethod.Put, "api/platform-workspace/" + path, body, ct));

    // ----- Internal release notes (WindowsUpdateService) -----

    internal async Task<InternalReleaseNotesPage> GetInternalReleaseNotesAsync(int page, int pageSize, string releaseChannel, CancellationToken ct = default) =>
        Unwrap(await SendJsonAsync<InternalReleaseNotesPage>(HttpMethod.Get,
            $"api/updates/windows/notes?channel={Uri.EscapeDataString(releaseChannel)}&page={page}&pageSize={pageSize}", null, ct));

    // ----- ICustomerSyncTransport -----

    public async Task<CustomerSyncPage> DownloadCustomersAsync(int offset, CancellationToken ct) =>
        UnwrapSync(await SendJsonAsync<CustomerSyncPage>(HttpMethod.Get, $"api/customers?offset={offset}", null, ct),
            "customer_sync_", code => new CustomerSyncException(code));

    /// <summary>
    /// Failures become CustomerSyncException with a "customer_sync_" code; see UnwrapSync.
    /// </summary>
    public async Task<CustomerPushResponse> UploadCustomersAsync(CustomerPushRequest request, CancellationToken ct) =>
        UnwrapSync(await SendJsonAsync<CustomerPushResponse>(HttpMethod.Post, "api/customers", request, ct),
            "customer_sync_", code => new CustomerSyncException(code));

    // ----- IPrivateInventoryTransport -----

    public async Task<PrivateInventoryPage> DownloadPrivateInventoryAsync(int offset, CancellationToken ct)
    {
        // Read before the request: if the session changes meanwhile, RememberPrivateInventory
        // drops this page.
        var token = CurrentToken;
        var page = UnwrapPrivate(await SendJsonAsync<PrivateInventoryPage>(HttpMethod.Get, $"api/private-inventory?offset={offset}", null, ct));
        RememberPrivateInventory(token, offset, page);
        return page;
    }

    public async Task<PrivateInventoryResult> UploadPrivateInventoryAsync(PrivateInventoryChange change, CancellationToken ct) =>
        UnwrapPrivate(await SendJsonAsync<PrivateInventoryResult>(HttpMethod.Post, "api/private-inventory", change, ct));

    /// <summary>
    /// A download from offset 0 starts a new collection; the last page (NextOffset null) publishes
    /// it as CurrentPrivateInventoryStatus. Pages of an earlier session are dropped.
    /// </summary>
    private void RememberPrivateInventory(string token, int offset, PrivateInventoryPage page)
    {
        lock (_sync)
        {
            // A page fetched under another token still reaches the caller but is not collected.
            if (!string.Equals(token, _token, StringComparison.Ordinal)) return;
            // A new download from offset 0 discards any partial collection.
            if (offset == 0) _privateInventoryPages = [];
            // Without a start at 0, for example after a token change or after publishing, later
            // pages are not collected.
            if (_privateInventoryPages is null) return;
            // A page without a project list counts as empty.
            _privateInventoryPages.AddRange(page.Projects ?? []);
            // Example: offsets 0, 50 and 100 answered with NextOffset 50, 100 and null publish the
            // projects of all three pages as one array after the third.
            if (page.NextOffset is null)
            {
                _privateInventory = _privateInventoryPages.ToArray();
                _privateInventoryPages = null;
            }
        }
    }

    // ----- IPrivateMediaTransport -----

    public async Task<PrivateMediaPage> ReadMediaAsync(Guid projectId, int offset, CancellationToken ct) =>
        UnwrapPrivate(await SendJsonAsync<PrivateMediaPage>(HttpMethod.Get, $"api/private-inventory/{projectId:D}/media?offset={offset}", null, ct));

    public async Task<PrivateMediaItem> UploadMediaAsync(Guid projectId, PrivateMediaMetadata metadata, string localPath, CancellationToken ct)
    {
        // A missing file throws from FileStream here, before any request; there is no not-found
        // result as for catalog media.
        await using var file = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var form = new MultipartFormDataContent
        {
            { JsonContent.Create(metadata, options: Json), "metadata" },
            { new StreamContent(file), "file", SafeFileName(metadata.OriginalFileName, metadata.Id) }
        };
        // Failures map through UnwrapPrivate, so private_media_ codes reach the caller unchanged.
        return UnwrapPrivate(await ExchangeAsync(HttpMethod.Post, $"api/private-inventory/{projectId:D}/media", form,
            ReadJsonAsync<PrivateMediaItem>, TransferTimeout, false, ct));
    }

    /// <summary>
    /// destination belongs to the caller and is not disposed; if the transfer breaks off, it may
    /// already hold part of the file.
    /// </summary>
    public async Task DownloadMediaAsync(Guid projectId, Guid mediaId, Stream destination, CancellationToken ct) =>
        UnwrapPrivate(await ExchangeAsync<bool>(HttpMethod.Get, $"api/private-inventory/{projectId:D}/media/{mediaId:D}", null,
            async (response, token) =>
            {
                // Runs only after a success status; the timeout and the cancellation token also
                // cover the copy.
                await response.Content.CopyToAsync(destination, token);
                return true;
            }, TransferTimeout, false, ct));

    // ----- ICrmWorkTransport (failures throw CrmException) -----

    public async Task<CrmSummary> GetCrmSummaryAsync(DateTime dayStartUtc, DateTime dayEndUtc, CancellationToken ct = default) =>
        UnwrapCrm(await SendJsonAsync<CrmSummary>(HttpMethod.Get,
            $"api/crm/summary?dayStartUtc={Uri.EscapeDataString(dayStartUtc.ToUniversalTime().ToString("O"))}&dayEndUtc={Uri.EscapeDataString(dayEndUtc.ToUniversalTime().ToString("O"))}", null, ct));

    /// <summary>
    /// Like every CRM call, failures throw CrmException with the codes of UnwrapCrm.
    /// </summary>
    public async Task<IReadOnlyList<CrmMember>> GetCrmTeamAsync(CancellationToken ct = default) =>
        UnwrapCrm(await SendJsonAsync<CrmMember[]>(HttpMethod.Get, "api/crm/team", null, ct));

    public async Task<CrmPage<CrmCustomerRow>> GetCrmCustomersAsync(int offset, CancellationToken ct = default) =>
        UnwrapCrm(await SendJsonAsync<CrmPage<CrmCustomerRow>>(HttpMethod.Get, $"api/crm/customers?offset={offset}", null, ct));

    public async Task<CrmPage<CrmCustomerRow>> GetCrmDueFollowUpsAsync(int offset, CancellationToken ct = default) =>
        UnwrapCrm(await SendJsonAsync<CrmPage<CrmCustomerRow>>(HttpMethod.Get, $"api/crm/due-follow-ups?offset={offset}", null, ct));

    public async Task<CrmCustomerRow> GetCrmCustomerAsync(Guid id, CancellationToken ct = default) =>
        UnwrapCrm(await SendJsonAsync<CrmCustomerRow>(HttpMethod.Get, $"api/crm/customers/{id:D}", null, ct));

    /// <summary>
    /// view is escaped; customerId is added only when given.
    /// </summary>
    public async Task<CrmPage<CrmTaskRow>> GetCrmTasksAsync(string view, int offset, Guid? customerId = null, CancellationToken ct = default) =>
        UnwrapCrm(await SendJsonAsync<CrmPage<CrmTaskRow>>(HttpMethod.Get,
            $"api/crm/tasks?view={Uri.EscapeDataString(view)}&offset={offset}" + (customerId is { } customer ? $"&customerId={customer:D}" : string.Empty), null, ct));

    public async Task<CrmPage<CrmActivityRow>> GetCrmActivitiesAsync(Guid customerId, int offset, CancellationToken ct = default) =>
        UnwrapCrm(await SendJsonAsync<CrmPage<CrmActivityRow>>(HttpMethod.Get, $"api/crm/customers/{customerId:D}/activities?offset={offset}", null, ct));

    public async Task<CrmAck> SaveCrmCommandAsync(CrmCommand command, CancellationToken ct = default) =>
        UnwrapCrm(await SendJsonAsync<CrmAck>(HttpMethod.Post, "api/crm/commands", command, ct));

    // ----- Transport core -----

    private Task<ServerCatalogResult<T>> SendJsonAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct, bool anonymous = false) =>
        ExchangeAsync(method, path, body is null ? null : JsonContent.Create(body, body.GetType(), options: Json), ReadJsonAsync<T>, RequestTimeout, anonymous, ct);

    /// <summary>
    /// For calls whose success carries no body (204); Payload stays false.
    /// </summary>
    private Task<ServerCatalogResult<bool>> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct, bool anonymous = false) =>
        ExchangeAsync(method, path, body is null ? null : JsonContent.Create(body, body.GetType(), options: Json),
            (_, _) => Task.FromResult(false), RequestTimeout, anonymous, ct);

    /// <summary>
    /// A JSON null body counts as unreadable and ends as invalid_response.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken ct) =>
        await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new JsonException("The server returned an empty response.");

    /// <summary>
    /// Sends one request and reads a successful answer with read. Only a network error or the
    /// timeout give ServerReached false; a caller's cancellation is rethrown.
    /// </summary>
    private async Task<ServerCatalogResult<T>> ExchangeAsync<T>(
        HttpMethod method,
        string path,
        HttpContent? content,
        Func<HttpResponseMessage, CancellationToken, Task<T>> read,
        TimeSpan timeout,
        bool anonymous,
        CancellationToken ct)
    {
        // Linked, so either the caller's token or the timeout cancels; the catches tell them apart
        // by ct.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        // path is relative to BaseAddress; the content is disposed together with the request.
        using var request = new HttpRequestMessage(method, path) { Content = content };
        var token = CurrentToken;
        // Anonymous calls never carry the token, even while a session exists.
        if (!anonymous && !string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Stays 0 until the status line arrives; the catches use it to decide whether the server
        // answered.
        var status = 0;
        try
        {
            // ResponseHeadersRead leaves the body unread here, so read and file downloads stream
            // it under limit.Token.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                var (code, detail) = await ReadErrorAsync(response, limit.Token);
                // ServerReached is true; the status is kept for Describe and the Unwrap mappings.
                return ServerCatalogResult<T>.Failed(true, detail, code, (int)response.StatusCode);
            }

            // read runs inside the try; exceptions of kinds not caught below, such as a plain
            // IOException from writing a local file, leave this method.
            return ServerCatalogResult<T>.Succeeded(await read(response, limit.Token));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Checked first, so the caller's cancellation is rethrown even when the timeout fired
            // too or the status line had already arrived.
            throw;
        }
        catch (OperationCanceledException) when (status == 0)
        {
            // A cancellation the caller did not ask for, before any status, is the timeout.
            return ServerCatalogResult<T>.Failed(false, "The server did not answer in time.", UnavailableCode);
        }
        catch (HttpRequestException exception) when (status == 0)
        {
            // A network failure before any status, such as a refused connection.
            return ServerCatalogResult<T>.Failed(false, exception.Message, UnavailableCode);
        }
        catch (Exception exception) when (exception is OperationCanceledException or HttpRequestException or HttpIOException)
        {
            // The status line arrived, so the server answered; only reading the body failed.
            return ServerCatalogResult<T>.Failed(true, "The server response broke off before it was complete.", InvalidResponseCode, status);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // JsonException comes from a malformed body, NotSupportedException from
            // ReadFromJsonAsync when the content type is not JSON.
            return ServerCatalogResult<T>.Failed(true, "The server response could not be read.", InvalidResponseCode, status);
        }
    }

    /// <summary>
    /// Reads the error body {"error":code,"detail":text}; without one the reason phrase is the
    /// detail and the code stays empty.
    /// </summary>
    private static async Task<(string Code, string Detail)> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Example: the body {"error":"x","detail":"y"} gives ("x", "y"); a plain-text or empty
        // body gives ("", reason phrase).
        var code = string.Empty;
        var detail = response.ReasonPhrase ?? string.Empty;
        try
        {
            // Failures other than JsonException while reading the body propagate to ExchangeAsync,
            // which reports a broken-off response.
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!string.IsNullOrWhiteSpace(text))
            {
                using var document = JsonDocument.Parse(text);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // A non-string error value is ignored and leaves the code empty.
                    if (document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                        code = error.GetString() ?? string.Empty;
                    if (document.RootElement.TryGetProperty("detail", out var detailElement) && detailElement.ValueKind == JsonValueKind.String)
                        detail = detailElement.GetString() ?? detail;
                }
            }
        }
        catch (JsonException)
        {
        }

        return (code, detail);
    }

    /// <summary>
    /// Writes to a ".part" file and moves it into place, so the target never holds a partial
    /// download.
    /// </summary>
    private async Task<ServerCatalogResult<string>> DownloadFileAsync(string path, string kind, Guid id, string fileName, CancellationToken ct)
    {
        // Each file gets its own folder under the data folder, named after its id, so two
        // downloads with the same file name do not overwrite each other.
        var folder = Path.Combine(ApplicationPaths.DataFolder, "ServerFiles", kind, id.ToString("N"));
        // Example: fileName "a/b?.pdf" gives the target "b_.pdf" in the id's folder.
        var target = Path.Combine(folder, SafeFileName(fileName, id));
        var temporary = target + ".part";
        ServerCatalogResult<string> result;
        try
        {
            result = await ExchangeAsync(HttpMethod.Get, path, null, async (response, token) =>
            {
                // Created only once a success status has arrived, so failed requests leave no
                // folder behind.
                Directory.CreateDirectory(folder);
                await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                    await response.Content.CopyToAsync(output, token);
                // overwrite replaces an earlier copy of the same file.
                File.Move(temporary, target, overwrite: true);
                return target;
            }, TransferTimeout, false, ct);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The server answered, but the local copy could not be written.
            result = ServerCatalogResult<string>.Failed(true, exception.Message, "local_file_error");
        }

        // A returned failure removes a leftover part file; a failed delete is ignored and the
        // result kept.
        if (!result.IsSuccessful && File.Exists(temporary))
        {
            try { File.Delete(temporary); } catch (IOException) { }
        }

        return result;
    }

    /// <summary>
    /// Drops directory parts and replaces invalid characters; an empty name, one over 200
    /// characters, "." or ".." gives the id in 32-digit form.
    /// </summary>
    private static string SafeFileName(string? fileName, Guid id)
    {
        var name = Path.GetFileName(fileName ?? string.Empty).Trim();
        // The explicit list applies the Windows set on every platform, since
        // GetInvalidFileNameChars is shorter outside Windows.
        foreach (var invalid in Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']))
            name = name.Replace(invalid, '_');
        return name.Length is > 0 and <= 200 && name is not "." and not ".." ? name : id.ToString("N");
    }

    // ----- Failure mapping -----

    private static string Describe<T>(ServerCatalogResult<T> result) =>
        (result.StatusCode > 0 ? $"HTTP {result.StatusCode} · " : string.Empty)
        + (!string.IsNullOrWhiteSpace(result.ErrorCode) && result.ErrorCode != UnavailableCode ? result.ErrorCode + ": " : string.Empty)
        + result.Detail;

    /// <summary>
    /// Used for failures only: the payload is dropped and the other fields kept.
    /// </summary>
    private static ServerCatalogResult<TTarget> Relabel<TSource, TTarget>(ServerCatalogResult<TSource> result) =>
        ServerCatalogResult<TTarget>.Failed(result.ServerReached, result.Detail, result.ErrorCode, result.StatusCode);

    /// <summary>
    /// Unreadable answers throw InvalidOperationException, answered failures an
    /// HttpRequestException carrying the status, unreachable servers one without.
    /// </summary>
    private static T Unwrap<T>(ServerCatalogResult<T> result)
    {
        // A SendAsync success gives false here; a JSON success is never null.
        if (result.IsSuccessful) return result.Payload!;
        // Checked before reachability, so an unreadable answer always gives
        // InvalidOperationException.
        if (result.ErrorCode == InvalidResponseCode) throw new InvalidOperationException(result.Detail);
        throw result.ServerReached
            ? new HttpRequestException(Describe(result), null, (HttpStatusCode)result.StatusCode)
            : new HttpRequestException(result.Detail);
    }

    /// <summary>
    /// An unreachable server also throws ResaleSharingException, with code server_unavailable.
    /// </summary>
    private static T UnwrapResale<T>(ServerCatalogResult<T> result) =>
        result.IsSuccessful ? result.Payload! : throw new ResaleSharingException(Describe(result), result.ErrorCode);

    /// <summary>
    /// Maps a failure to the sync service's codes: a server code with the service's prefix is kept,
    /// otherwise the status decides (denied, changed, busy, invalid, retry).
    /// </summary>
    private static T UnwrapSync<T>(ServerCatalogResult<T> result, string prefix, Func<string, Exception> create)
    {
        if (result.IsSuccessful) return result.Payload!;
        // An empty code never matches. Example: "customer_sync_stale" is thrown as it is; a 412
        // without such a code gives "customer_sync_changed".
        if (result.ErrorCode.StartsWith(prefix, StringComparison.Ordinal)) throw create(result.ErrorCode);
        // Order matters: no answer gives "retry" and an unreadable answer "invalid" whatever the
        // status; 404, 500 and unlisted statuses give "retry".
        throw create(prefix + (!result.ServerReached ? "retry"
            : result.ErrorCode == InvalidResponseCode ? "invalid"
            : result.StatusCode is 401 or 403 ? "denied"
            : result.StatusCode is 409 or 412 ? "changed"
            : result.StatusCode is 429 or 503 ? "busy"
            : result.StatusCode is 400 or 413 or 422 ? "invalid"
            : "retry"));
    }

    /// <summary>
    /// A private_media_ code is thrown unchanged before the inventory mapping; other failures get
    /// private_inventory_ codes.
    /// </summary>
    private static T UnwrapPrivate<T>(ServerCatalogResult<T> result) =>
        result.ErrorCode.StartsWith("private_media_", StringComparison.Ordinal)
            ? throw new PrivateInventoryException(result.ErrorCode)
            : UnwrapSync(result, "private_inventory_", code => new PrivateInventoryException(code));

    /// <summary>
    /// Same codes as the communication transport; a server code "crm_x" gives "x".
    /// </summary>
    private static T UnwrapCrm<T>(ServerCatalogResult<T> result)
    {
        if (result.IsSuccessful) return result.Payload!;
        // Example: "crm_stale_version" gives "stale_version"; the prefix is four characters.
        if (result.ErrorCode.StartsWith("crm_", StringComparison.Ordinal)) throw new CrmException(result.ErrorCode[4..]);
        // 404 gives "server_update"; no answer and any unlisted status give "connection".
        throw new CrmException(!result.ServerReached ? "connection"
            : result.ErrorCode == InvalidResponseCode ? "invalid"
            : result.StatusCode is 401 or 403 ? "denied"
            : result.StatusCode == 404 ? "server_update"
            : result.StatusCode == 409 ? "conflict"
            : result.StatusCode is 413 or 429 ? "limit"
            : "connection");
    }

    // ----- Wire records -----

    public sealed record OnlineUser(
        Guid Id,
        Guid CompanyId,
        string DisplayName,
        string Email,
        UserRole Role,
        bool IsActive,
        bool MustSetPassword,
        bool EmailConfirmed);

    /// <summary>
    /// One audit row of the server log; Action is "Created" or "Changed".
    /// </summary>
    public sealed record AuditEntry(
        DateTime OccurredAtUtc,
        string CompanyName,
        string ActorName,
        UserRole? ActingRole,
        string EntityType,
        string EntityName,
        string Action,
        string FieldName,
        string? OldValue,
        string? NewValue);

    /// <summary>
    /// A partner brokerage; SelectedForSharing tells whether the server's sharing selection
    /// includes it.
    /// </summary>
    public sealed record ResaleSharingPartner(Guid Id, string CompanyName, bool SelectedForSharing);

    /// <summary>
    /// Field names go over the wire in camelCase through Json, for example ApiVersion as
    /// "apiVersion".
    /// </summary>
    private sealed record HealthResponse(string? ApiVersion, string? DatabaseState);
    /// <summary>
    /// Platform is always "windows" and ClientVersion is ProductVersion.Current, both set in
    /// AuthenticateAsync.
    /// </summary>
    private sealed record LoginRequest(string Email, string Password, string Platform, string ClientVersion);
    /// <summary>
    /// Token can still arrive null from JSON; AuthenticateAsync and StartRoleSessionAsync check it
    /// before use.
    /// </summary>
    private sealed record LoginResponse(string Token, ServerIdentity Identity);
    private sealed record RoleSessionRequest(Guid CompanyId, UserRole Role);
    private sealed record RevokedSessions(int RevokedCount);
    private sealed record PasswordCodeRequest(string Email);
    private sealed record PasswordCodeResponse(bool EmailDeliveryAvailable, bool? ActiveAccountFound, DateTimeOffset? ExpiresAtUtc);
    private sealed record PasswordCompleteRequest(string Email, string Code, string NewPassword);
    private sealed record ThemePreferenceRequest(string? PreferredThemeId, bool UseCompanyTheme, Guid CompanyId, UserRole ActiveRole);
    private sealed record UserSaveRequest(Guid CompanyId, string DisplayName, string Email, UserRole Role, bool IsActive);
    private sealed record UserSaveResponse(bool InvitationSent);
    private sealed record PasswordResetResponse(DateTimeOffset ExpiresAtUtc);
    private sealed record DownloadCodeRequest(string RecipientName, string RecipientEmail, int ValidDays, int MaximumDownloads);
}

/// <summary>
/// Communication bound to the token of its creation; CurrentScope turns false once the client's
/// session changes.
/// </summary>
public sealed record ServerCommunicationSession(ICommunicationTransport Transport, Func<bool> CurrentScope);

/// <summary>
/// Diagnostic upload bound to the token of its creation; IsCurrent turns false once the client's
/// session changes.
/// </summary>
public sealed record ServerDiagnosticSession(IDiagnosticTransport Transport, Func<bool> IsCurrent);
