/*
 * Gives each test a freshly initialised SDK with an open device and tears both down in Dispose.
 * xUnit builds a new instance per test, so the constructor and Dispose bracket every test.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the stand-in device afresh, connects to it, and closes it afterwards.
public abstract class DeviceFixture : IDisposable
{
    protected unsafe DeviceFixture()
    {
        Assert.Equal(0, Module1.DLPSDK_API_Device_Init());
        // A null serial is accepted here, and later tests then read serial 10000001.
        Assert.Equal(0, Module1.DLPSDK_API_Device_Open(null));
    }

    public virtual void Dispose()
    {
        // Return codes are ignored so cleanup still runs when a test has already closed or
        // reopened the link.
        Module1.DLPSDK_API_Device_Close();
        Module1.DLPSDK_API_Device_Exit();
    }

    protected static unsafe uint Status()
    {
        uint status;
        Assert.Equal(0, Module1.DLPSDK_API_Device_ReadDeviceStatus(&status));
        return status;
    }

    protected static unsafe string ReadBleDispName()
    {
        // The SDK writes a null-terminated name into this 32-byte buffer.
        sbyte* name = stackalloc sbyte[32];
        Assert.Equal(0, Module1.DLPSDK_API_Device_ReadBleDispName(name));
        return new string(name);
    }
}
