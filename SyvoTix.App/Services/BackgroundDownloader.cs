/*
 * Downloads files in the background, one at a time per instance, and reports progress through a
 * single event. DownloadFileAsync streams an HTTP GET into a ".part" file and then moves it onto
 * the target path. DownloadBase64FromServerAsync fetches a JSON reply, decodes its base64 "data"
 * field and writes the bytes. Both methods claim the shared _isDownloading flag before starting,
 * retry failed attempts after a one-second pause, raise ProgressChanged at each stage, and in
 * their finally block dispose the token source and release the flag. Cancel and Dispose stop
 * whichever download is running.
 */
using System.Net.Http;
using System.IO;
using System.Text.Json;

namespace SyvoTix.App.Services;

/// <summary>
/// One mutable instance is created per download and passed to every ProgressChanged call, so
/// subscribers see the same object updated in place rather than snapshots.
/// </summary>
public class DownloadProgress
{
    public long BytesReceived { get; set; }
    public long TotalBytes { get; set; }
    public string Status { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>
    /// TotalBytes is -1 when the server sends no Content-Length, so the guard yields 0 then. With
    /// 50 MB of 200 MB received, this gives 25.
    /// </summary>
    public double Percent => TotalBytes > 0 ? (double)BytesReceived / TotalBytes * 100 : 0;
    public bool IsComplete { get; set; }
    public bool IsPaused { get; set; }
    public bool IsError { get; set; }
}

public class DownloadTask
{
    public string Url { get; set; } = "";
    public string SavePath { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Overwrite { get; set; }
    /// <summary>
    /// The loop runs attempts 0 through MaxRetries, so the default of 3 allows four tries in total.
    /// </summary>
    public int MaxRetries { get; set; } = 3;
}

public class BackgroundDownloader : IDisposable
{
    // Shared HttpClient — one connection pool for all downloads
    private static readonly HttpClient _sharedClient = new()
    {
        Timeout = TimeSpan.FromMinutes(30) // large file download timeout
    };

    /// <summary>
    /// Created at the start of each download and cleared in its finally block; Cancel reads it to
    /// stop the current run.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _disposed;
    /// <summary>
    /// 1 while a download runs and 0 otherwise; changed only through Interlocked so two callers
    /// cannot both start.
    /// </summary>
    private int _isDownloading;

    public event Action<DownloadProgress>? ProgressChanged;

    /// <summary>
    /// CompareExchange with equal values is used as an atomic read; it never changes the flag.
    /// </summary>
    public bool IsDownloading => Interlocked.CompareExchange(ref _isDownloading, 0, 0) == 1;

    public void Cancel()
    {
        // Copied to a local because the running download's finally block may set _cts to null at
        // any moment; the empty catch absorbs a cancel on a source that was disposed in between.
        var cts = _cts;
        if (cts != null) { try { cts.Cancel(); } catch { } }
    }

    /// <summary>
    /// Download file via HTTP GET with streaming save.
    /// </summary>
    public async Task<bool> DownloadFileAsync(DownloadTask task)
    {
        // Returns false at once, without raising any event, if another download on this instance
        // is already running.
        if (Interlocked.CompareExchange(ref _isDownloading, 1, 0) != 0) return false;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var progress = new DownloadProgress { Status = task.Description };

        try
        {
            int attempt = 0;
            while (attempt <= task.MaxRetries)
            {
                try
                {
                    // A retry waits one second first; the wait observes the token, so cancelling
                    // during it ends the download.
                    if (attempt > 0)
                    {
                        progress.Detail = $"第 {attempt} 次重试...";
                        ProgressChanged?.Invoke(progress);
                        await Task.Delay(1000, ct);
                    }

                    // Ensure parent directory exists
                    var dir = Path.GetDirectoryName(task.SavePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    // Skip if file exists and not overwriting
                    if (!task.Overwrite && File.Exists(task.SavePath))
                    {
                        progress.Status = task.Description;
                        progress.Detail = "文件已存在，跳过下载";
                        progress.IsComplete = true;
                        ProgressChanged?.Invoke(progress);
                        return true;
                    }

                    progress.Status = task.Description;
                    progress.Detail = "正在连接服务器...";
                    progress.BytesReceived = 0;
                    progress.TotalBytes = 0;
                    ProgressChanged?.Invoke(progress);

                    // ResponseHeadersRead returns as soon as headers arrive, letting the body be
                    // streamed instead of buffered whole in memory.
                    using var response = await _sharedClient.GetAsync(task.Url, HttpCompletionOption.ResponseHeadersRead, ct);
                    response.EnsureSuccessStatusCode();

                    long totalBytes = response.Content.Headers.ContentLength ?? -1;
                    progress.TotalBytes = totalBytes;

                    await using var stream = await response.Content.ReadAsStreamAsync(ct);
                    // Write to a .part file; only a complete download replaces the target, so a broken one is never taken as done
                    using var fs = new FileStream(task.SavePath + ".part", FileMode.Create, FileAccess.Write, FileShare.None);

                    var buffer = new byte[81920]; // 80KB buffer
                    long downloaded = 0;
                    int read;
                    int lastReportMs = 0;

                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await fs.WriteAsync(buffer, 0, read, ct);
                        downloaded += read;

                        // Report progress every 200ms max
                        int now = Environment.TickCount;
                        // Progress is raised at most once per 200 ms, however many 80 KB chunks
                        // arrive in between.
                        if (now - lastReportMs > 200)
                        {
                            lastReportMs = now;
                            progress.BytesReceived = downloaded;
                            progress.Status = task.Description;
                            // Without a known length only the megabytes received are shown, since
                            // no percentage can be computed.
                            if (totalBytes > 0)
                            {
                                double mbDownloaded = downloaded / 1024.0 / 1024.0;
                                double mbTotal = totalBytes / 1024.0 / 1024.0;
                                progress.Detail = $"{mbDownloaded:F1} MB / {mbTotal:F1} MB ({progress.Percent:F0}%)";
                            }
                            else
                            {
                                double mbDownloaded = downloaded / 1024.0 / 1024.0;
                                progress.Detail = $"{mbDownloaded:F1} MB";
                            }
                            ProgressChanged?.Invoke(progress);
                        }
                    }

                    // The stream is closed before the move so the file handle no longer blocks the
                    // rename; the move overwrites any existing target.
                    fs.Close();
                    File.Move(task.SavePath + ".part", task.SavePath, true);

                    // Final progress report
                    progress.BytesReceived = downloaded;
                    progress.Status = task.Description;
                    progress.Detail = "下载完成";
                    progress.IsComplete = true;
                    ProgressChanged?.Invoke(progress);
                    return true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // don't retry on cancel
                }
                catch (Exception ex) when (attempt < task.MaxRetries)
                {
                    progress.Detail = $"下载出错: {ex.Message}，准备重试...";
                    ProgressChanged?.Invoke(progress);
                }

                attempt++;
            }

            progress.Status = task.Description;
            progress.Detail = "达到最大重试次数";
            progress.IsError = true;
            ProgressChanged?.Invoke(progress);
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            progress.Status = task.Description;
            progress.Detail = "下载已取消";
            progress.IsError = true;
            ProgressChanged?.Invoke(progress);
            return false;
        }
        catch (Exception ex)
        {
            progress.Status = task.Description;
            progress.Detail = $"下载失败: {ex.Message}";
            progress.IsError = true;
            ProgressChanged?.Invoke(progress);
            return false;
        }
        finally
        {
            // Runs on every exit path: the source is disposed and the flag reset last, so a new
            // download can begin only after cleanup.
            var cts = _cts;
            _cts = null;
            try { cts?.Dispose(); } catch { }
            Interlocked.Exchange(ref _isDownloading, 0);
        }
    }

