/*
 * Checks the motor driver, which has its own enumerate and open calls separate from Device_Open;
 * only Device_Init and Device_Exit are shared with the spectrometer path. Unlike device
 * enumeration, Motor_USB_Enumerate fills a single caller-supplied struct and returns 0 rather than
 * a count.
 */
using Xunit;

public class MotorTests
{
    [Fact]
    public unsafe void MotorIsFoundDrivenAndClosed()
    {
        Module1.DLPSDK_API_Device_Init();
        _UsbDevice device;
        Assert.Equal(0, Module1.Motor_USB_Enumerate(&device));
        Assert.Equal("Motor stand-in", new string(device.ProductString));
        Assert.Equal("M0000001", new string(device.SerialNumber));
        Assert.Equal(0, Module1.Motor_USB_Open(device.SerialNumber));
        // Status reads 1 while the driver is open and 0 after it is closed, when Start also fails
        // with -1.
        Assert.Equal(1, Module1.DLPSDK_API_Motor_Driver_Status());
        Assert.Equal(0, Module1.DLPSDK_API_Motor_Start());
        Assert.Equal(0, Module1.DLPSDK_API_Set_Motor_Speed(80));
        Assert.Equal(0, Module1.DLPSDK_API_Motor_Stop());

        // Speeds outside 1 to 100 are refused.
        Assert.Equal(-1, Module1.DLPSDK_API_Set_Motor_Speed(0));
        Assert.Equal(-1, Module1.DLPSDK_API_Set_Motor_Speed(101));

        Assert.Equal(0, Module1.DLPSDK_API_Close_Motor_Driver());
        Assert.Equal(0, Module1.DLPSDK_API_Motor_Driver_Status());
        Assert.Equal(-1, Module1.DLPSDK_API_Motor_Start());
        Module1.DLPSDK_API_Device_Exit();
    }
}
