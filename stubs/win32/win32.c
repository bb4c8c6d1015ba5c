/* Stand-in for the Windows user32, gdi32 and opengl32 functions the player calls (GetDC,
   ReleaseDC, ShowCursor, ChoosePixelFormat, SetPixelFormat, SwapBuffers, wgl*), over GLX on the
   X11 window that Mono gives as a form's handle. A "DC" is the window id; the pixel format is the
   window's own visual. gl* entry points resolve through this library because it links libGL. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/glx.h>

static Display *dpy;
static int cursorCount;

static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

void *GetDC(void *wnd) { return wnd; }

int ReleaseDC(void *wnd, void *dc) { return 1; }

int ShowCursor(int show) { return show ? ++cursorCount : --cursorCount; }

int ChoosePixelFormat(void *dc, const void *pfd) { return 1; }

int SetPixelFormat(void *dc, int format, const void *pfd) { return 1; }

int SwapBuffers(void *dc)
{
    glXSwapBuffers(display(), (Window)dc);
    return 1;
}

void *wglCreateContext(void *dc)
{
    XWindowAttributes wa;
    XVisualInfo tpl, *vi;
    GLXContext ctx;
    int n;

    if (!XGetWindowAttributes(display(), (Window)dc, &wa)) return NULL;
    tpl.visualid = XVisualIDFromVisual(wa.visual);
    vi = XGetVisualInfo(dpy, VisualIDMask, &tpl, &n);
    if (!vi) return NULL;
    ctx = glXCreateContext(dpy, vi, NULL, True);
    XFree(vi);
    return ctx;
}

/* wglMakeCurrent(NULL, NULL) releases the current context. */
int wglMakeCurrent(void *dc, void *ctx) { return glXMakeCurrent(display(), (Window)dc, ctx); }

int wglDeleteContext(void *ctx)
{
    glXDestroyContext(display(), ctx);
    return 1;
}

void *wglGetProcAddress(const char *name) { return (void *)glXGetProcAddress((const GLubyte *)name); }
