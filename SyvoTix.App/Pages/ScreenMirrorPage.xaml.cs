/*
 * Hosts a WPF page that mirrors an Android device through a scrcpy executable and sends single adb
 * commands to it. On load, EnsureScrcpyAsync looks for scrcpy.exe under the local application data
 * folder. If it is not there, it copies it from the older temp-folder location, and failing that
 * it downloads a zip from the configured server and extracts it. The path it finds is kept in
 * _scrcpyPath. Start buttons pass a mode to StartScrcpyAsync, which builds the command line from
 * the page controls plus an optional crop computed from adb output, then launches one scrcpy
 * process tracked in _scrcpyProcess. StopScrcpy, the stop button and page unload kill that
 * process, while other buttons run one-off adb commands for connecting, screenshots, screen off
 * and key events.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using SyvoTix.Core.PlatformTools;
using SyvoTix.App.Services;

namespace SyvoTix.App.Pages;

/// <summary>
/// 屏幕镜像页面
/// </summary>
public partial class ScreenMirrorPage : BasePage
{
    /// <summary>
    /// The single tracked scrcpy session. It is set before the process starts and cleared either by
    /// StopScrcpy or by the Exited handler, so at most one process is held at a time.
    /// </summary>
    private Process? _scrcpyProcess;
    /// <summary>
    /// Makes DownloadScrcpyAsync return at once while a download is already running, for example
    /// when the load-time download and the re-download button overlap. It is reset in finally, so a
    /// failed download can be retried.
    /// </summary>
    private bool _isDownloading;
    /// <summary>
    /// adb runner created in the constructor, with its messages written to this page's log under a
    /// tools prefix.
    /// </summary>
    private readonly PlatformToolsManager _tools;

    private static string ServerUrl => AppConfig.ServerUrl;

    /// <summary>
    /// Recomputed on each access from the local application data folder; it is both the search root
    /// for FindScrcpy and the extraction target for downloads.
    /// </summary>
    private static string ScrcpyDir
    {
        get
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "IxvoLix", "scrcpy");
        }
    }

    /// <summary>
    /// Older location under the system temp folder, read only as the copy source in
    /// MigrateLegacyScrcpy.
    /// </summary>
    private static string LegacyScrcpyDir => Path.Combine(Path.GetTempPath(), "IxvoLix", "scrcpy");

    /// <summary>
    /// Empty until a lookup, migration or download finds scrcpy.exe; StartScrcpyAsync refuses to
    /// start while it is empty or points at a missing file.
    /// </summary>
    private string _scrcpyPath = "";
    /// <summary>
    /// Mode of the most recent start attempt; the record and fullscreen buttons reuse it, so before
    /// any start they use USB.
    /// </summary>
    private string _lastMode = "usb";

    public ScreenMirrorPage()
    {
        InitializeComponent();
        _tools = new PlatformToolsManager(msg => LogInfo($"[工具] {msg}"));
        // Every load re-runs the scrcpy lookup, and every unload kills the running session so
        // scrcpy does not keep running after the page is gone.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopScrcpy();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await EnsureScrcpyAsync();
    }

    private async Task EnsureScrcpyAsync()
    {
        // The three sources are tried in order and the first success ends the method; exceptions
        // are only logged because the caller is an async void event handler.
        try
        {
            // 优先使用 AppData\Local 目录下的 scrcpy
            var appScrcpy = FindScrcpy();
            if (appScrcpy != null)
            {
                _scrcpyPath = appScrcpy;
                LogSuccess($"[投屏] scrcpy 已就绪: {_scrcpyPath}");
                return;
            }

            // 迁移历史版本存放在系统临时目录下的 scrcpy
            var migrated = MigrateLegacyScrcpy();
            if (migrated != null)
            {
                _scrcpyPath = migrated;
                LogSuccess($"[投屏] scrcpy 已就绪: {_scrcpyPath}");
                return;
            }

            LogInfo("[投屏] 未检测到 scrcpy，开始自动下载...");
            await DownloadScrcpyAsync();
        }
        catch (Exception ex)
        {
            LogError($"[投屏] 初始化失败: {ex.Message}");
        }
    }

    private static string? FindScrcpy()
    {
        // The search is recursive because an extracted archive may nest scrcpy.exe in a subfolder;
        // when several copies exist, the first one Directory.GetFiles returns is used.
        if (!Directory.Exists(ScrcpyDir)) return null;
        var files = Directory.GetFiles(ScrcpyDir, "scrcpy.exe", SearchOption.AllDirectories);
        return files.Length > 0 ? files[0] : null;
    }

    /// <summary>
    /// 检测旧版本存放在 Temp 目录的 scrcpy，并迁移到 AppData\Local 目录
    /// </summary>
    private string? MigrateLegacyScrcpy()
    {
        try
        {
            if (!Directory.Exists(LegacyScrcpyDir)) return null;
            var legacyFiles = Directory.GetFiles(LegacyScrcpyDir, "scrcpy.exe", SearchOption.AllDirectories);
            var legacyExe = legacyFiles.FirstOrDefault();
            if (legacyExe == null) return null;

            // Only the folder that holds scrcpy.exe is copied, not the whole legacy root, so the
            // files beside the executable land directly in ScrcpyDir; the legacy copy is left in
            // place.
            var legacyDir = Path.GetDirectoryName(legacyExe);
            if (string.IsNullOrEmpty(legacyDir)) return null;

            Directory.CreateDirectory(ScrcpyDir);
            CopyDirectory(legacyDir, ScrcpyDir);
            LogInfo($"[投屏] 已将 scrcpy 从临时目录迁移到 {ScrcpyDir}");
            // The new folder is searched again rather than building the path by hand, so the
            // result is the same path FindScrcpy will find on later loads.
            return FindScrcpy();
        }
        catch (Exception ex)
        {
            // A failed migration returns null, so EnsureScrcpyAsync falls through to downloading
            // instead of stopping.
            LogWarning($"[投屏] scrcpy 迁移失败: {ex.Message}");
            return null;
        }
    }

    private static void CopyDirectory(string source, string target)
    {
        // Every subdirectory is created first so that each File.Copy target folder already exists;
        // files are then copied with overwrite, so copying again over an existing target replaces
        // them.
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, dir);
            Directory.CreateDirectory(Path.Combine(target, relative));
        }
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var destFile = Path.Combine(target, relative);
            File.Copy(file, destFile, true);
        }
    }

    private async Task DownloadScrcpyAsync()
    {
        if (_isDownloading) return;
        _isDownloading = true;

        try
        {
            var scrcpyDir = ScrcpyDir;
            Directory.CreateDirectory(scrcpyDir);

            // The zip is written inside the target folder and deleted after extraction; if
            // extraction throws, the catch logs the error and the zip stays on disk.
            var zipPath = Path.Combine(scrcpyDir, "scrcpy.zip");

            var downloader = new BackgroundDownloader();
            // The progress handler logs through Dispatcher.Invoke, so it works whichever thread
            // raises the event. Byte counts are divided by 1024 twice, so 5,242,880 bytes shows as
            // 5.0MB.
            downloader.ProgressChanged += p =>
            {
                Dispatcher.Invoke(() =>
                {
                    var recv = p.BytesReceived / 1024.0 / 1024.0;
                    var total = p.TotalBytes / 1024.0 / 1024.0;
                    LogInfo($"[投屏] 下载中... {p.Percent:F1}% ({recv:F1}MB/{total:F1}MB)");
                });
            };

            LogInfo("[投屏] 正在从服务器下载 scrcpy...");
            await downloader.DownloadBase64FromServerAsync(ServerUrl, "/api/packages/scrcpy", zipPath, "正在下载 scrcpy...", 3);

            // Success of the download is judged by whether the zip file exists afterwards, not by
            // a returned value.
            if (File.Exists(zipPath))
            {
                LogInfo("[投屏] 解压 scrcpy...");
                // Extraction overwrites existing files, so a re-download replaces an earlier
                // install in place.
                ZipFile.ExtractToDirectory(zipPath, scrcpyDir, true);
                File.Delete(zipPath);

                var exeFiles = Directory.GetFiles(scrcpyDir, "scrcpy.exe", SearchOption.AllDirectories);
                if (exeFiles.Length > 0)
                {
                    _scrcpyPath = exeFiles[0];
                    LogSuccess($"[投屏] scrcpy 下载完成: {_scrcpyPath}");
                    ShowNotify("scrcpy 已就绪", false);
                }
                else
                {
                    LogError("[投屏] scrcpy.exe 未在压缩包中找到");
                    ShowNotify("scrcpy 下载失败：文件异常", true);
                }
            }
            else
            {
                LogError("[投屏] 下载 scrcpy 失败");
                ShowNotify("scrcpy 下载失败", true);
            }
        }
        catch (Exception ex)
        {
            LogError($"[投屏] 下载失败: {ex.Message}");
            ShowNotify($"下载失败: {ex.Message}", true);
        }
        finally
        {
            _isDownloading = false;
        }
    }

    private string BuildArguments(string mode, string? crop = null, string? recordPath = null, bool fullscreen = false)
    {
        // Each option is appended with a leading space, so the result starts with a space; a combo
        // box with no selection adds nothing.
        var args = "";

        var resText = (CmbResolution.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
        // The 原始分辨率 item adds no option. Otherwise only the number before the 'x' is passed, so
        // '1920x1080' gives --max-size 1920, and text that does not split into exactly two parts
        // is ignored.
        if (resText != null && resText != "原始分辨率")
        {
            var parts = resText.Split('x');
            if (parts.Length == 2)
                args += $" --max-size {parts[0]}";
        }

        var bitrateText = (CmbBitrate.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
        // Bitrate and fps texts are passed verbatim, so the combo box items must already be in a
        // form scrcpy accepts.
        if (!string.IsNullOrEmpty(bitrateText))
            args += $" --bit-rate {bitrateText}";

        var fpsText = (CmbFps.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
        if (!string.IsNullOrEmpty(fpsText))
            args += $" --max-fps {fpsText}";

        if (ChkAudio.IsChecked == true)
            args += " --audio-codec=aac";
        else
            args += " --no-audio";

        if (ChkStayAwake.IsChecked == true)
            args += " --stay-awake";

        if (!string.IsNullOrEmpty(crop))
            args += $" --crop={crop}";

        // 录屏优先级高于全屏
        if (!string.IsNullOrEmpty(recordPath))
        {
            // The path is wrapped in quotes so that spaces in the chosen file name stay in one
            // argument.
            args += $" --record \"{recordPath}\"";
        }
        else if (fullscreen)
        {
            args += " --fullscreen";
        }

        // In USB mode, OTG and screen-off exclude each other, and screen-off is also left out
        // while recording, so a recording keeps the device screen on.
        if (mode == "usb")
        {
            if (ChkOtg.IsChecked == true)
            {
                args += " --otg";
            }
            else if (string.IsNullOrEmpty(recordPath))
            {
                args += " --turn-screen-off";
            }
        }
        else if (mode == "wifi")
        {
            // OTG 控制仅支持 USB 连接，Wi-Fi 模式下忽略并提示
            if (ChkOtg.IsChecked == true)
            {
                LogWarning("[投屏] OTG 控制仅支持 USB 连接，已忽略该选项");
            }
            // The placeholder prefix '192.168.' counts as no address. Any other text becomes the
            // target serial with port 5555, the same address BtnConnectWifi_Click connects to.
            // Modes other than usb and wifi add no connection option.
            var ip = TxtDeviceIp.Text?.Trim();
            if (!string.IsNullOrEmpty(ip) && ip != "192.168.")
            {
                args += $" --serial={ip}:5555";
            }
        }

        return args;
    }

    /// <summary>
    /// 当用户启用裁剪时，自动读取设备分辨率，裁掉顶部状态栏与底部导航栏
    /// </summary>
    private async Task<string?> BuildCropArgumentAsync()
    {
        // Every failed step returns null instead of throwing, so mirroring still starts, just
        // uncropped.
        if (ChkCrop.IsChecked != true) return null;

        var (success, output, _) = await _tools.ExecuteAdbAsync("shell wm size", 15000);
        if (!success)
        {
            LogWarning("[投屏] 读取设备分辨率失败，已忽略裁剪: " + output.Trim());
            return null;
        }

        // Dimensions of three to five digits are accepted; output listing both 'Physical size:
        // 1080x2400' and 'Override size: 720x1600' yields two matches, and the last one is used.
        var matches = Regex.Matches(output, @"(\d{3,5})x(\d{3,5})");
        if (matches.Count == 0)
        {
            LogWarning("[投屏] 未能解析设备分辨率，已忽略裁剪");
            return null;
        }

        // wm size 可能包含 Override/Phys 两项，取最后一项作为当前显示分辨率
        var match = matches[^1];
        // Also rejects zero values, which the pattern lets through, for example '000x000'.
        if (!int.TryParse(match.Groups[1].Value, out var width) ||
            !int.TryParse(match.Groups[2].Value, out var height) ||
            width <= 0 || height <= 0)
        {
            LogWarning("[投屏] 设备分辨率数值异常，已忽略裁剪");
            return null;
        }

        // 读取系统窗口的 Stable Insets，识别状态栏与导航栏高度
        var top = 0;
        var bottom = 0;
        // The full window dump can be long, so it gets a longer timeout than the size query.
        var (winOk, winOut, _) = await _tools.ExecuteAdbAsync("shell dumpsys window", 30000);
        if (winOk)
        {
            // Only groups 2 and 4 are read. In the Rect(left, top - right, bottom) text form these
            // are the top and bottom insets, so Rect(0, 84 - 0, 126) gives top 84 and bottom 126.
            var insetsMatch = Regex.Match(winOut, @"stable[Ii]?nsets?=?\[?Rect\(?(\d+),\s*(\d+)\s*-\s*(\d+),\s*(\d+)\)");
            if (!insetsMatch.Success)
            {
                insetsMatch = Regex.Match(winOut, @"mStableInsets=Rect\((\d+),\s*(\d+)\s*-\s*(\d+),\s*(\d+)\)");
            }
            if (insetsMatch.Success)
            {
                // A failed parse sets the out value to 0, which the check below treats the same as
                // no inset.
                int.TryParse(insetsMatch.Groups[2].Value, out top);
                int.TryParse(insetsMatch.Groups[4].Value, out bottom);
            }
        }

        // At least one inset must be positive; if both are zero, cropping would change nothing.
        if (top <= 0 && bottom <= 0)
        {
            LogWarning("[投屏] 未能识别状态栏 / 导航栏高度，已忽略裁剪");
            return null;
        }

        // With height 2400, top 84 and bottom 126, cropHeight is 2190 and the crop becomes
        // '1080:2190:0:84': full width, starting just below the top inset.
        var cropHeight = height - top - bottom;
        if (cropHeight <= 0 || cropHeight > height)
        {
            LogWarning("[投屏] 计算出的裁剪区域无效，已忽略裁剪");
            return null;
        }

        // scrcpy --crop 格式：width:height:x:y
        var crop = $"{width}:{cropHeight}:0:{top}";
        LogInfo($"[投屏] 裁剪区域: {crop}（状态栏 {top}px，导航栏 {bottom}px）");
        return crop;
    }

    private async Task StartScrcpyAsync(string mode, string? recordPath = null, bool fullscreen = false)
    {
        // The file is checked again here because the cached path may have been deleted after it
        // was found.
        if (string.IsNullOrEmpty(_scrcpyPath) || !File.Exists(_scrcpyPath))
        {
            ShowError("scrcpy 未找到，请先点击「重新下载 scrcpy」", 5000);
            return;
        }

        try
        {
            // Recorded before any start attempt, even one that fails later, so record and
            // fullscreen reuse the mode the user last chose.
            _lastMode = mode;

            // 如果已有投屏会话，先关闭再按最新参数重启
            if (IsMirroring)
            {
                LogInfo("[投屏] 已存在投屏会话，正在重启以应用新参数...");
                StopScrcpy();
                // A short pause after killing the old session, before the new scrcpy starts.
                await Task.Delay(400);
            }

            var crop = await BuildCropArgumentAsync();
            var args = BuildArguments(mode, crop, recordPath, fullscreen);
            LogInfo($"[投屏] 启动 scrcpy {args}");

            // No window is created and both output streams are redirected; after Start they are
            // read asynchronously line by line and logged on the UI thread, with stderr lines
            // logged as warnings.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _scrcpyPath,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            process.OutputDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                    Dispatcher.Invoke(() => LogInfo($"[scrcpy] {e.Data}"));
            };
            process.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                    Dispatcher.Invoke(() => LogWarning($"[scrcpy] {e.Data}"));
            };

            // The handler clears and disposes only if the field still holds this process; a
            // session already stopped by StopScrcpy, which disposes it itself, or replaced by a
            // newer one is left alone.
            process.Exited += (s, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    LogInfo("[投屏] scrcpy 已退出");
                    if (_scrcpyProcess == process)
                    {
                        _scrcpyProcess = null;
                        process.Dispose();
                    }
                });
            };

            // Assigned before Start, so that an Exited event from a process that quits at once
            // still finds itself in the field.
            _scrcpyProcess = process;
            process.Start();
            // The asynchronous reads can only begin after Start, and no OutputDataReceived or
            // ErrorDataReceived events are raised without them.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            LogSuccess("[投屏] scrcpy 已启动");
            ShowSuccess(string.IsNullOrEmpty(recordPath) ? "投屏已启动" : $"正在录制到 {Path.GetFileName(recordPath)}", 4000);
        }
        catch (Exception ex)
        {
            LogError($"[投屏] 启动失败: {ex.Message}");
            ShowError($"启动失败: {ex.Message}", 5000);
        }
    }

    /// <summary>
    /// True only while a tracked process exists and has not yet exited.
    /// </summary>
    private bool IsMirroring => _scrcpyProcess != null && !_scrcpyProcess.HasExited;

    private void StopScrcpy()
    {
        try
        {
            var p = _scrcpyProcess;
            if (p == null) return;
            // The field is cleared before killing, so the Exited handler sees a different value
            // and does not dispose the process a second time; errors here are only logged.
            _scrcpyProcess = null;

            if (!p.HasExited)
            {
                p.Kill();
                LogInfo("[投屏] 已停止");
            }

            p.Dispose();
        }
        catch (Exception ex)
        {
            LogError($"[投屏] 停止失败: {ex.Message}");
        }
    }

    private async void BtnStartUsb_Click(object sender, RoutedEventArgs e)
    {
        // When GuardAndConsume returns false, nothing is started.
        if (!MembershipService.GuardAndConsume("屏幕镜像", "mirror.scrcpy")) return;
        await StartScrcpyAsync("usb");
    }

    private async void BtnStartWifi_Click(object sender, RoutedEventArgs e)
    {
        if (!MembershipService.GuardAndConsume("屏幕镜像", "mirror.scrcpy")) return;
        await StartScrcpyAsync("wifi");
    }

    private void BtnStopMirror_Click(object sender, RoutedEventArgs e)
    {
        StopScrcpy();
    }

    private async void BtnDownloadScrcpy_Click(object sender, RoutedEventArgs e)
    {
        await DownloadScrcpyAsync();
    }

    private async void BtnConnectWifi_Click(object sender, RoutedEventArgs e)
    {
        var ip = TxtDeviceIp.Text?.Trim();
        // Rejects empty input, the placeholder prefix, and any text containing whitespace or a
        // double quote, because the value is placed directly into the adb command line.
        if (string.IsNullOrEmpty(ip) || ip == "192.168." || ip.Any(c => char.IsWhiteSpace(c) || c == '"'))
        {
            ShowError("请输入设备IP地址", 5000);
            return;
        }

        try
        {
            LogInfo("[投屏] 连接设备 " + ip + ":5555...");
            if (!await _tools.EnsureToolsExistAsync())
            {
                ShowError("adb 不可用，请检查网络后重试", 5000);
                return;
            }

            var (success, output, error) = await _tools.ExecuteAdbAsync($"connect {ip}:5555", 30000);
            // The text checked is stdout, or stderr when stdout is blank. A successful exit status
            // is not enough on its own; that text must also contain 'connected'.
            var combined = string.IsNullOrWhiteSpace(output) ? error : output;
            combined = combined.Trim();

            if (success && combined.Contains("connected", StringComparison.OrdinalIgnoreCase))
            {
                LogSuccess($"[投屏] 已连接 {ip}:5555");
                ShowSuccess("已连接 " + ip, 4000);
            }
            else
            {
                LogWarning($"[投屏] 连接失败: {combined}");
                ShowError($"连接失败: {combined}", 5000);
            }
        }
        catch (Exception ex)
        {
            LogError($"[投屏] 连接失败: {ex.Message}");
        }
    }

    private async void BtnScreenshot_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!await _tools.EnsureToolsExistAsync())
            {
                ShowError("adb 不可用，请检查网络后重试", 5000);
                return;
            }

            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var savePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"screenshot_{timestamp}.png");

            // The screenshot is captured to a fixed file on the device, pulled to the desktop, and
            // then removed from the device whether or not the pull worked; the result of the
            // removal is ignored.
            var (ok, _, err) = await _tools.ExecuteAdbAsync("shell screencap -p /sdcard/dalnolix_screenshot.png", 30000);
            if (!ok)
            {
                LogError("[投屏] 截图失败: " + err);
                ShowError("截图失败: " + err, 5000);
                return;
            }

            var (pullOk, _, pullError) = await _tools.ExecuteAdbAsync($"pull /sdcard/dalnolix_screenshot.png \"{savePath}\"", 60000);
            await _tools.ExecuteAdbAsync("shell rm -f /sdcard/dalnolix_screenshot.png", 15000);

            // Both the adb status and the presence of the file on this PC must confirm the pull.
            if (!pullOk || !File.Exists(savePath))
            {
                LogError("[投屏] 截图导出失败: " + pullError);
                ShowError("截图导出失败", 5000);
                return;
            }

            LogSuccess("[投屏] 截图已保存: " + savePath);
            ShowSuccess($"", 4000);
        }
        catch (Exception ex)
        {
            LogError($"[投屏] 截图失败: {ex.Message}");
        }
    }

    private async void BtnRecord_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存录屏文件",
            FileName = $"scrcpy_{DateTime.Now:yyyyMMdd_HHmmss}.mp4",
            Filter = "MP4 视频|*.mp4|MKV 视频|*.mkv"
        };

        // Cancelling the dialog starts nothing. Otherwise any running session is restarted with
        // --record, and because a record path is set, USB screen-off is left out.
        if (dialog.ShowDialog() != true) return;

        LogInfo("[投屏] 开始录制到 " + dialog.FileName);
        await StartScrcpyAsync(_lastMode, dialog.FileName);
    }

    private async void BtnFullscreen_Click(object sender, RoutedEventArgs e)
    {
        // 全屏只改变窗口显示方式，不影响设备息屏
        await StartScrcpyAsync(_lastMode, fullscreen: true);
    }

    private async void BtnTurnOff_Click(object sender, RoutedEventArgs e)
    {
        // With no running session, only a notice is shown and no adb command is sent.
        if (!IsMirroring)
        {
            ShowNotify("投屏未启动：USB 投屏启动时会自动关闭设备屏幕", false);
            LogInfo("[投屏] 息屏投屏：USB 模式启动 scrcpy 时会自动执行 --turn-screen-off");
            return;
        }

        try
        {
            if (!await _tools.EnsureToolsExistAsync())
            {
                ShowError("adb 不可用，请检查网络后重试", 5000);
                return;
            }

            // SLEEP 键（223）只关闭屏幕；POWER 键（26）会切换屏幕电源状态，屏幕已关时反而会点亮
            var (success, _, err) = await _tools.ExecuteAdbAsync("shell input keyevent 223", 15000);
            if (!success)
            {
                LogError("[投屏] 息屏失败: " + err);
                ShowError("息屏失败: " + err, 5000);
                return;
            }
            LogSuccess("[投屏] 已关闭设备屏幕");
            ShowSuccess($"", 4000);
        }
        catch (Exception ex)
        {
            LogError($"[投屏] 息屏失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Each of these handlers passes its own Android keycode to RunAdbKeyeventAsync.
    /// </summary>
    private async void BtnBack_Click(object sender, RoutedEventArgs e) => await RunAdbKeyeventAsync(4);
    private async void BtnHome_Click(object sender, RoutedEventArgs e) => await RunAdbKeyeventAsync(3);
    private async void BtnRecent_Click(object sender, RoutedEventArgs e) => await RunAdbKeyeventAsync(187);

    /// <summary>
    /// 通过 ADB 向 Android 设备发送按键事件
    /// </summary>
    private async Task RunAdbKeyeventAsync(int keycode)
    {
        try
        {
            // adb availability is checked before every key event, so the first press may wait
            // while the tools are prepared.
            if (!await _tools.EnsureToolsExistAsync())
            {
                ShowError("adb 不可用，请检查网络后重试", 5000);
                return;
            }

            var (success, _, err) = await _tools.ExecuteAdbAsync($"shell input keyevent {keycode}", 15000);
            if (!success)
            {
                LogWarning($"[投屏] 按键发送失败: {err}");
                ShowError("adb 命令执行失败", 5000);
            }
        }
        catch (Exception ex)
        {
            LogError($"[投屏] 按键发送失败: {ex.Message}");
        }
    }

    private void ShowNotify(string message, bool isError)
    {
        // Only shows the bar; nothing on this page hides it again, so each call replaces the
        // previous message.
        NotifyBar.Visibility = Visibility.Visible;
        NotifyIcon.Text = isError ? "❌" : "✅";
        NotifyText.Text = message;

        var bgColor = isError ? "#FEF2F2" : "#F0FDF4";
        var accentColor = isError ? "#DC2626" : "#16A34A";

        // The hex strings are fixed, valid colors, so the null-forgiving cast never sees null.
        NotifyBar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgColor)!);
        NotifyIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accentColor)!);
        NotifyText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accentColor)!);
    }
}
