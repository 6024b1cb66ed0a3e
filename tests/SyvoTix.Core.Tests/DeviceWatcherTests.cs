using SyvoTix.Core.Modules.Common;
using SyvoTix.Core.Services;

namespace SyvoTix.Core.Tests;

public class DeviceWatcherTests
{
    [Fact]
    public void A_qualcomm_9008_entry_becomes_an_edl_port()
    {
        var info = DeviceWatcher.FromPnpEntry(@"USB\VID_05C6&PID_9008\5&2A4F1C3&0&3",
            "Qualcomm HS-USB QDLoader 9008 (COM7)", "Qualcomm Incorporated");

        Assert.Equal(DeviceType.Qualcomm9008, info.Type);
        Assert.Equal("COM7", info.PortName);
        Assert.Equal(("05C6", "9008"), (info.VID, info.PID));
        Assert.Equal("高通 9008", info.TypeName);
    }

    [Fact]
    public void Another_vendors_port_is_not_an_edl_port()
    {
        var info = DeviceWatcher.FromPnpEntry(@"USB\VID_0E8D&PID_2000\6&1B2",
            "MediaTek USB Port (COM3)", "MediaTek");

        Assert.Equal(DeviceType.Unknown, info.Type);
        Assert.Equal("COM3", info.PortName);
    }
}
