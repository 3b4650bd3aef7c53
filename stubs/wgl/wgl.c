/* Stand-in for the Windows side of OpenGL (opengl32's wgl* functions, user32's GetDC and gdi32's pixel-format and
 * buffer-swap functions), for Mono on Linux, which has none. It bridges them to GLX of the Mesa libGL on the X display
 * (DISPLAY): a window's handle is its X window (as Mono's Windows Forms hands it out), its device context is that same
 * window, a pixel format is the GLX frame buffer configuration of the window's own visual, and a rendering context is a
 * GLX context. wglGetProcAddress answers with glXGetProcAddress, wglCreateContextAttribsARB with
 * glXCreateContextAttribsARB. It is linked with libGL, so that the gl* functions the code imports from opengl32 are
 * found through it. GLX and libX11 are looked up when first needed, so no development headers are needed to build it. */
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

typedef struct _XDisplay Display;
typedef unsigned long XID;
typedef void *GLXFBConfig;
typedef void *GLXContext;
typedef int Bool;

#define GLX_VISUAL_ID     0x800B
#define GLX_DOUBLEBUFFER  5
#define GLX_DEPTH_SIZE    12
#define GLX_RENDER_TYPE   0x8011
#define GLX_RGBA_BIT      1
#define GLX_RGBA_TYPE     0x8014

/* Only the leading fields of Xlib's XWindowAttributes are read: its visual, a Visual* after 8 ints and a Window. */
typedef struct { int x, y, width, height, border_width, depth; void *visual; XID root; char rest[256]; } XWindowAttributes;
typedef struct { void *ext_data; XID visualid; } Visual;

static Display *(*pXOpenDisplay)(const char *);
static int (*pXDefaultScreen)(Display *);
static int (*pXGetWindowAttributes)(Display *, XID, XWindowAttributes *);
static int (*pXSync)(Display *, Bool);
static GLXFBConfig *(*pglXGetFBConfigs)(Display *, int, int *);
static int (*pglXGetFBConfigAttrib)(Display *, GLXFBConfig, int, int *);
static GLXContext (*pglXCreateNewContext)(Display *, GLXFBConfig, int, GLXContext, Bool);
static GLXContext (*pglXCreateContextAttribsARB)(Display *, GLXFBConfig, GLXContext, Bool, const int *);
static Bool (*pglXMakeCurrent)(Display *, XID, GLXContext);
static void (*pglXDestroyContext)(Display *, GLXContext);
static void (*pglXSwapBuffers)(Display *, XID);
static void *(*pglXGetProcAddress)(const char *);
static int (*pXFree)(void *);
static void *(*pXSetErrorHandler)(void *);

static Display *dpy;
static GLXContext contexts[256];

static int load(void) {
   if (dpy) return 1;
   void *x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_GLOBAL), *gl = dlopen("libGL.so.1", RTLD_NOW | RTLD_GLOBAL);
   if (!x11 || !gl) return 0;
   pXOpenDisplay = dlsym(x11, "XOpenDisplay");
   pXDefaultScreen = dlsym(x11, "XDefaultScreen");
   pXGetWindowAttributes = dlsym(x11, "XGetWindowAttributes");
   pXSync = dlsym(x11, "XSync");
   pXFree = dlsym(x11, "XFree");
   pXSetErrorHandler = dlsym(x11, "XSetErrorHandler");
   pglXGetFBConfigs = dlsym(gl, "glXGetFBConfigs");
   pglXGetFBConfigAttrib = dlsym(gl, "glXGetFBConfigAttrib");
   pglXCreateNewContext = dlsym(gl, "glXCreateNewContext");
   pglXMakeCurrent = dlsym(gl, "glXMakeCurrent");
   pglXDestroyContext = dlsym(gl, "glXDestroyContext");
   pglXSwapBuffers = dlsym(gl, "glXSwapBuffers");
   pglXGetProcAddress = dlsym(gl, "glXGetProcAddressARB");
   pglXCreateContextAttribsARB = pglXGetProcAddress("glXCreateContextAttribsARB");
   dpy = pXOpenDisplay(NULL);
   return dpy != NULL;
}

