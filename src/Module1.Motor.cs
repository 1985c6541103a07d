internal partial class Module1
{
    /// <summary>
    /// Sends one command to the motor accessory: 1 start, 2 stop, 3 set speed. Returns 0 when the
    /// motor answers that it did it, else -1.
    /// </summary>
    internal static unsafe int MD_Command(byte command, byte speed)
    {
        if (!motorOpened)
        {
            return -1;
        }

        byte* request = stackalloc byte[65];
        byte* reply = stackalloc byte[64];
        request[1] = command;
        request[2] = speed;
        if (hid_write(motorHandle, request, 65) < 0 || hid_read_timeout(motorHandle, reply, 64, readTimeOut) <= 0 || reply[0] != command || reply[1] != 0)
        {
            return -1;
        }

        return 0;
    }

    internal static int MD_Start()
    {
        return MD_Command(1, 0);
    }

    internal static int MD_Stop()
    {
        return MD_Command(2, 0);
    }

    internal static int MD_SetSpeed(byte speed)
    {
        return MD_Command(3, speed);
    }
}