    /// <summary>
    /// Download base64 encoded file from server decrypt API and save decoded bytes.
    /// </summary>
    public async Task<bool> DownloadBase64FromServerAsync(
        string serverUrl,
        string apiPath,
        string savePath,
        string description,
        int maxRetries = 3)
    {
        // Same single-download guard as DownloadFileAsync; both methods share the flag, so neither
        // can start while the other runs.
        if (Interlocked.CompareExchange(ref _isDownloading, 1, 0) != 0) return false;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var progress = new DownloadProgress { Status = description };

        try
        {
            // Ensure directory exists
            var dir = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            int attempt = 0;
            while (attempt <= maxRetries)
            {
                try
                {
                    if (attempt > 0)
                    {
                        progress.Detail = $"第 {attempt} 次重试...";
                        ProgressChanged?.Invoke(progress);
                        await Task.Delay(1000, ct);
                    }

                    progress.Detail = "正在从服务器获取数据...";
                    ProgressChanged?.Invoke(progress);

                    // Any HTTP error, JSON parse error, missing property (GetProperty throws) or
                    // invalid base64 below raises an exception that is retried like a network
                    // failure.
                    var json = await _sharedClient.GetStringAsync(serverUrl + apiPath, ct);
                    var result = JsonSerializer.Deserialize<JsonElement>(json);

                    // The reply must carry a boolean "success"; an explicit false ends the
                    // download at once without retrying.
                    if (!result.GetProperty("success").GetBoolean())
                    {
                        progress.Status = description;
                        progress.Detail = "服务器返回失败";
                        progress.IsError = true;
                        ProgressChanged?.Invoke(progress);
                        return false;
                    }

                    progress.Detail = "正在解码数据...";
                    ProgressChanged?.Invoke(progress);

                    var base64 = result.GetProperty("data").GetString();
                    if (string.IsNullOrEmpty(base64))
                    {
                        progress.Detail = "服务器无数据";
                        progress.IsError = true;
                        ProgressChanged?.Invoke(progress);
                        return false;
                    }

                    var bytes = Convert.FromBase64String(base64);
                    // Written directly to the target path, with no temporary file, replacing any
                    // existing file.
                    await File.WriteAllBytesAsync(savePath, bytes, ct);

                    // Both counts are set to the decoded size, so Percent reports 100 on
                    // completion.
                    progress.BytesReceived = bytes.Length;
                    progress.TotalBytes = bytes.Length;
                    progress.Status = description;
                    progress.Detail = "完成";
                    progress.IsComplete = true;
                    ProgressChanged?.Invoke(progress);
                    return true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (attempt < maxRetries)
                {
                    progress.Detail = $"获取失败: {ex.Message}，准备重试...";
                    ProgressChanged?.Invoke(progress);
                }

                attempt++;
            }

            progress.Status = description;
            progress.Detail = "达到最大重试次数";
            progress.IsError = true;
            ProgressChanged?.Invoke(progress);
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            progress.Status = description;
            progress.Detail = "已取消";
            progress.IsError = true;
            ProgressChanged?.Invoke(progress);
            return false;
        }
        catch (Exception ex)
        {
            progress.Status = description;
            progress.Detail = $"失败: {ex.Message}";
            progress.IsError = true;
            ProgressChanged?.Invoke(progress);
            return false;
        }
        finally
        {
            var cts = _cts;
            _cts = null;
            try { cts?.Dispose(); } catch { }
            Interlocked.Exchange(ref _isDownloading, 0);
        }
    }

    /// <summary>
    /// Cancels a running download but does not dispose the static HttpClient, which is shared by
    /// all instances.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed) { Cancel(); _disposed = true; }
    }
}
