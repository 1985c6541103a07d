/*
 * Turns each device command into a typed call over USB_Transfer. NNO_Write sends a payload and
 * accepts any non-negative result, and NNO_Read accepts only a reply of exactly the requested
 * size. The wrappers built on them mostly choose a command code and a payload size. Files move in
 * two steps: a read-size or write-size request selects the file, then data commands stream it in
 * chunks. Most calls return 0 or -1, while the value readers return the value itself or -1.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
    // A DLPC firmware image starts with the ASCII bytes "DLPC".
    private const uint DlpcImageSignature = 0x43504C44;

    /// <summary>
    /// Set by GetDeviceModelFromMFGSerialNumber, which frees the previous buffer before allocating
    /// a new one; it starts null.
    /// </summary>
    private static unsafe sbyte* deviceModelName;

    /// <summary>
    /// Sends a command with len bytes of data. Returns 0, or -1 on failure.
    /// </summary>
    internal static unsafe int NNO_Write(NNO_CMD cmd, void* data, int len)
    {
        // A write has no reply buffer, so any non-negative transfer result counts as success.
        return (USB_Transfer(cmd, false, data, len, null, 0) < 0) ? (-1) : 0;
    }

    /// <summary>
    /// Reads size bytes of a command's reply into outData. Returns 0, or -1 on failure.
    /// </summary>
    internal static unsafe int NNO_Read(NNO_CMD cmd, void* outData, int size)
    {
        // Success needs exactly size bytes; for example, asking for 4 and receiving 2 returns -1.
        return (USB_Transfer(cmd, true, null, 0, outData, size) == size) ? 0 : (-1);
    }

    /// <summary>
    /// Reads a value of size bytes (at most 4). Returns the value, or -1 on failure.
    /// </summary>
    internal static unsafe int NNO_ReadValue(NNO_CMD cmd, int size)
    {
        // Zeroed first so a 1- or 2-byte reply leaves the upper bytes 0; on a little-endian host
        // the 2-byte reply 34 12 becomes 0x1234.
        int value = 0;
        return (NNO_Read(cmd, &value, size) == 0) ? value : (-1);
    }

    internal static unsafe int NNO_WriteByte(NNO_CMD cmd, bool en)
    {
        // A boolean travels as one byte, 1 or 0.
        byte value = (byte)(en ? 1 : 0);
        return NNO_Write(cmd, &value, 1);
    }

    /// <summary>
    /// Reads a NUL-padded string of size bytes into pName and NUL-terminates it there.
    /// </summary>
    internal static unsafe int NNO_ReadString(NNO_CMD cmd, sbyte* pName, int size)
    {
        // pName must hold size + 1 bytes. The terminator is set before the read, so it stays in
        // place whatever the read writes into the first size bytes.
        pName[size] = 0;
        return NNO_Read(cmd, pName, size);
    }

    internal static unsafe int NNO_DLPCEnable([MarshalAs(UnmanagedType.U1)] bool en, byte mask)
    {
        // The payload is the enable byte followed by the mask.
        byte* data = stackalloc byte[2];
        data[0] = (byte)(en ? 1 : 0);
        data[1] = mask;
        return NNO_Write(NNO_CMD.NNO_CMD_DLPC_ENABLE, data, 2);
    }

    internal static int NNO_SetScanControlsDLPCOnOff([MarshalAs(UnmanagedType.U1)] bool en)
    {
        return NNO_WriteByte(NNO_CMD.NNO_CMD_SCAN_CONTROLS_DLPC_ONOFF, en);
    }

    internal static unsafe int NNO_SetScanNumRepeats(ushort num)
    {
        // The two bytes of num go out as they lie in memory.
        return NNO_Write(NNO_CMD.NNO_CMD_NUM_REPEATS, &num, 2);
    }

    internal static unsafe int NNO_SetFixedPGAGain([MarshalAs(UnmanagedType.U1)] bool isFixed, byte gainVal)
    {
        byte* data = stackalloc byte[2];
        data[0] = (byte)(isFixed ? 1 : 0);
        data[1] = gainVal;
        return NNO_Write(NNO_CMD.NNO_CMD_FIXED_PGA, data, 2);
    }

    internal static int NNO_GetPGAGain()
    {
        // One byte comes back, so the result is 0 to 255, or -1.
        return NNO_ReadValue(NNO_CMD.NNO_CMD_PGA, 1);
    }

    internal static unsafe int NNO_SetPGAGain(byte gainVal)
    {
        return NNO_Write(NNO_CMD.NNO_CMD_PGA, &gainVal, 1);
    }

    internal static int NNO_GetEstimatedScanTime()
    {
        return NNO_ReadValue(NNO_CMD.NNO_CMD_ESTIMATED_SCAN_TIME, 4);
    }

    internal static int NNO_GetNumScanCfg()
    {
        return NNO_ReadValue(NNO_CMD.NNO_CMD_NUM_SCAN_CFG, 2);
    }

    internal static unsafe int NNO_ReadDeviceStatus(uint* pVal)
    {
        return NNO_Read(NNO_CMD.NNO_CMD_DEVICE_STATUS, pVal, 4);
    }

    internal static unsafe int NNO_RESET_LAMP_AUTO_OFF_TIMING()
    {
        // No payload: null data with length 0, as in the other bare commands below.
        return NNO_Write(NNO_CMD.NNO_CMD_RESET_LAMP_AUTO_OFF_TIMING, null, 0);
    }

    internal static unsafe int NNO_ResetErrorStatus()
    {
        return NNO_Write(NNO_CMD.NNO_CMD_RESET_ERROR_STATUS, null, 0);
    }

    internal static unsafe int NNO_ClearSpecificError(uint field)
    {
        return NNO_Write(NNO_CMD.NNO_CMD_CLEAR_SPECIFIC_ERROR, &field, 4);
    }

    internal static unsafe int NNO_ResetTiva()
    {
        return NNO_Write(NNO_CMD.NNO_CMD_RESET_TIVA, null, 0);
    }

    internal static unsafe int NNO_GotoTivaBootLoader()
    {
        return NNO_Write(NNO_CMD.NNO_CMD_GOTO_TIVA_BOOTLOADER, null, 0);
    }

    internal static unsafe int NNO_SaveModelName(sbyte* pName)
    {
        // The name goes as 16 NUL-padded bytes; the device refuses one that leaves no NUL.
        sbyte* data = stackalloc sbyte[16];
        // Copying stops at a NUL or after 16 bytes; for a 3-character name the other 13 bytes stay
        // zero, because C# zero-fills stackalloc by default.
        for (int i = 0; i < 16 && pName[i] != 0; i++)
        {
            data[i] = pName[i];
        }

        return NNO_Write(NNO_CMD.NNO_CMD_MODEL_NAME, data, 16);
    }

    internal static unsafe int NNO_ReadModelName(sbyte* pName)
    {
        // 15 bytes plus the terminator need a 16-byte buffer, the size of _DeviceInfo.ModelName.
        return NNO_ReadString(NNO_CMD.NNO_CMD_MODEL_NAME, pName, 15);
    }

    internal static unsafe int NNO_ReadBleDispName(sbyte* pName)
    {
        // pName must hold 28 bytes.
        return NNO_ReadString(NNO_CMD.NNO_CMD_BLE_DISP_NAME, pName, 27);
    }

    internal static unsafe int NNO_GetSerialNumber(sbyte* pName)
    {
        // pName must hold 9 bytes, the size of _DeviceInfo.SerialNumber.
        return NNO_ReadString(NNO_CMD.NNO_CMD_SERIAL_NUMBER, pName, 8);
    }

    internal static int NNO_TestBT([MarshalAs(UnmanagedType.U1)] bool en)
    {
        return NNO_WriteByte(NNO_CMD.NNO_CMD_BLUETOOTH, en);
    }

    internal static int NNO_CheckBleExist()
    {
        return NNO_ReadValue(NNO_CMD.NNO_CMD_BLE_EXIST, 1);
    }

    internal static unsafe int NNO_SendEEPROMWipe(bool isFactorySettings, bool isCalib, bool isModelName, bool isSerialNum, bool isLampUsage, bool isLampHours, bool isBleDispName)
    {
        // Each flag is one bit, from factory settings in bit 0 up to the display name in bit 6;
        // for example, calibration plus serial number gives 2 | 8 = 0x0A.
        byte bits = (byte)((isFactorySettings ? 1 : 0) | (isCalib ? 2 : 0) | (isModelName ? 4 : 0) | (isSerialNum ? 8 : 0)
            | (isLampUsage ? 0x10 : 0) | (isLampHours ? 0x20 : 0) | (isBleDispName ? 0x40 : 0));
        return NNO_Write(NNO_CMD.NNO_CMD_EEPROM_WIPE, &bits, 1);
    }

    internal static unsafe int NNO_EEPROMMass_Erase()
    {
        return NNO_Write(NNO_CMD.NNO_CMD_EEPROM_MASS_ERASE, null, 0);
    }

    internal static unsafe int NNO_GetBackupFactoryEEPROMCheckSum(uint* value)
    {
        return NNO_Read(NNO_CMD.NNO_CMD_FACTORY_EEPROM_CHECKSUM, value, 4);
    }

    internal static unsafe int NNO_RestoreFactoryEEPROM()
    {
        return NNO_Write(NNO_CMD.NNO_CMD_RESTORE_FACTORY_EEPROM, null, 0);
    }

    internal static unsafe int NNO_WriteLampUsageTest(ulong usage)
    {
        return NNO_Write(NNO_CMD.NNO_CMD_LAMP_USAGE, &usage, 8);
    }

    internal static unsafe int NNO_ReadLampUsage(ulong* pUsage)
    {
        return NNO_Read(NNO_CMD.NNO_CMD_LAMP_USAGE, pUsage, 8);
    }

    internal static unsafe int NNO_ReadLampParam(uint* adc0, uint* adc1, uint* adc2, uint* adc3)
    {
        uint* param = stackalloc uint[4];
        // One 16-byte reply holds the four 32-bit values in order; they are copied out whatever
        // the read returns, and its status is passed back unchanged.
        int num = NNO_Read(NNO_CMD.NNO_CMD_LAMP_PARAM, param, 16);
        *adc0 = param[0];
        *adc1 = param[1];
        *adc2 = param[2];
        *adc3 = param[3];
        return num;
    }

    internal static unsafe int NNO_GetCalibStruct(calibCoeffs* pCalibResult)
    {
        // The size is that of the packed calibCoeffs, six doubles or 48 bytes.
        return NNO_Read(NNO_CMD.NNO_CMD_CALIB_STRUCT, pCalibResult, sizeof(calibCoeffs));
    }

    internal static unsafe int NNO_SendCalibStruct(calibCoeffs* pCalibResult)
    {
        return NNO_Write(NNO_CMD.NNO_CMD_CALIB_STRUCT, pCalibResult, sizeof(calibCoeffs));
    }

    internal static unsafe int NNO_EEPROM_CalTest()
    {
        return NNO_Write(NNO_CMD.NNO_CMD_CALIB_GENERIC, null, 0);
    }

    internal static unsafe int NNO_BackupCalibStruct()
    {
        return NNO_Write(NNO_CMD.NNO_CMD_CALIB_BACKUP, null, 0);
    }

    internal static unsafe int NNO_RestoreCalibStruct()
    {
        return NNO_Write(NNO_CMD.NNO_CMD_CALIB_RESTORE, null, 0);
    }

    internal static int NNO_SetButtonLock([MarshalAs(UnmanagedType.U1)] bool enable)
    {
        return NNO_WriteByte(NNO_CMD.NNO_CMD_BUTTON_LOCK, enable);
    }

    internal static int NNO_GetButtonLockStatus()
    {
        return NNO_ReadValue(NNO_CMD.NNO_CMD_BUTTON_LOCK, 1);
    }

    internal static unsafe int NNO_SetActivationKey(byte* key)
    {
        // Always sends 12 bytes, so key must point to at least 12.
        return NNO_Write(NNO_CMD.NNO_CMD_ACTIVATION_KEY, key, 12);
    }

    internal static int NNO_GetActivationResult()
    {
        return NNO_ReadValue(NNO_CMD.NNO_CMD_ACTIVATION_RESULT, 1);
    }

    internal static unsafe int FanDelayOff_GetTime(uint* dTime)
    {
        return NNO_Read(NNO_CMD.NNO_CMD_FAN_DELAY_OFF, dTime, 4);
    }

    internal static unsafe int FanDelayOff_SetTime(uint dTime)
    {
        return NNO_Write(NNO_CMD.NNO_CMD_FAN_DELAY_OFF, &dTime, 4);
    }

    internal static int NNO_SetBattChargerEnable([MarshalAs(UnmanagedType.U1)] bool enable)
    {
        return NNO_WriteByte(NNO_CMD.NNO_CMD_BATT_CHARGER, enable);
    }

    internal static unsafe int NNO_GetBattChargerControlStatus(byte* status)
    {
        return NNO_Read(NNO_CMD.NNO_CMD_BATT_CHARGER, status, 1);
    }

    internal static int NNO_LampOnWithBatteryPower([MarshalAs(UnmanagedType.U1)] bool enable)
    {
        return NNO_WriteByte(NNO_CMD.NNO_CMD_LAMP_ON_BATTERY, enable);
    }

    internal static unsafe int NNO_PerformScan()
    {
        return NNO_Write(NNO_CMD.NNO_CMD_PERFORM_SCAN, null, 0);
    }

    internal static int NNO_GetScanComplete()
    {
        return NNO_ReadValue(NNO_CMD.NNO_CMD_SCAN_COMPLETE, 1);
    }

    internal static unsafe int NNO_SaveRefCalPerformed()
    {
        int num = NNO_Write(NNO_CMD.NNO_CMD_SAVE_REFCAL_PERFORMED, null, 0);
        if (num == 0)
        {
            // Only after the device confirms the save does the last scan's auto-PGA flag become
            // the reference's flag, which SPEC_IsLocalRefScanAutoPGA reports.
            refScanAutoPga = scanAutoPga;
        }

        return num;
    }

    /// <summary>
    /// Selects a file of the device for reading. Returns its size in bytes, or -1.
    /// </summary>
    internal static unsafe int NNO_GetFileSizeToRead(NNO_FILE_TYPE fileType)
    {
        byte type = (byte)fileType;
        int size = 0;
        // The type byte goes out and the 4-byte size comes back in one transfer; a reply of any
        // other length gives -1.
        return (USB_Transfer(NNO_CMD.NNO_CMD_FILE_GET_READSIZE, true, &type, 1, &size, 4) == 4) ? size : (-1);
    }

    /// <summary>
    /// Reads the selected file until sizeInBytes bytes came. Returns the number of bytes read.
    /// </summary>
    internal static unsafe int NNO_GetFile(byte* pData, int sizeInBytes)
    {
        int num = 0;
        while (num < sizeInBytes)
        {
            // Each transfer asks for everything still missing and may return less; for example,
            // 600 bytes arriving as 256, 256 and 88 end with num at 600.
            int chunk = USB_Transfer(NNO_CMD.NNO_CMD_FILE_GET_DATA, true, null, 0, pData + num, sizeInBytes - num);
            if (chunk <= 0)
            {
                // A zero or negative result stops early and the short count is returned; a
                // negative sizeInBytes reads nothing and returns 0.
                break;
            }

            num += chunk;
        }

        return num;
    }

    internal static unsafe int NNO_ReadLampRampUp(ushort* adc, [MarshalAs(UnmanagedType.U1)] bool isByteSwap)
    {
        return NNO_ReadLampAdcFile(NNO_FILE_TYPE.NNO_FILE_TYPE_LAMP_RAMPUP_ADC, adc, isByteSwap);
    }

    internal static unsafe int NNO_ReadLampInAVG(ushort* adc, [MarshalAs(UnmanagedType.U1)] bool isByteSwap)
    {
        return NNO_ReadLampAdcFile(NNO_FILE_TYPE.NNO_FILE_TYPE_LAMP_AVG_ADC, adc, isByteSwap);
    }

    /// <summary>
    /// Reads a file of 16-bit lamp ADC values the way NNO_ReadLampAdcTimeStamp reads its file,
    /// swapping the bytes of each value when isByteSwap is set. Returns 0, or -1.
    /// </summary>
    internal static unsafe int NNO_ReadLampAdcFile(NNO_FILE_TYPE fileType, ushort* adc, bool isByteSwap)
    {
        int fileSizeToRead = NNO_GetFileSizeToRead(fileType);
        // A failed size query gives -1, which NNO_GetFile answers with 0, so this also returns -1.
        // adc must hold the whole file.
        if (NNO_GetFile((byte*)adc, fileSizeToRead) != fileSizeToRead)
        {
            return -1;
        }

        // The flag is part of the loop test, so nothing is swapped without it; a 200-byte file
        // holds 100 values.
        for (int i = 0; isByteSwap && i < fileSizeToRead / 2; i++)
        {
            // Swaps the two bytes; for example, 0x1234 becomes 0x3412.
            adc[i] = (ushort)((adc[i] << 8) | (adc[i] >> 8));
        }

        return 0;
    }

    internal static unsafe int NNO_SetFileSizeAndAction(uint size, NNO_FILE_ACTION action)
    {
        // Five bytes: the 32-bit size as it lies in memory, then the action byte.
        byte* data = stackalloc byte[5];
        *(uint*)data = size;
        data[4] = (byte)action;
        return NNO_Write(NNO_CMD.NNO_CMD_FILE_SET_WRITESIZE, data, 5);
    }

    /// <summary>
    /// Sends data in chunks of at most 58 bytes. Returns the number of bytes sent, or -1.
    /// </summary>
    internal static unsafe int NNO_WriteFileData(byte* data, uint len)
    {
        int num = 0;
        while (num < len)
        {
            // For example, 130 bytes go out as 58, 58 and 14.
            int chunk = (int)System.Math.Min(58u, len - (uint)num);
            if (NNO_Write(NNO_CMD.NNO_CMD_FILE_WRITE_DATA, data + num, chunk) != 0)
            {
                // Any failed chunk aborts at once, dropping the count already sent.
                return -1;
            }

            num += chunk;
        }

        return num;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool FW_IsFirmwareSignatureMatch(byte* img)
    {
        // Compares the first four bytes as a uint in host order, so img must hold at least 4
        // bytes.
        return *(uint*)img == DlpcImageSignature;
    }

    /// <summary>
    /// Returns the part of a manufacturing serial number before its first '-', in a buffer that
    /// the library keeps until the next call.
    /// </summary>
    internal static unsafe sbyte* GetDeviceModelFromMFGSerialNumber(sbyte* mfgSN)
    {
        uint len = 0;
        // For example, "ABC-123" gives len 3; a string without '-' is taken whole.
        while (mfgSN[len] != 0 && mfgSN[len] != '-')
        {
            len++;
        }

        // Releases the last result, then allocates len + 1 bytes for the copy and its NUL.
        free(deviceModelName);
        deviceModelName = (sbyte*)malloc(len + 1);
        memmove(deviceModelName, mfgSN, len);
        deviceModelName[len] = 0;
        return deviceModelName;
    }
}
