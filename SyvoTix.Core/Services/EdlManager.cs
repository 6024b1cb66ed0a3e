using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SyvoTix.Core.Modules.Common;
using SyvoTix.Core.PlatformTools;

namespace SyvoTix.Core.Services
{
    /// <summary>
    /// EDL 模式管理器 - 负责 EDL 模式的检测和重启
    /// </summary>
    public class EdlManager
    {
        private readonly Action<string> _log;
        private readonly DeviceWatcher _deviceWatcher;
        private readonly PlatformToolsManager _platformTools;

        public EdlManager(Action<string> log = null)
        {
            _log = log;
            _deviceWatcher = new DeviceWatcher();
            _platformTools = new PlatformToolsManager(log);
            
            // 确保平台工具存在
            _platformTools.EnsureToolsDirectory();
        }

        /// <summary>
        /// 重启到 EDL 模式（通过 ADB）
        /// </summary>
        public Task<bool> RebootToEdlViaAdbAsync(CancellationToken ct = default)
        {
            return RebootViaAdbAsync(AdbRebootToEdl, "EDL 模式", ct);
        }

        /// <summary>
        /// 重启到 EDL 模式（通过 Fastboot）
        /// </summary>
        public Task<bool> RebootToEdlViaFastbootAsync(CancellationToken ct = default)
        {
            return RebootViaFastbootAsync(FastbootRebootToEdl, "EDL 模式", ct);
        }

        /// <summary>
        /// 快捷重启 - 优先使用 ADB reboot system，失败时 fallback 到 fastboot reboot
        /// </summary>
        public async Task<bool> QuickRestartAsync(CancellationToken ct = default)
        {
            try
            {
                _log?.Invoke("开始快捷重启...");

                // 先尝试 ADB
                if (await RebootViaAdbAsync(AdbRebootToSystem, "系统", ct))
                {
                    _log?.Invoke("通过 ADB 重启成功");
                    return true;
                }

                // ADB 失败，尝试 Fastboot
                if (await RebootViaFastbootAsync(FastbootRebootToSystem, "系统", ct))
                {
                    _log?.Invoke("通过 Fastboot 重启成功");
                    return true;
                }

                _log?.Invoke("快捷重启失败");
                return false;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"快捷重启异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 通过 ADB 下发重启命令。
        /// </summary>
        private async Task<bool> RebootViaAdbAsync(string command, string targetLabel, CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();

                _log?.Invoke($"正在通过 ADB 重启到{targetLabel}...");

                // 解析唯一的 ADB 设备序列号
                var serial = await ResolveSingleDeviceSerialAsync(
                    _platformTools.GetAdbDevicesAsync,
                    "ADB",
                    "未检测到 ADB 设备，请确认已连接并开启 USB 调试。");
                if (serial == null)
                {
                    return false;
                }

                var (success, output, error) = await _platformTools.ExecuteAdbAsync(command, 30000, serial);
                if (success)
                {
                    _log?.Invoke("ADB 重启命令执行成功");
                    if (!string.IsNullOrEmpty(output))
                    {
                        _log?.Invoke($"ADB 输出: {output}");
                    }
                    return true;
                }

                _log?.Invoke($"ADB 重启命令执行失败: {error}");
                return false;
            }
            catch (OperationCanceledException)
            {
                // 取消必须向上传播，否则任务被标记为失败而不是已取消。
                throw;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"ADB 重启失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 通过 Fastboot 下发重启命令。
        /// </summary>
        private async Task<bool> RebootViaFastbootAsync(string command, string targetLabel, CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();

                _log?.Invoke($"正在通过 Fastboot 重启到{targetLabel}...");

                // 解析唯一的 Fastboot 设备序列号
                var serial = await ResolveSingleDeviceSerialAsync(
                    _platformTools.GetFastbootDevicesAsync,
                    "Fastboot",
                    "未检测到 Fastboot 设备，请确认已进入 Fastboot/bootloader 模式。");
                if (serial == null)
                {
                    return false;
                }

                var (success, output, error) = await _platformTools.ExecuteFastbootAsync(command, 30000, serial);
                if (success)
                {
                    _log?.Invoke("Fastboot 重启命令执行成功");
                    if (!string.IsNullOrEmpty(output))
                    {
                        _log?.Invoke($"Fastboot 输出: {output}");
                    }
                    return true;
                }

                _log?.Invoke($"Fastboot 重启命令执行失败: {error}");
                return false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"Fastboot 重启失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 等待 EDL 设备连接
        /// </summary>
        public async Task<bool> WaitForEdlDeviceAsync(int timeoutSeconds = 30, CancellationToken ct = default)
        {
            try
            {
                _log?.Invoke($"等待 EDL 设备连接 (超时: {timeoutSeconds}秒)...");

                var timeout = TimeSpan.FromSeconds(timeoutSeconds);
                var sw = Stopwatch.StartNew();

                while (sw.Elapsed < timeout && !ct.IsCancellationRequested)
                {
                    // 检查是否有 EDL 设备
                    var edlDevice = _deviceWatcher.FindAvailable9008Device(3);
                    if (edlDevice != null)
                    {
                        _log?.Invoke($"检测到 EDL 设备: {edlDevice.TypeName}");
                        return true;
                    }

                    await Task.Delay(1000, ct);
                }

                _log?.Invoke("等待 EDL 设备超时");
                return false;
            }
            catch (OperationCanceledException)
            {
                _log?.Invoke("等待 EDL 设备已取消");
                return false;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"等待 EDL 设备异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 检查当前是否在 EDL 模式
        /// </summary>
        public bool IsInEdlMode()
        {
            try
            {
                var edlDevice = _deviceWatcher.FindAvailable9008Device(3);
                return edlDevice != null;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"检查 EDL 模式失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 获取 EDL 设备信息
        /// </summary>
        public DeviceInfo GetEdlDeviceInfo()
        {
            try
            {
                return _deviceWatcher.FindAvailable9008Device(3);
            }
            catch (Exception ex)
            {
                _log?.Invoke($"获取 EDL 设备信息失败: {ex.Message}");
                return null;
            }
        }

        // 重启命令常量
        private const string AdbRebootToEdl = "reboot edl";
        private const string FastbootRebootToEdl = "oem edl";
        private const string AdbRebootToSystem = "reboot";
        private const string FastbootRebootToSystem = "reboot";

        /// <summary>
        /// 从 ADB/Fastboot 枚举出的设备列表中解析唯一设备的序列号；
        /// 没有设备或存在多台设备时记录提示并返回 null。
        /// </summary>
        private async Task<string> ResolveSingleDeviceSerialAsync(
            Func<Task<System.Collections.Generic.List<string>>> enumerate,
            string transportLabel,
            string missingHint)
        {
            var devices = await enumerate();
            if (devices.Count == 0)
            {
                _log?.Invoke(missingHint);
                return null;
            }
            if (devices.Count > 1)
            {
                _log?.Invoke(
                    $"检测到 {devices.Count} 个 {transportLabel} 设备，无法确定目标，" +
                    $"请断开其它设备后重试：{string.Join("，", devices)}");
                return null;
            }
            // 设备行形如 "SERIAL\tdevice ..." 或 "SERIAL fastboot"，取第一段作为序列号
            var parts = devices[0].Trim().Split(new[] { '\t', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 ? parts[0] : null;
        }
    }
}
