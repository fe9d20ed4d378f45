// ScreenAssist sunucusunun yerine geçen yerel taklit (stand-in): gerçek sunucu ve yanıtı üreten model burada yok.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning); // kayıtlar istek günlüğünde kaybolmasın
var app = builder.Build();
var codes = new ConcurrentDictionary<string, bool>((app.Configuration["codes"] ?? "")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToDictionary(c => c, _ => true));
var updates = app.Configuration["updates"] ?? "updates";
var tokenSeconds = app.Configuration.GetValue("tokenSeconds", 900);
var devices = new ConcurrentDictionary<string, string>();    // kullanıcı -> parola
var access = new ConcurrentDictionary<string, DateTime>();   // erişim belirteci -> bitiş
var refresh = new ConcurrentDictionary<string, string>();    // yenileme belirteci -> kullanıcı
var received = new ConcurrentQueue<string>();                // geri bildirim, talep, keşif kayıtları
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

void Keep(string line) { received.Enqueue(line); Console.WriteLine(line); }

object Issue(string user)
{
    var token = new { accessToken = Guid.NewGuid().ToString("N"), refreshToken = Guid.NewGuid().ToString("N"), expiration = DateTime.UtcNow.AddSeconds(tokenSeconds) };
    access[token.accessToken] = token.expiration;
    refresh[token.refreshToken] = user;
    return new { token };
}

// <sürüm>.zip paketlerinden en yenisi; current verilirse yalnız ondan yeniyse.
(Version Version, string Path)? Newest(string? current)
{
    (Version Version, string Path)? best = null;
    foreach (var p in Directory.Exists(updates) ? Directory.GetFiles(updates, "*.zip") : [])
        if (Version.TryParse(Path.GetFileNameWithoutExtension(p), out var v) && (best is null || v > best.Value.Version))
            best = (v, p);
    return best is { } b && (current is null || !Version.TryParse(current, out var c) || b.Version > c) ? best : null;
}

app.MapPost("api/devices/enroll", (EnrollBody b) =>
{
    if (!codes.TryRemove(b.Code, out _)) return Results.BadRequest();
    var (user, password) = ("device-" + Guid.NewGuid().ToString("N")[..8], Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
    devices[user] = password;
    Keep($"kayıt: {b.DeviceName} ({b.AgentVersion}) -> {user}");
    return Results.Ok(new { deviceId = Guid.NewGuid(), userName = user, password });
});
app.MapPost("api/auth/login", (LoginBody b) =>
    devices.TryGetValue(b.UserName, out var p) && p == b.Password ? Results.Ok(Issue(b.UserName)) : Results.Unauthorized());
app.MapPost("api/auth/refreshtokenlogin", (RefreshBody b) =>
    refresh.TryRemove(b.RefreshToken, out var user) ? Results.Ok(Issue(user)) : Results.Unauthorized());

var api = app.MapGroup("api").AddEndpointFilter(async (ctx, next) =>
{
    var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && access.TryGetValue(header[7..], out var until) && until > DateTime.UtcNow
        ? await next(ctx) : Results.Unauthorized();
});

api.MapGet("config", () => new { discoveryEnabled = true });

api.MapPost("chat/ask", async (AskBody q, HttpResponse res) =>
{
    res.ContentType = "text/event-stream";
    async Task Send(string name, object data)
    {
        await res.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data, web)}\n\n");
        await res.Body.FlushAsync();
    }
    var answer = $"Taklit sunucu yanıtı: \"{q.Question}\" sorusu \"{q.WindowTitle}\" penceresi için alındı; ekrandan {q.ScreenText.Length} karakter metin geldi.";
    foreach (var word in answer.Split(' ')) await Send("delta", new { text = word + " " });
    var terms = q.Question.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => new[] { w.Trim('?', '.', ',', '!') });
    await Send("highlight", new { kind = "show", terms });
    await Send("done", new { messageId = Guid.NewGuid() });
    Keep($"soru: {q.ProcessName} \"{q.Question}\"");
});
api.MapPost("chat/feedback", (FeedbackBody b) => Keep($"oy: {b.MessageId} {b.Vote}"));
api.MapPost("chat/tickets", (TicketBody b) => Keep($"destek talebi: {b.MessageId?.ToString() ?? "-"} {b.Summary}"));
api.MapPost("discovery/snapshots", (JsonElement b) =>
    Keep($"profil: {b.GetProperty("processName")} {b.GetProperty("version")} {b.GetProperty("elements").GetArrayLength()} öğe"));
api.MapPost("discovery/transitions", (TransitionBody b) => Keep($"geçiş: {b.ProcessName} {b.From} -> {b.To}"));

api.MapGet("agent/update", (string? current) =>
{
    if (Newest(current) is not { } pkg) return Results.Ok(new { updateAvailable = false });
    using var file = File.OpenRead(pkg.Path);
    return Results.Ok(new { updateAvailable = true, version = pkg.Version.ToString(), sha256 = Convert.ToHexString(SHA256.HashData(file)), size = file.Length });
});
api.MapGet("agent/update/package", () =>
    Newest(null) is { } pkg ? Results.File(Path.GetFullPath(pkg.Path), "application/zip") : Results.NotFound());

app.Run();

sealed record EnrollBody(string Code, string DeviceName, string AgentVersion);
sealed record LoginBody(string UserName, string Password);
sealed record RefreshBody(string RefreshToken);
sealed record AskBody(string Question, string ProcessName, string WindowTitle, string ScreenText, string? Fingerprint);
sealed record FeedbackBody(Guid MessageId, int Vote);
sealed record TicketBody(Guid? MessageId, string Summary);
sealed record TransitionBody(string ProcessName, string From, string To);
