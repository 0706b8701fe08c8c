/*
 * Wraps HTTPS calls to the platform's /api/v1 JSON API and holds the signed-in account for one run
 * of the desktop app. PlatformClient sends each request, caps and buffers the reply, and turns
 * HTTP, network, timeout and JSON failures into PlatformException with a code and a user-facing
 * message. PlatformSession sends login, refresh, account and grant calls through that client. It
 * checks each login reply and signed run grant against this device, this run's random nonce and
 * the host version before storing tokens and capabilities. Token refreshes share one semaphore,
 * and the refresh token reaches the credential vault only while the user chose to be remembered.
 */
using System.Data;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FlightDeck;

public sealed partial class PlatformClient : IDisposable
{
    public static readonly Uri DefaultAddress = new("https://203.0.113.10/");
    readonly HttpClient http;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the session reuses
    /// this instance to deserialize grant and user fragments.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal PlatformClient(HttpClient client)
    {
        http = client;
        // A client with no BaseAddress has a null scheme and is rejected too, so every relative
        // path used below resolves against an HTTPS origin.
        if (http.BaseAddress?.Scheme != "https") throw new ArgumentException("平台连接必须使用 HTTPS。");
        http.DefaultRequestHeaders.UserAgent.ParseAdd(ProductVersion.UserAgent);
    }
    public Task<T> Get<T>(string path, string? bearer = null, CancellationToken ct = default) => Send<T>(HttpMethod.Get, path, null, bearer, ct);
    public Task<T> Post<T>(string path, object? body, string? bearer = null, CancellationToken ct = default) => Send<T>(HttpMethod.Post, path, body, bearer, ct);
    public Task<T> Put<T>(string path, object? body, string? bearer = null, CancellationToken ct = default) => Send<T>(HttpMethod.Put, path, body, bearer, ct);
    /// <summary>
    /// Unlike the other shortcuts, Patch takes a non-nullable bearer.
    /// </summary>
    public Task<T> Patch<T>(string path, object? body, string bearer, CancellationToken ct = default) => Send<T>(HttpMethod.Patch, path, body, bearer, ct);
    /// <summary>
    /// Posts feedback text and attachments as multipart form data and returns the parsed JSON
    /// reply, detached from its document so it outlives the parse.
    /// </summary>
    public async Task<JsonElement> UploadFeedback(string description, IReadOnlyList<PlatformFeedbackFile> files, string bearer, CancellationToken ct = default)
    {
        // Limits are 1 to 5000 characters, at most 6 files and 24 MiB (25,165,824 bytes) in total;
        // lengths are summed as long so large attachments cannot overflow an int.
        if (description.Length is < 1 or > 5000 || files.Count > 6 || files.Sum(x => (long)x.Bytes.Length) > 24 * 1048576L)
            throw new PlatformException("INVALID_FEEDBACK", "请检查反馈文字和附件大小。");
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(description, Encoding.UTF8), "description");
        foreach (var f in files)
        {
            var content = new ByteArrayContent(f.Bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(f.ContentType);
            form.Add(content, "files", f.Name);
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/feedback") { Content = form };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // Only transport errors and timeouts are remapped; a cancellation from the caller's own
        // token passes through unchanged, and the explicit PlatformExceptions are not caught by
        // either clause.
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // ContentLength is null for chunked replies, and a null comparison is false, so those
            // replies pass here and are capped by the read loop instead.
            if (response.Content.Headers.ContentLength > 65536) throw new PlatformException("INVALID_RESPONSE", "反馈响应无效。");
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            await using var buffer = new MemoryStream();
            byte[] chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct)) > 0)
            {
                // Example: 60,000 bytes buffered plus an 8,192-byte chunk is 68,192, over the 64
                // KiB cap, so reading stops before the chunk is kept.
                if (buffer.Length + read > 65536) throw new PlatformException("INVALID_RESPONSE", "反馈响应无效。");
                buffer.Write(chunk, 0, read);
            }
            // The body is read before the status check, so even an error reply must fit the cap.
            if (!response.IsSuccessStatusCode)
                throw new PlatformException("FEEDBACK_FAILED", "反馈未提交成功，请检查网络、附件或账号状态后重试。", response.StatusCode);
            using var doc = JsonDocument.Parse(buffer.ToArray());
            // Clone copies the root out of the pooled document, which the using disposes on
            // return.
            return doc.RootElement.Clone();
        }
        catch (HttpRequestException) { throw new PlatformException("NETWORK_UNAVAILABLE", "反馈暂未上传，原有附件和本地文件均已保留。"); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new PlatformException("NETWORK_TIMEOUT", "反馈上传超时，请稍后重试。"); }
    }
    /// <summary>
    /// All JSON calls go through here: validate the path, attach optional bearer and JSON body,
    /// buffer at most 512 KiB, then map errors or deserialize into T.
    /// </summary>
    public async Task<T> Send<T>(HttpMethod method, string path, object? body, string? bearer = null, CancellationToken ct = default)
    {
        // Paths must be plain API routes: no parent segments, backslashes, query strings or
        // fragments, so callers cannot leave /api/v1/ or append parameters.
        if (!path.StartsWith("/api/v1/", StringComparison.Ordinal) || path.Contains("..", StringComparison.Ordinal) || path.Contains('\\') || path.Contains('?') || path.Contains('#'))
            throw new ArgumentException("平台接口无效。");
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // Same cap pattern as UploadFeedback, at 512 KiB (524,288 bytes): the header check
            // catches declared lengths, the loop catches chunked bodies.
            if (response.Content.Headers.ContentLength > 524288)
                throw new PlatformException("INVALID_RESPONSE", "平台响应过大，请稍后重试。");
            await using var content = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var buffer = new MemoryStream();
            byte[] chunk = new byte[8192];
            int read;
            while ((read = await content.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            {
                if (buffer.Length + read > 524288) throw new PlatformException("INVALID_RESPONSE", "平台响应过大，请稍后重试。");
                buffer.Write(chunk, 0, read);
            }
            if (!response.IsSuccessStatusCode)
            {
                // The fallback code carries the numeric status, e.g. HTTP_429 for Too Many
                // Requests, and is replaced only when the error body supplies a usable string.
                string code = "HTTP_" + ((int)response.StatusCode).ToString();
                string message = response.StatusCode == HttpStatusCode.TooManyRequests ? "操作较频繁，请稍后重试。" : "平台未完成此操作，请重试。";
                try
                {
                    using var error = JsonDocument.Parse(buffer.ToArray());
                    // Server text is accepted only through Safe; a non-JSON error body is ignored
                    // and the fallback code and message stand.
                    if (error.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = Safe(c.GetString(), 80, code);
                    if (error.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = Safe(m.GetString(), 300, message);
                }
                catch (JsonException) { }
                throw new PlatformException(code, message, response.StatusCode);
            }
            // An empty or 204 reply yields default(T), which callers receive without the null
            // check below.
            if (response.StatusCode == HttpStatusCode.NoContent || buffer.Length == 0) return default!;
            var result = JsonSerializer.Deserialize<T>(buffer.ToArray(), Json);
            // A JSON literal null deserializes to null and is reported as incomplete data.
            return result ?? throw new PlatformException("INVALID_RESPONSE", "平台返回的数据不完整。");
        }
        catch (PlatformException) { throw; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new PlatformException("NETWORK_TIMEOUT", "连接超时，请检查网络后重试。"); }
        catch (HttpRequestException) { throw new PlatformException("NETWORK_UNAVAILABLE", "无法安全连接云航平台，请检查网络和系统时间。"); }
        catch (JsonException) { throw new PlatformException("INVALID_RESPONSE", "平台返回的数据格式无效。"); }
    }
    /// <summary>
    /// Keeps value only if it is non-empty, no longer than max and free of control characters; e.g.
    /// a 301-character message with max 300 falls back.
    /// </summary>
    static string Safe(string? value, int max, string fallback) => value is { Length: > 0 } && value.Length <= max && !value.Any(char.IsControl) ? value : fallback;
    public void Dispose() => http.Dispose();
}

/// <summary>
/// Owns the login state for this process run; it is single-account, and once ended by logout or
/// password change it accepts no further logins or tokens.
/// </summary>
public sealed class PlatformSession : IDisposable
{
    public const string PlanningSku = "quavano.flight.planning";
    public const string AnnouncerSku = "quavano.announcer";
    public const string CompanionSku = "quavano.companion";
    public static PlatformSession Current => App.Session;
    public Uri BaseUri => PlatformClient.Address;
    readonly PlatformClient client;
    readonly CredentialVault vault;
    readonly SemaphoreSlim onlineGate = new(1, 1);
    /// <summary>
    /// 32 random bytes as 64 hex characters, fresh for each process; grants must echo it, so a
    /// grant issued to another run is refused.
    /// </summary>
    readonly string runNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Approved capability SKUs, guarded by locking the set itself in every reader and writer.
    /// </summary>
    readonly HashSet<string> approved = new(StringComparer.Ordinal);
    string accessToken = "";
    string refreshToken = "";
    DateTimeOffset accessExpires;
    bool remember, autoLogin, ended;
    internal string RunNonce => runNonce;
    public string DeviceId { get; }
    public PlatformUser? User { get; private set; }
    public IReadOnlyList<PlatformEntitlement> Entitlements { get; private set; } = Array.Empty<PlatformEntitlement>();
    /// <summary>
    /// Returns a copy taken under the lock, so callers never enumerate the live set.
    /// </summary>
    public string[] Capabilities { get { lock (approved) return [.. approved]; } }
    public bool Ready { get; private set; }
    public bool Online { get; private set; }
    public bool NeedsLogin { get; private set; }
    /// <summary>
    /// True only when remembering is on and a refresh token exists, so clearing either disables
    /// automatic login.
    /// </summary>
    public bool AutoLogin => autoLogin && remember && refreshToken.Length > 0;
    public bool Remember => remember;
    public string SavedUsername { get; private set; } = "";
    public string CredentialNotice { get; private set; } = "";
    public string NetworkStatus => Online ? "在线" : "当前运行离线继续 · 联网功能暂不可用";
    public event Action? Changed;
    public PlatformSession(string sharedRoot) : this(new PlatformClient(), new CredentialVault(sharedRoot)) { }
    /// <summary>
    /// Restores device id, username, refresh token and flags from the vault; no network call
    /// happens until Login or Resume.
    /// </summary>
    internal PlatformSession(PlatformClient transport, CredentialVault credentials)
    {
        client = transport; vault = credentials;
        var saved = vault.Read();
        DeviceId = saved.DeviceId; SavedUsername = saved.Username;
        refreshToken = saved.RefreshToken; remember = saved.Remember; autoLogin = saved.AutoLogin;
    }
    /// <summary>
    /// Capabilities count only after a successful Accept has set Ready.
    /// </summary>
    public bool Has(string sku) { lock (approved) return Ready && approved.Contains(sku); }
    public async Task Login(string username, string password, bool save, bool automatic, string? otp = null, CancellationToken ct = default)
    {
        var login = await client.Post<PlatformLogin>("/api/v1/auth/login", new { username, password, deviceId = DeviceId, deviceName = "Windows desktop", clientVersion = ProductVersion.PublicVersion, runNonce, otp }, null, ct);
        // Automatic login is kept only when saving is also chosen.
        remember = save; autoLogin = save && automatic;
        Accept(login); Persist();
    }

    public Task<RegistrationResult> Register(string username, string email, string password, string inviteCode, CancellationToken ct = default)
        => client.Post<RegistrationResult>("/api/v1/auth/register", new { username, email, password, inviteCode, clientVersion = ProductVersion.PublicVersion }, null, ct);
    public Task<RecoveryResult> Recover(string username, string recoveryKey, string newPassword, CancellationToken ct = default)
        => client.Post<RecoveryResult>("/api/v1/auth/recover", new { username, recoveryKey, newPassword }, null, ct);
    /// <summary>
    /// Restores a session from the stored refresh token, holding the same gate as Bearer so a
    /// resume and a token refresh never overlap.
    /// </summary>
    public async Task Resume(CancellationToken ct = default)
    {
        if (refreshToken.Length == 0) throw new PlatformException("LOGIN_REQUIRED", "请先登录云航账号。");
        await onlineGate.WaitAsync(ct);
        try { await RefreshCore(ct); }
        finally { onlineGate.Release(); }
    }

    /// <summary>
    /// Callers must hold onlineGate; on any platform error the session goes offline and the
    /// exception is rethrown.
    /// </summary>
    private async Task RefreshCore(CancellationToken ct)
    {
        try
        {
            var login = await client.Post<PlatformLogin>("/api/v1/auth/refresh", new { refreshToken, deviceId = DeviceId, clientVersion = ProductVersion.PublicVersion, runNonce }, null, ct);
            Accept(login); Persist();
        }
        catch (PlatformException ex)
        {
            Online = false;
            if (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // 401 or 403 means the refresh token is dead, so it is wiped locally and from the
                // vault.
                NeedsLogin = true; refreshToken = ""; vault.Clear(DeviceId);
            }
            Changed?.Invoke();
            throw;
        }
    }

    /// <summary>
    /// Validates a login or refresh reply fully before touching any field, so a rejected reply
    /// leaves the previous session state as it was.
    /// </summary>
    private void Accept(PlatformLogin login)
    {
        if (login.RequiresMfaSetup)
            throw new PlatformException("ADMIN_SETUP_REQUIRED", "管理员首次安全设置请使用独立管理端完成。");
        // Only enabled accounts with role "user" pass; tokens must be non-blank and within 8192
        // and 4096 characters, and the access token must not already be expired.
        if (login.User is null || login.User.Role != "user" || login.User.Disabled ||
            !CredentialVault.ValidId(login.User.Id) || string.IsNullOrWhiteSpace(login.AccessToken) ||
            login.AccessToken.Length > 8192 ||
            string.IsNullOrWhiteSpace(login.RefreshToken) || login.RefreshToken.Length > 4096 ||
            login.AccessExpiresUtc <= DateTimeOffset.UtcNow)
            throw new PlatformException("INVALID_SESSION", "请使用客户端账号登录云航平板。");
        // Within one run the account cannot change: a refresh for a different user id, or any
        // login after the session ended, is refused.
        if (ended || (User is not null && User.Id != login.User.Id))
            throw new PlatformException("INVALID_SESSION", "本次运行账号不匹配，请重新启动登录。");
        // The run grant is checked before assignment for the same reason: a bad grant aborts with
        // no state changed.
        var grants = ValidateGrant(login.RunGrant, login.User.Id);
        accessToken = login.AccessToken;
        refreshToken = login.RefreshToken;
        accessExpires = login.AccessExpiresUtc;
        User = login.User;
        SavedUsername = login.User.Username;
        Entitlements = login.Entitlements ?? [];
        ApplyRunCapabilities(grants);
        Ready = Online = true; NeedsLogin = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Verifies the grant signature, then decodes the payload and returns the capability SKUs it
    /// may enable for this user, device and run.
    /// </summary>
    string[] ValidateGrant(RunGrantEnvelope? grant, string userId)
    {
        if (grant is null || grant.Payload.Length > 16384 || grant.Signature.Length > 256 || !PlatformTrust.Verify(grant.Payload, grant.Signature))
            throw new PlatformException("INVALID_GRANT", "本次运行许可签名未通过核验。");
        try
        {
            // The payload is base64url JSON; a missing field makes GetProperty throw
            // KeyNotFoundException, which the catch below maps to INVALID_GRANT.
            using var doc = JsonDocument.Parse(Base64Url(grant.Payload));
            var value = doc.RootElement;
            string Field(string name) => value.GetProperty(name).GetString() ?? "";
            if (Field("userId") != userId || Field("deviceId") != DeviceId || Field("runNonce") != runNonce ||
                Field("hostVersion") != ProductVersion.PublicVersion || !CredentialVault.ValidId(Field("sessionId")))
                throw new FormatException();
            // The issue time must fall between 10 minutes ago and 2 minutes ahead, allowing for
            // clock skew.
            var issued = value.GetProperty("issuedUtc").GetDateTimeOffset();
            if (issued > DateTimeOffset.UtcNow.AddMinutes(2) || issued < DateTimeOffset.UtcNow.AddMinutes(-10))
                throw new FormatException();
            // Unknown SKUs are dropped rather than rejected, and duplicates are removed.
            return value.GetProperty("capabilities").EnumerateArray().Select(x => x.GetString() ?? "")
                .Where(x => x is PlanningSku or AnnouncerSku or CompanionSku || PreviewAppProducts.Known(x)).Distinct(StringComparer.Ordinal).ToArray();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            throw new PlatformException("INVALID_GRANT", "本次运行许可与当前设备不匹配。");
        }
    }
    /// <summary>
    /// Restores standard base64 and pads to a multiple of 4: a 22-character value gets two '='; a
    /// 21-character one gets three, which FromBase64String rejects with FormatException.
    /// </summary>
    static byte[] Base64Url(string value) => Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '='));
    /// <summary>
    /// Saves or clears the vault to match the remember choice; storage failures downgrade to a
    /// non-remembered session instead of failing the login.
    /// </summary>
    private void Persist()
    {
        try
        {
            if (!remember) { vault.Clear(DeviceId); CredentialNotice = ""; return; }
            vault.Write(new(DeviceId, SavedUsername, refreshToken, remember, autoLogin));
            CredentialNotice = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // The login stays valid for this run; only persistence is turned off and the user is
            // told why.
            remember = autoLogin = false;
            CredentialNotice = "本次登录有效，但当前 Windows 配置无法保护并保存凭据；下次启动需要手动登录。";
            App.Log.Write("WARN", "Platform", "Unable to remember device login; secret content omitted");
        }
    }

    /// <summary>
    /// Returns a usable access token, refreshing when it expires within 30 seconds.
    /// </summary>
    private async Task<string> Bearer(CancellationToken ct)
    {
        if (!Ready || NeedsLogin || ended) throw new PlatformException("LOGIN_REQUIRED", "请重新登录后使用联网功能，本地功能继续可用。");
        if (accessExpires <= DateTimeOffset.UtcNow.AddSeconds(30))
        {
            await onlineGate.WaitAsync(ct);
            // Expiry is checked again after the wait, so when two calls race only the first
            // refreshes and the second reuses its new token.
            try { if (accessExpires <= DateTimeOffset.UtcNow.AddSeconds(30)) await RefreshCore(ct); }
            finally { onlineGate.Release(); }
        }
        return accessToken;
    }
    public Task<string> GetAccessTokenAsync(CancellationToken ct = default) => Bearer(ct);
    /// <summary>
    /// Runs an API call with a current bearer token and updates Online and NeedsLogin from the
    /// outcome.
    /// </summary>
    public async Task<T> OnlineCall<T>(Func<PlatformClient, string, Task<T>> call, CancellationToken ct = default)
    {
        try
        {
            var token = await Bearer(ct);
            var result = await call(client, token);
            SetOnlineStatus(true, NeedsLogin);
            return result;
        }
        catch (PlatformException ex)
        {
            // Re-login is needed if it already was, on a 401 other than bad credentials, or when
            // the server reports the session replaced, revoked or the account disabled.
            bool stop = NeedsLogin || (ex.Status == HttpStatusCode.Unauthorized && ex.Code != "INVALID_CREDENTIALS") || ex.Code is "SESSION_REPLACED" or "SESSION_REVOKED" or "ACCOUNT_DISABLED";
            // A failure with no HTTP status, such as a timeout or network error, marks the session
            // offline; an ordinary server error keeps it online.
            SetOnlineStatus(!stop && ex.Status.HasValue, stop);
            throw;
        }
    }

    /// <summary>
    /// Raises Changed only when a flag actually changes, avoiding repeated notifications on every
    /// successful call.
    /// </summary>
    private void SetOnlineStatus(bool online, bool needsLogin)
    {
        if (Online == online && NeedsLogin == needsLogin) return;
        Online = online; NeedsLogin = needsLogin; Changed?.Invoke();
    }

    public async Task RefreshAccount(CancellationToken ct = default)
    {
        var account = await OnlineCall((api, token) => api.Get<PlatformAccount>("/api/v1/account/me", token, ct), ct);
        // The account endpoint must return the user this run logged in as.
        if (account.User?.Id != User?.Id) throw new PlatformException("INVALID_SESSION", "账号信息与当前运行不一致。");
        User = account.User; Entitlements = account.Entitlements;
        await RefreshRunGrant(ct);
        Changed?.Invoke();
    }
    private async Task RefreshRunGrant(CancellationToken ct)
    {
        var response = await OnlineCall((api, token) => api.Post<JsonElement>("/api/v1/session/grant", new { deviceId = DeviceId, hostVersion = ProductVersion.PublicVersion, runNonce }, token, ct), ct);
        var grant = JsonSerializer.Deserialize<RunGrantEnvelope>(response.GetProperty("runGrant"), PlatformClient.Json);
        ApplyRunCapabilities(ValidateGrant(grant, User!.Id));
    }

    /// <summary>
    /// Capabilities accumulate across grants within a run; only the companion SKU is removed when
    /// the newest grant omits it.
    /// </summary>
    private void ApplyRunCapabilities(string[] grants)
    {
        lock (approved)
        {
            approved.UnionWith(grants);
            if (!grants.Contains(CompanionSku, StringComparer.Ordinal)) approved.Remove(CompanionSku);
        }
    }
    public async Task Activate(string code, CancellationToken ct = default)
    {
        var account = await OnlineCall((api, token) => api.Post<PlatformAccount>("/api/v1/account/activate", new { code }, token, ct), ct);
        User = account.User; Entitlements = account.Entitlements;
        await RefreshRunGrant(ct);
        Changed?.Invoke();
    }
    /// <summary>
    /// Persist stores the new username only when remembering is on.
    /// </summary>
    public async Task Rename(string username, string currentPassword, CancellationToken ct = default)
    {
        var response = await OnlineCall((api, token) => api.Patch<JsonElement>("/api/v1/account/profile", new { username, currentPassword }, token, ct), ct);
        User = JsonSerializer.Deserialize<PlatformUser>(response.GetProperty("user"), PlatformClient.Json)!;
        SavedUsername = User.Username; Persist(); Changed?.Invoke();
    }
    public async Task ChangePassword(string currentPassword, string newPassword, CancellationToken ct = default)
    {
        await OnlineCall((api, token) => api.Post<object>("/api/v1/account/password", new { currentPassword, newPassword }, token, ct), ct);
        // Ending the session blocks Bearer and Accept, so the old tokens are not used or refreshed
        // after the password change.
        ended = true; vault.Clear(DeviceId); NeedsLogin = true; Changed?.Invoke();
    }
    /// <summary>
    /// Local credentials are cleared even if the server logout fails or is skipped because the
    /// session is offline.
    /// </summary>
    public async Task Logout(CancellationToken ct = default)
    {
        ended = true;
        try { if (Online) await client.Post<object>("/api/v1/auth/logout", new { }, accessToken, ct); }
        catch (PlatformException) { }
        finally { vault.Clear(DeviceId); refreshToken = accessToken = ""; NeedsLogin = true; Online = false; }
    }
    /// <summary>
    /// Tokens and capabilities are blanked so nothing stays usable after disposal.
    /// </summary>
    public void Dispose() { client.Dispose(); onlineGate.Dispose(); accessToken = refreshToken = ""; approved.Clear(); }
}
