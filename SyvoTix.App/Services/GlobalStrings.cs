namespace SyvoTix.App.Services;

/// <summary>Android 工具页的提示文字。</summary>
public static class GlobalStrings
{
    public const string ToListViewAndroid2472 = "请先选择 Super 镜像文件";
    public const string ToListViewAndroid2473 = "文件夹中未找到 super_def.json";
    public const string ToListViewAndroid2474 = "super_def.json 解析失败";
    public const string ToListViewAndroid2476 = "Super 合并完成";
    public const string ToListViewAndroid2479 = "请先选择 OFP/OPS 刷写包";
    public const string ToListViewAndroid2486 = "请先选择 OPS 刷写包";
    public const string ToListViewAndroid2489 = "请先选择 payload.bin 文件";
    public const string ToListViewAndroid2492 = "请输入分区名";
}
