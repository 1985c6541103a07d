/*
 * Drives device commands over the connection opened by DeviceFixture and checks each effect by
 * reading it back. Most checks mask Status(): lamp 0x08, Bluetooth 0x04, lamp on battery 0x10, and
 * error bits 0x00010000 and 0x00020000. Some tests set Module1 fields such as TivaVer directly to
 * select firmware-dependent paths.
 */
using System.Text;
using Xunit;

public class DeviceTests : DeviceFixture
{
    [Fact]
    public void LampControlShowsInTheStatus()
    {
        Module1.DLPSDK_API_Scan_SetLamp(1);
        Assert.Equal(0x08u, Status() & 0x08);
        Module1.DLPSDK_API_Scan_SetLamp(0);
        // With the lamp off, the whole status is exactly 0x01, so no other bit stays set.
        Assert.Equal(0x01u, Status());
    }

    [Fact]
    public void ScanSettingsReachTheDevice()
    {
        Assert.Equal(0.868, Module1.DLPSDK_API_Scan_GetEstimatedScanTime());
        Assert.Equal(0, Module1.DLPSDK_API_Scan_SetScanNumRepeats(12));
        Assert.Equal(12, Module1.DLPSDK_API_Scan_GetScanNumRepeats());
        // Raising the repeat count to 12 moves the estimate from 0.868 to 1.737.
        Assert.Equal(1.737, Module1.DLPSDK_API_Scan_GetEstimatedScanTime());
        Assert.Equal(0, Module1.DLPSDK_API_Scan_SetFixedPGAGain(true, 4));
        Assert.Equal(4, Module1.DLPSDK_API_Scan_GetPGAGain());
        Assert.Equal(0, Module1.DLPSDK_API_Scan_SetPGAGain(16));
        Assert.Equal(16, Module1.DLPSDK_API_Scan_GetPGAGain());
        // Gain 3 is refused, while 4 and 16 are accepted.
        Assert.Equal(-1, Module1.DLPSDK_API_Scan_SetPGAGain(3));
        Assert.Equal(1, Module1.DLPSDK_API_ScanConfig_GetTargetConfigListNum());
    }

    [Fact]
    public unsafe void IdentityIsStoredAndRead()
    {
        Assert.Equal("Stand-in BLE", ReadBleDispName());
        fixed (byte* name = Encoding.ASCII.GetBytes("Probe-7\0"), tooLong = Encoding.ASCII.GetBytes("A name of sixteen\0"))
        {
            Assert.Equal(0, Module1.DLPSDK_API_Device_SetModelName((sbyte*)name));
            // The 17-character name is refused, while the 7-character one is accepted.
            Assert.Equal(-1, Module1.DLPSDK_API_Device_SetModelName((sbyte*)tooLong));
        }

        Assert.Equal(0, Module1.DLPSDK_API_Device_WriteLampUsage(0));
        // The display name reads back as the model name followed by the serial in angle brackets,
        // checked here after a further write.
        Assert.Equal("Probe-7 <10000001>", ReadBleDispName());
        fixed (byte* mfg = Encoding.ASCII.GetBytes("NIRS-12-345\0"))
        {
            // For this input, the model returned is the text before the first '-'.
            Assert.Equal("NIRS", new string(Module1.DLPSDK_API_Device_GetDeviceModelFromMFGSerialNumber((sbyte*)mfg)));
        }
    }

    [Fact]
    public void BluetoothIsPresentAndSwitches()
    {
        Assert.Equal(1, Module1.DLPSDK_API_Check_BlueTooth_Exist());
        Assert.Equal(0, Module1.DLPSDK_API_Device_SetBluetooth(true));
        Assert.Equal(0x04u, Status() & 0x04);
    }

