/* Stand-in for the user32 entry points the plug-in imports, for Mono on Linux (mapped by
 * DrareDor.dll.config). The last input time comes from the X server's idle time (XScreenSaver
 * extension), on the same millisecond clock as Mono's Environment.TickCount, so input on the
 * display (Xvfb included) resets it. Locking the workstation turns the X screen saver on. */
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <time.h>

typedef struct {
    unsigned int cbSize;
    unsigned int dwTime;
} LASTINPUTINFO;

static unsigned int tick_count(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (unsigned int)(now.tv_sec * 1000ULL + now.tv_nsec / 1000000);
}

int GetLastInputInfo(LASTINPUTINFO *info)
{
    if (info == NULL || info->cbSize != sizeof(LASTINPUTINFO))
        return 0;
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
        return 0;
    int ok = 0;
    XScreenSaverInfo *saver = XScreenSaverAllocInfo();
    if (saver != NULL && XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver)) {
        info->dwTime = tick_count() - (unsigned int)saver->idle;
        ok = 1;
    }
    XFree(saver);
    XCloseDisplay(display);
    return ok;
}

int LockWorkStation(void)
{
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
        return 0;
    XForceScreenSaver(display, ScreenSaverActive);
    XCloseDisplay(display);
    return 1;
}
