/*
 * Covers factory reference data: backing it up to a per-serial file, restoring it from that file,
 * and setting it from caller-supplied scan data. It also covers writing a DLPC firmware image in
 * chunks. The constructor points XDG_CONFIG_HOME at a fresh temporary directory so reference files
 * land there. Dispose closes the device first, then removes the variable and deletes the
 * directory.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class ReferenceTests : DeviceFixture
{
    /// <summary>
    /// A random name under the temp path keeps each test's files apart. The directory may not exist
    /// if nothing was written, hence the check in Dispose.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public ReferenceTests()
    {
        // This runs after the base constructor has opened the device, so the file path is resolved
        // when a file call runs, not at open.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
    }

    public override void Dispose()
    {
        base.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        if (Directory.Exists(home))
        {
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public unsafe void FactoryReferenceIsBackedUpAndRestored()
    {
        fixed (byte* serial = Encoding.ASCII.GetBytes("10000001\0"), unknown = Encoding.ASCII.GetBytes("20000002\0"))
        {
            Assert.Equal(0, Module1.DLPSDK_API_Device_BackupFactoryReferenceToFile((sbyte*)serial));
            // The backup is one raw uScanData record, written to
            // XDG_CONFIG_HOME/DLPSDK/<serial>.ref.
            Assert.Equal(sizeof(uScanData), new FileInfo(Path.Combine(home, "DLPSDK", "10000001.ref")).Length);
            Module1.DLPSDK_API_Scan_SetFixedPGAGain(true, 4);
            Module1.DLPSDK_API_Scan_PerformScan();
            Module1.DLPSDK_API_Scan_SaveReferenceScan();
            // Restoring brings back the factory reference that the gain-4 save had replaced, so
            // the reference gain later reads 1. A serial with no file gives -1.
            Assert.Equal(0, Module1.DLPSDK_API_Device_RestoreFactoryReferenceFromFile((sbyte*)serial));
            Assert.Equal(-1, Module1.DLPSDK_API_Device_RestoreFactoryReferenceFromFile((sbyte*)unknown));
        }

        Module1.DLPSDK_API_Scan_PerformScan();
        Assert.Equal(1, Module1.DLPSDK_API_Scan_GetRefScanPGAGain());
    }

    [Fact]
    public unsafe void FactoryReferenceIsSetFromData()
    {
        slewScanConfig config = default(slewScanConfig);
        config.num_sections = 1;
        config.section0 = new slewScanSection { wavelength_start_nm = 1000, wavelength_end_nm = 1600, num_patterns = 100 };
        _DeviceDateTime date = new _DeviceDateTime { year = 24, month = 5, day = 17 };
        calibCoeffs calib = default(calibCoeffs);
        int* adc = stackalloc int[865];
        for (int i = 0; i < 100; i++)
        {
            adc[i] = 1000 + 10 * i;
        }

        // A length of 865 is refused, while 100, matching num_patterns, is accepted.
        Assert.Equal(-1, Module1.DLPSDK_API_Device_SetFactoryReferenceFromData(&config, 2, 30.0, 45.0, 900, date, &calib, adc, 865));
        Assert.Equal(0, Module1.DLPSDK_API_Device_SetFactoryReferenceFromData(&config, 2, 30.0, 45.0, 900, date, &calib, adc, 100));
        Module1.DLPSDK_API_Scan_PerformScan();
        // The gain of 2 passed in is the reference gain read back.
        Assert.Equal(2, Module1.DLPSDK_API_Scan_GetRefScanPGAGain());
        double* sensors = stackalloc double[4];
        Module1.DLPSDK_API_Scan_GetRefScanSensorData(sensors);
        // The sensor values read back as the first temperature twice, then 45.0 and 900.
        Assert.Equal(new[] { 30.0, 30.0, 45.0, 900 }, new[] { sensors[0], sensors[1], sensors[2], sensors[3] });
        _DeviceDateTime refDate;
        Module1.DLPSDK_API_Scan_GetRefScanDateTime((byte*)&refDate);
        Assert.Equal(17, refDate.day);
        int* reference = stackalloc int[228];
        double* nm = stackalloc double[228];
        Module1.DLPSDK_API_Scan_GetRefIntensities(reference);
        Module1.DLPSDK_API_Scan_GetWavelengths(nm);
        // The 100 samples 1000 + 10i span 1000 to 1990 across 1000 to 1600 nm and are mapped onto
        // the 228 scan points. The ends read 1000 and 1990, and between them the value is linear
        // in wavelength; for example, 1300 nm gives 1000 + 990 * 300 / 600 = 1495.
        Assert.Equal(1000, reference[0]);
        Assert.Equal(1990, reference[227]);
        Assert.Equal(1000 + 990 * (nm[114] - 1000) / 600, reference[114], 0);
    }

    [Fact]
    public unsafe void FirmwareImageIsCheckedAndWritten()
    {
        byte[] image = new byte[100];
        Encoding.ASCII.GetBytes("DLPC").CopyTo(image, 0);
        fixed (byte* data = image)
        {
            // The check passes when the data begins with the ASCII bytes "DLPC" and fails when
            // read one byte later.
            Assert.True(Module1.DLPSDK_API_Device_DLPC_Check_ImageSignature((sbyte*)data));
            Assert.False(Module1.DLPSDK_API_Device_DLPC_Check_ImageSignature((sbyte*)data + 1));
            Assert.Equal(0, Module1.DLPSDK_API_Device_DLPC_Set_ImageSize(100));
            // Each write returns the number of bytes taken. Once the 100 declared bytes are
            // written, a further write returns -1.
            Assert.Equal(70, Module1.DLPSDK_API_Device_DLPC_Flash_WriteData((sbyte*)data, 70));
            Assert.Equal(30, Module1.DLPSDK_API_Device_DLPC_Flash_WriteData((sbyte*)data + 70, 30));
            Assert.Equal(-1, Module1.DLPSDK_API_Device_DLPC_Flash_WriteData((sbyte*)data, 1));
        }
    }
}