/* The frame buffer configuration of the window's visual: double-buffered RGBA with a depth buffer where there is one. */
static GLXFBConfig config_of(XID window) {
   XWindowAttributes wa;
   int n = 0, v, best = -1, best_score = -1;
   if (!load() || !pXGetWindowAttributes(dpy, window, &wa)) return NULL;
   GLXFBConfig *configs = pglXGetFBConfigs(dpy, pXDefaultScreen(dpy), &n), found = NULL;
   for (int i = 0; i < n; i++) {
      pglXGetFBConfigAttrib(dpy, configs[i], GLX_VISUAL_ID, &v);
      if ((XID)v != ((Visual *)wa.visual)->visualid) continue;
      pglXGetFBConfigAttrib(dpy, configs[i], GLX_RENDER_TYPE, &v);
      if (!(v & GLX_RGBA_BIT)) continue;
      int score = 0;
      pglXGetFBConfigAttrib(dpy, configs[i], GLX_DOUBLEBUFFER, &v); score += v ? 2 : 0;
      pglXGetFBConfigAttrib(dpy, configs[i], GLX_DEPTH_SIZE, &v); score += v ? 1 : 0;
      if (score > best_score) best_score = score, best = i;
   }
   if (best >= 0) found = configs[best];
   if (configs) pXFree(configs);
   return found;
}

static int slot_of(GLXContext ctx) {
   for (int i = 0; i < 256; i++) if (contexts[i] == ctx) return i;
   return -1;
}

/* user32: the device context of a window is the window itself. */
intptr_t GetDC(intptr_t hwnd) { return hwnd; }

/* gdi32: one pixel format, the window's own visual. */
int ChoosePixelFormat(intptr_t hdc, void *pfd) { return config_of((XID)hdc) ? 1 : 0; }
int SetPixelFormat(intptr_t hdc, int format, void *pfd) { return format == 1; }
int wglSetPixelFormat(intptr_t hdc, int format, void *pfd) { return format == 1; }
int SwapBuffers(intptr_t hdc) { if (!load()) return 0; pglXSwapBuffers(dpy, (XID)hdc); return 1; }

static intptr_t keep(GLXContext ctx) {
   int i = ctx ? slot_of(NULL) : -1;
   if (i < 0) return 0;
   contexts[i] = ctx;
   return (intptr_t)ctx;
}

/* A version the driver lacks is answered with an X error, which ends the process unless it is caught. */
static int ignore_error(Display *d, void *e) { return 0; }

/* opengl32 */
intptr_t wglCreateContext(intptr_t hdc) {
   GLXFBConfig config = config_of((XID)hdc);
   return config ? keep(pglXCreateNewContext(dpy, config, GLX_RGBA_TYPE, NULL, 1)) : 0;
}

static intptr_t wglCreateContextAttribsARB(intptr_t hdc, intptr_t share, const int *attribs) {
   GLXFBConfig config = config_of((XID)hdc);
   if (!config || !pglXCreateContextAttribsARB) return 0;
   /* The attribute names and values of WGL_ARB_create_context are those of GLX_ARB_create_context. */
   void *old = pXSetErrorHandler(ignore_error);
   GLXContext ctx = pglXCreateContextAttribsARB(dpy, config, (GLXContext)share, 1, attribs);
   pXSync(dpy, 0);
   pXSetErrorHandler(old);
   return keep(ctx);
}

int wglDeleteContext(intptr_t hglrc) {
   int i = slot_of((GLXContext)hglrc);
   if (i < 0 || !hglrc) return 0;
   pglXDestroyContext(dpy, contexts[i]);
   contexts[i] = NULL;
   return 1;
}

int wglMakeCurrent(intptr_t hdc, intptr_t hglrc) {
   if (!load()) return 0;
   if (!hglrc) return pglXMakeCurrent(dpy, 0, NULL);
   return pglXMakeCurrent(dpy, (XID)hdc, (GLXContext)hglrc);
}

void *wglGetProcAddress(const char *name) {
   if (!strcmp(name, "wglCreateContextAttribsARB")) return (void *)wglCreateContextAttribsARB;
   return load() ? pglXGetProcAddress(name) : NULL;
}
