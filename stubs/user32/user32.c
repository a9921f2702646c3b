/* Stand-in for the user32.dll functions that src/WindowChrome.cs calls, for Mono on Linux, where
 * there is no user32. Built into libuser32.so beside the program; Mono loads it for "user32.dll".
 * Each call works through X11 on the window handle Mono passes (an X window): the form's window is
 * the ancestor that carries WM_STATE, or the child of the root when no window manager runs. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdint.h>
#include <unistd.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t size; RECT monitor, work; uint32_t flags; } MONITORINFO;

static Display *display(void)
{
    static Display *connection;
    if (!connection) connection = XOpenDisplay(NULL);
    return connection;
}

/* Reads up to count CARDINAL values of a property; returns how many were read. */
static unsigned long cardinals(Display *d, Window w, const char *name, long *values, long count)
{
    Atom type; int format; unsigned long items = 0, after; unsigned char *data = NULL;
    if (XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, count, False, XA_CARDINAL, &type, &format,
            &items, &after, &data) != Success || type != XA_CARDINAL || !data) items = 0;
    for (unsigned long i = 0; i < items; i++) values[i] = ((long *)data)[i];
    if (data) XFree(data);
    return items;
}

static Window toplevel(Display *d, Window w)
{
    Atom wm_state = XInternAtom(d, "WM_STATE", False);
    for (;;) {
        Window root, parent, *children = NULL; unsigned int count;
        Atom type = None; int format; unsigned long items, after; unsigned char *data = NULL;
        XGetWindowProperty(d, w, wm_state, 0, 0, False, AnyPropertyType, &type, &format, &items, &after, &data);
        if (data) XFree(data);
        if (type != None || !XQueryTree(d, w, &root, &parent, &children, &count)) return w;
        if (children) XFree(children);
        if (parent == root) return w;
        w = parent;
    }
}

void *MonitorFromWindow(void *window, int flags)
{
    return display() ? (void *)1 : NULL;
}

/* The screen's bounds, and the current desktop's _NET_WORKAREA where the window manager sets it. */
int GetMonitorInfo(void *monitor, MONITORINFO *info)
{
    Display *d = display();
    if (!d) return 0;
    Window root = DefaultRootWindow(d);
    RECT screen = { 0, 0, DisplayWidth(d, DefaultScreen(d)), DisplayHeight(d, DefaultScreen(d)) };
    info->monitor = info->work = screen;
    info->flags = 1;
    long desktop = 0, area[64];
    cardinals(d, root, "_NET_CURRENT_DESKTOP", &desktop, 1);
    if (desktop >= 0 && desktop < 16 && cardinals(d, root, "_NET_WORKAREA", area, 64) >= (unsigned long)(desktop + 1) * 4) {
        long *a = area + desktop * 4;
        info->work = (RECT){ (int32_t)a[0], (int32_t)a[1], (int32_t)(a[0] + a[2]), (int32_t)(a[1] + a[3]) };
    }
    return 1;
}

int GetWindowRect(void *window, RECT *rect)
{
    Display *d = display();
    XWindowAttributes attributes; int x, y; Window child;
    if (!d) return 0;
    Window top = toplevel(d, (Window)(uintptr_t)window);
    if (!XGetWindowAttributes(d, top, &attributes) ||
        !XTranslateCoordinates(d, top, DefaultRootWindow(d), 0, 0, &x, &y, &child)) return 0;
    *rect = (RECT){ x, y, x + attributes.width, y + attributes.height };
    return 1;
}

/* Moves and sizes the form's window; SWP_NOSIZE (1) and SWP_NOMOVE (2) leave out either part. */
int SetWindowPos(void *window, void *after, int x, int y, int width, int height, int flags)
{
    Display *d = display();
    if (!d) return 0;
    XWindowChanges changes = { .x = x, .y = y, .width = width, .height = height };
    unsigned int mask = (flags & 2 ? 0 : CWX | CWY) | (flags & 1 ? 0 : CWWidth | CWHeight);
    XConfigureWindow(d, toplevel(d, (Window)(uintptr_t)window), mask, &changes);
    XFlush(d);
    return 1;
}

/* Releases a pointer grab held on this library's connection. Mono's own capture, taken on its
 * connection at the press, ends when the button is released. */
int ReleaseCapture(void)
{
    Display *d = display();
    if (!d) return 0;
    XUngrabPointer(d, CurrentTime);
    XFlush(d);
    return 1;
}

/* WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) moves the form's window with the pointer until the
 * left button is released, and only then returns, as the move loop of Windows does. The window
 * manager's own move (_NET_WM_MOVERESIZE) cannot start here: it needs the pointer, which Mono
 * still holds grabbed. Other messages are not handled. */
void *SendMessage(void *window, int message, void *wParam, void *lParam)
{
    Display *d = display();
    RECT start;
    if (!d || message != 0xA1 || (intptr_t)wParam != 2 || !GetWindowRect(window, &start)) return NULL;
    Window top = toplevel(d, (Window)(uintptr_t)window), root = DefaultRootWindow(d), child;
    int fromX, fromY, x, y, windowX, windowY; unsigned int buttons;
    if (!XQueryPointer(d, root, &root, &child, &fromX, &fromY, &windowX, &windowY, &buttons)) return NULL;
    while (buttons & Button1Mask) {
        usleep(10000);
        if (!XQueryPointer(d, root, &root, &child, &x, &y, &windowX, &windowY, &buttons)) break;
        XMoveWindow(d, top, start.left + x - fromX, start.top + y - fromY);
        XFlush(d);
    }
    return NULL;
}
