using SyvoTix.Core.PlatformTools;

namespace SyvoTix.Core.Tests;

public class PlatformToolsManagerTests : PhoneTestBase
{
    [Fact]
    public async Task Downloads_the_tools_then_talks_to_the_phone()
    {
        AddPhone("SER123", "device");
        AddPhone("FB456", "fastboot", "fastboot.product=panther");

        var tools = await InstallToolsAsync();

        Assert.True(File.Exists(tools.GetAdbPath()));
        Assert.Equal(new[] { "SER123\tdevice" }, await tools.GetAdbDevicesAsync());
        var (ok, _, error) = await tools.ExecuteFastbootAsync("getvar product", deviceSerial: "FB456");
        Assert.True(ok);
        Assert.Contains("product: panther", error);
    }

    [Fact]
    public async Task A_command_that_outlives_its_timeout_is_reported_as_timed_out()
    {
        AddPhone("SER123", "device");
        var tools = await InstallToolsAsync();

        var (ok, _, error) = await tools.ExecuteAdbAsync("shell sleep 10", timeoutMs: 500);

        Assert.False(ok);
        Assert.Equal("ADB命令执行超时（500ms）", error);
    }

    [Fact]
    public async Task Server_refusing_the_package_leaves_the_tools_missing()
    {
        ServerRefuses = true;
        var tools = new PlatformToolsManager(Log.Add);

        Assert.False(await tools.EnsureToolsExistAsync());
        Assert.Contains("服务器返回失败", Log);
        Assert.False(tools.CheckToolsExist());
    }
}
