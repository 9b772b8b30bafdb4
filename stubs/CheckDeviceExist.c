/* Stand-in for the device maker's CheckDeviceExist.dll, which can't be had, and no USB device is
   read here. The devices taken as plugged in are the decimal product ids listed, comma-separated,
   in the environment variable CONNECTED_PIDS; an id listed twice counts two devices. */
#include <stdlib.h>
#include <string.h>

/* Returns how many of the connected devices have the product id iPid. iMode is not used. */
__declspec(dllexport) int __stdcall CheckDeviceConnect(int iPid, int iMode)
{
    const char *p = getenv("CONNECTED_PIDS");
    char *end;
    int count = 0;
    (void)iMode;
    while (p != NULL && *p != '\0')
    {
        long pid = strtol(p, &end, 10);
        if (end != p && pid == iPid)
            count++;
        p = strchr(end, ',');
        if (p != NULL)
            p++;
    }
    return count;
}
