namespace SyvoTix.Core.Modules.Common;

public class DeviceInfo
{
    public DeviceType Type { get; set; }
    public string PortName { get; set; } = "";
    public bool IsPortAvailable { get; set; }
    public string DeviceId { get; set; } = "";
    public string Description { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string VID { get; set; } = "";
    public string PID { get; set; } = "";
    public string PortStatus { get; set; } = "";
    public string TypeName => Type switch
    {
        DeviceType.Qualcomm9008 => "高通 9008",
        DeviceType.QualcommDiag => "高通 Diag",
        DeviceType.MTKPreloader => "MTK Preloader",
        DeviceType.MTKBrom => "MTK Brom",
        DeviceType.SpreadtrumDownload => "展讯下载",
        DeviceType.AdbDevice => "ADB",
        DeviceType.FastbootDevice => "Fastboot",
        _ => "未知"
    };
}
