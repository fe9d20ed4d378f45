using System.Net;
using System.Text;
using System.Text.Json;
using ScreenAssist.Agent.Core;
using Xunit;

namespace ScreenAssist.Agent.Tests;

public sealed class ApiClientTests
{
    private readonly List<(string Path, string? Token, string Body)> _calls = new();
    private readonly CredentialStore _store = new(Directory.CreateTempSubdirectory().FullName);
    private readonly ApiClient _api;
    private Func<string, string?, HttpResponseMessage> _respond = (_, _) => new(HttpStatusCode.OK);
    private int _logins;
    private double _minutes = 60;

    public ApiClientTests()
        => _api = new ApiClient(new HttpClient(new Handler(this)), new AgentConfig(new Uri("http://server.test/"), Guid.NewGuid()), _store);

    private sealed class Handler(ApiClientTests t) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var path = req.RequestUri!.PathAndQuery;
            t._calls.Add((path, req.Headers.Authorization?.Parameter, req.Content is null ? "" : await req.Content.ReadAsStringAsync(ct)));
            // Her oturum açma yeni bir erişim belirteci verir: a1, a2, ...
            return path == "/api/auth/login" ? Json(Token("a" + ++t._logins, t._minutes)) : t._respond(path, req.Headers.Authorization?.Parameter);
        }
    }

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private static string Token(string access, double minutes = 60)
        => JsonSerializer.Serialize(new { token = new { accessToken = access, refreshToken = "r-" + access, expiration = DateTime.UtcNow.AddMinutes(minutes) } });

    private void Enrolled() => _store.Save(new DeviceCredentials("dev", "pw", Guid.NewGuid()));

    [Fact]
    public async Task Enroll_StoresCredentialsFromBody_AndBadCodeStoresNothing()
    {
        _respond = (_, _) => new(HttpStatusCode.BadRequest);
        var bad = await Assert.ThrowsAsync<AgentApiException>(() => _api.EnrollAsync("X", "PC", "1.0.0", default));
        Assert.StartsWith("Kayıt kodu geçersiz", bad.Message);
        Assert.False(_api.IsEnrolled);

        var id = Guid.NewGuid();
        _respond = (_, _) => Json($$"""{"deviceId":"{{id}}","userName":"u1","password":"p1"}""");
        await _api.EnrollAsync("ABC", "PC", "1.0.0", default);
        Assert.Equal(new DeviceCredentials("u1", "p1", id), _store.Load());
        Assert.Equal(("/api/devices/enroll", (string?)null, """{"code":"ABC","deviceName":"PC","agentVersion":"1.0.0"}"""), _calls[^1]);
    }

    [Fact]
    public async Task SignIn_UsesStoredCredentials_AndReadsServerConfig()
    {
        Enrolled();
        _respond = (_, _) => Json("""{"discoveryEnabled":true}""");
        Assert.True((await _api.GetConfigAsync(default)).DiscoveryEnabled);
        Assert.Equal(("/api/auth/login", (string?)null, """{"userName":"dev","password":"pw"}"""), _calls[0]);
        Assert.Equal(("/api/config", "a1"), (_calls[1].Path, _calls[1].Token));
    }

    [Fact]
    public async Task Unauthorized_LogsInAgainOnce_ThenThrows()
    {
        Enrolled();
        _respond = (_, token) => token == "a2" ? Json("""{"discoveryEnabled":false}""") : new(HttpStatusCode.Unauthorized);
        Assert.False((await _api.GetConfigAsync(default)).DiscoveryEnabled);
        Assert.Equal(["/api/auth/login", "/api/config", "/api/auth/login", "/api/config"], _calls.Select(c => c.Path));

        _calls.Clear();
        _respond = (_, _) => new(HttpStatusCode.Unauthorized);
        var ex = await Assert.ThrowsAsync<AgentApiException>(() => _api.GetConfigAsync(default));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.Equal(["/api/config", "/api/auth/login", "/api/config"], _calls.Select(c => c.Path));
    }

    [Fact]
    public async Task StaleToken_IsRefreshed_AndNotEnrolledSaysSo()
    {
        var missing = await Assert.ThrowsAsync<AgentApiException>(() => _api.GetConfigAsync(default));
        Assert.Contains("henüz kaydedilmemiş", missing.Message);
        Assert.Empty(_calls);

        Enrolled();
        _minutes = 0.5; // son dakikaya girmiş belirteç eskimiş sayılır
        _respond = (path, _) => path == "/api/auth/refreshtokenlogin" ? Json(Token("fresh")) : Json("{}");
        await _api.GetConfigAsync(default);
        Assert.Equal("a1", _calls[^1].Token);
        await _api.GetConfigAsync(default);
        Assert.Equal(("/api/auth/refreshtokenlogin", """{"refreshToken":"r-a1"}"""), (_calls[^2].Path, _calls[^2].Body));
        Assert.Equal("fresh", _calls[^1].Token);
    }

    [Fact]
    public async Task Ask_YieldsTheEventsOfTheStream()
    {
        Enrolled();
        var sse = ": yorum\nevent: delta\ndata: {\"text\":\"Merhaba\"}\n\nevent: highlight\ndata: {\"kind\":\"show\",\ndata: \"terms\":[[\"Kaydet\"]]}\n\ndata: 5\n\n";
        _respond = (_, _) => new(HttpStatusCode.OK) { Content = new StringContent(sse, Encoding.UTF8, "text/event-stream") };
        var events = new List<ServerEvent>();
        await foreach (var ev in _api.AskAsync(new AskContext("Nasil?", "notepad", "Belge", "metin", null), default))
            events.Add(ev);

        Assert.Equal(["delta", "highlight", "message"], events.Select(e => e.Name));
        Assert.Equal("Merhaba", events[0].Data.GetProperty("text").GetString());
        Assert.Equal("Kaydet", events[1].Data.GetProperty("terms")[0][0].GetString());
        Assert.Equal(5, events[2].Data.GetInt32());
        Assert.Equal("""{"question":"Nasil?","processName":"notepad","windowTitle":"Belge","screenText":"metin","fingerprint":null}""", _calls[^1].Body);
    }

    [Fact]
    public async Task FeedbackTicketSnapshotTransition_ReachTheirPaths()
    {
        Enrolled();
        var id = Guid.NewGuid();
        await _api.FeedbackAsync(id, false, default);
        await _api.CreateTicketAsync(null, "Yardim", default);
        Assert.True(await _api.SubmitSnapshotAsync(new { processName = "app", version = "v1", elements = new[] { new ProfiledElement("Button", "Kaydet") }, truncated = false }, default));
        await _api.SubmitTransitionAsync("app", "v1", "v2", default);

        Assert.Equal(
        [
            ("/api/chat/feedback", $$"""{"messageId":"{{id}}","vote":-1}"""),
            ("/api/chat/tickets", """{"messageId":null,"summary":"Yardim"}"""),
            ("/api/discovery/snapshots", """{"processName":"app","version":"v1","elements":[{"role":"Button","name":"Kaydet"}],"truncated":false}"""),
            ("/api/discovery/transitions", """{"processName":"app","from":"v1","to":"v2"}"""),
        ], _calls.Skip(1).Select(c => (c.Path, c.Body)));
    }

    [Fact]
    public async Task UpdateCheck_OnlyJsonTrueIsAnUpdate_AndPackageDownloads()
    {
        Enrolled();
        _respond = (_, _) => Json("""{"updateAvailable":"true","version":"2.0.0","sha256":"AB","size":3}""");
        Assert.Null(await _api.CheckUpdateAsync("1.0.0", default));

        _respond = (path, _) => path.EndsWith("/package") ? new(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) }
                                                          : Json("""{"updateAvailable":true,"version":"2.0.0","sha256":"AB","size":3}""");
        Assert.Equal(new UpdateManifest("2.0.0", "AB", 3, null), await _api.CheckUpdateAsync("1.0.0", default));
        Assert.Equal("/api/agent/update?current=1.0.0", _calls[^1].Path);
        using var package = new MemoryStream();
        await _api.DownloadUpdateAsync(package, default);
        Assert.Equal([1, 2, 3], package.ToArray());
    }
}
