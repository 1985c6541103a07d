/*
 * Defines the byte layouts the library shares with the native spectral functions and the device.
 * Packed structs make headers, scan configurations and results byte-exact, so they can be copied
 * with memmove, written to files and passed by pointer. The enums hold exposure-time indexes, file
 * types and actions, and the ushort command codes.
 */
using System.Runtime.InteropServices;

// Opaque types: the library only passes pointers to them along.
internal struct _iobuf { }
internal struct HWND__ { }
internal struct _SECURITY_ATTRIBUTES { }
internal struct _stat64i32 { }
internal struct hid_device_ { }
internal struct tLMDFUParams { }
internal struct tLMDFUDeviceInfo { }
internal struct patDefCol { }
internal struct patDefHad { }
internal struct scanConfig { }
internal struct uScanConfig { }
internal enum tLMDFUErr { }
internal enum patScrambleType { }

internal enum DLPSPEC_ERR_CODE
{
    /// <summary>
    /// Only PASS is named; callers treat any other value as failure.
    /// </summary>
    PASS = 0
}

/// <summary>
/// Pack = 1 removes padding, giving 48 bytes, the size the calibration commands send.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct calibCoeffs
{
    internal fixed double ShiftVectorCoeffs[3];
    internal fixed double PixelToWavelengthCoeffs[3];
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct _DeviceDateTime
{
    internal byte year; // since 2000
    internal byte month;
    internal byte day;
    internal byte day_of_week;
    internal byte hour;
    internal byte minute;
    internal byte second;
}

/// <summary>
/// Packed to 10 bytes: two bytes, then four ushorts.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct slewScanSection
{
    internal byte section_scan_type;
    internal byte width_px;
    internal ushort wavelength_start_nm;
    internal ushort wavelength_end_nm;
    internal ushort num_patterns;
    internal ushort exposure_time; // EXP_TIME index
}

/// <summary>
/// The packed size is 1 + 2 + 8 + 40 + 2 + 1 + 5 × 10 = 104 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct slewScanConfig
{
    internal byte scan_type;
    internal ushort scanConfigIndex;
    internal fixed sbyte ScanConfig_serial_number[8];
    internal fixed sbyte config_name[40];
    internal ushort num_repeats;
    internal byte num_sections;
    /// <summary>
    /// Fixed buffers take only primitive types, so the sections are five separate fields.
    /// </summary>
    internal slewScanSection section0;
    internal slewScanSection section1;
    internal slewScanSection section2;
    internal slewScanSection section3;
    internal slewScanSection section4;
}

/// <summary>
/// The packed size is 76 bytes: 7 for the date, 8 in four 16-bit fields, 48 for calibration, 8 for
/// the serial, 2 for the length and three single bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct scanDataHead
{
    internal _DeviceDateTime date_time;
    internal short system_temp_hundredths;
    internal short detector_temp_hundredths;
    internal ushort humidity_hundredths;
    internal ushort lamp_pd;
    internal calibCoeffs calibration_coeffs;
    internal fixed sbyte serial_number[8];
    internal ushort adc_data_length;
    internal byte black_pattern_first;
    internal byte black_pattern_period;
    internal byte pga;
}

// One scan as the device sends it.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct uScanData
{
    internal scanDataHead head;
    internal slewScanConfig slewCfg;
    /// <summary>
    /// Holds up to 864 samples; head.adc_data_length gives how many are valid.
    /// </summary>
    internal fixed int adc_data[864];
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct scanResults
{
    internal scanDataHead head;
    internal slewScanConfig cfg;
    internal fixed double wavelength[864];
    internal fixed int intensity[864];
    /// <summary>
    /// The number of valid entries in wavelength and intensity.
    /// </summary>
    internal int length;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct _DeviceInfo
{
    /// <summary>
    /// Sized for the 15- and 8-byte reads plus their terminators.
    /// </summary>
    internal fixed sbyte ModelName[16];
    internal fixed sbyte SerialNumber[9];
    internal uint TivaVersion;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct _UsbDevice
{
    /// <summary>
    /// UTF-16 strings that new string reads up to their NUL.
    /// </summary>
    internal char* ProductString;
    internal char* SerialNumber;
}

// hidapi's own layout (natural alignment, as the library declares it).
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct hid_device_info
{
    internal sbyte* path;
    internal ushort vendor_id;
    internal ushort product_id;
    internal char* serial_number;
    internal ushort release_number;
    internal char* manufacturer_string;
    internal char* product_string;
    internal ushort usage_page;
    internal ushort usage;
    internal int interface_number;
    internal hid_device_info* next;
}

internal enum EXP_TIME
{
    /// <summary>
    /// Values count from 0, so index 0 is T_635_US and index 6 is T_60960_US.
    /// </summary>
    T_635_US,
    T_1270_US,
    T_2540_US,
    T_5080_US,
    T_15240_US,
    T_30480_US,
    T_60960_US
}

internal enum NNO_FILE_TYPE
{
    /// <summary>
    /// Sent to the device as one byte by NNO_GetFileSizeToRead.
    /// </summary>
    NNO_FILE_TYPE_SCAN_DATA,
    NNO_FILE_TYPE_REFCAL_DATA,
    NNO_FILE_TYPE_LAMP_RAMPUP_ADC,
    NNO_FILE_TYPE_LAMP_AVG_ADC,
    NNO_FILE_TYPE_LAMP_ADC_TIMESTAMP
}

/// <summary>
/// Sent as the fifth byte of the write-size command.
/// </summary>
internal enum NNO_FILE_ACTION
{
    NNO_FILE_ACTION_NONE, // the data is a DLPC firmware image
    NNO_FILE_ACTION_REFCAL_DATA
}

// USB commands; stubs/hidapi.c answers the same codes.
internal enum NNO_CMD : ushort
{
    /// <summary>
    /// Codes that share a high byte are listed together; for example, 0x0401 to 0x0404 are the file
    /// commands.
    /// </summary>
    NNO_CMD_VERSION = 0x0101,
    NNO_CMD_SERIAL_NUMBER = 0x0102,
    NNO_CMD_MODEL_NAME = 0x0103,
    NNO_CMD_BLE_DISP_NAME = 0x0104,
    NNO_CMD_DEVICE_STATUS = 0x0201,
    NNO_CMD_RESET_ERROR_STATUS = 0x0202,
    NNO_CMD_CLEAR_SPECIFIC_ERROR = 0x0203,
    NNO_CMD_RESET_LAMP_AUTO_OFF_TIMING = 0x0204,
    NNO_CMD_RESET_TIVA = 0x0205,
    NNO_CMD_GOTO_TIVA_BOOTLOADER = 0x0206,
    NNO_CMD_DLPC_ENABLE = 0x0301,
    NNO_CMD_SCAN_CONTROLS_DLPC_ONOFF = 0x0302,
    NNO_CMD_NUM_REPEATS = 0x0303,
    NNO_CMD_FIXED_PGA = 0x0304,
    /// <summary>
    /// Serves both NNO_GetPGAGain and NNO_SetPGAGain; read and write transfers tell them apart.
    /// </summary>
    NNO_CMD_PGA = 0x0305,
    NNO_CMD_ESTIMATED_SCAN_TIME = 0x0306,
    NNO_CMD_NUM_SCAN_CFG = 0x0307,
    NNO_CMD_PERFORM_SCAN = 0x0308,
    NNO_CMD_SCAN_COMPLETE = 0x0309,
    NNO_CMD_SAVE_REFCAL_PERFORMED = 0x030A,
    NNO_CMD_FILE_GET_READSIZE = 0x0401,
    NNO_CMD_FILE_GET_DATA = 0x0402,
    NNO_CMD_FILE_SET_WRITESIZE = 0x0403,
    NNO_CMD_FILE_WRITE_DATA = 0x0404,
    NNO_CMD_CALIB_STRUCT = 0x0501,
    NNO_CMD_CALIB_GENERIC = 0x0502,
    NNO_CMD_CALIB_BACKUP = 0x0503,
    NNO_CMD_CALIB_RESTORE = 0x0504,
    NNO_CMD_EEPROM_WIPE = 0x0505,
    NNO_CMD_EEPROM_MASS_ERASE = 0x0506,
    NNO_CMD_FACTORY_EEPROM_CHECKSUM = 0x0507,
    NNO_CMD_RESTORE_FACTORY_EEPROM = 0x0508,
    NNO_CMD_LAMP_USAGE = 0x0601,
    NNO_CMD_LAMP_PARAM = 0x0602,
    NNO_CMD_BLUETOOTH = 0x0701,
    NNO_CMD_BLE_EXIST = 0x0702,
    NNO_CMD_BUTTON_LOCK = 0x0801,
    NNO_CMD_ACTIVATION_KEY = 0x0802,
    NNO_CMD_ACTIVATION_RESULT = 0x0803,
    NNO_CMD_FAN_DELAY_OFF = 0x0804,
    NNO_CMD_BATT_CHARGER = 0x0805,
    NNO_CMD_LAMP_ON_BATTERY = 0x0806
}
