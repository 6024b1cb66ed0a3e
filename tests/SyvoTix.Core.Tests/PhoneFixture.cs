using System.IO.Compression;
using System.Net;
using System.Text;
using SyvoTix.Core.PlatformTools;

// The phone tests point TMPDIR and the server address at their own folders: no test runs beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyvoTix.Core.Tests;

/// <summary>
/// Each test gets its own temp folder (TMPDIR, so the tools folder is new), its own phone
/// state folder for the stand-ins in stubs/phone, and a small HTTP server at
/// SYVOTIX_SERVER_URL that serves those stand-ins as the "tools" package.
/// </summary>
public abstract class PhoneTestBase : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("syvotix-test-").FullName;
    protected string PhoneState => Path.Combine(Root, "phone");
    protected readonly List<string> Log = new();
    protected bool ServerRefuses;
    private readonly HttpListener _server = new();
    private readonly string? _oldTmp = Environment.GetEnvironmentVariable("TMPDIR");

    protected PhoneTestBase()
    {
        Directory.CreateDirectory(PhoneState);
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("SYVOTIX_PHONE_STATE", PhoneState);

        var port = FreePort();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        Environment.SetEnvironmentVariable("SYVOTIX_SERVER_URL", $"http://127.0.0.1:{port}");
        _ = ServeAsync();
    }

    protected void AddPhone(string serial, string mode, params string[] props)
    {
        var dir = Path.Combine(PhoneState, serial);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "mode"), mode + "\n");
        File.WriteAllLines(Path.Combine(dir, "props"), props);
    }

    protected string PhoneMode(string serial) => File.ReadAllText(Path.Combine(PhoneState, serial, "mode")).Trim();

    protected async Task<PlatformToolsManager> InstallToolsAsync()
    {
        var tools = new PlatformToolsManager(Log.Add);
        Assert.True(await tools.EnsureToolsExistAsync(), string.Join("\n", Log));
        return tools;
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _server.GetContextAsync(); } catch { return; }
            var body = ctx.Request.Url!.AbsolutePath == "/api/packages/tools" && !ServerRefuses
                ? $"{{\"success\":true,\"data\":\"{Convert.ToBase64String(ToolsZip())}\"}}"
                : "{\"success\":false,\"message\":\"not found\"}";
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private static byte[] ToolsZip()
    {
        var phone = Path.Combine(RepoRoot(), "stubs", "phone");
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Path.Combine(phone, "adb"), "adb.exe");
            zip.CreateEntryFromFile(Path.Combine(phone, "fastboot"), "fastboot.exe");
        }
        return ms.ToArray();
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "phone"))) dir = dir.Parent!;
        return dir.FullName;
    }

    internal static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        _server.Close();
        Environment.SetEnvironmentVariable("TMPDIR", _oldTmp);
        try { Directory.Delete(Root, true); } catch { }
    }
}
