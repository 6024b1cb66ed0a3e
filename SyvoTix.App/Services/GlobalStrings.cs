namespace SyvoTix.App.Services;

/// <summary>Android 工具页的提示文字。</summary>
public static class GlobalStrings
{
    public const string SelectSuperImageFirst = "请先选择 Super 镜像文件";
    public const string SuperDefNotFound = "文件夹中未找到 super_def.json";
    public const string SuperDefParseFailed = "super_def.json 解析失败";
    public const string SuperMergeDone = "Super 合并完成";
    public const string SelectOfpOpsFirst = "请先选择 OFP/OPS 刷写包";
    public const string SelectOpsFirst = "请先选择 OPS 刷写包";
    public const string SelectPayloadFirst = "请先选择 payload.bin 文件";
    public const string EnterPartitionName = "请输入分区名";
}
