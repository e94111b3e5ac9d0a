/* Stand-in for the few user32.dll and gdi32.dll entry points that ZALVIZO-Updater calls, for
   running it under Mono on Linux. Mono finds it under both DLL names through the dllmap that
   stubs/env.sh writes. Regions are real: a rounded rectangle that a window keeps, that shapes
   the window on the X display as on Windows, and that points are tested against. The DPI and
   awareness are those that app.manifest declares. */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/extensions/shape.h>

typedef struct { int left, top, right, bottom, ellipseWidth, ellipseHeight; } RoundRegion;
typedef struct { intptr_t window; RoundRegion *region; } WindowRegion;
static WindowRegion windows[64];

RoundRegion *CreateRoundRectRgn(int left, int top, int right, int bottom, int ellipseWidth, int ellipseHeight) {
    RoundRegion *r = malloc(sizeof(RoundRegion));
    if (r) { r->left = left; r->top = top; r->right = right; r->bottom = bottom; r->ellipseWidth = ellipseWidth; r->ellipseHeight = ellipseHeight; }
    return r;
}
int DeleteObject(RoundRegion *r) { free(r); return r != NULL; }

/* A pixel is inside when its centre lies in the rectangle and, near a corner, in that corner's
   ellipse. The right and bottom edges are exclusive. */
int PtInRegion(RoundRegion *r, int x, int y) {
    if (!r || x < r->left || x >= r->right || y < r->top || y >= r->bottom) return 0;
    double rx = r->ellipseWidth / 2.0, ry = r->ellipseHeight / 2.0, px = x + .5, py = y + .5;
    if (rx <= 0 || ry <= 0) return 1;
    double cx = px < r->left + rx ? r->left + rx : px > r->right - rx ? r->right - rx : px;
    double cy = py < r->top + ry ? r->top + ry : py > r->bottom - ry ? r->bottom - ry : py;
    double dx = (px - cx) / rx, dy = (py - cy) / ry;
    return dx * dx + dy * dy <= 1;
}

/* Shapes the top-level X window that holds the window handle to the region, one row at a time;
   no region removes the shape. */
static Display *display;
static void shape(intptr_t window, RoundRegion *r) {
    if (!display && !(display = XOpenDisplay(NULL))) return;
    Window top = (Window)window, root, parent, *children; unsigned count;
    while (XQueryTree(display, top, &root, &parent, &children, &count)) { if (children) XFree(children); if (parent == root) break; top = parent; }
    if (!r) { XShapeCombineMask(display, top, ShapeBounding, 0, 0, None, ShapeSet); XFlush(display); return; }
    XRectangle *rows = malloc(sizeof(XRectangle) * (r->bottom > r->top ? r->bottom - r->top : 1));
    int n = 0;
    for (int y = r->top; rows && y < r->bottom; y++) {
        int from = r->left, to = r->right;
        while (from < to && !PtInRegion(r, from, y)) from++;
        while (to > from && !PtInRegion(r, to - 1, y)) to--;
        if (to > from) { rows[n].x = from; rows[n].y = y; rows[n].width = to - from; rows[n].height = 1; n++; }
    }
    if (rows) XShapeCombineRectangles(display, top, ShapeBounding, 0, 0, rows, n, ShapeSet, YXBanded);
    free(rows); XFlush(display);
}

/* The window owns the region it is given, and frees the one it held before. */
int SetWindowRgn(intptr_t window, RoundRegion *region, int redraw) {
    shape(window, region);
    (void)redraw;
    int free_slot = -1;
    for (int i = 0; i < 64; i++) {
        if (windows[i].window == window) { free(windows[i].region); windows[i].region = region; if (!region) windows[i].window = 0; return 1; }
        if (!windows[i].window && free_slot < 0) free_slot = i;
    }
    if (!region) return 1;
    if (free_slot < 0) return 0;
    windows[free_slot].window = window; windows[free_slot].region = region; return 1;
}
/* Copies the window's region into the caller's; 0 (ERROR) when the window has none, else
   COMPLEXREGION (3). */
int GetWindowRgn(intptr_t window, RoundRegion *region) {
    for (int i = 0; i < 64; i++) if (windows[i].window == window && windows[i].region) { *region = *windows[i].region; return 3; }
    return 0;
}

unsigned GetDpiForWindow(intptr_t window) { (void)window; return 96; }
intptr_t GetThreadDpiAwarenessContext(void) { return -4; }
int AreDpiAwarenessContextsEqual(intptr_t first, intptr_t second) { return first == second; }

/* The window manager moves and decorates the window here, so these do nothing. */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t window, int message, intptr_t w, intptr_t l) { (void)window; (void)message; (void)w; (void)l; return 0; }

/* There is no GDI text here: Mono draws the font through the PrivateFontCollection. */
void *AddFontMemResourceEx(void *data, unsigned size, void *reserved, unsigned *count) { (void)reserved; if (!data || !size) return NULL; *count = 1; return data; }
