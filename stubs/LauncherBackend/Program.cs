// Stands in for the launcher's web backend during local development.
// This is NOT the real service: users live in memory, mail codes go to the console.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

Console.OutputEncoding = Encoding.UTF8;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://localhost:5080");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
var gameDir = Path.Combine(dataDir, "game");
var earlyDir = Path.Combine(dataDir, "game-early");
var launcherDir = Path.Combine(dataDir, "launcher");
const int ResendCooldown = 60;

var sync = new object();
var users = new List<User>();
var tokens = new Dictionary<string, (User User, DateTimeOffset ExpiresAt)>();

string BaseUrl(HttpRequest req) => $"{req.Scheme}://{req.Host}";
IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
IResult Json(string file) => Results.Text(File.ReadAllText(Path.Combine(dataDir, file)), "application/json; charset=utf-8");

bool IsEarlyAccess(string login)
{
    var path = Path.Combine(dataDir, "early-access.json");
    if (!File.Exists(path)) return false;
    var logins = JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? [];
    return logins.Contains(login, StringComparer.OrdinalIgnoreCase);
}

User? CurrentUser(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    var token = header["Bearer ".Length..].Trim();
    lock (sync)
    {
        if (!tokens.TryGetValue(token, out var entry)) return null;
        if (entry.ExpiresAt > DateTimeOffset.UtcNow) return entry.User;
        tokens.Remove(token);
        return null;
    }
}

bool HasEarlyAccess(HttpRequest req) => CurrentUser(req) is { } user && IsEarlyAccess(user.Login);

// Resolves a relative path inside root; null when it escapes root or the file is missing.
string? SafeFile(string root, string? relative)
{
    if (string.IsNullOrEmpty(relative)) return null;
    var full = Path.GetFullPath(Path.Combine(root, relative));
    var prefix = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
    return full.StartsWith(prefix, StringComparison.Ordinal) && File.Exists(full) ? full : null;
}

IResult ServeFile(string root, string? relative) =>
    SafeFile(root, relative) is { } full
        ? Results.File(full, "application/octet-stream", enableRangeProcessing: true)
        : Error(404, "Файл не найден");

string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

byte[] HashPassword(string password, byte[] salt) =>
    Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

// Gives the user a fresh code, starts its resend cooldown and "mails" it to the console.
void SendCode(User user)
{
    user.Code = NewCode();
    user.CodeSentAt = DateTimeOffset.UtcNow;
    Console.WriteLine($"[mail] Код подтверждения для {user.Email} ({user.Login}): {user.Code}");
}

// --- Launcher configuration, servers, news ---

app.MapGet("/api.json", (HttpRequest req) =>
{
    var text = File.ReadAllText(Path.Combine(dataDir, "api.template.json"));
    return Results.Text(text.Replace("{base}", BaseUrl(req)), "application/json; charset=utf-8");
});

app.MapGet("/servers", () => Json("servers.json"));

app.MapGet("/news", () => Json("news.json"));

app.MapGet("/monitoring", (string? ip, int? port) =>
{
    var servers = JsonSerializer.Deserialize<Server[]>(
        File.ReadAllText(Path.Combine(dataDir, "servers.json")), JsonSerializerOptions.Web) ?? [];
    var server = servers.FirstOrDefault(s => s.Ip == ip && s.Port == port);
    return server is null
        ? Error(404, "Сервер не найден")
        : Results.Json(new { response = new { numplayers = server.Numplayers, maxplayers = server.Maxplayers } });
});

// --- Game files ---

app.MapGet("/files/manifest.json", (HttpRequest req, HttpResponse res) =>
{
    var early = string.Equals(req.Headers["X-Launcher-Prefer-Early-Access"], "true", StringComparison.OrdinalIgnoreCase)
        && HasEarlyAccess(req);
    var root = early ? earlyDir : gameDir;
    res.Headers["X-Launcher-Download-Mode"] = early ? "protected" : "public";
    res.Headers["X-Launcher-Download-Base"] = BaseUrl(req) + (early ? "/early-files/" : "/files/");
    var manifest = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
        .Select(file =>
        {
            using var stream = File.OpenRead(file);
            return new
            {
                path = Path.GetRelativePath(root, file).Replace('\\', '/'),
                md5 = Convert.ToHexStringLower(MD5.HashData(stream)),
                size = stream.Length,
            };
        })
        .OrderBy(entry => entry.path, StringComparer.Ordinal)
        .ToList();
    return Results.Json(manifest);
});

app.MapGet("/files/{**path}", (string? path) => ServeFile(gameDir, path));

