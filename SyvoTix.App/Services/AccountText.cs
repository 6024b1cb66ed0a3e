using System.Globalization;

namespace SyvoTix.App.Services;

/// <summary>账号、角色与会员等级的显示文字。</summary>
public static class AccountText
{
    /// <summary>会员是否有效：只有到期时间在未来才算（未开通、无法解析、已过期都不是）。</summary>
    public static bool IsActiveVip(string? vipExpire) =>
        DateTime.TryParse(vipExpire, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expire)
        && expire > DateTime.Now;

    public static string VipLevel(string? level) => (level ?? "").Trim().ToLowerInvariant() switch
    {
        "svip" => "SVIP 会员",
        "vip" => "VIP 会员",
        _ => "普通用户",
    };

    /// <summary>标题栏上的会员说明。</summary>
    public static string VipTitle(string? level, string? vipExpire) =>
        IsActiveVip(vipExpire)
            ? $"{VipLevel(level?.Trim().ToLowerInvariant() == "svip" ? "svip" : "vip")}（{VipExpireText(vipExpire, false, 0)}）"
            : VipLevel("normal");

    public static string Role(string? role) => (role ?? "").Trim().ToLowerInvariant() switch
    {
        "admin" => "管理员",
        "" => "-",
        _ => "普通账号",
    };

    public static string VipExpireText(string? vipExpire, bool permanent, int daysLeft)
    {
        if (permanent) return "永久";
        if (!DateTime.TryParse(vipExpire, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expire))
            return "未开通";
        if (!IsActiveVip(vipExpire)) return $"已于 {expire:yyyy-MM-dd} 到期";
        var days = daysLeft > 0 ? daysLeft : (int)Math.Ceiling((expire - DateTime.Now).TotalDays);
        return $"{expire:yyyy-MM-dd} 到期，剩余 {days} 天";
    }
}
