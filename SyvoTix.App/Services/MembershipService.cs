using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;

namespace SyvoTix.App.Services;

/// <summary>
/// 会员状态。
/// 后台统一下发两件套：
/// ① 功能解锁 level→open（哪些功能对哪个等级开放）
/// ② 每日额度 level→limits
///
/// 任何带次数的动作 = **服务器统一记账**：/api/app/check 只问不扣，
/// /api/app/consume 真正计数。
/// 客户端**没有任何本地记账/放行路径**——服务器不可达、登录失效时 **一律拒绝放行**。
/// </summary>
public static class MembershipService
{
    private static string StoreDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoLix");

    private static string QuotaPath => Path.Combine(StoreDir, "quota.json");
    private static string LimitsCachePath => Path.Combine(StoreDir, "limits.json");

    private const string LimitsPath = "/api/app/limits";
    private const string GateCheckPath = "/api/app/check";
    private const string GateConsumePath = "/api/app/consume";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly HttpClient GateHttp = new() { Timeout = TimeSpan.FromSeconds(8) };

    private static string? _vipExpire;
    private static string _vipLevel = "normal"; // 会员等级
    private static Dictionary<string, QuotaEntry> _quota = LoadQuota();
    private static LimitsConfig _limits = LoadLimitsCache();
    private static int _limitsFetching;
    private static long _lastFetchTicks;

    public static string? UserName { get; private set; }

    /// <summary>当前生效等级：normal | vip | svip（未开通/已过期一律按普通用户）。</summary>
    public static string Level =>
        AccountText.IsActiveVip(_vipExpire)
            ? (((_vipLevel ?? "").Trim().ToLowerInvariant() == "svip" ||
                (_vipLevel ?? "").Trim().ToLowerInvariant() == "vip")
                ? (_vipLevel ?? "").Trim().ToLowerInvariant()
                : "vip")
            : "normal";

    /// <summary>当前是否为有效会员（等级不限）。</summary>
    public static bool IsVip => Level != "normal";

    /// <summary>由登录/刷新订阅后回调。</summary>
    public static void SetUser(string? username, string vipExpire, string? vipLevel = null)
    {
        UserName   = username;
        _vipExpire = vipExpire;
        if (!string.IsNullOrWhiteSpace(vipLevel))
            _vipLevel = vipLevel.Trim().ToLowerInvariant();
        RefreshLimits();
    }

