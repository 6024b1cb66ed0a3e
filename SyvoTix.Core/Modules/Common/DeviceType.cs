namespace SyvoTix.Core.Modules.Common;

public enum DeviceType
{
    Unknown,
    Qualcomm9008,
    QualcommDiag,
    MTKPreloader,
    MTKBrom,
    SpreadtrumDownload,
    AdbDevice,
    FastbootDevice
}
