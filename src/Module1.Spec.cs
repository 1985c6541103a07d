/*
 * Runs a scan and keeps its decoded results in zeroed native buffers that the getters read.
 * SPEC_PerformScan starts the scan, polls until the device reports completion, downloads the scan
 * and reference files, and has the dlpspec functions decode them into sampleResults and
 * refResults. The getters then copy fields out or derive reflectance and absorbance from both. The
 * remaining methods save results to a binary file and back up, restore or build the device's
 * reference through the file-write commands.
 */
using System;
using System.IO;

internal partial class Module1
{
    internal static ushort scanNumRepeats;
    // Nominal width of one DMD pixel column in nm.
    internal static double pixelWidthNm = 1.17;
    /// <summary>
    /// Copied into scanAutoPga by each successful scan.
    /// </summary>
    internal static bool b_ScanAutoPgaFlag = true;
    // Whether the last scan, and the scan saved as reference, used auto PGA.
    internal static bool scanAutoPga;
    internal static bool refScanAutoPga;
    // Results of the last scan: the sample, the reference on its wavelengths, and the raw scan.
    internal static unsafe scanResults* sampleResults = (scanResults*)SPEC_Alloc(sizeof(scanResults));
    internal static unsafe scanResults* refResults = (scanResults*)SPEC_Alloc(sizeof(scanResults));
    internal static unsafe uScanData* rawScanData = (uScanData*)SPEC_Alloc(sizeof(uScanData));
    internal static _DeviceInfo scanDeviceInfo;

    private static unsafe void* SPEC_Alloc(int size)
    {
        byte* ptr = (byte*)malloc((uint)size);
        // malloc leaves memory uninitialized, so each byte is cleared here.
        for (int i = 0; i < size; i++)
        {
            ptr[i] = 0;
        }

        return ptr;
    }

    internal static int DLPSDK_API_Scan_PerformScan()
    {
        return SPEC_PerformScan();
    }

    /// <summary>
    /// Takes a scan, waits for it, reads it and the device's reference, and keeps their results.
    /// Returns 0, or -1 on any failure.
    /// </summary>
    internal static unsafe int SPEC_PerformScan()
    {
        int scanTime = NNO_GetEstimatedScanTime();
        if (scanTime < 0 || NNO_PerformScan() != 0)
        {
            return -1;
        }

        uint startTime = GetTickCount();
        int complete;
        // Polls every 10 ms until the device reports 1; a read error aborts.
        while ((complete = NNO_GetScanComplete()) != 1)
        {
            // GetTickCount counts milliseconds, so with an estimate of 3000 the wait gives up once
            // more than 5000 ms have passed.
            if (complete < 0 || GetTickCount() - startTime > scanTime + 2000)
            {
                return -1;
            }

            Sleep(10u);
        }

        int scanSize;
        int refSize;
        byte* scan = SPEC_ReadFile(NNO_FILE_TYPE.NNO_FILE_TYPE_SCAN_DATA, &scanSize);
        byte* reference = SPEC_ReadFile(NNO_FILE_TYPE.NNO_FILE_TYPE_REFCAL_DATA, &refSize);
        _DeviceInfo info;
        int result = -1;
        // The checks run in order and stop at the first failure. They parse the scan, interpret it
        // into sampleResults, interpret the reference into refResults using it, then read the
        // model name and serial number into info.
        if (scan != null && reference != null && dlpspec_scan_read_data(scan, (uint)scanSize) == DLPSPEC_ERR_CODE.PASS
            && dlpspec_scan_interpret(scan, (uint)scanSize, sampleResults, default(patScrambleType)) == DLPSPEC_ERR_CODE.PASS
            && dlpspec_scan_interpReference(reference, (uint)refSize, null, 0, sampleResults, refResults, default(patScrambleType)) == DLPSPEC_ERR_CODE.PASS
            && NNO_ReadModelName(info.ModelName) == 0 && NNO_GetSerialNumber(info.SerialNumber) == 0)
        {
            *rawScanData = *(uScanData*)scan;
            // Only a fully successful scan updates the raw data, device info and auto-PGA flag; on
            // failure they keep the previous scan's values.
            info.TivaVersion = TivaVer;
            scanDeviceInfo = info;
            scanAutoPga = b_ScanAutoPgaFlag;
            result = 0;
        }

        // Both buffers are freed on every path, including when either is null.
        free(scan);
        free(reference);
        return result;
    }

    /// <summary>
    /// Reads a whole file of the device into a malloc'ed buffer. Returns it, or null.
    /// </summary>
    private static unsafe byte* SPEC_ReadFile(NNO_FILE_TYPE fileType, int* size)
    {
        *size = NNO_GetFileSizeToRead(fileType);
        if (*size < 0)
        {
            return null;
        }

        byte* data = (byte*)malloc((uint)*size);
        // A short read frees the buffer before returning null.
        if (NNO_GetFile(data, *size) != *size)
        {
            free(data);
            return null;
        }

        // The caller owns the buffer and frees it, as SPEC_PerformScan and
        // SPEC_BackupFactoryReferenceToFile do.
        return data;
    }

