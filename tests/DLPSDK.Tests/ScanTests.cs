/*
 * Runs scans on the open device and reads back the results: wavelengths, intensities, raw ADC
 * data, metadata, absorbance against the stored reference, saved result files and lamp ADC logs.
 * The SDK getters fill caller memory, so the Doubles and Ints helpers pin a managed array of the
 * given length and pass its address. The expected numbers follow the spectrum the device returns:
 * 228 points from 900 to 1700 nm at an auto gain of 32.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ScanTests : DeviceFixture
{
    /// <summary>
    /// Getters write through the pointer with no length, so the array must be at least as long as
    /// the getter fills.
    /// </summary>
    private unsafe delegate void DoubleGetter(double* data);

    private unsafe delegate void IntGetter(int* data);

    private static unsafe double[] Doubles(int length, DoubleGetter getter)
    {
        double[] data = new double[length];
        fixed (double* ptr = data)
        {
            // The pointer is valid only while the array is pinned inside this block.
            getter(ptr);
        }

        return data;
    }

    private static unsafe int[] Ints(int length, IntGetter getter)
    {
        int[] data = new int[length];
        fixed (int* ptr = data)
        {
            getter(ptr);
        }

        return data;
    }

    private static unsafe double[] Absorbance()
    {
        // The array is sized from the current scan's data length.
        return Doubles(Module1.DLPSDK_API_Scan_GetScanDataLength(), Module1.DLPSDK_API_Scan_GetAbsorbance);
    }

    [Fact]
    public unsafe void ScanIsTakenAndRead()
    {
        Assert.Equal(0, Module1.DLPSDK_API_Scan_PerformScan());
        Assert.Equal(228, Module1.DLPSDK_API_Scan_GetScanDataLength());
        double[] nm = Doubles(228, Module1.DLPSDK_API_Scan_GetWavelengths);
        int[] intensities = Ints(228, Module1.DLPSDK_API_Scan_GetIntensities);
        Assert.Equal(900, nm[0]);
        Assert.Equal(1700, nm[227], 6);
        // Intensity is gain 32 × 30000 × a Gaussian centred at 1300 nm with width 450, × a 50% dip
        // at 1450 nm with width 30. The device value lies up to 1 below this, as truncation to int
        // would give.
        double expected = 32 * 30000 * Math.Exp(-Math.Pow((nm[100] - 1300) / 450, 2)) * (1 - 0.5 * Math.Exp(-Math.Pow((nm[100] - 1450) / 30, 2)));
        Assert.InRange(intensities[100], expected - 1, expected);
        Assert.Equal(32, Module1.DLPSDK_API_Scan_GetScanPGAGain());
        // Raw data has 10 more entries than the 228 intensities: raw[0] is 2000, and raw[1] equals
        // intensities[0] plus that 2000.
        Assert.Equal(238, Module1.DLPSDK_API_Scan_GetRawAdcLength());
        double[] raw = Doubles(238, Module1.DLPSDK_API_Scan_GetRawData);
        Assert.Equal(2000, raw[0]);
        Assert.Equal(intensities[0] + 2000, raw[1]);
        sbyte* serial = stackalloc sbyte[9];
        Module1.DLPSDK_API_Scan_GetScanSerialNumber(serial);
        Assert.Equal("10000001", new string(serial));
        _DeviceDateTime date;
        Module1.DLPSDK_API_Scan_GetScanDateTime((byte*)&date);
        // The scan date matches local time, with the year counted from 2000.
        Assert.Equal(DateTime.Now.Year - 2000, date.year);
        Assert.Equal(DateTime.Now.Day, date.day);
        Assert.Equal(new[] { 25.0, 24.5, 40.0, 1000 }, Doubles(4, Module1.DLPSDK_API_Scan_GetScanSensorData));
        slewScanConfig config;
        Module1.DLPSDK_API_Scan_GetScanConfig(&config);
        Assert.Equal("Column 1", new string(config.config_name));
        calibCoeffs calib;
        Module1.DLPSDK_API_Scan_GetCalibStruct(&calib);
        Assert.Equal(-1.17, calib.PixelToWavelengthCoeffs[1]);
        _DeviceInfo info;
        Module1.DLPSDK_API_Scan_GetDeviceInfo(&info);
        Assert.Equal("Stand-in S1", new string(info.ModelName));
        Assert.Equal(0x030500u, info.TivaVersion);

        Module1.DLPSDK_API_Scan_SetFixedPGAGain(true, 4);
        Assert.Equal(0, Module1.DLPSDK_API_Scan_PerformScan());
        Assert.Equal(4, Module1.DLPSDK_API_Scan_GetScanPGAGain());
    }

    [Fact]
    public unsafe void AbsorbanceIsTakenAgainstTheReference()
    {
        Assert.Equal(0, Module1.DLPSDK_API_Scan_PerformScan());
        double[] absorbance = Absorbance();
        // The peak is the 1450 nm dip. Its value of 0.30 is about log10(2), which is what halving
        // the intensity against the reference gives, while at 900 nm the absorbance is 0.
        int peak = Array.IndexOf(absorbance, absorbance.Max());
        Assert.InRange(Doubles(228, Module1.DLPSDK_API_Scan_GetWavelengths)[peak], 1445, 1455);
        Assert.Equal(0.30, absorbance[peak], 2);
        Assert.Equal(0, absorbance[0], 3);
        Assert.Equal(1, Module1.DLPSDK_API_Scan_GetRefScanPGAGain());
        sbyte* serial = stackalloc sbyte[9];
        Module1.DLPSDK_API_Scan_GetRefScanSerialNumber(serial);
        Assert.Equal("10000001", new string(serial));
        Assert.Equal(40.0, Doubles(4, Module1.DLPSDK_API_Scan_GetRefScanSensorData)[2]);
        _DeviceDateTime date;
        Module1.DLPSDK_API_Scan_GetRefScanDateTime((byte*)&date);
        Assert.Equal(DateTime.Now.Day, date.day);
        int[] sample = Ints(228, Module1.DLPSDK_API_Scan_GetIntensities);
        int[] reference = Ints(228, Module1.DLPSDK_API_Scan_GetRefIntensities);
        // The reference was taken at gain 1 and the sample at gain 32, so reference[0] × 32
        // matches sample[0] within 32.
        Assert.InRange(reference[0] * 32, sample[0] - 32, sample[0] + 32);

        // A reference taken at another gain: the gain ratio cancels.
        Module1.DLPSDK_API_Scan_SetFixedPGAGain(true, 4);
        Module1.DLPSDK_API_Scan_PerformScan();
        // A reference saved from a fixed gain-4 scan is marked not auto-gain (0). An auto-gain
        // scan at 32 then gives absorbance 0 everywhere, because the gain ratio is divided out.
        Assert.Equal(0, Module1.DLPSDK_API_Scan_SaveReferenceScan());
        Assert.Equal(0, Module1.DLPSDK_API_Scan_IsLocalRefScanAutoPGA());
        Module1.DLPSDK_API_Scan_SetFixedPGAGain(false, 0);
        Module1.DLPSDK_API_Scan_PerformScan();
        Assert.Equal(32, Module1.DLPSDK_API_Scan_GetScanPGAGain());
        Assert.All(Absorbance(), a => Assert.Equal(0, a, 2));
        Module1.DLPSDK_API_Scan_SaveReferenceScan();
        Assert.Equal(1, Module1.DLPSDK_API_Scan_IsLocalRefScanAutoPGA());
    }

    [Fact]
    public unsafe void ScanResultsAreSavedToAFile()
    {
        string path = Path.GetTempFileName();
        // Clearing the stored result length makes the first save fail with -1 until a scan fills
        // the result.
        Module1.sampleResults->length = 0;
        fixed (char* name = path)
        {
            Assert.Equal(-1, Module1.DLPSDK_API_Scan_SaveScanResultToBinFile(name, 1, 0));
            Module1.DLPSDK_API_Scan_PerformScan();
            Assert.Equal(0, Module1.DLPSDK_API_Scan_SaveScanResultToBinFile(name, 1, 0));
        }

        byte[] file = File.ReadAllBytes(path);
        File.Delete(path);
        // The file holds 2 leading bytes plus two scanResults records; here the leading bytes are
        // 1 and 0, the values passed as the last two arguments.
        Assert.Equal(2 + 2 * sizeof(scanResults), file.Length);
        Assert.Equal(new byte[] { 1, 0 }, file.Take(2));
    }

    [Fact]
    public unsafe void LampAdcIsReadAfterAScan()
    {
        ushort* ramp = stackalloc ushort[32];
        ushort* average = stackalloc ushort[6];
        uint* stamps = stackalloc uint[6];
        // Lamp ADC logs exist only after a scan; before one, both getters return -1.
        Assert.Equal(-1, Module1.DLPSDK_API_Device_GetLampRampUpADC(ramp));
        Assert.Equal(-1, Module1.DLPSDK_API_Device_GetLampAdcTimeStamp(stamps));
        Module1.DLPSDK_API_Scan_PerformScan();
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetLampRampUpADC(ramp));
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetLampRepeatedScanADC(average));
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetLampAdcTimeStamp(stamps));
        Assert.Equal(117, ramp[0]);
        Assert.Equal(1000, average[5]);
        Assert.Equal(868u, stamps[5]);

        // Firmware before 132352 sends the ADC words byte-swapped.
        Module1.TivaVer = 131072;
        Assert.Equal(0, Module1.DLPSDK_API_Device_GetLampRampUpADC(ramp));
        // 117 is 0x0075; byte-swapped, it reads 0x7500 = 29952, which is 117 << 8.
        Assert.Equal(117 << 8, ramp[0]);
    }

    [Fact]
    public unsafe void DarkScanReadsNoSignal()
    {
        Module1.DLPSDK_API_Scan_SetLamp(2);
        Assert.Equal(0, Module1.DLPSDK_API_Scan_PerformScan());
        Assert.All(Ints(228, Module1.DLPSDK_API_Scan_GetIntensities), i => Assert.Equal(0, i));
        // Lamp mode 2 gives all-zero intensities and sets error bit 0x00020000.
        Assert.Equal(0x00020000u, Status() & 0x00020000);
    }

    [Fact]
    public void ExposureAndWidthHelpersUseTheDeviceUnits()
    {
        // Exposure index 0 maps to 0.635 and index 6 to 60.96. Width index 0 maps to 2.34 nm,
        // among 51 width items.
        Assert.Equal(0.635, Module1.DLPSDK_API_ScanConfig_ExposureIndexToTime(0));
        Assert.Equal(60.96, Module1.DLPSDK_API_ScanConfig_ExposureIndexToTime(6));
        Assert.Equal(51, Module1.DLPSDK_API_ScanConfig_WidthItemsCount());
        Assert.Equal(2.34, Module1.DLPSDK_API_ScanConfig_WidthIndexToNM(0), 6);
    }
}