app.MapGet("/early-files/{**path}", (HttpRequest req, string? path) =>
    HasEarlyAccess(req) ? ServeFile(earlyDir, path) : Error(401, "Нет доступа к ранней версии"));

app.MapGet("/game.zip", () =>
{
    using var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(gameDir, zip, CompressionLevel.Optimal, includeBaseDirectory: false);
    return Results.File(zip.ToArray(), "application/zip", "game.zip", enableRangeProcessing: true);
});

app.MapGet("/launcher/{file}", (string file) => ServeFile(launcherDir, file));

// --- Accounts ---

app.MapPost("/auth/register", (RegisterRequest body) =>
{
    if (string.IsNullOrWhiteSpace(body.Login) || string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password))
        return Error(400, "Заполните логин, e-mail и пароль");
    var salt = RandomNumberGenerator.GetBytes(16);
    var user = new User(body.Login.Trim(), body.Email.Trim(), salt, HashPassword(body.Password, salt));
    lock (sync)
    {
        if (users.Any(u => u.Login.Equals(user.Login, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "Этот логин уже занят");
        if (users.Any(u => u.Email.Equals(user.Email, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "Этот e-mail уже зарегистрирован");
        users.Add(user);
        SendCode(user);
        // This stub puts the new code in the reply as debugCode, the field the launcher's
        // AuthCodeResponse says only a test backend fills.
        return Results.Json(new { email = user.Email, debugCode = user.Code, resendCooldownSeconds = ResendCooldown });
    }
});

app.MapPost("/auth/confirm-email", (ConfirmRequest body) =>
{
    lock (sync)
    {
        var user = users.FirstOrDefault(u => u.Email.Equals(body.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (user is null || user.Code is null || user.Code != body.Code?.Trim())
            return Error(400, "Неверный код подтверждения");
        user.EmailConfirmed = true;
        user.Code = null;
        return Results.Json(new { });
    }
});

app.MapPost("/auth/resend-code", (ResendRequest body) =>
{
    lock (sync)
    {
        var user = users.FirstOrDefault(u => u.Email.Equals(body.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (user is null)
            return Error(404, "Пользователь с таким e-mail не найден");
        var wait = ResendCooldown - (int)(DateTimeOffset.UtcNow - user.CodeSentAt).TotalSeconds;
        if (wait > 0)
            return Error(429, $"Повторная отправка возможна через {wait} с");
        SendCode(user);
        return Results.Json(new { debugCode = user.Code, resendCooldownSeconds = ResendCooldown });
    }
});

app.MapPost("/auth/login", (LoginRequest body) =>
{
    var name = body.Login?.Trim() ?? "";
    lock (sync)
    {
        var user = users.FirstOrDefault(u => u.Login.Equals(name, StringComparison.OrdinalIgnoreCase)
            || u.Email.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (user is null || !CryptographicOperations.FixedTimeEquals(user.PasswordHash, HashPassword(body.Password ?? "", user.Salt)))
            return Error(401, "Неверный логин или пароль");
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var expiresAt = DateTimeOffset.UtcNow.AddHours(24);
        tokens[token] = (user, expiresAt);
        return Results.Json(new { accessToken = token, expiresAt = expiresAt.ToUnixTimeSeconds() });
    }
});

app.MapGet("/auth/me", (HttpRequest req) =>
    CurrentUser(req) is { } user
        ? Results.Json(new { login = user.Login, email = user.Email, emailConfirmed = user.EmailConfirmed, earlyAccess = IsEarlyAccess(user.Login) })
        : Error(401, "Требуется вход в аккаунт"));

// --- Crash reports ---

app.MapPost("/webhook", async (HttpRequest req) =>
{
    using var reader = new StreamReader(req.Body, Encoding.UTF8);
    // This stub only prints the posted body to the console and answers 204. The launcher's
    // reporter treats any success status as sent, so here every report counts as delivered without
    // reaching a chat.
    Console.WriteLine($"[webhook] {await reader.ReadToEndAsync()}");
    return Results.NoContent();
});

app.Run();

record Server(string Name, string Ip, int Port, int Numplayers, int Maxplayers);
record RegisterRequest(string? Login, string? Email, string? Password);
record ConfirmRequest(string? Email, string? Code);
record ResendRequest(string? Email);
record LoginRequest(string? Login, string? Password);

class User(string login, string email, byte[] salt, byte[] passwordHash)
{
    public string Login { get; } = login;
    public string Email { get; } = email;
    public byte[] Salt { get; } = salt;
    public byte[] PasswordHash { get; } = passwordHash;
    public bool EmailConfirmed { get; set; }
    public string? Code { get; set; }
    public DateTimeOffset CodeSentAt { get; set; }
}
