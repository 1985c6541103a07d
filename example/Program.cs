/*
 * Initializes log4net console logging and the SDK, lists each enumerated device, then opens one
 * and runs a single scan through Module1. After a successful scan the wavelengths and absorbance
 * are copied out and five points are printed. Close and Exit run whether or not the scan
 * succeeded, but a failed open returns 1 before reaching them.
 */
using System;
using log4net.Config;

// Connects to the first spectrometer, takes one scan and prints it.
internal static class Program
{
    private static unsafe int Main()
    {
        BasicConfigurator.Configure();
        Module1.DLPSDK_API_Device_Init();
        _UsbDevice* devices;
        // devices receives an array of count entries whose UTF-16 strings new string reads up to
        // their NUL.
        int count = Module1.DLPSDK_API_Device_Enumerate(&devices);
        for (int i = 0; i < count; i++)
        {
            Console.WriteLine("Found {0}, serial {1}", new string(devices[i].ProductString), new string(devices[i].SerialNumber));
        }

        if (Module1.DLPSDK_API_Device_Open(null) != 0)
        {
            Console.WriteLine("No spectrometer could be opened.");
            return 1;
        }

        Console.WriteLine("Connected: {0}, firmware version {1}", Module1.DLPSDK_API_Device_IsConnected(), Module1.TivaVer);
        Module1.DLPSDK_API_Scan_SetLamp(0);
        Module1.DLPSDK_API_Scan_SetScanNumRepeats(6);
        Module1.DLPSDK_API_Scan_SetFixedPGAGain(false, 0);
        if (Module1.DLPSDK_API_Scan_PerformScan() == 0)
        {
            int length = Module1.DLPSDK_API_Scan_GetScanDataLength();
            double[] wavelengths = new double[length];
            double[] absorbance = new double[length];
            // The arrays are pinned so the library can write length doubles into each one through
            // raw pointers.
            fixed (double* w = wavelengths, a = absorbance)
            {
                Module1.DLPSDK_API_Scan_GetWavelengths(w);
                Module1.DLPSDK_API_Scan_GetAbsorbance(a);
            }

            Console.WriteLine("Scan: {0} points, PGA {1}", length, Module1.DLPSDK_API_Scan_GetScanPGAGain());
            int nearest = 0;
            for (int i = 0; i < length; i++)
            {
                // The strict less-than keeps the earlier index on a tie.
                if (Math.Abs(wavelengths[i] - 1450) < Math.Abs(wavelengths[nearest] - 1450))
                {
                    nearest = i;
                }
            }

            // With length 228 the indices are 0, 57, nearest, 171 and 227.
            foreach (int i in new[] { 0, length / 4, nearest, length * 3 / 4, length - 1 })
            {
                Console.WriteLine("{0,8:F1} nm  absorbance {1:F4}", wavelengths[i], absorbance[i]);
            }
        }
        else
        {
            Console.WriteLine("The scan failed.");
        }

        Module1.DLPSDK_API_Device_Close();
        Module1.DLPSDK_API_Device_Exit();
        return 0;
    }
}