    [Fact]
    public unsafe void LampUsageAndParametersAreRead()
    {
        ulong usage;
        uint adc0, adc1, adc2, adc3;
        Assert.Equal(0, Module1.DLPSDK_API_Device_WriteLampUsage(3600000));
        Assert.Equal(0, Module1.DLPSDK_API_Device_ReadLampUsage(&usage));
        Assert.Equal(3600000ul, usage);
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetLampParam(&adc0, &adc1, &adc2, &adc3));
        Assert.Equal(new uint[] { 1100, 1200, 1300, 1400 }, new[] { adc0, adc1, adc2, adc3 });
    }

    [Fact]
    public unsafe void CalibrationIsSentBackedUpAndRestored()
    {
        calibCoeffs calib;
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetCalibStruct(&calib));
        Assert.Equal(1750, calib.PixelToWavelengthCoeffs[0]);
        // The backup taken here holds ShiftVectorCoeffs[0] = 1.5. The later restore brings 1.5
        // back over the 2.5 sent in between.
        Assert.Equal(0, Module1.DLPSDK_API_Device_BackupDefaultCalibStruct());
        calib.ShiftVectorCoeffs[0] = 2.5;
        Assert.Equal(0, Module1.DLPSDK_API_Device_SendCalibStruct(&calib));
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetCalibStruct(&calib));
        Assert.Equal(2.5, calib.ShiftVectorCoeffs[0]);
        // The generic set replaces the coefficients, moving PixelToWavelengthCoeffs[0] from 1750
        // to 1760.
        Assert.Equal(0, Module1.DLPSDK_API_Device_SetGenericCalibStruct());
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetCalibStruct(&calib));
        Assert.Equal(1760, calib.PixelToWavelengthCoeffs[0]);
        Assert.Equal(0, Module1.DLPSDK_API_Device_RestoreDefaultCalibStruct());
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetCalibStruct(&calib));
        Assert.Equal(1.5, calib.ShiftVectorCoeffs[0]);
    }

    [Fact]
    public unsafe void EepromIsErasedAndRestoredFromTheFactoryCopy()
    {
        uint checksum;
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetBackupFactoryEEPROMCheckSum(&checksum));
        Assert.NotEqual(0u, checksum);
        // After the erase, the display name is " <>": the same pattern with an empty model name
        // and serial. Restoring the factory copy brings the original name back.
        Assert.Equal(0, Module1.DLPSDK_API_Device_EraseEntireEEPROM());
        Assert.Equal(" <>", ReadBleDispName());
        Assert.Equal(0, Module1.DLPSDK_API_Device_RestoreFactoryEEPROM());
        Assert.Equal("Stand-in BLE", ReadBleDispName());
    }

    [Fact]
    public void ResetTivaRestoresTheSettings()
    {
        Module1.DLPSDK_API_Scan_SetPGAGain(8);
        Module1.DLPSDK_API_Device_SetBluetooth(true);
        // The reset undoes both earlier settings: the gain returns to 1 and the status drops back
        // to 0x01, which clears the Bluetooth bit.
        Assert.Equal(0, Module1.DLPSDK_API_Device_ResetTiva());
        Assert.Equal(1, Module1.DLPSDK_API_Scan_GetPGAGain());
        Assert.Equal(0x01u, Status());
    }

    [Fact]
    public unsafe void BootloaderStopsRepliesUntilReopened()
    {
        Assert.Equal(0, Module1.DLPSDK_API_Device_Set_Tiva_To_Bootloader());
        // In the bootloader, commands fail with -1 until the link is closed and opened again;
        // after that the gain reads its default of 1.
        Assert.Equal(-1, Module1.DLPSDK_API_Scan_GetPGAGain());
        Module1.DLPSDK_API_Device_Close();
        Assert.Equal(0, Module1.DLPSDK_API_Device_Open(null));
        Assert.Equal(1, Module1.DLPSDK_API_Scan_GetPGAGain());
    }

    [Fact]
    public void ButtonLockIsSetAndRead()
    {
        Assert.Equal(0, Module1.DLPSDK_API_Device_SetButtonLock(true));
        Assert.Equal(1, Module1.DLPSDK_API_Device_GetButtonLockStatus());
        Assert.Equal(0, Module1.DLPSDK_API_Device_SetButtonLock(false));
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetButtonLockStatus());
    }

    [Fact]
    public unsafe void ActivationStaysUnactivated()
    {
        byte* key = stackalloc byte[12];
        Assert.Equal(0, Module1.DLPSDK_API_Device_SetActivationKey(key));
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetActivationResult());
    }

    [Fact]
    public unsafe void FanDelayOffTimeIsWrittenAndRead()
    {
        uint time;
        Assert.Equal(0, Module1.DLPSDK_API_Device_ReadFanDelayOffTime(&time));
        // The fan delay reads 5000 before any write in this test.
        Assert.Equal(5000u, time);
        Assert.Equal(0, Module1.DLPSDK_API_Device_WriteFanDelayOffTime(7000));
        Assert.Equal(0, Module1.DLPSDK_API_Device_ReadFanDelayOffTime(&time));
        Assert.Equal(7000u, time);
    }

    [Fact]
    public unsafe void BatteryChargerAndLampOnBatteryAreSet()
    {
        byte status;
        Assert.Equal(0, Module1.DLPSDK_API_Battery_SetChargerEnable(false));
        Assert.Equal(0, Module1.DLPSDK_API_Battery_GetChargerControlStatus(&status));
        Assert.Equal(0, status);
        Assert.Equal(0, Module1.DLPSDK_API_Battery_LampOnWithBatteryPower(true));
        // Turning the lamp on under battery power sets status bit 0x10.
        Assert.Equal(0x10u, Status() & 0x10);
    }

    [Fact]
    public void LampModeThreeAndUnknownCodesDependOnFirmware()
    {
        Module1.DLPSDK_API_Scan_SetLamp(1);
        // With the lamp on, the unknown code 7 leaves bit 0x08 set.
        Module1.DLPSDK_API_Scan_SetLamp(7);
        Assert.Equal(0x08u, Status() & 0x08);
        // Setting TivaVer picks the firmware path without touching the device. Mode 3 leaves the
        // lamp bit set at 132352 but clears it at 197888.
        Module1.TivaVer = 132352;
        Module1.DLPSDK_API_Scan_SetLamp(3);
        Assert.Equal(0x08u, Status() & 0x08);
        Module1.TivaVer = 197888;
        Module1.DLPSDK_API_Scan_SetLamp(3);
        Assert.Equal(0u, Status() & 0x08);
    }

    [Fact]
    public void FixedGainZeroMeansAuto()
    {
        Module1.DLPSDK_API_Scan_SetFixedPGAGain(true, 4);
        Assert.False(Module1.b_ScanAutoPgaFlag);
        // A fixed gain of 0 switches back to auto gain, and the gain then reads 1.
        Module1.DLPSDK_API_Scan_SetFixedPGAGain(true, 0);
        Assert.True(Module1.b_ScanAutoPgaFlag);
        Assert.Equal(1, Module1.DLPSDK_API_Scan_GetPGAGain());
    }

    [Fact]
    public void RefusedRepeatCountIsNotKept()
    {
        Module1.DLPSDK_API_Scan_SetScanNumRepeats(12);
        // The refused 0 returns -1, yet the count read back afterwards is 0, not the earlier 12.
        Assert.Equal(-1, Module1.DLPSDK_API_Scan_SetScanNumRepeats(0));
        Assert.Equal(0, Module1.DLPSDK_API_Scan_GetScanNumRepeats());
    }

    [Fact]
    public void ErrorsClearSpecificallyOrWholly()
    {
        Module1.DLPSDK_API_Scan_SetScanNumRepeats(0);
        Module1.DLPSDK_API_Scan_SetLamp(2);
        // Zero repeats with the lamp off still let the scan return 0, but they set both error
        // bits, 0x00010000 and 0x00020000.
        Assert.Equal(0, Module1.DLPSDK_API_Scan_PerformScan());
        Assert.Equal(0x00030000u, Status() & 0x00030000);
        // A nonzero mask clears only its own bits, leaving 0x00020000; a mask of 0 then clears
        // both.
        Assert.Equal(0, Module1.DLPSDK_API_Device_ResetErrorStatus(0x00010000));
        Assert.Equal(0x00020000u, Status() & 0x00030000);
        Assert.Equal(0, Module1.DLPSDK_API_Device_ResetErrorStatus(0));
        Assert.Equal(0u, Status() & 0x00030000);
    }
}
