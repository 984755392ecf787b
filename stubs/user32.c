/*
 * Stand-in for the user32.dll functions that src/Program.cs calls (GetTopWindow, GetWindow,
 * GetWindowThreadProcessId, GetParent, GetWindowText, SendMessageTimeout), working on X11 top-level
 * windows. A window handle is the X window id; the display is $DISPLAY, opened once. Where no
 * display opens, every function answers 0 (no windows). Built as libuser32.dll.so by
 * src/CloseApp.csproj on any OS but Windows.
 */
#include <stdio.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

static int IgnoreError(Display *display, XErrorEvent *error)
{
    /* A window may go away between two calls; Xlib's default handler would end the program. */
    return 0;
}

static Display *OpenDisplay(void)
{
    static Display *display;
    static int tried;
    if (!tried)
    {
        tried = 1;
        display = XOpenDisplay(NULL);
        XSetErrorHandler(IgnoreError);
    }
    return display;
}

/* The children of the root window, bottom to top; the caller frees them with XFree. */
static Window *TopLevelWindows(Display *display, unsigned int *count)
{
    Window root, parent, *children = NULL;
    if (!XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, count))
    {
        *count = 0;
    }
    return children;
}

uintptr_t GetTopWindow(uintptr_t hWnd)
{
    Display *display = OpenDisplay();
    unsigned int count = 0;
    Window *children, top = 0;
    if (!display) return 0;
    children = TopLevelWindows(display, &count);
    if (count > 0) top = children[count - 1];
    if (children) XFree(children);
    return top;
}

uintptr_t GetWindow(uintptr_t hWnd, unsigned int wFlag)
{
    Display *display = OpenDisplay();
    unsigned int count = 0, i;
    Window *children, next = 0;
    /* Only GW_HWNDNEXT (2): the window just below hWnd. */
    if (!display || wFlag != 2) return 0;
    children = TopLevelWindows(display, &count);
    for (i = 1; i < count; i++)
    {
        if (children[i] == hWnd) next = children[i - 1];
    }
    if (children) XFree(children);
    return next;
}

unsigned int GetWindowThreadProcessId(uintptr_t hWnd, unsigned int *lpdwProcessId)
{
    Display *display = OpenDisplay();
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    *lpdwProcessId = 0;
    if (!display) return 0;
    if (XGetWindowProperty(display, hWnd, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
            XA_CARDINAL, &type, &format, &items, &after, &data) == Success && data)
    {
        if (items == 1) *lpdwProcessId = (unsigned int)*(unsigned long *)data;
        XFree(data);
    }
    return *lpdwProcessId;
}

uintptr_t GetParent(uintptr_t hWnd)
{
    Display *display = OpenDisplay();
    Window owner = 0;
    if (!display || !XGetTransientForHint(display, hWnd, &owner)) return 0;
    return owner;
}

intptr_t GetWindowText(uintptr_t hWnd, char *text, int maxCount)
{
    Display *display = OpenDisplay();
    char *name = NULL;
    int length = 0;
    if (maxCount > 0) text[0] = 0;
    if (!display || !XFetchName(display, hWnd, &name) || !name) return 0;
    /* Like GetWindowText, writes at most maxCount characters, the terminating 0 included. */
    length = snprintf(text, maxCount, "%s", name);
    XFree(name);
    return length;
}

intptr_t SendMessage(uintptr_t hWnd, unsigned int msg, unsigned int wParam, unsigned int lParam)
{
    Display *display = OpenDisplay();
    XEvent event = { 0 };
    /* WM_CLOSE (0x10) becomes the ICCCM WM_DELETE_WINDOW request; other messages do nothing. */
    if (!display || msg != 0x10) return 0;
    event.xclient.type = ClientMessage;
    event.xclient.window = hWnd;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, hWnd, False, NoEventMask, &event);
    XFlush(display);
    return 0;
}

intptr_t SendMessageTimeout(uintptr_t hWnd, unsigned int msg, unsigned int wParam, unsigned int lParam,
    unsigned int fuFlags, unsigned int uTimeout, intptr_t *lpdwResult)
{
    /* XSendEvent does not wait for the window, so the flags and the timeout change nothing. */
    *lpdwResult = SendMessage(hWnd, msg, wParam, lParam);
    return 1;
}
