/* Stand-in for the Windows desktop's window manager under Xvfb, which has none: a window that is
   shown comes to the top, as on Windows, and windows take the place and size they ask for. */
#include <X11/Xlib.h>

static int ignore(Display *display, XErrorEvent *error) { (void)display; (void)error; return 0; }

int main(void) {
    Display *display = XOpenDisplay(NULL);
    if (!display) return 1;
    XSetErrorHandler(ignore);
    XSelectInput(display, DefaultRootWindow(display), SubstructureRedirectMask);
    for (;;) {
        XEvent e; XNextEvent(display, &e);
        if (e.type == MapRequest) XMapRaised(display, e.xmaprequest.window);
        else if (e.type == ConfigureRequest) {
            XConfigureRequestEvent *c = &e.xconfigurerequest;
            XWindowChanges changes = { c->x, c->y, c->width, c->height, c->border_width, c->above, c->detail };
            XConfigureWindow(display, c->window, c->value_mask, &changes);
        }
    }
}