    /// <summary>从服务器拉取最新的等级配置（后台进行，至多每分钟一次，不阻塞界面）。</summary>
    public static void RefreshLimits()
    {
        if (Interlocked.CompareExchange(ref _limitsFetching, 1, 0) != 0) return;
        if (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastFetchTicks) < TimeSpan.FromMinutes(1).Ticks)
        {
            Interlocked.Exchange(ref _limitsFetching, 0);
            return;
        }
        _ = Task.Run(async () => {
            try
            {
                using var resp = await Http.GetAsync(AppConfig.ServerUrl + LimitsPath);
                if (!resp.IsSuccessStatusCode) return;
                var text = await resp.Content.ReadAsStringAsync();
                var cfg = LimitsConfig.Parse(text);
                if (cfg == null) return;
                _limits = cfg;
                SaveLimitsCache(text);
                Interlocked.Exchange(ref _lastFetchTicks, DateTime.UtcNow.Ticks);
            }
            catch { }
            finally { Interlocked.Exchange(ref _limitsFetching, 0); }
        });
    }

    // ---------- 功能解锁 / 可用性检查 ----------

    /// <summary>当前等级是否对某功能开放。</summary>
    public static bool IsFeatureOpen(string featureKey, out string requiredLevelLabel)
    {
        requiredLevelLabel = "";
        if (_limits.For(Level).Opens(featureKey)) return true;
        foreach (var lv in new[] { "normal", "vip", "svip" })
            if (_limits.For(lv).Opens(featureKey))
            {
                requiredLevelLabel = AccountText.VipLevel(lv);
                return false;
            }
        return false;
    }

    /// <summary>当前等级的当日额度（0=不限，来自 /api/app/limits 或本地缓存）。</summary>
    public static int DailyLimit(string featureKey) => _limits.For(Level).Limit(featureKey);

    /// <summary>
    /// 调用前检查：功能已开放 + 服务器允许（只问不扣）。
    /// 动作结束后调 <see cref="Consume"/> 真正记账。
    /// 服务器不可达/登录失效/额度不够都会拦下并提示。
    /// </summary>
    public static bool EnsureAllowed(string featureLabel, string featureKey)
    {
        _labelByKey[featureKey] = featureLabel;
        if (!IsFeatureOpen(featureKey, out var need))
        {
            ShowLocked(featureLabel, need);
            return false;
        }
        var gate = RequestGate(GateCheckPath, featureKey);
        if (gate.Allowed) { NoteUsage(featureKey, gate); return true; }
        ShowGateDenied(featureLabel, featureKey, gate, need);
        return false;
    }

    /// <summary>功能点一并检查 + 记账。
    /// 离线/登录失效/额度不足会直接拦下。</summary>
    public static bool GuardAndConsume(string featureLabel, string featureKey)
    {
        _labelByKey[featureKey] = featureLabel;
        if (!IsFeatureOpen(featureKey, out var need))
        {
            ShowLocked(featureLabel, need);
            return false;
        }
        var gate = RequestGate(GateConsumePath, featureKey);
        if (gate.Allowed) { NoteUsage(featureKey, gate); return true; }
        ShowGateDenied(featureLabel, featureKey, gate, need);
        return false;
    }

    /// <summary>
    /// 额度记账（/api/app/consume）：服务器计数后返回是否放行与新的服务端用量。
    /// 网络断开/HTTP 异常/登录失效/额度次数用尽一律拦下。
    /// </summary>
    public static bool Consume(string featureKey)
    {
        var gate = RequestGate(GateConsumePath, featureKey);
        if (gate.Allowed) { NoteUsage(featureKey, gate); return true; }
        var label = _labelByKey.TryGetValue(featureKey, out var l) ? l : featureKey;
        SessionLogFile.Append(DateTime.Now, "WARN", $"[额度] 服务端记账失败，已中断动作：{featureKey}（{DescribeFailure(gate)}）");
        ShowGateDenied(label, featureKey, gate, NeedLabelFor(featureKey));
        return false;
    }

    private static string NeedLabelFor(string featureKey)
    {
        IsFeatureOpen(featureKey, out var need);
        return need;
    }

    /// <summary>当日剩余可用次数（界面展示用，0=用完；不访问网络）。</summary>
    public static int Remaining(string featureKey)
    {
        if (!IsFeatureOpen(featureKey, out _)) return 0;
        int cap = DailyLimit(featureKey);
        if (cap <= 0) return int.MaxValue;
        return Math.Max(0, cap - UsedToday(featureKey));
    }

    // ---------- 服务器权威记账 ----------

    private sealed class GateResult
    {
        public bool Online;           // 服务器给出了可信结论
        public bool Allowed;
        public int Cap;
        public int Used;
        public int Remaining;
        public string Reason = "offline";
        public string Level = "";
    }

    /// <summary>调 /api/app/check 或 /api/app/consume；Online=false 表示服务器不可达或未登录。</summary>
    private static GateResult RequestGate(string path, string featureKey)
    {
        var result = new GateResult();
        bool busyHooked = false;

        try
        {
            var token = LoginStorage.LoadCredentials()?.Token;
            if (string.IsNullOrEmpty(token)) { result.Reason = "noauth"; return result; }

            // 在 UI 线程调用时，记账 HTTP 期间鼠标显示加载指针。
            if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                busyHooked = true;
            }

            for (int attempt = 0; attempt < 2; attempt++)   // 网络抖动容错：首次失败立刻重试一次
            {
                try
                {
                    using var httpReq = new HttpRequestMessage(HttpMethod.Post, AppConfig.ServerUrl + path);
                    httpReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    httpReq.Content = new StringContent(JsonSerializer.Serialize(new { key = featureKey }),
                                                        Encoding.UTF8, "application/json");
                    using var resp = GateHttp.SendAsync(httpReq).ConfigureAwait(false).GetAwaiter().GetResult();
                    var body = resp.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    var parsed = ParseGate(body);
                    if (parsed != null) return parsed;   // 明确给出了服务器结论
                    result.Reason = "badresp";           // 有回包但不可信 → 不再重试
                    return result;
                }
                catch when (attempt == 0) { }            // 瞬断 → 重试一次
            }
        }
        catch { }                                        // 服务器不可达
        finally
        {
            if (busyHooked)
            {
                try { Mouse.OverrideCursor = null; } catch { }
            }
        }

        return result;
    }

    /// <summary>解析 /api/app/check|consume 的响应；解析不了的回包返回 null。</summary>
    private static GateResult? ParseGate(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!(root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True)) return null;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return null;
            var allowed = data.TryGetProperty("allowed", out var al) && al.ValueKind == JsonValueKind.True;
            var result = new GateResult { Online = true, Allowed = allowed, Reason = "" };
            if (data.TryGetProperty("reason", out var re) && re.ValueKind == JsonValueKind.String) result.Reason = re.GetString() ?? "";
            if (data.TryGetProperty("level", out var lv) && lv.ValueKind == JsonValueKind.String) result.Level = lv.GetString() ?? "";
            if (data.TryGetProperty("cap", out var cp) && cp.ValueKind == JsonValueKind.Number) result.Cap = cp.GetInt32();
            if (data.TryGetProperty("used", out var us) && us.ValueKind == JsonValueKind.Number) result.Used = us.GetInt32();
            if (data.TryGetProperty("remaining", out var rg) && rg.ValueKind == JsonValueKind.Number) result.Remaining = rg.GetInt32();
            return result;
        }
        catch { return null; }
    }

    /// <summary>记下服务器返回的用量，只作本地展示（不影响放行）。</summary>
    private static void NoteUsage(string featureKey, GateResult gate)
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        _quota[featureKey] = new QuotaEntry { Day = today, Count = Math.Max(0, gate.Used) };
        SaveQuota();
    }

    private static string DescribeFailure(GateResult gate)
    {
        if (!gate.Online) return gate.Reason == "noauth" ? "登录状态已失效" : "无法连接服务器";
        return string.IsNullOrEmpty(gate.Reason) ? "被拒绝" : gate.Reason;
    }

    private static void ShowLocked(string featureLabel, string need) => MessageBox.Show(
        string.IsNullOrEmpty(need)
            ? "「" + featureLabel + "」当前未开放。"
            : $"「{featureLabel}」需要 {need} 及以上等级才能使用。\n\n可在控制台「会员中心」查看开通方式。",
        "需要会员", MessageBoxButton.OK, MessageBoxImage.Information);

    private static void ShowGateDenied(string featureLabel, string featureKey, GateResult gate, string need)
    {
        if (!gate.Online)
        {
            MessageBox.Show(
                gate.Reason == "noauth"
                    ? "登录状态已失效，无法校验「" + featureLabel + "」的使用额度。\n\n请重新登录后再试。"
                    : "无法连接服务器校验「" + featureLabel + "」的使用额度。\n\n请检查网络后重试；额度由服务器统一记账，离线状态下不能放行。",
                "无法校验额度", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (gate.Reason == "exhausted")
        {
            var lvTitle = string.IsNullOrEmpty(gate.Level) ? AccountText.VipLevel(Level) : AccountText.VipLevel(gate.Level);
            MessageBox.Show(
                $"「{featureLabel}」当前等级（{lvTitle}）每天可使用 {gate.Cap} 次，今日额度已用完，明天自动恢复；\n升级会员可获得更高额度。",
                "额度已用完", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ShowLocked(featureLabel, need);
    }

    private static int UsedToday(string featureKey)
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        return _quota.TryGetValue(featureKey, out var e) && e.Day == today ? e.Count : 0;
    }

    private static readonly Dictionary<string, string> _labelByKey = new();

    // ---------- 持久化（%LOCALAPPDATA%\KunClient\）----------

    private static Dictionary<string, QuotaEntry> LoadQuota()
    {
        try
        {
            if (File.Exists(QuotaPath))
                return JsonSerializer.Deserialize<Dictionary<string, QuotaEntry>>(File.ReadAllText(QuotaPath)) ?? new();
        }
        catch { }
        return new();
    }

    private static void SaveQuota()
    {
        try
        {
            Directory.CreateDirectory(StoreDir);
            File.WriteAllText(QuotaPath, JsonSerializer.Serialize(_quota));
        }
        catch { }
    }

    private static LimitsConfig LoadLimitsCache()
    {
        try
        {
            if (File.Exists(LimitsCachePath))
                return LimitsConfig.Parse(File.ReadAllText(LimitsCachePath)) ?? new LimitsConfig();
        }
        catch { }
        return new LimitsConfig();
    }

    private static void SaveLimitsCache(string json)
    {
        try
        {
            Directory.CreateDirectory(StoreDir);
            File.WriteAllText(LimitsCachePath, json);
        }
        catch { }
    }

    private sealed class QuotaEntry { public string Day { get; set; } = ""; public int Count { get; set; } }

    // ---------- 管理后台配置的等级规则（缓存兜底）----------

    private sealed class LimitsConfig
    {
        /// <summary>等级名 → 规则。</summary>
        public Dictionary<string, LevelQuota> Levels { get; set; } = Default();

        private static Dictionary<string, LevelQuota> Default()
        {
            var normal = Make("*", new()
            {
                ["edl.oneclick"] = 2, ["edl.write"] = 1, ["edl.erase"] = 1, ["edl.gpt"] = 1,
                ["fastboot.flash"] = 2, ["fastboot.erase"] = 1, ["fastboot.bl"] = 1, ["oneplus.flash"] = 1,
                ["edl.readtable"] = 5, ["edl.backup"] = 2, ["payload.extract"] = 3,
                ["android.tools"] = 3, ["oneplus.frp"] = 1, ["mirror.scrcpy"] = 1, ["app.manage"] = 5, ["file.transfer"] = 3,
            });
            var vip = Make("*", new()
            {
                ["edl.oneclick"] = 20, ["edl.write"] = 20, ["edl.erase"] = 15, ["edl.gpt"] = 10,
                ["fastboot.flash"] = 20, ["fastboot.erase"] = 15, ["fastboot.bl"] = 10, ["oneplus.flash"] = 10,
                ["edl.readtable"] = 0, ["edl.backup"] = 20, ["payload.extract"] = 50,
                ["android.tools"] = 30, ["oneplus.frp"] = 5, ["mirror.scrcpy"] = 0, ["app.manage"] = 0, ["file.transfer"] = 0,
            });
            var svip = Make("*", null);
            return new() { ["normal"] = normal, ["vip"] = vip, ["svip"] = svip };
        }

        private static LevelQuota Make(string openKey, Dictionary<string, int>? limits)
        {
            var q = new LevelQuota();
            q.Open.Add(openKey);
            if (limits != null) foreach (var kv in limits) q.Limits[kv.Key] = kv.Value;
            return q;
        }

        public LevelQuota For(string level) =>
            Levels.TryGetValue(level, out var q) ? q : (Levels.TryGetValue("normal", out var n) ? n : new LevelQuota());

        public static LimitsConfig? Parse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("data", out var data)) return null;
                if (!data.TryGetProperty("levels", out var lvs) || lvs.ValueKind != JsonValueKind.Object) return null;
                var cfg = new LimitsConfig { Levels = new() };
                foreach (var name in new[] { "normal", "vip", "svip" })
                {
                    if (!lvs.TryGetProperty(name, out var lv) || lv.ValueKind != JsonValueKind.Object) return null;
                    var q = new LevelQuota();
                    if (lv.TryGetProperty("open", out var open) && open.ValueKind == JsonValueKind.Array)
                        foreach (var x in open.EnumerateArray())
                            if (x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString()))
                                q.Open.Add(x.GetString()!.Trim());
                    if (lv.TryGetProperty("limits", out var limits) && limits.ValueKind == JsonValueKind.Object)
                        foreach (var p in limits.EnumerateObject())
                        {
                            var v = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetInt32() : 0;
                            q.Limits[p.Name] = v < 0 ? 0 : v;
                        }
                    cfg.Levels[name] = q;
                }
                return cfg;
            }
            catch { return null; }
        }
    }

    private sealed class LevelQuota
    {
        public List<string> Open { get; } = new();
        public Dictionary<string, int> Limits { get; } = new();

        public bool Opens(string key) => Open.Contains("*") || Open.Contains(key);
        public int Limit(string key) => Limits.TryGetValue(key, out var v) && v > 0 ? v : 0;
    }
}
