/*
 * Declares the native entry points this program calls in the C runtime (ucrtbase), kernel32,
 * shell32, hidapi, lmdfu and dlpspec, and builds a flat DLPSDK_API_ layer over them that mostly
 * forwards to NNO_, SPEC_, USB_, MD_ and Motor_ routines and returns their status codes unchanged.
 * The wrappers share static state in this partial class: TivaVer picks command arguments and byte
 * order for lamp and status calls, while scanNumRepeats, b_ScanAutoPgaFlag and usbProductId cache
 * values the caller set. pixelWidthNm drives the scan-width conversions. Device connection state
 * lives in deviceConnected, g_StartupCompleted, readTimeOut and the two mutex handles released by
 * USB_Exit. The motor driver path is separate: Motor_USB_Enumerate and Motor_USB_Open find and
 * open the HID device by the two constants, and Motor_USB_Status and Motor_USB_Close report and
 * clear the motorOpened flag.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    /// <summary>
    /// Vendor ID passed to hid_enumerate and hid_open to select the motor driver device; it must
    /// match the device's USB descriptor or enumeration and open both fail.
    /// </summary>
    private const ushort MotorUsbVendorId = 1105;
    /// <summary>
    /// Product ID paired with MotorUsbVendorId in every hid_enumerate and hid_open call and in the
    /// list walk of Motor_USB_Enumerate.
    /// </summary>
    private const ushort MotorUsbProductId = 16912;

    /// <summary>
    /// The imports below all set SetLastError and suppress the unmanaged-code security check.
    /// ucrtbase, dlpspec and hidapi entry points use Cdecl, while kernel32, shell32 and lmdfu use
    /// StdCall. Size arguments are declared as uint, which is the width of size_t only in a 32-bit
    /// process.
    /// </summary>
    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* malloc(uint p0);

    /// <summary>
    /// Serializes the calibCoeffs structure into the caller's buffer p1, whose size in bytes is
    /// given by p2.
    /// </summary>
    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_calib_write_data(
        calibCoeffs* p0,
        void* p1,
        uint p2
        );

    /// <summary>
    /// Releases memory from malloc; DLPSDK_API_Device_ReadBleDispName pairs each of its three
    /// malloc calls with a free on every return path.
    /// </summary>
    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void free(void* p0);

    /// <summary>
    /// Reads a serialized calibration blob of p1 bytes at p0, the reverse of
    /// dlpspec_calib_write_data.
    /// </summary>
    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_calib_read_data(void* p0, uint p1);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    /// <summary>
    /// Control transfer on the device's endpoint 0 through the lmdfu handle p0; p6 is the data
    /// buffer and p7 receives a count, so both must point to writable memory.
    /// </summary>
    [DllImport("lmdfu", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int Endpoint0Transfer(
        void* p0,
        byte p1,
        byte p2,
        ushort p3,
        ushort p4,
        ushort p5,
        byte* p6,
        ushort* p7
        );

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int _fseeki64(_iobuf* p0, long p1, int p2);

    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint GetTickCount();

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint fread(void* p0, uint p1, uint p2, _iobuf* p3);

    /// <summary>
    /// The bool argument is marshaled as a single byte (U1) to match a one-byte C++ bool on the
    /// native side.
    /// </summary>
    [DllImport("lmdfu", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe tLMDFUErr LMDFUDeviceClose(void* p0, [MarshalAs(UnmanagedType.U1)] bool p1);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int fsetpos(_iobuf* p0, long* p1);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int wcstombs_s(uint* p0, sbyte* p1, uint p2, char* p3, uint p4);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ungetc(int p0, _iobuf* p1);

    [DllImport("lmdfu", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe tLMDFUErr LMDFUParamsGet(void* p0, tLMDFUParams* p1);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int setvbuf(
        _iobuf* p0,
        sbyte* p1,
        int p2,
        uint p3
        );

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_scan_col_genPatDef(
        scanConfig* p0,
        calibCoeffs* p1,
        patDefCol* p2,
        patScrambleType p3
        );

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int fgetpos(_iobuf* p0, long* p1);

    /// <summary>
    /// Fills the device info structure and writes the opened handle through p2, which later lmdfu
    /// calls such as LMDFUDeviceClose take as their first argument.
    /// </summary>
    [DllImport("lmdfu", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe tLMDFUErr LMDFUDeviceOpen(int p0, tLMDFUDeviceInfo* p1, void** p2);

    [DllImport("lmdfu", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern tLMDFUErr LMDFUInit();

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint fwrite(void* p0, uint p1, uint p2, _iobuf* p3);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strncmp(sbyte* p0, sbyte* p1, uint p2);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strcpy_s(sbyte* p0, uint p1, sbyte* p2);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _lock_file(_iobuf* p0);

    /// <summary>
    /// Both this and LMDFUDownload marshal their bool flags as one byte; p5 is a window handle that
    /// may be passed as null.
    /// </summary>
    [DllImport("lmdfu", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe tLMDFUErr LMDFUDownloadBin(
        void* p0,
        byte* p1,
        uint p2,
        uint p3,
        [MarshalAs(UnmanagedType.U1)] bool p4,
        HWND__* p5
        );

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _unlock_file(_iobuf* p0);

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_calib_genShiftVector(
        double* p0,
        int p1,
        sbyte* p2
        );

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int fgetc(_iobuf* p0);

    /// <summary>
    /// Returns a native C string for an lmdfu error code; the pointer belongs to the library and is
    /// not passed to free.
    /// </summary>
    [DllImport("lmdfu", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* LMDFUErrorStringGet(tLMDFUErr p0);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int fclose(_iobuf* p0);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int fflush(_iobuf* p0);

    [DllImport("lmdfu", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe tLMDFUErr LMDFUDownload(
        void* p0,
        byte* p1,
        uint p2,
        [MarshalAs(UnmanagedType.U1)] bool p3,
        [MarshalAs(UnmanagedType.U1)] bool p4,
        HWND__* p5
        );

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint dlpspec_scan_get_exp_time_us(EXP_TIME p0);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int fputc(int p0, _iobuf* p1);

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_util_nmToColumn(
        double p0,
        double* p1,
        double* p2
        );

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_scan_had_genPatDef(
        scanConfig* p0,
        calibCoeffs* p1,
        patDefHad* p2
        );

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* setlocale(int p0, sbyte* p1);

    /// <summary>
    /// p3 is a pointer to a C# bool, which is one byte, so the native side must write a one-byte
    /// result.
    /// </summary>
    [DllImport("lmdfu", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe tLMDFUErr LMDFUIsValidImage(
        void* p0,
        byte* p1,
        uint p2,
        bool* p3
        );

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_scan_write_configuration(
        uScanConfig* p0,
        void* p1,
        uint p2
        );

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_scan_read_configuration(void* p0, uint p1);

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_get_scan_config_dump_size(
        uScanConfig* p0,
        uint* p1
        );

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_scan_read_data(void* p0, uint p1);

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_scan_write_data(
        uScanData* p0,
        void* p1,
        uint p2
        );

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe short dlpspec_scan_slew_get_num_patterns(
        slewScanConfig* p0
        );

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe double atof(sbyte* p0);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int atoi(sbyte* p0);

    /// <summary>
    /// The return value is marshaled as a one-byte bool so only the low byte of the native result
    /// decides true or false.
    /// </summary>
    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe bool dlpspec_is_slewdatatype(void* p0, uint p1);

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strtol(sbyte* p0, sbyte** p1, int p2);

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe short dlpspec_scan_slew_get_end_nm(
        slewScanConfig* p0
        );

    /// <summary>
    /// Combines a sample blob (p0, p1) with a reference blob (p2, p3) into scanResults; the
    /// scramble type must match the one used to build the patterns.
    /// </summary>
    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_scan_interpReference(
        void* p0,
        uint p1,
        void* p2,
        uint p3,
        scanResults* p4,
        scanResults* p5,
        patScrambleType p6
        );

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int _wstat64i32(char* p0, _stat64i32* p1);

    /// <summary>
    /// Writes a wide-character path into p4, which by the Windows contract must hold at least
    /// MAX_PATH characters.
    /// </summary>
    [DllImport("shell32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SHGetFolderPathW(
        HWND__* p0,
        int p1,
        void* p2,
        uint p3,
        char* p4
        );

    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint GetFileAttributesW(char* p0);

    [DllImport("dlpspec", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe DLPSPEC_ERR_CODE dlpspec_scan_interpret(
        void* p0,
        uint p1,
        scanResults* p2,
        patScrambleType p3
        );

    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CreateDirectoryW(char* p0, _SECURITY_ATTRIBUTES* p1);

    [DllImport("hidapi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int hid_exit();

    [DllImport("hidapi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int hid_read_timeout(
        hid_device_* p0,
        byte* p1,
        uint p2,
        int p3
        );

    /// <summary>
    /// With a null serial argument (p2), hidapi opens the first device matching the vendor and
    /// product IDs.
    /// </summary>
    [DllImport("hidapi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe hid_device_* hid_open(
        ushort p0,
        ushort p1,
        char* p2
        );

    [DllImport("hidapi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void hid_free_enumeration(hid_device_info* p0);

    [DllImport("hidapi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int hid_init();

    [DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe long _time64(long* p0);

    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CloseHandle(void* p0);

    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint GetLastError();

    /// <summary>
    /// Returns the head of a linked list of matching devices or null; the list must be released
    /// with hid_free_enumeration.
    /// </summary>
    [DllImport("hidapi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe hid_device_info* hid_enumerate(
        ushort p0,
        ushort p1
        );

    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ReleaseMutex(void* p0);

    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint WaitForSingleObject(void* p0, uint p1);

    /// <summary>
    /// Returns a mutex handle; ghMutexR and ghMutexW are closed with CloseHandle in USB_Exit.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* CreateMutexW(
        _SECURITY_ATTRIBUTES* p0,
        int p1,
        char* p2
        );

    [DllImport("hidapi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int hid_write(
        hid_device_* p0,
        byte* p1,
        uint p2
        );

    [DllImport("hidapi", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void hid_close(hid_device_* p0);

    /// <summary>
    /// Reads the lamp ADC timestamp file into paramVals as raw bytes. The expected size comes from
    /// NNO_GetFileSizeToRead for this file type, so paramVals must hold at least that many bytes.
    /// The method returns 0 only when NNO_GetFile reports exactly that many bytes and -1 otherwise,
    /// including on a short read.
    /// </summary>
    internal static unsafe int NNO_ReadLampAdcTimeStamp(uint* paramVals)
    {
        NNO_FILE_TYPE file_type = NNO_FILE_TYPE.NNO_FILE_TYPE_LAMP_ADC_TIMESTAMP;
        int fileSizeToRead = NNO_GetFileSizeToRead(file_type);
        int result = -1;

        if (NNO_GetFile((byte*)paramVals, fileSizeToRead) == fileSizeToRead)
        {
            result = 0;
        }

        return result;
    }

    /// <summary>
    /// Stores the product ID in the shared static usbProductId; DLPSDK_API_Device_Set_USB_Handler
    /// forwards here.
    /// </summary>
    internal static void NNO_SetUsbHandle(ushort handlePID)
    {
        usbProductId = handlePID;
    }

    /// <summary>
    /// Returns whatever was last stored by NNO_SetUsbHandle, with no device query.
    /// </summary>
    internal static ushort NNO_GetUsbHandle()
    {
        return usbProductId;
    }

    /// <summary>
    /// Maps control codes 0 to 3 to lamp modes. Every value is logged first, so out-of-range codes
    /// log "Error Argument" and then fall through the switch without touching the device. In every
    /// case except auto, scan-controlled DLPC switching is disabled before NNO_DLPCEnable is
    /// called, so the explicit lamp setting is not overridden.
    /// </summary>
    internal static void DLPSDK_API_Scan_SetLamp(int control)
    {
        string text = ((control == 0) ? "Auto" : ((control == 1) ? "Lamp Always On" : ((control == 2) ? "Lamp Off" : ((control != 3) ? "Error Argument" : "Fan Open (R11)"))));
        Logger.logFile.InfoFormat("Lamp Control: {0}", text);
        switch (control)
        {
            // Auto mode turns direct DLPC enable off and hands lamp control back to the scan
            // controls.
            case 0:
                NNO_DLPCEnable(en: false, 0);
                NNO_SetScanControlsDLPCOnOff(en: true);
                break;
            case 1:
                NNO_SetScanControlsDLPCOnOff(en: false);
                // The enable mask depends on firmware version: 0xF at TivaVer 197888 or above, 3
                // from 132352 up to that, otherwise 1. For example, TivaVer 150000 sends 3.
                if (TivaVer >= 197888)
                {
                    NNO_DLPCEnable(en: true, 0xF);
                }
                else if (TivaVer >= 132352)
                {
                    NNO_DLPCEnable(en: true, 3);
                }
                else
                {
                    NNO_DLPCEnable(en: true, 1);
                }
                break;
            case 2:
                NNO_SetScanControlsDLPCOnOff(en: false);
                NNO_DLPCEnable(en: true, 0);
                break;
            case 3:
                // Code 3 has an effect only at TivaVer 197888 or above; on older firmware it only
                // logs the label.
                if (TivaVer >= 197888)
                {
                    NNO_SetScanControlsDLPCOnOff(en: false);
                    NNO_DLPCEnable(en: true, 8);
                }
                break;
        }
    }

    internal static double DLPSDK_API_Scan_GetEstimatedScanTime()
    {
        // Scales the NNO value down by 1000, so 2500 becomes 2.5.
        return NNO_GetEstimatedScanTime() / 1000.0;
    }

    internal static int DLPSDK_API_Scan_SetScanNumRepeats(ushort num)
    {
        int num2 = NNO_SetScanNumRepeats(num);
        // The cache keeps num only when the device call returns a nonnegative status; on failure
        // it is reset to 0, and the error code is still returned to the caller.
        scanNumRepeats = (num2 < 0) ? (ushort)0 : num;
        return num2;
    }

    /// <summary>
    /// Returns the cached value from DLPSDK_API_Scan_SetScanNumRepeats, not a fresh read from the
    /// device, so it is 0 until a set succeeds.
    /// </summary>
    internal static int DLPSDK_API_Scan_GetScanNumRepeats()
    {
        return scanNumRepeats;
    }

    /// <summary>
    /// Sets b_ScanAutoPgaFlag before calling the device, so the flag reflects the request even if
    /// NNO_SetFixedPGAGain fails. A gain of 0 means auto and is logged as "Auto".
    /// </summary>
    internal static int DLPSDK_API_Scan_SetFixedPGAGain([MarshalAs(UnmanagedType.U1)] bool isFixed, byte gainVal)
    {
        string text = ((gainVal == 0) ? "Auto" : gainVal.ToString());
        Logger.logFile.InfoFormat("Set PGA Fixed: {0}, Gain: {1}", isFixed, text);
        // Auto PGA is turned off only for a fixed, nonzero gain. For example, isFixed true with
        // gain 0 leaves the flag true, and so does isFixed false with gain 8.
        if (isFixed && gainVal != 0)
        {
            b_ScanAutoPgaFlag = false;
        }
        else
        {
            b_ScanAutoPgaFlag = true;
        }

        return NNO_SetFixedPGAGain(isFixed, gainVal);
    }

    internal static int DLPSDK_API_Scan_GetPGAGain()
    {
        return NNO_GetPGAGain();
    }

    /// <summary>
    /// Any explicit gain setting turns the auto-PGA flag off, whatever value is sent.
    /// </summary>
    internal static int DLPSDK_API_Scan_SetPGAGain(byte gainVal)
    {
        b_ScanAutoPgaFlag = false;
        return NNO_SetPGAGain(gainVal);
    }

    internal static int DLPSDK_API_Scan_SaveReferenceScan()
    {
        return NNO_SaveRefCalPerformed();
    }

    /// <summary>
    /// This and the scan getters that follow pass the caller's pointer straight to the matching
    /// SPEC_ routine. No buffer size is checked here, so the caller must size each buffer for the
    /// data that routine writes.
    /// </summary>
    internal static unsafe void DLPSDK_API_Scan_GetScanSerialNumber(sbyte* pNum)
    {
        SPEC_GetScanSerialNumber(pNum);
    }

    internal static int DLPSDK_API_Scan_GetScanDataLength()
    {
        return SPEC_GetScanDataLength();
    }

    internal static int DLPSDK_API_Scan_GetScanPGAGain()
    {
        return SPEC_GetScanPGAGain();
    }

    internal static int DLPSDK_API_Scan_IsLocalRefScanAutoPGA()
    {
        return SPEC_IsLocalRefScanAutoPGA();
    }

    internal static unsafe void DLPSDK_API_Scan_GetScanConfig(slewScanConfig* pCfg)
    {
        SPEC_GetScanConfig(pCfg);
    }

    internal static unsafe void DLPSDK_API_Scan_GetScanDateTime(byte* pDateTime)
    {
        SPEC_GetScanDateTime(pDateTime);
    }

    internal static unsafe void DLPSDK_API_Scan_GetScanSensorData(double* pData)
    {
        SPEC_GetScanSensorData(pData);
    }

    internal static unsafe void DLPSDK_API_Scan_GetCalibStruct(calibCoeffs* pCalibResult)
    {
        SPEC_GetScanCalibStruct(pCalibResult);
    }

    internal static unsafe void DLPSDK_API_Scan_GetDeviceInfo(_DeviceInfo* pDevInfo)
    {
        SPEC_GetScanDeviceInfo(pDevInfo);
    }

    internal static unsafe void DLPSDK_API_Scan_GetWavelengths(double* pData)
    {
        SPEC_GetWavelengths(pData);
    }

    internal static unsafe void DLPSDK_API_Scan_GetIntensities(int* pData)
    {
        SPEC_GetIntensities(pData);
    }

    internal static unsafe void DLPSDK_API_Scan_GetAbsorbance(double* pData)
    {
        SPEC_GetAbsorbance(pData);
    }

    internal static unsafe void DLPSDK_API_Scan_GetReflectance(double* pData)
    {
        SPEC_GetReflectance(pData);
    }

    /// <summary>
    /// Forwards to SPEC_GetRawAdcLength and returns its value unchanged.
    /// </summary>
    internal static int DLPSDK_API_Scan_GetRawAdcLength()
    {
        return SPEC_GetRawAdcLength();
    }

    internal static unsafe void DLPSDK_API_Scan_GetRawData(double* adcData)
    {
        SPEC_GetRawAdcData(adcData);
    }

    /// <summary>
    /// The reference-scan getters from here on mirror the sample-scan getters above and forward
    /// their pointers unchanged to the SPEC_ reference routines.
    /// </summary>
    internal static unsafe void DLPSDK_API_Scan_GetRefScanSerialNumber(sbyte* pNum)
    {
        SPEC_GetRefScanSerialNumber(pNum);
    }

    internal static int DLPSDK_API_Scan_GetRefScanPGAGain()
    {
        return SPEC_GetRefScanPGAGain();
    }

    internal static unsafe void DLPSDK_API_Scan_GetRefScanDateTime(byte* pDateTime)
    {
        SPEC_GetRefScanDateTime(pDateTime);
    }

    internal static unsafe void DLPSDK_API_Scan_GetRefScanSensorData(double* pData)
    {
        SPEC_GetRefScanSensorData(pData);
    }

    internal static unsafe void DLPSDK_API_Scan_GetRefIntensities(int* pData)
    {
        SPEC_GetRefIntensities(pData);
    }

    /// <summary>
    /// The two PGA flags are passed as signed bytes, not bools, and go through to
    /// SPEC_SaveScanResultToBinFile as they are.
    /// </summary>
    internal static unsafe int DLPSDK_API_Scan_SaveScanResultToBinFile(char* FileName, sbyte RefAutoPGAFlag, sbyte SampleAutoPGAFlag)
    {
        return SPEC_SaveScanResultToBinFile(FileName, RefAutoPGAFlag, SampleAutoPGAFlag);
    }

    internal static int DLPSDK_API_ScanConfig_WidthItemsCount()
    {
        int num = 0;
        // Starting at 2 keeps the count in step with DLPSDK_API_ScanConfig_WidthIndexToPixel,
        // where index 0 is 2 pixels.
        int i = 2;
        // This counts the widths from 2 pixels upward whose width in nm, index × pixelWidthNm, stays below
        // 60 nm, counting the first one to reach 60. For example, with pixelWidthNm = 10 the pixel counts 2
        // through 6 give 5 items. If pixelWidthNm is already 60 or more, the count is 0. A pixelWidthNm of 0 or below
        // would never end the loop.
        if (pixelWidthNm < 60.0)
        {
            double num2;
            do
            {
                num2 = i * pixelWidthNm;
                num++;
                i++;
            }
            while (num2 < 60.0);
        }

        return num;
    }

    /// <summary>
    /// Index 0 is the narrowest width of 2 pixels; DLPSDK_API_ScanConfig_WidthPixelToIndex is the
    /// exact inverse.
    /// </summary>
    internal static int DLPSDK_API_ScanConfig_WidthIndexToPixel(int Index)
    {
        return Index + 2;
    }

    internal static double DLPSDK_API_ScanConfig_WidthIndexToNM(int Index)
    {
        // For example, index 3 is 5 pixels; with pixelWidthNm = 10 that gives 50 nm.
        return (Index + 2) * pixelWidthNm;
    }

    /// <summary>
    /// Subtracts the same offset of 2, so 5 pixels gives index 3; a pixel count below 2 gives a
    /// negative index.
    /// </summary>
    internal static int DLPSDK_API_ScanConfig_WidthPixelToIndex(int Pixel)
    {
        return Pixel - 2;
    }

    /// <summary>
    /// Multiplies directly by pixelWidthNm with no offset, so 4 pixels at 10 nm per pixel gives 40
    /// nm.
    /// </summary>
    internal static double DLPSDK_API_ScanConfig_WidthPixelToNM(int Pixel)
    {
        return Pixel * pixelWidthNm;
    }

    /// <summary>
    /// Fixed number of exposure choices; the indices 0 to 6 are cast to EXP_TIME in
    /// DLPSDK_API_ScanConfig_ExposureIndexToTime.
    /// </summary>
    internal static int DLPSDK_API_ScanConfig_ExposureItemsCount()
    {
        return 7;
    }

    /// <summary>
    /// Casts the index to EXP_TIME and divides the library's value by 1000, so a returned 635
    /// becomes 0.635.
    /// </summary>
    internal static double DLPSDK_API_ScanConfig_ExposureIndexToTime(int Index)
    {
        return dlpspec_scan_get_exp_time_us((EXP_TIME)Index) / 1000.0;
    }

    internal static int DLPSDK_API_ScanConfig_GetTargetConfigListNum()
    {
        return NNO_GetNumScanCfg();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool DLPSDK_API_Device_IsConnected()
    {
        // Reports the cached deviceConnected flag; USB_Close clears it, and the device itself is
        // not queried.
        return USB_IsConnected();
    }

    internal static int DLPSDK_API_Device_Init()
    {
        // The device wrappers below forward to USB_ and NNO_ routines and return their status
        // codes unchanged.
        return USB_Init();
    }

    internal static unsafe int DLPSDK_API_Device_Open(char* wcSerialNum)
    {
        return USB_Open(wcSerialNum);
    }

    internal static int DLPSDK_API_Device_Close()
    {
        return USB_Close();
    }

    internal static int DLPSDK_API_Device_Exit()
    {
        return USB_Exit();
    }

    internal static long DLPSDK_API_Device_getLastTranstime()
    {
        return USB_getLastTranstime();
    }

    internal static unsafe int DLPSDK_API_Device_Enumerate(_UsbDevice** DeviceList)
    {
        return USB_Enumerate(DeviceList);
    }

    internal static int DLPSDK_API_Device_ResetTiva()
    {
        return NNO_ResetTiva();
    }

    internal static unsafe int DLPSDK_API_Device_GetBackupFactoryEEPROMCheckSum(uint* value)
    {
        return NNO_GetBackupFactoryEEPROMCheckSum(value);
    }

    internal static int DLPSDK_API_Device_RestoreFactoryEEPROM()
    {
        return NNO_RestoreFactoryEEPROM();
    }

    /// <summary>
    /// From TivaVer 196608 upward, every status read first resets the lamp auto-off timing, so
    /// polling status on that firmware also keeps that timer reset.
    /// </summary>
    internal static unsafe int DLPSDK_API_Device_ReadDeviceStatus(uint* pVal)
    {
        if (TivaVer >= 196608)
        {
            NNO_RESET_LAMP_AUTO_OFF_TIMING();
        }

        return NNO_ReadDeviceStatus(pVal);
    }

    internal static int DLPSDK_API_Device_ResetErrorStatus(uint field)
    {
        // A nonzero field clears only the selected error bits, while 0 resets the whole error
        // status; for example, field 0 calls NNO_ResetErrorStatus.
        if (field != 0)
        {
            return NNO_ClearSpecificError(field);
        }

        return NNO_ResetErrorStatus();
    }

    internal static int DLPSDK_API_Device_SetBluetooth([MarshalAs(UnmanagedType.U1)] bool Enable)
    {
        return NNO_TestBT(Enable);
    }

    internal static int DLPSDK_API_Check_BlueTooth_Exist()
    {
        return NNO_CheckBleExist();
    }

    internal static unsafe int DLPSDK_API_Device_SetModelName(sbyte* pName)
    {
        return NNO_SaveModelName(pName);
    }

    internal static int DLPSDK_API_Device_WriteLampUsage(ulong Usage)
    {
        // Before writing lamp usage, a wipe is sent with only the BLE display name flag set. If
        // that wipe returns any nonzero status, the method returns -1 and the usage value is never
        // written.
        if (NNO_SendEEPROMWipe(isFactorySettings: false, isCalib: false, isModelName: false, isSerialNum: false, isLampUsage: false, isLampHours: false, isBleDispName: true) != 0)
        {
            return -1;
        }

        return NNO_WriteLampUsageTest(Usage);
    }

    internal static unsafe int DLPSDK_API_Device_ReadLampUsage(ulong* pUsage)
    {
        // The usage value is logged only when the read returns a nonnegative status, since *pUsage
        // is not known to be filled otherwise.
        int num = NNO_ReadLampUsage(pUsage);
        if (num >= 0)
        {
            Logger.logFile.InfoFormat("Lamp Usage: {0} ms", *pUsage);
        }

        return num;
    }

    internal static unsafe int DLPSDK_API_Device_GetLampParam(uint* adc0, uint* adc1, uint* adc2, uint* adc3)
    {
        return NNO_ReadLampParam(adc0, adc1, adc2, adc3);
    }

    internal static unsafe int DLPSDK_API_Device_GetCalibStruct(calibCoeffs* pCalibResult)
    {
        int num = NNO_GetCalibStruct(pCalibResult);
        if (num >= 0)
        {
            // Reads calibCoeffs as a flat array of doubles, so this relies on the structure
            // starting with six doubles: indices 0 to 2 are logged as shift-vector coefficients
            // and 3 to 5 as pixel-to-wavelength coefficients.
            double* coeffs = (double*)pCalibResult;
            Logger.logFile.InfoFormat("Pixel to Wavelength Coefficients: {0}, {1}, {2}", coeffs[3], coeffs[4], coeffs[5]);
            Logger.logFile.InfoFormat("Shift Vector Coefficients: {0}, {1}, {2}", coeffs[0], coeffs[1], coeffs[2]);
        }

        return num;
    }

    internal static unsafe int DLPSDK_API_Device_SendCalibStruct(calibCoeffs* pCalibResult)
    {
        return NNO_SendCalibStruct(pCalibResult);
    }

    internal static int DLPSDK_API_Device_SetGenericCalibStruct()
    {
        return NNO_EEPROM_CalTest();
    }

    internal static int DLPSDK_API_Device_BackupDefaultCalibStruct()
    {
        return NNO_BackupCalibStruct();
    }

    internal static int DLPSDK_API_Device_RestoreDefaultCalibStruct()
    {
        return NNO_RestoreCalibStruct();
    }

    /// <summary>
    /// Returns the BLE advertising name in pName, using the stored name when it is non-empty.
    /// Otherwise it builds "model &lt;serial&gt;" from the model name and serial number. It returns
    /// 0 on success and -1 if any of the three reads fails. The caller's buffer must hold up to 28
    /// bytes for a stored name, and up to 30 for a built one: 17 model characters, " &lt;", 9
    /// serial characters, "&gt;" and the terminator.
    /// </summary>
    internal static unsafe int DLPSDK_API_Device_ReadBleDispName(sbyte* pName)
    {
        int num = 0;
        int num2 = 0;
        // Scratch buffers of 28, 16 and 9 bytes for the stored name, model name and serial number;
        // all three are freed at the end on every path.
        sbyte* ptr = (sbyte*)malloc(28u);
        sbyte* ptr2 = (sbyte*)malloc(16u);
        sbyte* ptr3 = (sbyte*)malloc(9u);
        if (NNO_ReadBleDispName(ptr) == 0)
        {
            // A 100 ms pause follows each successful device read before the next request.
            Sleep(100u);
            // An empty stored name, where the first byte is 0, switches to building the name from
            // the model and serial.
            if (*ptr == 0)
            {
                if (NNO_ReadModelName(ptr2) != 0)
                {
                    num = -1;
                }
                else
                {
                    Sleep(100u);
                    if (NNO_GetSerialNumber(ptr3) != 0)
                    {
                        num = -1;
                    }
                    else
                    {
                        Sleep(100u);
                        int num3 = 0;
                        // Copies model name bytes until the terminator or 17 characters, whichever
                        // comes first.
                        sbyte* ptr4 = ptr2;
                        while (true)
                        {
                            sbyte b = *ptr4;
                            if (b == 0)
                            {
                                break;
                            }

                            pName[num2] = b;
                            num2++;
                            num3++;
                            ptr4++;
                            if (num3 >= 17)
                            {
                                break;
                            }
                        }

                        // Appends a space and '<' (ASCII 32 and 60) between the model name and the
                        // serial number.
                        pName[num2] = 32;
                        num2++;
                        pName[num2] = 60;
                        num2++;
                        int num4 = 0;
                        // Copies the serial number until its terminator or 9 characters.
                        while (true)
                        {
                            sbyte b2 = ptr3[num4];
                            if (b2 == 0)
                            {
                                break;
                            }

                            pName[num2] = b2;
                            num2++;
                            num4++;
                            if (num4 >= 9)
                            {
                                break;
                            }
                        }

                        // Closes with '>' (ASCII 62) and a terminator, so model "ABC" and serial
                        // "1234" give "ABC <1234>".
                        pName[num2] = 62;
                        pName[num2 + 1] = 0;
                    }
                }
            }
            else
            {
                // strcpy_s copies at most 28 bytes, the size of the scratch buffer, into pName.
                strcpy_s(pName, 28u, ptr);
            }

            // Logging happens only on success.
            if (num == 0)
            {
                Logger.logFile.InfoFormat("BLE Advertising Name: {0}", new string(pName));
            }
        }
        else
        {
            // A failed BLE name read skips both the model and serial reads and the logging.
            num = -1;
        }

        free(ptr);
        free(ptr2);
        free(ptr3);
        return num;
    }

    internal static int DLPSDK_API_Device_SetButtonLock([MarshalAs(UnmanagedType.U1)] bool enable)
    {
        return NNO_SetButtonLock(enable);
    }

    internal static int DLPSDK_API_Device_GetButtonLockStatus()
    {
        // Status 1 is logged as locked, 0 as unlocked, and any other value as a read failure; the
        // value is returned unchanged in every case.
        int num = NNO_GetButtonLockStatus();
        if (num == 1)
        {
            Logger.logFile.InfoFormat("Button Status: Locked");
        }
        else if (num == 0)
        {
            Logger.logFile.InfoFormat("Button Status: Unlocked");
        }
        else
        {
            Logger.logFile.ErrorFormat("Button Status: Read Failed");
        }

        return num;
    }

    internal static int DLPSDK_API_Device_DLPC_Set_ImageSize(int imgSize)
    {
        // Sends the image size with no file action attached; the int is cast to uint before it is
        // sent.
        return NNO_SetFileSizeAndAction((uint)imgSize, NNO_FILE_ACTION.NNO_FILE_ACTION_NONE);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool DLPSDK_API_Device_DLPC_Check_ImageSignature(sbyte* imgDataArray)
    {
        // The sbyte pointer is reinterpreted as bytes, so the same memory is checked without
        // copying.
        return FW_IsFirmwareSignatureMatch((byte*)imgDataArray);
    }

    internal static unsafe int DLPSDK_API_Device_DLPC_Flash_WriteData(sbyte* dataByteArray, int dataLen)
    {
        // Writes the chunk as raw bytes; dataLen is cast to uint, so the caller passes the real
        // chunk length.
        return NNO_WriteFileData((byte*)dataByteArray, (uint)dataLen);
    }

    internal static int DLPSDK_API_Device_Set_Tiva_To_Bootloader()
    {
        return NNO_GotoTivaBootLoader();
    }

    internal static unsafe int DLPSDK_API_Device_BackupFactoryReferenceToFile(sbyte* serNum)
    {
        return SPEC_BackupFactoryReferenceToFile(serNum);
    }

    internal static unsafe int DLPSDK_API_Device_RestoreFactoryReferenceFromFile(sbyte* serNum)
    {
        return SPEC_RestoreFactoryReferenceFromFile(serNum);
    }

    internal static unsafe int DLPSDK_API_Device_SetFactoryReferenceFromData(slewScanConfig* scanCfg, byte pga, double sysTemp, double humidity, int lampPD, _DeviceDateTime DevDateTime, calibCoeffs* pCalibResult, int* adc, int adcSize)
    {
        // The date and time structure is passed by value, and the other arguments go through
        // unchanged to SPEC_SetFactoryReferenceFromData.
        return SPEC_SetFactoryReferenceFromData(scanCfg, pga, sysTemp, humidity, lampPD, DevDateTime, pCalibResult, adc, adcSize);
    }

    internal static void DLPSDK_API_Device_Enable_Debug_Console()
    {
    }

    internal static unsafe int DLPSDK_API_Device_SetActivationKey(byte* key)
    {
        return NNO_SetActivationKey(key);
    }

    internal static int DLPSDK_API_Device_GetActivationResult()
    {
        // Only 1 counts as activated; every other value, errors included, is logged as "No" and
        // returned as is.
        int num = NNO_GetActivationResult();
        if (num == 1)
        {
            Logger.logFile.InfoFormat("Device Activation: Yes");
        }
        else
        {
            Logger.logFile.ErrorFormat("Device Activation: No");
        }

        return num;
    }

    internal static unsafe int DLPSDK_API_Device_GetLampRampUpADC(ushort* adc)
    {
        // Firmware below TivaVer 132352 needs its 16-bit ADC values byte-swapped, so the flag is
        // true only for those versions.
        bool isByteSwap = TivaVer < 132352;
        return NNO_ReadLampRampUp(adc, isByteSwap);
    }

    internal static unsafe int DLPSDK_API_Device_GetLampRepeatedScanADC(ushort* adc)
    {
        // Uses the same byte-swap rule as DLPSDK_API_Device_GetLampRampUpADC.
        bool isByteSwap = TivaVer < 132352;
        return NNO_ReadLampInAVG(adc, isByteSwap);
    }

    internal static unsafe int DLPSDK_API_Device_GetLampAdcTimeStamp(uint* adc)
    {
        // Uses the size check in NNO_ReadLampAdcTimeStamp, so the result is 0 only on a complete
        // read.
        return NNO_ReadLampAdcTimeStamp(adc);
    }

    internal static int DLPSDK_API_Device_EraseEntireEEPROM()
    {
        return NNO_EEPROMMass_Erase();
    }

    internal static unsafe sbyte* DLPSDK_API_Device_GetDeviceModelFromMFGSerialNumber(sbyte* mfgSN)
    {
        return GetDeviceModelFromMFGSerialNumber(mfgSN);
    }

    internal static int DLPSDK_API_Close_Motor_Driver()
    {
        // The motor wrappers below go through the Motor_USB_ routines in this file and the MD_
        // routines.
        return Motor_USB_Close();
    }

    internal static int DLPSDK_API_Motor_Driver_Status()
    {
        // Converts the motorOpened flag to 1 or 0 without talking to the device.
        return Motor_USB_Status() ? 1 : 0;
    }

    internal static int DLPSDK_API_Motor_Start()
    {
        return MD_Start();
    }

    internal static int DLPSDK_API_Motor_Stop()
    {
        return MD_Stop();
    }

    internal static int DLPSDK_API_Set_Motor_Speed(byte speed)
    {
        return MD_SetSpeed(speed);
    }

    internal static unsafe int DLPSDK_API_Device_ReadFanDelayOffTime(uint* dTime)
    {
        // Logs the delay only when the read returns a nonnegative status.
        int num = FanDelayOff_GetTime(dTime);
        if (num >= 0)
        {
            Logger.logFile.InfoFormat("Fan delay-off time: {0} ms", *dTime);
        }

        return num;
    }

    internal static int DLPSDK_API_Device_WriteFanDelayOffTime(uint dTime)
    {
        return FanDelayOff_SetTime(dTime);
    }

    internal static int DLPSDK_API_Battery_SetChargerEnable([MarshalAs(UnmanagedType.U1)] bool enable)
    {
        return NNO_SetBattChargerEnable(enable);
    }

    internal static unsafe int DLPSDK_API_Battery_GetChargerControlStatus(byte* status)
    {
        return NNO_GetBattChargerControlStatus(status);
    }

    internal static int DLPSDK_API_Battery_LampOnWithBatteryPower([MarshalAs(UnmanagedType.U1)] bool enable)
    {
        return NNO_LampOnWithBatteryPower(enable);
    }

    internal static void DLPSDK_API_Device_Set_USB_Handler(ushort PID)
    {
        // Only the stored product ID changes; no open device handle is affected by this call.
        NNO_SetUsbHandle(PID);
    }

    internal static ushort DLPSDK_API_Device_Get_USB_Handler()
    {
        return NNO_GetUsbHandle();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool USB_IsConnected()
    {
        return deviceConnected;
    }

    /// <summary>
    /// Closes both mutex handles and shuts down hidapi, returning hid_exit's result. deviceHandle
    /// is closed separately by USB_Close.
    /// </summary>
    internal static unsafe int USB_Exit()
    {
        CloseHandle(ghMutexR);
        CloseHandle(ghMutexW);
        return hid_exit();
    }

    /// <summary>
    /// Always returns 0. After hid_close it clears both deviceConnected and g_StartupCompleted, so
    /// USB_IsConnected reports false afterwards.
    /// </summary>
    internal static unsafe int USB_Close()
    {
        hid_close(deviceHandle);
        deviceConnected = false;
        g_StartupCompleted = false;
        return 0;
    }

    internal static long USB_getLastTranstime()
    {
        return lastUSBTranstime;
    }

    internal static void USB_setDefaultTimeOut()
    {
        // Restores the read timeout to its stored default.
        readTimeOut = defaultReadTimeOut;
    }

    /// <summary>
    /// The new timeout stays in effect until USB_setDefaultTimeOut restores defaultReadTimeOut.
    /// </summary>
    internal static void USB_setTimeout(int time_ms)
    {
        readTimeOut = time_ms;
    }

    /// <summary>
    /// Finds the motor driver by vendor and product ID and writes copies of its product and serial
    /// strings through Device. It returns 0 on success and -1 when no matching device exists or any
    /// of its strings is missing.
    /// </summary>
    internal static unsafe int Motor_USB_Enumerate(_UsbDevice* Device)
    {
        // Both IDs are given as filters, so the head of the list should already match; the loop
        // below still checks each node.
        hid_device_info* deviceInfo = hid_enumerate(MotorUsbVendorId, MotorUsbProductId);
        if (deviceInfo == null)
        {
            return -1;
        }

        // hid_enumerate returns a linked list, walked by the vendor and product IDs and the next
        // pointer of hid_device_info.
        while (deviceInfo->vendor_id != MotorUsbVendorId || deviceInfo->product_id != MotorUsbProductId)
        {
            deviceInfo = deviceInfo->next;
            if (deviceInfo == null)
            {
                return -1;
            }
        }

        // Only product and serial are copied out, but manufacturer, product and serial must all
        // be non-null to succeed.
        char* manufacturerString = deviceInfo->manufacturer_string;
        char* productString = deviceInfo->product_string;
        char* serialNumber = deviceInfo->serial_number;
        if (manufacturerString != null && productString != null && serialNumber != null)
        {
            // Device is treated as two consecutive char pointers: product first, then serial.
            // Both strings are copied, so they outlive the enumeration list freed just below.
            char** deviceStrings = (char**)Device;
            deviceStrings[0] = USB_CopyString(productString);
            deviceStrings[1] = USB_CopyString(serialNumber);
            Logger.logFile.Info("Found Motor Device");
            Logger.logFile.InfoFormat("Product: {0}", new string(productString));
            Logger.logFile.InfoFormat("Serial number: {0}", new string(serialNumber));
            hid_free_enumeration(deviceInfo);
            return 0;
        }

        // A match with a missing string leaves Device untouched before returning -1.
        hid_free_enumeration(deviceInfo);
        return -1;
    }

    /// <summary>
    /// Opens the first HID device that matches the motor IDs, since no serial is given to hid_open.
    /// It stores the handle in motorHandle and returns 0, or -1 if the open fails.
    /// </summary>
    internal static unsafe int Motor_USB_Open(char* wcSerialNum)
    {
        motorHandle = hid_open(MotorUsbVendorId, MotorUsbProductId, null);
        if (motorHandle == null)
        {
            // The open state is tracked in motorOpened; Motor_USB_Status only reports this flag and does
            // not query the device.
            motorOpened = false;
            return -1;
        }

        motorOpened = true;
        return 0;
    }

    /// <summary>
    /// Always returns 0 and clears motorOpened, so Motor_USB_Status reports closed afterwards.
    /// </summary>
    internal static unsafe int Motor_USB_Close()
    {
        hid_close(motorHandle);
        motorOpened = false;
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool Motor_USB_Status()
    {
        return motorOpened;
    }
}
