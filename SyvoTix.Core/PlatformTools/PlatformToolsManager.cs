using System.Diagnostics;
using System.Net.Http;
using SyvoTix.Core.Configuration;

namespace SyvoTix.Core.PlatformTools;

public class PlatformToolsManager
{
    private readonly Action<string>? _log;
    private readonly string _toolsDirectory;
    private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

    public PlatformToolsManager(Action<string>? log = null)
    {
        _log = log;
        _toolsDirectory = Path.Combine(Path.GetTempPath(), "IxvoLix", "tools");
        EnsureToolsDirectory();
    }

    private static string ServerUrl => ClientConfig.ServerUrl;

    public void EnsureToolsDirectory()
    {
        if (!Directory.Exists(_toolsDirectory))
        {
            Directory.CreateDirectory(_toolsDirectory);
            _log?.Invoke("创建工具目录: " + _toolsDirectory);
        }
    }

    public string GetAdbPath() => Path.Combine(_toolsDirectory, "adb.exe");
    public string GetFastbootPath() => Path.Combine(_toolsDirectory, "fastboot.exe");

    public bool CheckToolsExist()
    {
        bool adb = File.Exists(GetAdbPath());
        bool fastboot = File.Exists(GetFastbootPath());
        _log?.Invoke($"ADB: {adb}, Fastboot: {fastboot}");
        return adb && fastboot;
    }

    /// <summary>工具缺失时，自动从服务器下载</summary>
    public async Task<bool> EnsureToolsExistAsync()
    {
        if (CheckToolsExist()) return true;

        _log?.Invoke("辅助工具未找到，正在从服务器下载...");
        try
        {
            var url = ServerUrl + "/api/packages/tools";
            var json = await httpClient.GetStringAsync(url);
            var resp = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);

            if (!resp.GetProperty("success").GetBoolean())
            {
                _log?.Invoke("服务器返回失败");
                return false;
            }

            _log?.Invoke("正在解压工具...");
            var dataBase64 = resp.GetProperty("data").GetString()!;
            var bytes = Convert.FromBase64String(dataBase64);

            var zipPath = Path.Combine(_toolsDirectory, "tools.zip");
            await File.WriteAllBytesAsync(zipPath, bytes);

            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, _toolsDirectory, overwriteFiles: true);
            File.Delete(zipPath);

            _log?.Invoke("工具下载完成");
            return CheckToolsExist();
        }
        catch (Exception ex)
        {
            _log?.Invoke("下载工具失败: " + ex.Message);
            return false;
        }
    }

    public void KillAdbServer(int timeoutMs = 4000)
    {
        try
        {
            if (File.Exists(GetAdbPath()))
            {
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = GetAdbPath(),
                        Arguments = "kill-server",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    },
                };
                process.Start();
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            _log?.Invoke("关闭 ADB 服务失败: " + ex.Message);
        }

        try
        {
            var adbPath = GetAdbPath();
            foreach (var p in Process.GetProcessesByName("adb"))
            {
                try
                {
                    if (p.MainModule?.FileName is string fileName
                        && string.Equals(fileName, adbPath, StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill();
                        _log?.Invoke("已关闭随工具启动的 adb 服务进程。");
                    }
                }
                catch { }
                finally
                {
                    p.Dispose();
                }
            }
        }
        catch { }
    }

    public async Task<(bool Success, string Output, string Error)> ExecuteAdbAsync(string arguments, int timeoutMs = 30000, string? deviceSerial = null)
    {
        try
        {
            var adbPath = GetAdbPath();
            if (!File.Exists(adbPath))
                return (false, "", $"ADB工具不存在: {adbPath}");

            _log?.Invoke($"执行ADB命令: adb {arguments}");

            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = adbPath,
                    Arguments = deviceSerial != null ? $"-s {deviceSerial} {arguments}" : arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = _toolsDirectory
                }
            };

            process.Start();

            // 异步把 stdout/stderr 全读到内存（避免管道写满导致子进程阻塞）。
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();

            using var cts = new CancellationTokenSource(timeoutMs > 0 ? timeoutMs : Timeout.Infinite);
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                _log?.Invoke($"ADB命令超时（{timeoutMs}ms）: adb {arguments}");
                return (false, "", $"ADB命令执行超时（{timeoutMs}ms）");
            }

            var output = await outputTask;
            var error = await errorTask;

            _log?.Invoke($"ADB 命令完成，退出码: {process.ExitCode}");
            return (process.ExitCode == 0, output, error);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"ADB执行异常: {ex.Message}");
            return (false, "", ex.Message);
        }
    }

    public async Task<(bool Success, string Output, string Error)> ExecuteFastbootAsync(string arguments, int timeoutMs = 30000, string? deviceSerial = null)
    {
        try
        {
            var fastbootPath = GetFastbootPath();
            if (!File.Exists(fastbootPath))
                return (false, "", $"Fastboot工具不存在: {fastbootPath}");

            _log?.Invoke($"执行Fastboot命令: fastboot {arguments}");

            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fastbootPath,
                    Arguments = deviceSerial != null ? $"-s {deviceSerial} {arguments}" : arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = _toolsDirectory
                }
            };

            process.Start();

            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();

            using var cts = new CancellationTokenSource(timeoutMs > 0 ? timeoutMs : Timeout.Infinite);
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                _log?.Invoke($"Fastboot命令超时（{timeoutMs}ms）: fastboot {arguments}");
                return (false, "", $"Fastboot命令执行超时（{timeoutMs}ms）");
            }

            var output = await outputTask;
            var error = await errorTask;

            _log?.Invoke($"Fastboot 命令完成，退出码: {process.ExitCode}");
            return (process.ExitCode == 0, output, error);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"Fastboot执行异常: {ex.Message}");
            return (false, "", ex.Message);
        }
    }

    private void TryKill(Process process)
    {
        try { if (!process.HasExited) process.Kill(); } catch { }
    }

    public async Task<bool> CheckAdbDeviceAsync()
    {
        var (success, output, _) = await ExecuteAdbAsync("devices");
        if (success && output.Split('\n').Any(l => l.Contains("device") && !l.Contains("List")))
        {
            _log?.Invoke("检测到ADB设备连接");
            return true;
        }
        _log?.Invoke("未检测到ADB设备连接");
        return false;
    }

    public async Task<bool> CheckFastbootDeviceAsync()
    {
        var (success, output, _) = await ExecuteFastbootAsync("devices");
        if (success && output.Contains("fastboot"))
        {
            _log?.Invoke("检测到Fastboot设备连接");
            return true;
        }
        _log?.Invoke("未检测到Fastboot设备连接");
        return false;
    }

    public async Task<List<string>> GetAdbDevicesAsync()
    {
        var (success, output, _) = await ExecuteAdbAsync("devices");
        var devices = new List<string>();
        if (success)
        {
            foreach (var line in output.Split('\n'))
            {
                if (line.Contains("device") && !line.Contains("List"))
                    devices.Add(line.Trim());
            }
        }
        return devices;
    }

    public async Task<List<string>> GetFastbootDevicesAsync()
    {
        var (success, output, _) = await ExecuteFastbootAsync("devices");
        var devices = new List<string>();
        if (success)
        {
            foreach (var line in output.Split('\n'))
            {
                if (line.Contains("fastboot") && !line.Contains("List"))
                    devices.Add(line.Trim());
            }
        }
        return devices;
    }
}