    private static unsafe void SPEC_CopySerialNumber(scanResults* results, sbyte* pNum)
    {
        // The header's serial has no terminator, so pNum needs 9 bytes: 8 copied plus the NUL.
        memmove(pNum, results->head.serial_number, 8u);
        pNum[8] = 0;
    }

    private static unsafe void SPEC_CopySensorData(scanResults* results, double* pData)
    {
        // Values are stored in hundredths; for example, 2534 becomes 25.34. pData needs four
        // doubles.
        pData[0] = results->head.system_temp_hundredths / 100.0;
        pData[1] = results->head.detector_temp_hundredths / 100.0;
        pData[2] = results->head.humidity_hundredths / 100.0;
        pData[3] = results->head.lamp_pd;
    }

    internal static unsafe void SPEC_GetScanSerialNumber(sbyte* pNum)
    {
        SPEC_CopySerialNumber(sampleResults, pNum);
    }

    internal static unsafe int SPEC_GetScanDataLength()
    {
        return sampleResults->length;
    }

    internal static unsafe int SPEC_GetScanPGAGain()
    {
        return sampleResults->head.pga;
    }

    internal static int SPEC_IsLocalRefScanAutoPGA()
    {
        return refScanAutoPga ? 1 : 0;
    }

    internal static unsafe void SPEC_GetScanConfig(slewScanConfig* pCfg)
    {
        *pCfg = sampleResults->cfg;
    }

    internal static unsafe void SPEC_GetScanDateTime(byte* pDateTime)
    {
        *(_DeviceDateTime*)pDateTime = sampleResults->head.date_time;
    }

    internal static unsafe void SPEC_GetScanSensorData(double* pData)
    {
        SPEC_CopySensorData(sampleResults, pData);
    }

    internal static unsafe void SPEC_GetScanCalibStruct(calibCoeffs* pCalibResult)
    {
        *pCalibResult = sampleResults->head.calibration_coeffs;
    }

    internal static unsafe void SPEC_GetScanDeviceInfo(_DeviceInfo* pDevInfo)
    {
        *pDevInfo = scanDeviceInfo;
    }

    internal static unsafe void SPEC_GetWavelengths(double* pData)
    {
        // Each double takes 8 bytes, so pData needs room for length doubles.
        memmove(pData, sampleResults->wavelength, (uint)(sampleResults->length * 8));
    }

    internal static unsafe void SPEC_GetIntensities(int* pData)
    {
        memmove(pData, sampleResults->intensity, (uint)(sampleResults->length * 4));
    }

    internal static unsafe void SPEC_GetReflectance(double* pData)
    {
        for (int i = 0; i < sampleResults->length; i++)
        {
            // Divides the sample count by the reference count and scales by the reference gain
            // over the sample gain, so scans at different gains compare. For example, 4000 at PGA
            // 32 against 10000 at PGA 16 gives 4000 * 16 / (10000 * 32) = 0.2.
            pData[i] = (double)sampleResults->intensity[i] * refResults->head.pga / ((double)refResults->intensity[i] * sampleResults->head.pga);
        }
    }

    internal static unsafe void SPEC_GetAbsorbance(double* pData)
    {
        SPEC_GetReflectance(pData);
        for (int i = 0; i < sampleResults->length; i++)
        {
            // Takes -log10 of the reflectance, so 0.2 becomes about 0.699 and 1 becomes 0.
            pData[i] = -Math.Log10(pData[i]);
        }
    }

    internal static unsafe int SPEC_GetRawAdcLength()
    {
        return rawScanData->head.adc_data_length;
    }

    internal static unsafe void SPEC_GetRawAdcData(double* adcData)
    {
        // adcData needs adc_data_length doubles; each int sample is widened.
        for (int i = 0; i < rawScanData->head.adc_data_length; i++)
        {
            adcData[i] = rawScanData->adc_data[i];
        }
    }

    internal static unsafe void SPEC_GetRefScanSerialNumber(sbyte* pNum)
    {
        SPEC_CopySerialNumber(refResults, pNum);
    }

    internal static unsafe int SPEC_GetRefScanPGAGain()
    {
        return refResults->head.pga;
    }

    internal static unsafe void SPEC_GetRefScanDateTime(byte* pDateTime)
    {
        *(_DeviceDateTime*)pDateTime = refResults->head.date_time;
    }

    internal static unsafe void SPEC_GetRefScanSensorData(double* pData)
    {
        SPEC_CopySensorData(refResults, pData);
    }

    internal static unsafe void SPEC_GetRefIntensities(int* pData)
    {
        memmove(pData, refResults->intensity, (uint)(refResults->length * 4));
    }

