/* Shared by the stand-ins that use X11: one private display connection per library, used under a
   mutex; X errors on it (a window that has gone, ...) are caught per display and set XErr, so the
   program's own error handler is never touched. Call XEnter (NULL when there is no display) and,
   when it succeeded, XLeave. */
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xlibint.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>

/* A device context of a window (GetDC) is this tag or'ed with the X window id. */
#define WINDOW_DC 0x100000000LL

static Display *Dpy;
static int XErr;
static pthread_mutex_t XMutex = PTHREAD_MUTEX_INITIALIZER;

static inline int XTrap(Display *D, xError *E, XExtCodes *C, int *Ret)
{
    XErr = 1;
    *Ret = 0;
    return 1;
}

static inline Display *XEnter(void)
{
    pthread_mutex_lock(&XMutex);
    if (!Dpy && (Dpy = XOpenDisplay(NULL)))
        XESetError(Dpy, XAddExtension(Dpy)->extension, XTrap);
    XErr = 0;
    if (!Dpy) pthread_mutex_unlock(&XMutex);
    return Dpy;
}

/* Flushes, unlocks and says whether no X error happened since XEnter. */
static inline int XLeave(void)
{
    XSync(Dpy, False);
    int Ok = !XErr;
    pthread_mutex_unlock(&XMutex);
    return Ok;
}

static inline Atom XA(const char *Name)
{
    return XInternAtom(Dpy, Name, False);
}

/* The first 32-bit item of a window property, 0 when there is none. */
static inline long LongProp(Window W, Atom A)
{
    Atom Type;
    int Format;
    unsigned long N, After;
    unsigned char *D = NULL;
    long V = 0;
    if (XGetWindowProperty(Dpy, W, A, 0, 1, False, AnyPropertyType, &Type, &Format, &N, &After, &D) == Success && D && N && Format == 32)
        V = *(long *)D;
    if (D) XFree(D);
    return V;
}
