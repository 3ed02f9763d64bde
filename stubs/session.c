/* Stand-in for the Windows session calls Form1 imports (user32 LockWorkStation, wtsapi32
   WTSRegisterSessionNotification / WTSUnRegisterSessionNotification), for Mono's X11 driver.
   Locking shows nothing; about 2 s later it acts as if the user unlocked, posting
   WM_WTSSESSION_CHANGE with WTS_SESSION_UNLOCK to each registered window the way that driver
   posts a message: a ClientMessage of type _SWF_PostMessageAtom to the window, whose handle is
   its X window id. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <unistd.h>

#define WM_WTSSESSION_CHANGE 0x2B1
#define WTS_SESSION_UNLOCK 8
#define MAX_WINDOWS 16

static long windows[MAX_WINDOWS];
static int window_count;
static pthread_mutex_t windows_lock = PTHREAD_MUTEX_INITIALIZER;

int WTSRegisterSessionNotification(long hwnd, int flags)
{
    pthread_mutex_lock(&windows_lock);
    int ok = window_count < MAX_WINDOWS;
    if (ok)
        windows[window_count++] = hwnd;
    pthread_mutex_unlock(&windows_lock);
    return ok;
}

int WTSUnRegisterSessionNotification(long hwnd)
{
    pthread_mutex_lock(&windows_lock);
    for (int i = 0; i < window_count; i++)
        if (windows[i] == hwnd) {
            windows[i] = windows[--window_count];
            break;
        }
    pthread_mutex_unlock(&windows_lock);
    return 1;
}

static void *unlock_later(void *unused)
{
    sleep(2);
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return NULL;
    Atom post_message = XInternAtom(display, "_SWF_PostMessageAtom", False);
    pthread_mutex_lock(&windows_lock);
    for (int i = 0; i < window_count; i++) {
        XEvent event = {0};
        event.xclient.type = ClientMessage;
        event.xclient.window = windows[i];
        event.xclient.message_type = post_message;
        event.xclient.format = 32;
        event.xclient.data.l[0] = windows[i];
        event.xclient.data.l[1] = WM_WTSSESSION_CHANGE;
        event.xclient.data.l[2] = WTS_SESSION_UNLOCK;
        XSendEvent(display, windows[i], False, 0, &event);
    }
    pthread_mutex_unlock(&windows_lock);
    XCloseDisplay(display);
    return NULL;
}

int LockWorkStation(void)
{
    pthread_t thread;
    if (pthread_create(&thread, NULL, unlock_later, NULL) != 0)
        return 0;
    pthread_detach(thread);
    return 1;
}
