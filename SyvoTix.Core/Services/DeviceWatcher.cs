using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;
using SyvoTix.Core.Modules.Common;

namespace SyvoTix.Core.Services
{
    /// <summary>
    /// 设备监视器 - 通过 WMI 枚举串口设备，查找高通 9008 (EDL) 端口
    /// </summary>
    public class DeviceWatcher
    {
        private const string QualcommVid = "05C6";
        private const string EdlPid = "9008";

        /// <summary>
        /// 查找第一个高通 9008 端口；openAttempts 为判定端口被占用前尝试打开的次数。未找到返回 null。
        /// </summary>
        public DeviceInfo? FindAvailable9008Device(int openAttempts)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceID, Caption, Manufacturer FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'");
                foreach (var entry in searcher.Get())
                {
                    var info = FromPnpEntry(
                        entry["DeviceID"]?.ToString() ?? "",
                        entry["Caption"]?.ToString() ?? "",
                        entry["Manufacturer"]?.ToString() ?? "");
                    if (info.Type != DeviceType.Qualcomm9008) continue;

                    info.IsPortAvailable = IsPortAvailable(info.PortName, openAttempts);
                    info.PortStatus = info.IsPortAvailable ? "可用" : "被占用";
                    return info;
                }
            }
            catch (PlatformNotSupportedException)
            {
                // 非 Windows 平台没有 WMI
            }
            return null;
        }

        /// <summary>
        /// 把一条 PnP 记录（DeviceID、Caption、Manufacturer）转换为 DeviceInfo。
        /// </summary>
        public static DeviceInfo FromPnpEntry(string deviceId, string caption, string manufacturer)
        {
            var vid = Regex.Match(deviceId, @"VID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            var pid = Regex.Match(deviceId, @"PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            var port = Regex.Match(caption, @"\((COM\d+)\)");
            var info = new DeviceInfo
            {
                DeviceId = deviceId,
                Description = caption,
                Manufacturer = manufacturer,
                VID = vid.Success ? vid.Groups[1].Value.ToUpperInvariant() : "",
                PID = pid.Success ? pid.Groups[1].Value.ToUpperInvariant() : "",
                PortName = port.Success ? port.Groups[1].Value : "",
            };
            info.Type = info.VID == QualcommVid && info.PID == EdlPid ? DeviceType.Qualcomm9008 : DeviceType.Unknown;
            return info;
        }

        private static bool IsPortAvailable(string portName, int attempts)
        {
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    using var port = new SerialPort(portName);
                    port.Open();
                    return true;
                }
                catch (Exception)
                {
                    if (i < attempts - 1) Thread.Sleep(200);
                }
            }
            return false;
        }
    }
}