    /// <summary>
    /// Writes the two flags (a byte each), then the sample and the reference results of the last
    /// scan. Returns 0, or -1 before any scan or on an I/O error.
    /// </summary>
    internal static unsafe int SPEC_SaveScanResultToBinFile(char* FileName, sbyte RefAutoPGAFlag, sbyte SampleAutoPGAFlag)
    {
        // A zero length means no scan has succeeded yet.
        if (sampleResults->length == 0)
        {
            return -1;
        }

        try
        {
            // FileMode.Create replaces any existing file.
            using (FileStream file = new FileStream(new string(FileName), FileMode.Create))
            {
                file.WriteByte((byte)RefAutoPGAFlag);
                file.WriteByte((byte)SampleAutoPGAFlag);
                // The structs go out as their raw packed bytes, so a reader needs the same layout.
                new UnmanagedMemoryStream((byte*)sampleResults, sizeof(scanResults)).CopyTo(file);
                new UnmanagedMemoryStream((byte*)refResults, sizeof(scanResults)).CopyTo(file);
            }
        }
        catch (IOException)
        {
            // Only I/O errors become -1; others, such as an invalid path or denied access,
            // propagate.
            return -1;
        }

        return 0;
    }

    private static unsafe string SPEC_FactoryReferencePath(sbyte* serNum)
    {
        // For example, a serial "X1" maps to DLPSDK\X1.ref under the user's application data
        // folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DLPSDK", new string(serNum) + ".ref");
    }

    internal static unsafe int SPEC_BackupFactoryReferenceToFile(sbyte* serNum)
    {
        int size;
        byte* reference = SPEC_ReadFile(NNO_FILE_TYPE.NNO_FILE_TYPE_REFCAL_DATA, &size);
        if (reference == null)
        {
            return -1;
        }

        try
        {
            string path = SPEC_FactoryReferencePath(serNum);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = new FileStream(path, FileMode.Create))
            {
                new UnmanagedMemoryStream(reference, size).CopyTo(file);
            }
        }
        catch (IOException)
        {
            return -1;
        }
        finally
        {
            // Frees the reference on success and on I/O failure alike.
            free(reference);
        }

        return 0;
    }

    internal static unsafe int SPEC_RestoreFactoryReferenceFromFile(sbyte* serNum)
    {
        string path = SPEC_FactoryReferencePath(serNum);
        if (!File.Exists(path))
        {
            return -1;
        }

        // The file's bytes are sent unchanged; fixed pins them for the transfer.
        byte[] reference = File.ReadAllBytes(path);
        fixed (byte* data = reference)
        {
            return SPEC_SendReference(data, reference.Length);
        }
    }

    internal static unsafe int SPEC_SetFactoryReferenceFromData(slewScanConfig* scanCfg, byte pga, double sysTemp, double humidity, int lampPD, _DeviceDateTime DevDateTime, calibCoeffs* pCalibResult, int* adc, int adcSize)
    {
        sbyte* serial = stackalloc sbyte[9];
        // 864 is the capacity of uScanData.adc_data, so a larger count is refused before it can
        // overflow it.
        if (adcSize > 864 || NNO_GetSerialNumber(serial) != 0)
        {
            return -1;
        }

        uScanData data = default(uScanData);
        data.head.date_time = DevDateTime;
        // Rounded to hundredths; for example, 25.34 becomes 2534. The detector temperature reuses
        // this value.
        data.head.system_temp_hundredths = (short)Math.Round(sysTemp * 100.0);
        data.head.detector_temp_hundredths = data.head.system_temp_hundredths;
        data.head.humidity_hundredths = (ushort)Math.Round(humidity * 100.0);
        data.head.lamp_pd = (ushort)lampPD;
        data.head.calibration_coeffs = *pCalibResult;
        memmove(data.head.serial_number, serial, 8u);
        data.head.adc_data_length = (ushort)adcSize;
        data.head.pga = pga;
        data.slewCfg = *scanCfg;
        // Copies adcSize ints of 4 bytes each.
        memmove(data.adc_data, adc, (uint)(adcSize * 4));
        byte* blob = stackalloc byte[sizeof(uScanData)];
        // Serializes data into blob, allowing up to the full struct size.
        if (dlpspec_scan_write_data(&data, blob, (uint)sizeof(uScanData)) != DLPSPEC_ERR_CODE.PASS)
        {
            return -1;
        }

        return SPEC_SendReference(blob, sizeof(uScanData));
    }

    /// <summary>
    /// Sends a serialized scan to the device as its reference. Returns 0, or -1.
    /// </summary>
    private static unsafe int SPEC_SendReference(byte* data, int size)
    {
        // Announces the size with the reference action, then streams the bytes; both steps must
        // succeed.
        if (NNO_SetFileSizeAndAction((uint)size, NNO_FILE_ACTION.NNO_FILE_ACTION_REFCAL_DATA) != 0 || NNO_WriteFileData(data, (uint)size) != size)
        {
            return -1;
        }

        return 0;
    }
}
