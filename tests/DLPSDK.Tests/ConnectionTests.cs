/*
 * Checks the SDK connection lifecycle through the static Module1 API: Init, Enumerate, Open,
 * IsConnected, Close and Exit. It also checks how Open and device commands behave with no matching
 * device or no open link. Each test calls Init first and Exit last, because the SDK state is
 * static and shared between tests.
 */
using Xunit;

public class ConnectionTests
{
    [Fact]
    public unsafe void FindsOpensAndClosesTheSpectrometer()
    {
        Assert.Equal(0, Module1.DLPSDK_API_Device_Init());
        _UsbDevice* devices;
        // Enumerate returns the device count and points devices at an array of that many entries.
        // The char fields of each entry are read as null-terminated strings.
        Assert.Equal(1, Module1.DLPSDK_API_Device_Enumerate(&devices));
        Assert.Equal("Spectrometer stand-in", new string(devices[0].ProductString));
        Assert.Equal("10000001", new string(devices[0].SerialNumber));
        Assert.Equal(0, Module1.DLPSDK_API_Device_Open(devices[0].SerialNumber));
        Assert.True(Module1.DLPSDK_API_Device_IsConnected());
        // TivaVer is a public static field that later tests read and overwrite directly. Once Open
        // has succeeded, it holds the connected device's firmware value.
        Assert.Equal(0x030500u, Module1.TivaVer);
        Assert.Equal(0, Module1.DLPSDK_API_Device_Close());
        Assert.False(Module1.DLPSDK_API_Device_IsConnected());
        Assert.Equal(0, Module1.DLPSDK_API_Device_Exit());
    }

    [Fact]
    public unsafe void OpeningAnUnknownSerialFails()
    {
        Module1.DLPSDK_API_Device_Init();
        fixed (char* serial = "99999999")
        {
            Assert.Equal(-1, Module1.DLPSDK_API_Device_Open(serial));
        }

        Assert.False(Module1.DLPSDK_API_Device_IsConnected());
        Module1.DLPSDK_API_Device_Exit();
    }

    [Fact]
    public unsafe void CommandsWithoutAConnectionFailWithoutATransfer()
    {
        Module1.DLPSDK_API_Device_Init();
        // The transfer timestamp is zeroed first, so a value still at zero at the end shows that
        // neither refused command reached USB.
        Module1.lastUSBTranstime = 0;
        Assert.Equal(-1, Module1.DLPSDK_API_Scan_GetPGAGain());
        sbyte* name = stackalloc sbyte[32];
        Assert.Equal(-1, Module1.DLPSDK_API_Device_ReadBleDispName(name));
        Assert.Equal(0, Module1.DLPSDK_API_Device_getLastTranstime());
        Module1.DLPSDK_API_Device_Exit();
    }
}
