using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace SyvoTix.App.Services;

/// <summary>版本更新：查询 /api/update/latest，下载安装包并启动。</summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>服务器上有更新的版本时返回其信息，否则返回 null。</summary>
    public static async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        var json = await Http.GetStringAsync(AppConfig.ServerUrl + "/api/update/latest");
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
        if (!doc.RootElement.TryGetProperty("data", out var data)) return null;

        var info = data.Deserialize<UpdateInfo>();
        if (info == null || !Version.TryParse(info.Version, out var latest)) return null;
        return latest > Version.Parse(CoreVersion.ClientVersion) ? info : null;
    }

    /// <summary>下载安装包（进度报告为 "下载中: NN%"），启动它并退出程序。</summary>
    public static async Task<bool> DownloadAndApplyUpdateAsync(UpdateInfo info, IProgress<string> progress)
    {
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
        {
            progress.Report("更新失败: 服务器未提供下载地址");
            return false;
        }

        var fileName = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
        var savePath = Path.Combine(Path.GetTempPath(), "IxvoLix", "update",
            string.IsNullOrEmpty(fileName) ? $"IxvoLix_{info.Version}.exe" : fileName);

        using var downloader = new BackgroundDownloader();
        downloader.ProgressChanged += p =>
        {
            if (p.IsError) progress.Report(p.Detail);
            else if (p.TotalBytes > 0) progress.Report($"下载中: {(int)p.Percent}%");
        };
        var ok = await downloader.DownloadFileAsync(new DownloadTask
        {
            Url = info.DownloadUrl,
            SavePath = savePath,
            Description = $"下载 v{info.Version}",
            Overwrite = true,
        });
        if (!ok) return false;

        try
        {
            progress.Report("下载完成，正在启动安装程序...");
            Process.Start(new ProcessStartInfo(savePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            progress.Report($"启动安装程序失败: {ex.Message}");
            return false;
        }
        System.Windows.Application.Current.Shutdown();
        return true;
    }
}
