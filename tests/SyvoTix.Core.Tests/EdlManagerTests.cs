using SyvoTix.Core.Services;

namespace SyvoTix.Core.Tests;

public class EdlManagerTests : PhoneTestBase
{
    [Fact]
    public async Task Reboots_the_one_adb_device_to_edl()
    {
        AddPhone("SER123", "device");
        await InstallToolsAsync();

        Assert.True(await new EdlManager(Log.Add).RebootToEdlViaAdbAsync());
        Assert.Equal("edl", PhoneMode("SER123"));
    }

    [Fact]
    public async Task Refuses_when_no_device_or_two_devices_are_attached()
    {
        await InstallToolsAsync();
        var edl = new EdlManager(Log.Add);

        Assert.False(await edl.RebootToEdlViaAdbAsync());
        Assert.Contains(Log, l => l.StartsWith("未检测到 ADB 设备"));

        AddPhone("ONE", "device");
        AddPhone("TWO", "device");
        Assert.False(await edl.RebootToEdlViaAdbAsync());
        Assert.Contains(Log, l => l.StartsWith("检测到 2 个 ADB 设备"));
        Assert.Equal("device", PhoneMode("ONE"));
    }

    [Fact]
    public async Task Quick_restart_falls_back_to_fastboot()
    {
        AddPhone("FB456", "fastboot");
        await InstallToolsAsync();

        Assert.True(await new EdlManager(Log.Add).QuickRestartAsync());
        Assert.Contains("通过 Fastboot 重启成功", Log);
        Assert.Equal("device", PhoneMode("FB456"));
    }
}
