/*
 * Stand-in for the Windows console window under Mono on Linux: RT.graphics() asks kernel32's
 * GetConsoleWindow for the window to draw on, which a Linux console does not have. This library
 * answers with the root window of the X display in $DISPLAY (e.g. Xvfb under xvfb-run), or 0 when
 * there is no display, which RT reports as "Graphics are not available here". basick.exe.config
 * maps kernel32.dll's GetConsoleWindow here.
 */
#include <X11/Xlib.h>

/* Xlib's switch that makes every connection opened after it synchronous */
extern int _Xdebug;

void *GetConsoleWindow(void)
{
    Display *d = XOpenDisplay(NULL);
    Window w;
    if (d == NULL) return 0;
    /* the root window is always mapped, so what is drawn on it shows at once; a window of
       our own would first have to be mapped and shown before drawing on it reaches the screen */
    w = DefaultRootWindow(d);
    XCloseDisplay(d);
    /* System.Drawing opens its own connection next and never flushes it, so its drawing would
       stay in the Xlib buffer and the screen black; a synchronous one sends each request at once */
    _Xdebug = 1;
    return (void *)w;
}
