/* Stand-in for Windows' user32.dll, built as libuser32.so beside LocalPult.exe off Windows:
 * only the device notification calls that USBPortMonitor makes. The X11 window system has no
 * WM_DEVICECHANGE, so a registration hands back a handle and nothing more ever arrives. */
#include <stdlib.h>

void *RegisterDeviceNotification(void *recipient, void *notificationFilter, int flags)
{
    (void)notificationFilter;
    (void)flags;
    return recipient ? malloc(1) : NULL;
}

int UnregisterDeviceNotification(void *handle)
{
    if (!handle)
        return 0;
    free(handle);
    return 1;
}
