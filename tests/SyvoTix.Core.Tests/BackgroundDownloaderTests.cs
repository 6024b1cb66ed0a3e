using System.Net;
using SyvoTix.App.Services;

namespace SyvoTix.Core.Tests;

public class BackgroundDownloaderTests
{
    [Fact]
    public async Task A_retry_after_a_broken_transfer_downloads_the_whole_file()
    {
        var body = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        var port = PhoneTestBase.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            // The first answer breaks off half-way; the next ones are whole.
            for (var request = 0; server.IsListening; request++)
            {
                HttpListenerContext ctx;
                try { ctx = await server.GetContextAsync(); } catch { return; }
                ctx.Response.ContentLength64 = body.Length;
                if (request == 0)
                {
                    await ctx.Response.OutputStream.WriteAsync(body.AsMemory(0, body.Length / 2));
                    await ctx.Response.OutputStream.FlushAsync();
                    ctx.Response.Abort();
                }
                else
                {
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            }
        });

        var dir = Directory.CreateTempSubdirectory("syvotix-download-").FullName;
        try
        {
            var task = new DownloadTask { Url = $"http://127.0.0.1:{port}/file.bin", SavePath = Path.Combine(dir, "file.bin"), MaxRetries = 1 };

            Assert.True(await new BackgroundDownloader().DownloadFileAsync(task));
            Assert.Equal(body, File.ReadAllBytes(task.SavePath));
        }
        finally
        {
            server.Stop();
            Directory.Delete(dir, true);
        }
    }
}
