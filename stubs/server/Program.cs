// STAND-IN FOR THE PRODUCT'S SERVER: the real IxvoLix server (sign-in, billing, quota, packages,
// updates) cannot be had here. This answers the same endpoints with the JSON shapes the client
// reads. Sign-in accepts any non-empty name and password; billing knows no payments, so every
// user is an unpaid ("normal") user; quota is counted per user, day and key, in memory.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var tokens = new ConcurrentDictionary<string, (string User, DateTime Expires)>();
var users = new ConcurrentDictionary<string, (DateTime Created, DateTime LastLogin)>();
var usage = new ConcurrentDictionary<(string User, string Day, string Key), int>();
var tokenLife = TimeSpan.FromDays(7);
var stubsDir = Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, ".."));
// Package name -> folder of stubs/ whose files it zips, each as <file>.exe.
var packages = new Dictionary<string, string> { ["tools"] = "phone", ["scrcpy"] = "scrcpy" };

// The same defaults as the client's MembershipService.
var normalLimits = new Dictionary<string, int>
{
    ["edl.oneclick"] = 2, ["edl.write"] = 1, ["edl.erase"] = 1, ["edl.gpt"] = 1,
    ["fastboot.flash"] = 2, ["fastboot.erase"] = 1, ["fastboot.bl"] = 1, ["oneplus.flash"] = 1,
    ["edl.readtable"] = 5, ["edl.backup"] = 2, ["payload.extract"] = 3,
    ["android.tools"] = 3, ["oneplus.frp"] = 1, ["mirror.scrcpy"] = 1, ["app.manage"] = 5, ["file.transfer"] = 3,
};
var vipLimits = new Dictionary<string, int>
{
    ["edl.oneclick"] = 20, ["edl.write"] = 20, ["edl.erase"] = 15, ["edl.gpt"] = 10,
    ["fastboot.flash"] = 20, ["fastboot.erase"] = 15, ["fastboot.bl"] = 10, ["oneplus.flash"] = 10,
    ["edl.readtable"] = 0, ["edl.backup"] = 20, ["payload.extract"] = 50,
    ["android.tools"] = 30, ["oneplus.frp"] = 5, ["mirror.scrcpy"] = 0, ["app.manage"] = 0, ["file.transfer"] = 0,
};

string Issue(string user)
{
    var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
    tokens[token] = (user, DateTime.UtcNow + tokenLife);
    return token;
}

string? UserOf(HttpRequest req)
{
    var auth = req.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ")) return null;
    return tokens.TryGetValue(auth[7..].Trim(), out var t) && t.Expires > DateTime.UtcNow ? t.User : null;
}

object Session(string user, string token) => new
{
    success = true,
    data = new
    {
        token,
        username = user,
        expires_at = tokens[token].Expires.ToString("o"),
        vipLevel = "normal",
        vip_expire_at = (string?)null,
    },
};

app.MapPost("/api/auth/login", (LoginRequest body) =>
{
    if (string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrEmpty(body.Password))
        return Results.Json(new { success = false, message = "用户名和密码不能为空" });
    var now = DateTime.UtcNow;
    users.AddOrUpdate(body.Username, (now, now), (_, u) => (u.Created, now));
    return Results.Json(Session(body.Username, Issue(body.Username)));
});

app.MapPost("/api/auth/renew", (HttpRequest req) =>
{
    var user = UserOf(req);
    if (user == null) return Results.Json(new { success = false, message = "登录已失效" }, statusCode: 401);
    tokens.TryRemove(req.Headers.Authorization.ToString()[7..].Trim(), out _);
    return Results.Json(Session(user, Issue(user)));
});

app.MapGet("/api/profile", (HttpRequest req) =>
{
    var user = UserOf(req);
    if (user == null) return Results.Json(new { success = false, message = "未登录" }, statusCode: 401);
    var u = users.GetValueOrDefault(user, (Created: DateTime.UtcNow, LastLogin: DateTime.UtcNow));
    return Results.Json(new
    {
        success = true,
        data = new
        {
            username = user,
            role = "user",
            created_at = u.Created.ToString("yyyy-MM-dd HH:mm:ss"),
            last_login = u.LastLogin.ToString("yyyy-MM-dd HH:mm:ss"),
            signature = "",
            vipLevel = "normal",
            vip_expire_at = (string?)null,
            vipPermanent = false,
            vipDaysLeft = 0,
        },
    });
});

app.MapGet("/api/app/limits", () => Results.Json(new
{
    success = true,
    data = new
    {
        levels = new Dictionary<string, object>
        {
            ["normal"] = new { open = new[] { "*" }, limits = normalLimits },
            ["vip"] = new { open = new[] { "*" }, limits = vipLimits },
            ["svip"] = new { open = new[] { "*" }, limits = new Dictionary<string, int>() },
        },
    },
}));

IResult Gate(HttpRequest req, GateRequest body, bool consume)
{
    var user = UserOf(req);
    if (user == null) return Results.Json(new { success = false, message = "未登录" }, statusCode: 401);
    var key = body.Key ?? "";
    var cap = normalLimits.GetValueOrDefault(key);
    var slot = (user, DateTime.Now.ToString("yyyy-MM-dd"), key);
    var used = usage.GetValueOrDefault(slot);
    var allowed = cap == 0 || used < cap;
    if (allowed && consume) used = usage.AddOrUpdate(slot, 1, (_, n) => n + 1);
    return Results.Json(new
    {
        success = true,
        data = new
        {
            allowed,
            reason = allowed ? "" : "exhausted",
            level = "normal",
            cap,
            used,
            remaining = cap == 0 ? 0 : Math.Max(0, cap - used),
        },
    });
}

app.MapPost("/api/app/check", (HttpRequest req, GateRequest body) => Gate(req, body, consume: false));
app.MapPost("/api/app/consume", (HttpRequest req, GateRequest body) => Gate(req, body, consume: true));

app.MapGet("/api/packages/{name}", (string name) =>
{
    if (!packages.TryGetValue(name, out var folder))
        return Results.Json(new { success = false, message = "未知的资源包: " + name });
    using var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        foreach (var file in Directory.GetFiles(Path.Combine(stubsDir, folder)))
            zip.CreateEntryFromFile(file, Path.GetFileName(file) + ".exe");
    return Results.Json(new { success = true, data = Convert.ToBase64String(ms.ToArray()) });
});

app.MapGet("/api/update/latest", () =>
{
    var info = JsonSerializer.Deserialize<JsonElement>(
        File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "update.json")));
    return Results.Json(new { success = true, data = info });
});

app.MapGet("/privacy/", () => Results.Content("""
    <!DOCTYPE html><html lang="zh-CN"><head><meta charset="utf-8"><title>IxvoLix 使用条款</title></head>
    <body><h1>IxvoLix 使用条款与隐私说明</h1>
    <p>刷机、解锁、擦除等操作可能导致数据丢失或设备无法启动，风险由使用者自行承担。</p>
    <p>服务器只保存账号名、登录时间与每日功能使用次数，用于额度记账。</p></body></html>
    """, "text/html; charset=utf-8"));

app.Run();

record LoginRequest(string? Username, string? Password);
record GateRequest(string? Key);
