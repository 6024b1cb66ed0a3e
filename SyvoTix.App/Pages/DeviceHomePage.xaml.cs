/*
 * Shows which mode a USB-attached Android device is in, fills a panel of device properties, and
 * offers buttons that send adb and fastboot reboot and unlock commands. Detection probes adb, then
 * fastboot, then the EDL check, in that order, on a worker thread. It stores the first match in
 * _currentMode, restyles the status texts from it, and then hands off to the ADB, Fastboot or EDL
 * reader, or clears the panel. Detection and property reads start the tool binaries synchronously
 * through RunCommand, while the buttons use the shared PlatformToolsManager's async methods. An
 * optional five-second DispatcherTimer repeats detection and is stopped when the page unloads.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoTix.App.Services;
using SyvoTix.Core.PlatformTools;

namespace SyvoTix.App.Pages;

public partial class DeviceHomePage : BasePage
{
    /// <summary>
    /// Interval and Tick handler are only assigned in BtnAutoRefresh_Click, so the Start call in
    /// OnLoaded depends on that toggle having run at least once.
    /// </summary>
    private readonly DispatcherTimer _autoRefreshTimer = new();
    /// <summary>
    /// Unloaded stops the timer but leaves this flag set, so a page that is loaded again after auto
    /// refresh was enabled resumes ticking in OnLoaded.
    /// </summary>
    private bool _isAutoRefreshEnabled = false;
    /// <summary>
    /// Holds one of "none", "adb", "recovery", "fastboot" or "edl". The worker writes it through
    /// Dispatcher.Invoke, and it is read after the Task.Run completes.
    /// </summary>
    private string _currentMode = "none";
    /// <summary>
    /// Static, so every instance of this page shares one tools manager and one EdlManager.
    /// </summary>
    private static readonly PlatformToolsManager Tools = new();
    private static readonly SyvoTix.Core.Services.EdlManager Edl = new();

    public DeviceHomePage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Keeps timer ticks from running detection while the page is not shown.
        Unloaded += (_, _) => _autoRefreshTimer.Stop();
    }

    /// <summary>
    /// Event handlers must be async void, so an exception escaping DetectDeviceModeAsync is not
    /// caught here.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_isAutoRefreshEnabled) _autoRefreshTimer.Start();
        await DetectDeviceModeAsync();
    }

    private async Task DetectDeviceModeAsync()
    {
        await Task.Run(() =>
        {
            // Holds combined stdout and stderr, or "" if adb could not be started, in which case
            // every check below fails and detection falls through to fastboot.
            var adbResult = RunAdbCommand("devices");
            // Coarse pre-check: "offline" anywhere in the listing rejects the whole adb branch,
            // even when another listed device is online.
            if (adbResult.Contains("device") && !adbResult.Contains("offline"))
            {
                // Skip(1) drops the header line. Each remaining line has the form "serial\tstate",
                // so "ABC123\tdevice" trims to a string ending in "\tdevice" and matches.
                var lines = adbResult.Split('\n').Skip(1);
                if (lines.Any(line => line.Trim().EndsWith("\tdevice") || line.Trim().EndsWith("\trecovery")))
                {
                    // Recovery is chosen if the device listing shows a recovery state or the build
                    // type text contains "recovery"; otherwise the mode is plain adb.
                    var buildType = RunAdbCommand("shell getprop ro.build.type").Trim();
                    if (adbResult.Contains("\trecovery") || buildType.Contains("recovery"))
                    {
                        Dispatcher.Invoke(() => _currentMode = "recovery");
                    }
                    else
                    {
                        Dispatcher.Invoke(() => _currentMode = "adb");
                    }
                    // Returning here skips the fastboot and EDL probes, because the first mode
                    // found wins.
                    return;
                }
            }

            var fastbootResult = RunFastbootCommand("devices");
            // Any occurrence of "fastboot" in the listing counts as a device. Empty output,
            // including a failed start, means none.
            if (fastbootResult.Contains("fastboot"))
            {
                Dispatcher.Invoke(() => _currentMode = "fastboot");
                return;
            }

            if (Edl.IsInEdlMode())
            {
                Dispatcher.Invoke(() => _currentMode = "edl");
                return;
            }

            // Set explicitly so a mode left over from an earlier run does not persist when nothing
            // is found.
            Dispatcher.Invoke(() => _currentMode = "none");
        });

        // Each mode picks its texts and a theme brush by resource key; FindResource throws if a
        // key is missing from the resources.
        Dispatcher.Invoke(() =>
        {
            switch (_currentMode)
            {
                case "adb":
                    TxtDeviceMode.Text = "ADB 模式";
                    TxtDeviceMode.Foreground = (System.Windows.Media.Brush)FindResource("Theme.LogSuccess");
                    TxtConnectionType.Text = "USB 调试";
                    TxtConnectionStatus.Text = "已连接 (ADB)";
                    EllipseConnection.Fill = (System.Windows.Media.Brush)FindResource("Theme.LogSuccess");
                    break;
                case "fastboot":
                    TxtDeviceMode.Text = "Fastboot 模式";
                    TxtDeviceMode.Foreground = (System.Windows.Media.Brush)FindResource("Theme.LogWarning");
                    TxtConnectionType.Text = "Fastboot";
                    TxtConnectionStatus.Text = "已连接 (Fastboot)";
                    EllipseConnection.Fill = (System.Windows.Media.Brush)FindResource("Theme.LogWarning");
                    break;
                case "recovery":
                    TxtDeviceMode.Text = "Recovery 模式";
                    TxtDeviceMode.Foreground = (System.Windows.Media.Brush)FindResource("Theme.LogWarning");
                    TxtConnectionType.Text = "ADB (Recovery)";
                    TxtConnectionStatus.Text = "已连接 (Recovery)";
                    EllipseConnection.Fill = (System.Windows.Media.Brush)FindResource("Theme.LogWarning");
                    break;
                case "edl":
                    TxtDeviceMode.Text = "EDL 模式 (9008)";
                    TxtDeviceMode.Foreground = (System.Windows.Media.Brush)FindResource("Theme.LogError");
                    TxtConnectionType.Text = "EDL";
                    TxtConnectionStatus.Text = "已连接 (EDL)";
                    EllipseConnection.Fill = (System.Windows.Media.Brush)FindResource("Theme.LogError");
                    break;
                default:
                    TxtDeviceMode.Text = "未连接";
                    TxtDeviceMode.Foreground = (System.Windows.Media.Brush)FindResource("Theme.TextSecondary");
                    TxtConnectionType.Text = "-";
                    TxtConnectionStatus.Text = "未连接";
                    EllipseConnection.Fill = (System.Windows.Media.Brush)FindResource("Theme.TextSecondary");
                    break;
            }
        });

        // Runs the detailed read for the mode just stored. Recovery shares the adb reader.
        if (_currentMode == "adb" || _currentMode == "recovery")
        {
            await RefreshDeviceInfoAdbAsync();
        }
        else if (_currentMode == "fastboot")
        {
            await RefreshDeviceInfoFastbootAsync();
        }
        else if (_currentMode == "edl")
        {
            await RefreshDeviceInfoEdlAsync();
        }
        else
        {
            ClearDeviceInfo();
        }
    }

    /// <summary>
    /// All thirteen reads run one after another in a single worker task, each as its own adb
    /// process. They come back as a tuple so the assignments after the await run on the calling UI
    /// thread.
    /// </summary>
    private async Task RefreshDeviceInfoAdbAsync()
    {
        try
        {
            var (model, androidVersion, build, brand, product, kernel, securityPatch,
                 baseband, battery, storage, rootStatus, bootloader, usbDebugging) = await Task.Run(() =>
            {
                // The null guards are belt and braces, because RunCommand returns "" rather than
                // null on failure.
                var model = RunAdbCommand("shell getprop ro.product.model")?.Trim() ?? "";
                var androidVersion = RunAdbCommand("shell getprop ro.build.version.release")?.Trim() ?? "";
                var build = RunAdbCommand("shell getprop ro.build.display.id")?.Trim() ?? "";
                var brand = RunAdbCommand("shell getprop ro.product.brand")?.Trim() ?? "";
                var product = RunAdbCommand("shell getprop ro.product.name")?.Trim() ?? "";
                var kernel = RunAdbCommand("shell cat /proc/version")?.Trim() ?? "";
                var securityPatch = RunAdbCommand("shell getprop ro.build.version.security_patch")?.Trim() ?? "";
                var baseband = RunAdbCommand("shell getprop gsm.version.baseband")?.Trim() ?? "";
                var battery = RunAdbCommand("shell dumpsys battery")?.Trim() ?? "";
                var storage = RunAdbCommand("shell df /data --output=size,used,avail")?.Trim() ?? "";
                // "su -c id" prints "uid=0" only when a root shell is granted. These last three
                // values stay untrimmed because they are later checked with Contains or trimmed at
                // comparison.
                var rootStatus = RunAdbCommand("shell su -c id") ?? "";
                var bootloader = RunAdbCommand("shell getprop ro.boot.verifiedbootstate") ?? "";
                var usbDebugging = RunAdbCommand("shell settings get global adb_enabled") ?? "";

                return (model, androidVersion, build, brand, product, kernel, securityPatch,
                    baseband, battery, storage, rootStatus, bootloader, usbDebugging);
            });

            TxtModel.Text = model;
            TxtAndroidVersion.Text = androidVersion;
            TxtBuild.Text = build;
            TxtBrand.Text = brand;
            TxtProduct.Text = product;
            TxtKernel.Text = kernel;
            TxtSecurityPatch.Text = securityPatch;
            TxtBaseband.Text = baseband;

            // Takes the first line containing "level". For example, "  level: 85" splits on ':'
            // into "  level" and " 85", giving "85%". If no line matches, TxtBattery keeps its
            // previous text.
            if (!string.IsNullOrEmpty(battery))
            {
                var lines = battery.Split('\n');
                foreach (var line in lines)
                {
                    if (line.Contains("level"))
                    {
                        TxtBattery.Text = line.Split(':')[1].Trim() + "%";
                        break;
                    }
                }
            }

            // Shows the raw df output, header row included, or the unknown label when it is empty.
            TxtStorage.Text = string.IsNullOrEmpty(storage) ? "未知" : storage;
            TxtRootStatus.Text = rootStatus.Contains("uid=0") ? "已获取 Root" : "未 Root";
            TxtRootStatus.Foreground = rootStatus.Contains("uid=0")
                ? (System.Windows.Media.Brush)FindResource("Theme.LogSuccess")
                : (System.Windows.Media.Brush)FindResource("Theme.TextSecondary");

            // Only an exact "green" verified-boot state shows as locked. Any other value,
            // including empty output, shows as unlocked with the warning brush.
            TxtBootloader.Text = bootloader.Trim() == "green" ? "已锁定" : "已解锁";
            TxtBootloader.Foreground = bootloader.Trim() == "green"
                ? (System.Windows.Media.Brush)FindResource("Theme.LogSuccess")
                : (System.Windows.Media.Brush)FindResource("Theme.LogWarning");

            // The setting "1" shows as enabled. Anything else, including error text, shows as
            // disabled with the error brush.
            TxtUsbDebugging.Text = usbDebugging.Trim() == "1" ? "已开启" : "已关闭";
            TxtUsbDebugging.Foreground = usbDebugging.Trim() == "1"
                ? (System.Windows.Media.Brush)FindResource("Theme.LogSuccess")
                : (System.Windows.Media.Brush)FindResource("Theme.LogError");

            LogSuccess("设备信息刷新完成: " + TxtModel.Text);
        }
        catch (Exception ex)
        {
            LogError("刷新设备信息失败: " + ex.Message);
        }
    }

    /// <summary>
    /// In fastboot mode only the product and the unlock state are read, and every other field is
    /// set to "-".
    /// </summary>
    private async Task RefreshDeviceInfoFastbootAsync()
    {
        try
        {
            await Task.Run(() =>
            {
                var product = RunFastbootCommand("getvar product")?.Trim() ?? "";
                // RunCommand appends stderr to stdout, so the getvar value is found whichever
                // stream the tool writes it to.
                var unlocked = RunFastbootCommand("getvar unlocked")?.Trim() ?? "";

                // Invoke is needed here because this code runs inside Task.Run, and the text
                // blocks can only be touched on their dispatcher thread.
                Dispatcher.Invoke(() =>
                {
                    TxtProduct.Text = product;
                    TxtModel.Text = "-";
                    TxtAndroidVersion.Text = "-";
                    TxtBuild.Text = "-";
                    TxtBrand.Text = "-";
                    TxtKernel.Text = "-";
                    TxtSecurityPatch.Text = "-";
                    TxtBaseband.Text = "-";
                    TxtBattery.Text = "-";
                    TxtStorage.Text = "-";
                    TxtRootStatus.Text = "-";
                    TxtRootStatus.Foreground = (System.Windows.Media.Brush)FindResource("Theme.TextSecondary");
                    // "yes" anywhere in the getvar output counts as unlocked, shown with the
                    // warning brush; anything else counts as locked.
                    TxtBootloader.Text = unlocked.Contains("yes") ? "已解锁" : "已锁定";
                    TxtBootloader.Foreground = unlocked.Contains("yes")
                        ? (System.Windows.Media.Brush)FindResource("Theme.LogWarning")
                        : (System.Windows.Media.Brush)FindResource("Theme.LogSuccess");
                    TxtUsbDebugging.Text = "-";
                    TxtUsbDebugging.Foreground = (System.Windows.Media.Brush)FindResource("Theme.TextSecondary");
                });

                // Called from the worker thread, after the UI update above has completed.
                LogSuccess("Fastboot 设备信息刷新完成");
            });
        }
        catch (Exception ex)
        {
            LogError("刷新 Fastboot 设备信息失败: " + ex.Message);
        }
    }

    /// <summary>
    /// No device properties are read in EDL mode. Every field becomes "-" and the brushes are left
    /// as they were, and unlike ClearDeviceInfo this also logs success.
    /// </summary>
    private async Task RefreshDeviceInfoEdlAsync()
    {
        try
        {
            await Task.Run(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    TxtModel.Text = "-";
                    TxtAndroidVersion.Text = "-";
                    TxtBuild.Text = "-";
                    TxtBrand.Text = "-";
                    TxtProduct.Text = "-";
                    TxtKernel.Text = "-";
                    TxtSecurityPatch.Text = "-";
                    TxtBaseband.Text = "-";
                    TxtBattery.Text = "-";
                    TxtStorage.Text = "-";
                    TxtRootStatus.Text = "-";
                    TxtBootloader.Text = "-";
                    TxtUsbDebugging.Text = "-";
                });

                LogSuccess("EDL 设备信息刷新完成");
            });
        }
        catch (Exception ex)
        {
            LogError("刷新 EDL 设备信息失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs directly on the UI thread. It resets texts only, so root, bootloader and USB-debugging
    /// colours from an earlier read remain.
    /// </summary>
    private void ClearDeviceInfo()
    {
        TxtModel.Text = "-";
        TxtAndroidVersion.Text = "-";
        TxtBuild.Text = "-";
        TxtBrand.Text = "-";
        TxtProduct.Text = "-";
        TxtKernel.Text = "-";
        TxtSecurityPatch.Text = "-";
        TxtBaseband.Text = "-";
        TxtBattery.Text = "-";
        TxtStorage.Text = "-";
        TxtRootStatus.Text = "-";
        TxtBootloader.Text = "-";
        TxtUsbDebugging.Text = "-";
    }

    /// <summary>
    /// The five adb reboot handlers differ only in the target passed to RunReboot. None checks
    /// _currentMode first, so the command goes to whatever device adb reaches.
    /// </summary>
    private void BtnRebootSystem_Click(object sender, RoutedEventArgs e)
    {
        RunReboot("reboot");
    }

    private void BtnRebootRecovery_Click(object sender, RoutedEventArgs e)
    {
        RunReboot("reboot recovery");
    }

    private void BtnRebootBootloader_Click(object sender, RoutedEventArgs e)
    {
        RunReboot("reboot bootloader");
    }

    private void BtnRebootEdl_Click(object sender, RoutedEventArgs e)
    {
        RunReboot("reboot edl");
    }

    private void BtnRebootFastbootD_Click(object sender, RoutedEventArgs e)
    {
        RunReboot("reboot fastboot");
    }

    /// <summary>
    /// The four fastboot handlers likewise pass only a subcommand to RunFastboot.
    /// </summary>
    private void BtnFastbootReboot_Click(object sender, RoutedEventArgs e)
    {
        RunFastboot("reboot");
    }

    private void BtnFastbootRebootRecovery_Click(object sender, RoutedEventArgs e)
    {
        RunFastboot("reboot recovery");
    }

    private void BtnFastbootRebootBootloader_Click(object sender, RoutedEventArgs e)
    {
        // fastboot takes the hyphenated "reboot-bootloader" as a single command, unlike adb's
        // "reboot bootloader".
        RunFastboot("reboot-bootloader");
    }

    private void BtnFastbootOemUnlock_Click(object sender, RoutedEventArgs e)
    {
        // Goes through the same path as the reboots, so its only feedback is the success or error
        // toast.
        RunFastboot("oem unlock");
    }

    private async void BtnFastbootGetvarUnlocked_Click(object sender, RoutedEventArgs e)
    {
        var (success, output, error) = await Tools.ExecuteFastbootAsync("getvar unlocked");
        if (!success)
        {
            LogError("[Fastboot] 读取失败: " + error.Trim());
            return;
        }
        // Both streams are joined because the value may appear in either. Any "yes" is reported as
        // unlocked.
        var unlocked = (output + error).Trim();
        LogInfo("[Fastboot] Bootloader 状态: " + (unlocked.Contains("yes") ? "已解锁" : "已锁定"));
    }

    /// <summary>
    /// async void lets the click handlers call this without awaiting. The log line is written after
    /// the command has finished, not before it starts.
    /// </summary>
    private async void RunReboot(string command)
    {
        var (success, _, error) = await Tools.ExecuteAdbAsync(command);
        LogInfo($"执行: adb {command}");
        if (success)
            ShowSuccess($"已发送: adb {command}", 4000);
        else
            ShowError($"执行失败: adb {command}: {error.Trim()}", 5000);
    }

    private async void RunFastboot(string command)
    {
        var (success, _, error) = await Tools.ExecuteFastbootAsync(command);
        LogInfo($"执行: fastboot {command}");
        if (success)
            ShowSuccess($"已发送: fastboot {command}", 4000);
        else
            ShowError($"执行失败: fastboot {command}: {error.Trim()}", 5000);
    }

    /// <summary>
    /// Runs the same detection path as page load and the timer.
    /// </summary>
    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        await DetectDeviceModeAsync();
    }

    private void BtnAutoRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_isAutoRefreshEnabled)
        {
            _autoRefreshTimer.Stop();
            BtnAutoRefresh.Content = "开启自动刷新";
            _isAutoRefreshEnabled = false;
            LogInfo("自动刷新已关闭");
        }
        else
        {
            // The interval and handler are set each time auto refresh is enabled. Removing the
            // handler before adding it keeps a single subscription, so repeated toggles don't make
            // one tick run detection several times.
            _autoRefreshTimer.Interval = TimeSpan.FromSeconds(5);
            _autoRefreshTimer.Tick -= AutoRefreshTimer_Tick;
            _autoRefreshTimer.Tick += AutoRefreshTimer_Tick;
            _autoRefreshTimer.Start();
            BtnAutoRefresh.Content = "关闭自动刷新";
            _isAutoRefreshEnabled = true;
            LogInfo("自动刷新已开启 (5秒间隔)");
        }
    }

    /// <summary>
    /// The timer keeps ticking while a detection is still awaiting, so a run longer than five
    /// seconds overlaps with the next one.
    /// </summary>
    private async void AutoRefreshTimer_Tick(object? sender, EventArgs args)
    {
        await DetectDeviceModeAsync();
    }

    /// <summary>
    /// Blocks until the tool exits and returns stdout followed by stderr. Any exception, such as a
    /// missing executable, yields "".
    /// </summary>
    private static string RunCommand(string fileName, string arguments)
    {
        try
        {
            using var process = new System.Diagnostics.Process();
            process.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            process.Start();
            // stderr is drained asynchronously while stdout is read to the end, so a full stderr
            // pipe cannot stall the child while stdout is being read.
            var errorTask = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Result waits for the stderr read started before the stdout read.
            return output + errorTask.Result;
        }
        catch
        {
            return "";
        }
    }

    private static string RunAdbCommand(string arguments)
    {
        // The executable path comes from the shared tools manager, and RunFastbootCommand below
        // does the same for fastboot.
        return RunCommand(Tools.GetAdbPath(), arguments);
    }

    private static string RunFastbootCommand(string arguments)
    {
        return RunCommand(Tools.GetFastbootPath(), arguments);
    }
}
