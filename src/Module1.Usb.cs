internal partial class Module1
{
    // USB IDs of the spectrometer; the product ID can be changed with NNO_SetUsbHandle.
    private const ushort SpectrometerUsbVendorId = 1105;

    /// <summary>
    /// Set true by USB_Open on success and false on failure; while false, USB_Transfer returns -1
    /// without touching the device.
    /// </summary>
    internal static bool deviceConnected;
    internal static unsafe hid_device_* deviceHandle;
    internal static unsafe hid_device_* motorHandle;
    internal static bool motorOpened;
    /// <summary>
    /// USB_Enumerate and USB_Open both read this, so changing it decides which devices are found
    /// and opened.
    /// </summary>
    internal static ushort usbProductId = 16896;
    internal static int defaultReadTimeOut = 2000;
    /// <summary>
    /// Timeout in milliseconds for each hid_read_timeout call, used for both spectrometer and motor
    /// replies.
    /// </summary>
    internal static int readTimeOut = 2000;
    internal static long lastUSBTranstime;
    internal static unsafe void* ghMutexR;
    internal static unsafe void* ghMutexW;
    internal static bool g_StartupCompleted;
    internal static uint TivaVer;
    /// <summary>
    /// Incremented before each request, so the first request carries 1; as a byte it wraps from 255
    /// to 0.
    /// </summary>
    private static byte usbSequence;

    internal static unsafe int USB_Init()
    {
        // Writes and reads get separate mutexes; USB_Transfer holds the write mutex only for the
        // write and the read mutex only for the read.
        ghMutexR = CreateMutexW(null, 0, null);
        ghMutexW = CreateMutexW(null, 0, null);
        if (hid_init() != 0 || ghMutexR == null || ghMutexW == null)
        {
            return -1;
        }

        return 0;
    }

    internal static unsafe int USB_Enumerate(_UsbDevice** DeviceList)
    {
        hid_device_info* devices = hid_enumerate(SpectrometerUsbVendorId, usbProductId);
        // The first pass only counts the devices, so the list can be sized: two devices give 2 *
        // sizeof(_UsbDevice) bytes.
        int count = 0;
        for (hid_device_info* device = devices; device != null; device = device->next)
        {
            count++;
        }

        // The strings are copied, so the list outlives the enumeration that is freed below.
        _UsbDevice* list = (_UsbDevice*)malloc((uint)(count * sizeof(_UsbDevice)));
        int i = 0;
        for (hid_device_info* device = devices; device != null; device = device->next, i++)
        {
            list[i].ProductString = USB_CopyString(device->product_string);
            list[i].SerialNumber = USB_CopyString(device->serial_number);
        }

        hid_free_enumeration(devices);
        *DeviceList = list;
        return count;
    }

    internal static unsafe char* USB_CopyString(char* str)
    {
        if (str == null)
        {
            return null;
        }

        // Size counts bytes, two per char, including the terminator. For "AB" the loop tests
        // str[0] and str[1], stops at str[2] == 0, and leaves size 6.
        uint size = 2;
        while (str[size / 2 - 1] != 0)
        {
            size += 2;
        }

        return (char*)memmove(malloc(size), str, size);
    }

    internal static unsafe int USB_Open(char* wcSerialNum)
    {
        deviceHandle = hid_open(SpectrometerUsbVendorId, usbProductId, wcSerialNum);
        if (deviceHandle == null)
        {
            deviceConnected = false;
            return -1;
        }

        deviceConnected = true;
        uint version = 0;
        // The version reply must be exactly 4 bytes; otherwise TivaVer keeps its previous value.
        if (USB_Transfer(NNO_CMD.NNO_CMD_VERSION, true, null, 0, &version, 4) == 4)
        {
            TivaVer = version;
        }

        // Startup counts as complete even when the version query failed.
        g_StartupCompleted = true;
        return 0;
    }

    /// <summary>
    /// Sends one command with len bytes of data and takes its reply, copying at most outSize bytes
    /// of the reply data to outData. Returns the number of bytes copied, or -1 when the device is
    /// not connected, gave no reply in time or refused the command.
    /// </summary>
    internal static unsafe int USB_Transfer(NNO_CMD cmd, bool isRead, void* data, int len, void* outData, int outSize)
    {
        if (!deviceConnected)
        {
            return -1;
        }

        byte* request = stackalloc byte[65];
        byte* reply = stackalloc byte[64];
        // Request layout: byte 1 holds the read flag and byte 2 the sequence. Bytes 3-4 hold the
        // data length plus 2 for the command word, bytes 5-6 hold the command, and the data starts
        // at byte 7.
        request[1] = (byte)(isRead ? 0x80 : 0);
        request[2] = ++usbSequence;
        *(ushort*)(request + 3) = (ushort)(len + 2);
        *(ushort*)(request + 5) = (ushort)cmd;
        memmove(request + 7, data, (uint)len);
        WaitForSingleObject(ghMutexW, 0xFFFFFFFF);
        int num = hid_write(deviceHandle, request, 65);
        ReleaseMutex(ghMutexW);
        WaitForSingleObject(ghMutexR, 0xFFFFFFFF);
        // A failed write skips the read, but the read mutex is still taken and released.
        if (num >= 0)
        {
            num = hid_read_timeout(deviceHandle, reply, 64, readTimeOut);
        }

        ReleaseMutex(ghMutexR);
        lastUSBTranstime = GetTickCount();
        // A reply shorter than 64 bytes, or with bit 0x20 set in its first byte, counts as
        // refused.
        if (num < 64 || (reply[0] & 0x20) != 0)
        {
            return -1;
        }

        // The reply's length field at bytes 2-3 is capped by outSize: length 8 with outSize 4
        // copies 4 bytes and returns 4.
        num = System.Math.Min(*(ushort*)(reply + 2), outSize);
        memmove(outData, reply + 4, (uint)num);
        return num;
    }
}
