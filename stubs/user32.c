/* A stand-in for the two USER32.DLL calls of Form1, for Mono on X11, where Windows' own user32 is not.
   RegisterWindowMessageW names a message by the X server's atom for its name, so every process on the display
   gets the same id for it; BroadcastSystemMessageA posts it to the windows on the display as Mono's X11 driver
   posts a message: a ClientMessage of the atom _SWF_PostMessageAtom holding window, msg, wParam and lParam. */
#include <iconv.h>
#include <stdint.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

#define BSF_IGNORECURRENTTASK 0x2

static Display *display(void)
{
	static Display *dpy;
	if (!dpy)
		dpy = XOpenDisplay(NULL);
	return dpy;
}

int RegisterWindowMessageW(const uint16_t *name)
{
	Display *dpy = display();
	char utf8[4096] = "", *in = (char *)name, *out = utf8;
	size_t in_left = 0, out_left = sizeof utf8 - 1;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	while (name[in_left / 2])
		in_left += 2;
	iconv(cd, &in, &in_left, &out, &out_left);
	iconv_close(cd);
	if (!dpy || !*utf8)
		return 0;
	return 0xC000 | (XInternAtom(dpy, utf8, False) & 0x3FFF);
}

/* the process that created window w, as the X-Resource extension tells it; -1 where it can't */
static pid_t owner(Display *dpy, Window w)
{
	XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
	XResClientIdValue *ids;
	long n, i;
	pid_t pid = -1;
	if (XResQueryClientIds(dpy, 1, &spec, &n, &ids) != Success)
		return -1;
	for (i = 0; i < n; i++)
		if (XResGetClientPid(&ids[i]) != -1)
			pid = XResGetClientPid(&ids[i]);
	XResClientIdsDestroy(n, ids);
	return pid;
}

/* a form's window lies below its top-level window, deeper still under a window manager: post to the whole tree */
static void post(Display *dpy, Window w, XEvent *event, int skip_own)
{
	Window root, parent, *children;
	unsigned int n, i;
	if (!(skip_own && owner(dpy, w) == getpid())) {
		event->xclient.window = w;
		event->xclient.data.l[0] = w;
		XSendEvent(dpy, w, False, NoEventMask, event);
	}
	if (!XQueryTree(dpy, w, &root, &parent, &children, &n))
		return;
	for (i = 0; i < n; i++)
		post(dpy, children[i], event, skip_own);
	if (children)
		XFree(children);
}

int BroadcastSystemMessageA(int flags, int *recipients, int msg, int wParam, int lParam)
{
	Display *dpy = display();
	XEvent event = { 0 };
	if (!dpy)
		return -1;
	event.xclient.type = ClientMessage;
	event.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
	event.xclient.format = 32;
	event.xclient.data.l[1] = msg;
	event.xclient.data.l[2] = wParam;
	event.xclient.data.l[3] = lParam;
	post(dpy, DefaultRootWindow(dpy), &event, flags & BSF_IGNORECURRENTTASK);
	XSync(dpy, False);
	return 1;
}
