/*
 * Moves files between this PC and an Android device through adb: pushing one file, pulling one
 * file to a chosen save path, installing every APK in a folder, listing a device directory, and
 * pushing files dropped onto the page. Every device action goes through RunAdbCommandAsync, which
 * checks that the tools exist through the PlatformToolsManager built in the constructor, runs the
 * arguments, and logs the output and errors. The progress bar and progress text are shared state,
 * set through SetProgress. The loops pass showProgress false so that their per-item counter text
 * is not replaced by each command's own status.
 */
using SyvoTix.App.Services;
using SyvoTix.Core.PlatformTools;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyvoTix.App.Pages;

public partial class FileTransferPage : BasePage
{
    /// <summary>
    /// Created once per page instance; its callback prefixes tool messages and forwards them to
    /// LogInfo.
    /// </summary>
    private readonly PlatformToolsManager _tools;

    public FileTransferPage()
    {
        InitializeComponent();
        _tools = new PlatformToolsManager(msg => LogInfo($"[工具] {msg}"));
    }

    // ── 传输文件 ──

    private void BtnBrowsePush_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog();
        if (dialog.ShowDialog() == true)
            TxtPushLocal.Text = dialog.FileName;
    }

    private async void BtnPushFile_Click(object sender, RoutedEventArgs e)
    {
        var localPath = TxtPushLocal.Text?.Trim();
        var remotePath = TxtPushRemote.Text?.Trim();
        if (string.IsNullOrEmpty(localPath) || string.IsNullOrEmpty(remotePath))
        {
            ShowError("请留空以指定本地路径和目标路径");
            return;
        }
        if (!File.Exists(localPath))
        {
            ShowError("本地文件不存在");
            return;
        }

        // Reached only after both paths are present and the local file exists, so invalid input
        // never calls the guard.
        if (!MembershipService.GuardAndConsume("文件传输", "file.transfer")) return;

        await RunAdbCommandAsync(
            $"push \"{localPath}\" \"{remotePath}\"",
            $"推送: {Path.GetFileName(localPath)} -> {remotePath}");
    }

    private async void BtnPullFile_Click(object sender, RoutedEventArgs e)
    {
        var remotePath = TxtPullRemote.Text?.Trim();
        if (string.IsNullOrEmpty(remotePath))
        {
            ShowError("请指定手机上的源文件名");
            return;
        }

        var saveDialog = new SaveFileDialog();
        if (saveDialog.ShowDialog() == true)
        {
            var localPath = saveDialog.FileName;
            // Called only after the save dialog is confirmed, so cancelling the dialog never
            // reaches the guard.
            if (!MembershipService.GuardAndConsume("文件传输", "file.transfer")) return;
            await RunAdbCommandAsync(
                $"pull \"{remotePath}\" \"{localPath}\"",
                $"拉取: {remotePath} -> {localPath}");
        }
    }

    private void BtnBrowseBatchApk_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() == true)
            TxtBatchApkDir.Text = dialog.FolderName;
    }

    private async void BtnBatchInstall_Click(object sender, RoutedEventArgs e)
    {
        var dir = TxtBatchApkDir.Text?.Trim();
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            ShowError("请选择包含 APK 文件的目录");
            return;
        }

        // Matches only files directly in the folder; subfolders are not searched.
        var apkFiles = Directory.GetFiles(dir, "*.apk");
        if (apkFiles.Length == 0)
        {
            ShowError("目录中未找到 APK 文件");
            return;
        }

        // Called once for the whole batch, not once per APK.
        if (!MembershipService.GuardAndConsume("文件传输", "file.transfer")) return;

        LogInfo($"[传输] 找到 {apkFiles.Length} 个APK文件");

        int succeeded = 0;
        for (int i = 0; i < apkFiles.Length; i++)
        {
            var apk = apkFiles[i];
            var name = Path.GetFileName(apk);
            SetProgress(busy: true, $"安装中 ({i + 1}/{apkFiles.Length}): {name}");
            // A file counts as installed only when adb's output contains "Success" in any letter
            // case. The empty string returned when adb is unavailable or an exception occurs
            // therefore counts as a failure.
            var result = await RunAdbCommandAsync("install -r \"" + apk + "\"", "安装: " + name, showProgress: false);
            if (result.Contains("Success", StringComparison.OrdinalIgnoreCase))
                succeeded++;
            else
                LogWarning("[传输] " + name + " 安装可能失败");
        }

        SetProgress(busy: false, text: $"安装结束：成功 {succeeded} / {apkFiles.Length}");
        // Any shortfall gives an error, for example 3 of 4 installed shows "成功 3 / 4".
        if (succeeded == apkFiles.Length) ShowSuccess($"全部 {apkFiles.Length} 个 APK 安装完成", 4000);
        else ShowError($"安装结束：成功 {succeeded} / {apkFiles.Length}");
    }

    // ── 浏览设备目录 / 接收文件 ──

    private async void BtnBrowseDevice_Click(object sender, RoutedEventArgs e)
    {
        await RefreshDeviceDirectoryAsync();
    }

    private async System.Threading.Tasks.Task RefreshDeviceDirectoryAsync()
    {
        var path = TxtDevicePath.Text?.Trim() ?? "";
        // Falls back to the shared storage root when the box is empty or whitespace.
        if (string.IsNullOrEmpty(path)) path = "/sdcard/";
        var result = await RunAdbCommandAsync("shell ls -la \"" + path + "\"", "浏览目录: " + path);

        // Cleared before the result is checked, so a failed listing leaves the list empty rather
        // than showing stale entries.
        LstDeviceFiles.Items.Clear();
        if (string.IsNullOrWhiteSpace(result)) return;

        // Each output line is shown raw. Trim drops any trailing carriage return, and blank lines
        // are skipped.
        foreach (var line in result.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            LstDeviceFiles.Items.Add(new ListBoxItem
            {
                Content = trimmed,
                Foreground = (Brush)FindResource("Theme.TextPrimary")
            });
        }
    }

    private async void BtnParentDir_Click(object sender, RoutedEventArgs e)
    {
        var path = TxtDevicePath.Text?.Trim() ?? "/sdcard/";
        // The trailing slash is trimmed first so that the last segment is removed. The Windows
        // path API returns backslashes, which are swapped back. For example "/sdcard/Download/"
        // becomes "/sdcard/Download", then "\sdcard", then "/sdcard".
        var parent = Path.GetDirectoryName(path.TrimEnd('/'))?.Replace("\\", "/");
        TxtDevicePath.Text = string.IsNullOrEmpty(parent) ? "/" : parent;
        await RefreshDeviceDirectoryAsync();
    }

    private void DropZone_DragEnter(object sender, DragEventArgs e)
    {
        // Only file drops get the copy cursor; anything else shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private async void DropZone_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

        var files = (string[])e.Data.GetData(DataFormats.FileDrop);
        var remote = TxtPushRemote.Text?.Trim();
        // Dropped files go to the same target box used by the single push, defaulting to /sdcard/.
        if (string.IsNullOrEmpty(remote)) remote = "/sdcard/";

        for (int i = 0; i < files.Length; i++)
        {
            var name = Path.GetFileName(files[i]);
            SetProgress(busy: true, $"推送中 ({i + 1}/{files.Length}): {name}");
            await RunAdbCommandAsync($"push \"{files[i]}\" \"{remote}\"", $"推送: {name}", showProgress: false);
        }
        SetProgress(busy: false, text: $"已推送 {files.Length} 个文件到 {remote}");
    }

    private void SetProgress(bool busy, string text)
    {
        ProgressBar.IsIndeterminate = busy;
        // Going idle stops the indeterminate animation and fills the bar.
        if (!busy) ProgressBar.Value = 100;
        TxtProgress.Text = text;
    }

    // ── adb 封装 ──

    private async System.Threading.Tasks.Task<string> RunAdbCommandAsync(
        string arguments, string description, bool showProgress = true)
    {
        try
        {
            LogInfo($"[ADB] {description}");

            // Returns an empty string here; callers treat an empty string as no output.
            if (!await _tools.EnsureToolsExistAsync())
            {
                ShowError("adb 不可用");
                TxtProgress.Text = "adb 不可用";
                return "";
            }

            if (showProgress) SetProgress(busy: true, description);

            var (success, output, error) = await _tools.ExecuteAdbAsync(arguments);

            if (showProgress) SetProgress(busy: false, success ? $"{description} 完成" : $"{description} 失败");

            if (!string.IsNullOrWhiteSpace(output)) LogInfo(output.Trim());
            if (!string.IsNullOrWhiteSpace(error)) LogWarning(error.Trim());
            if (!success) ShowError($"{description} 失败");

            // Output is returned even when the command failed, so callers judge the result from
            // its content.
            return output;
        }
        catch (Exception ex)
        {
            // Exceptions become an empty result, so the async void handlers awaiting this method
            // do not receive them.
            LogError($"[ADB错误] {ex.Message}");
            TxtProgress.Text = "执行失败";
            return "";
        }
    }
}
