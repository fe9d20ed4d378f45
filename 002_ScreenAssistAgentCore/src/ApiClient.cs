/*
 * Wraps the agent's HTTP calls to the server. Enrollment stores device credentials, and every
 * later call goes through SendAuthedAsync, which attaches a bearer token from GetTokenAsync and
 * retries once with a forced login after a 401. Tokens live in the access, refresh and expires
 * fields, and a one-slot semaphore lets only one caller log in or refresh at a time. NewRequest
 * builds each request with the customer id header and a JSON body. Transport failures and
 * non-success statuses become AgentApiException with a user-facing message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ScreenAssist.Agent.Core;

/// Sunucu çağrıları.
public sealed class ApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, for both request bodies and
    /// parsed responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient          http;
    private readonly AgentConfig         config;
    private readonly CredentialStore     store;
    /// <summary>
    /// Held for the whole of GetTokenAsync, so concurrent calls wait for one login or refresh
    /// instead of each starting their own, and the token fields are only written under it.
    /// </summary>
    private readonly SemaphoreSlim       auth = new(1, 1);

    private string?  access;
    private string?  refresh;
    /// <summary>
    /// UTC expiry of the current access token; stays at DateTime.MinValue until the first login.
    /// </summary>
    private DateTime expires;

    public ApiClient(HttpClient http, AgentConfig config, CredentialStore store)
    {
        this.http   = http;
        this.config = config;
        this.store  = store;
    }

    /// <summary>
    /// Reads the credential store on every call rather than caching the result.
    /// </summary>
    public bool IsEnrolled => store.Load() is not null;

    public async Task EnrollAsync(string code, string deviceName, string agentVersion, CancellationToken ct)
    {
        using var req = NewRequest(HttpMethod.Post, "api/devices/enroll", new { code, deviceName, agentVersion });
        using var res = await SendAsync(req, ct);
        // A 400 from enrollment gets its own message here, before EnsureOk would turn it into the
        // generic invalid-request message.
        if (res.StatusCode == HttpStatusCode.BadRequest)
            throw new AgentApiException("Kayıt kodu geçersiz, süresi dolmuş veya daha önce kullanılmış.", res.StatusCode, null);
        await EnsureOk(res);
        var body = await res.Content.ReadFromJsonAsync<EnrollBody>(Json, ct)
                   ?? throw new AgentApiException("Sunucu yanıtı anlaşılamadı.", null, null);
        // Only credentials are stored; no token is issued here, so the first authenticated call
        // logs in with them.
        store.Save(new DeviceCredentials(body.UserName, body.Password, body.DeviceId));
    }

    public async Task<AgentServerConfig> GetConfigAsync(CancellationToken ct)
    {
        using var res = await SendAuthedAsync(() => NewRequest(HttpMethod.Get, "api/config"), ct);
        return await res.Content.ReadFromJsonAsync<AgentServerConfig>(Json, ct)
               ?? throw new AgentApiException("Sunucu yanıtı anlaşılamadı.", null, null);
    }

    public async IAsyncEnumerable<ServerEvent> AskAsync(AskContext ctx, [EnumeratorCancellation] CancellationToken ct)
    {
        // ResponseHeadersRead returns once headers arrive, so events are parsed while the server
        // is still sending; the using keeps the response open until enumeration ends.
        using var res = await SendAuthedAsync(() => NewRequest(HttpMethod.Post, "api/chat/ask", ctx),
                                              ct, HttpCompletionOption.ResponseHeadersRead);
        await using var stream = await res.Content.ReadAsStreamAsync(ct);
        await foreach (var ev in SseParser.ParseAsync(stream, ct))
            yield return ev;
    }

    public async Task FeedbackAsync(Guid messageId, bool up, CancellationToken ct)
    {
        // No body is read; a non-success status still throws from inside SendAuthedAsync.
        using var res = await SendAuthedAsync(
            () => NewRequest(HttpMethod.Post, "api/chat/feedback", new { messageId, vote = up ? 1 : -1 }), ct);
    }

    public async Task CreateTicketAsync(Guid? messageId, string summary, CancellationToken ct)
    {
        using var res = await SendAuthedAsync(
            () => NewRequest(HttpMethod.Post, "api/chat/tickets", new { messageId, summary }), ct);
    }

    public async Task<bool> SubmitSnapshotAsync(object snapshot, CancellationToken ct)
    {
        using var res = await SendAuthedAsync(
            () => NewRequest(HttpMethod.Post, "api/discovery/snapshots", snapshot), ct);
        return res.IsSuccessStatusCode;
    }

    public async Task<UpdateManifest?> CheckUpdateAsync(string currentVersion, CancellationToken ct)
    {
        using var res = await SendAuthedAsync(
            () => NewRequest(HttpMethod.Get, "api/agent/update?current=" + Uri.EscapeDataString(currentVersion)), ct);
        return UpdateManager.ParseManifest(await res.Content.ReadFromJsonAsync<JsonElement>(Json, ct));
    }

    public async Task DownloadUpdateAsync(Stream destination, CancellationToken ct)
    {
        using var res = await SendAuthedAsync(
            () => NewRequest(HttpMethod.Get, "api/agent/update/package"), ct, HttpCompletionOption.ResponseHeadersRead);
        await using var s = await res.Content.ReadAsStreamAsync(ct);
        await s.CopyToAsync(destination, ct);
    }

    public async Task SubmitTransitionAsync(string processName, string from, string to, CancellationToken ct)
    {
        using var res = await SendAuthedAsync(
            () => NewRequest(HttpMethod.Post, "api/discovery/transitions", new { processName, from, to }), ct);
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string path, object? body = null)
    {
        // The path is resolved against ServerUrl by standard relative-URI rules, so a base path
        // segment is kept only if ServerUrl ends with a slash.
        var req = new HttpRequestMessage(method, new Uri(config.ServerUrl, path));
        req.Headers.Add("customerid", config.CustomerId.ToString());
        if (body is not null)
            req.Content = JsonContent.Create<object>(body, null, Json);
        return req;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct,
        HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
    {
        try
        {
            return await http.SendAsync(req, option, ct);
        }
        catch (HttpRequestException e)
        {
            throw new AgentApiException("Sunucuya ulaşılamadı. Ağ bağlantınızı kontrol edin ya da biraz sonra tekrar deneyin.", null, e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new AgentApiException("Sunucu zamanında yanıt vermedi.", null, e);
        }
    }

    private async Task<HttpResponseMessage> SendAuthedAsync(Func<HttpRequestMessage> make, CancellationToken ct,
        HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
    {
        // Attempt 0 uses the cached or refreshed token. A 401 there leads to attempt 1 with force
        // set, which logs in again; a second 401 reaches EnsureOk and throws.
        for (int attempt = 0; ; attempt++)
        {
            string token = await GetTokenAsync(ct, attempt > 0);
            // The request is rebuilt on each attempt because an HttpRequestMessage cannot be sent
            // twice.
            using var req = make();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var res = await SendAsync(req, ct, option);
            if (res.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                res.Dispose();
                continue;
            }
            await EnsureOk(res);
            // The caller owns the returned response and disposes it.
            return res;
        }
    }

    private async Task<string> GetTokenAsync(CancellationToken ct, bool force)
    {
        await auth.WaitAsync(ct);
        try
        {
            // Reuses the token until one minute before expiry. For example, with expires at 12:00
            // UTC, a call at 11:58:30 reuses it and a call at 11:59:30 goes on to refresh.
            if (!force && access is not null && DateTime.UtcNow < expires.AddMinutes(-1))
                return access;

            // With force set, the refresh step is skipped and the code logs in with the stored
            // credentials; a failed refresh also falls through to that login.
            bool refreshed = !force && refresh is not null;
            if (refreshed)
                refreshed = await TryRefreshAsync(ct);
            if (refreshed)
                return access!;

            var creds = store.Load()
                        ?? throw new AgentApiException("Bu bilgisayar henüz kaydedilmemiş. Lütfen kayıt kodunu girin.", null, null);

            using var req = NewRequest(HttpMethod.Post, "api/auth/login", new { creds.UserName, creds.Password });
            using var res = await SendAsync(req, ct);
            if (!res.IsSuccessStatusCode)
                throw new AgentApiException("Sunucuda oturum açılamadı. Cihaz kaydı iptal edilmiş olabilir; BT ekibine başvurun.", res.StatusCode, null);

            var login = await res.Content.ReadFromJsonAsync<LoginBody>(Json, ct);
            Apply(login?.Token);
            return access ?? throw new AgentApiException("Sunucu yanıtı anlaşılamadı.", null, null);
        }
        finally
        {
            auth.Release();
        }
    }

    private async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        using var req = NewRequest(HttpMethod.Post, "api/auth/refreshtokenlogin", new { refreshToken = refresh });
        using var res = await SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            // Clearing both tokens sends later calls straight to login instead of retrying a
            // refresh token the server rejected.
            access = refresh = null;
            return false;
        }
        var login = await res.Content.ReadFromJsonAsync<LoginBody>(Json, ct);
        Apply(login?.Token);
        return access is not null;
    }

    private void Apply(TokenBody? t)
    {
        // A response without a token leaves the previous values in place.
        if (t is null) return;
        access  = t.AccessToken;
        refresh = t.RefreshToken;
        // Normalised to UTC so the comparison with DateTime.UtcNow in GetTokenAsync is like for
        // like.
        expires = t.Expiration.ToUniversalTime();
    }

    private static async Task EnsureOk(HttpResponseMessage res)
    {
        if (res.IsSuccessStatusCode) return;

        var status   = res.StatusCode;
        // A 401 only reaches this point in SendAuthedAsync after the forced re-login has also been
        // rejected.
        var message  = status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "Bu işlem için yetkiniz yok.",
            HttpStatusCode.TooManyRequests => "Çok fazla istek gönderildi. Lütfen biraz bekleyin.",
            HttpStatusCode.BadRequest      => "İstek geçersiz.",
            _ => "Sunucu şu anda yanıt veremiyor. Biraz sonra tekrar deneyin."
        };

        // The response is disposed here because the caller gets the exception instead of the
        // response.
        res.Dispose();
        await Task.CompletedTask;
        throw new AgentApiException(message, status, null);
    }

    /// <summary>
    /// Enrollment reply; DeviceId and the login pair are saved together as DeviceCredentials.
    /// </summary>
    private sealed record EnrollBody(Guid DeviceId, string UserName, string Password);
    private sealed record TokenBody(string AccessToken, string RefreshToken, DateTime Expiration);
    /// <summary>
    /// Login and refresh replies nest the token fields under a single token property.
    /// </summary>
    private sealed record LoginBody(TokenBody Token);
}
