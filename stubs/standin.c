/* A stand-in for Windows, for running WindowRecess under Mono on a machine without it.
 *
 * It is not Windows and draws nothing: it holds just the entry points that src/Native.cs declares
 * (user32, dwmapi, gdi32, shell32, shcore, winmm, kernel32), and answers them from its inputs:
 * - the desktop: the text file named by STANDIN_DESKTOP, one top-level window a line, front to back
 *   (see stubs/desktop.txt), read again at every EnumWindows;
 * - the program's own windows: the rect and visibility that SetWindowPos, ShowWindow and
 *   UpdateLayeredWindow gave them;
 * - input: the X server's idle time (XScreenSaver) and pointer buttons;
 * - the display: the X screen's size in pixels and millimetres; power: /sys/class/power_supply.
 * WindowRecess.exe.config maps the Windows DLLs to it for Mono. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>
#include <dirent.h>
#include <dlfcn.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef int32_t HRESULT;
typedef intptr_t HWND;
#define S_OK 0
#define E_HANDLE ((HRESULT)0x80070006)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_FAIL ((HRESULT)0x80004005)
#define WS_CAPTION 0x00C00000

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;

/* Recursive: an entry point that holds it may look a window up. */
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

/* ---- the desktop file ---- */

typedef struct {
    HWND h, owner;
    DWORD pid;
    char cls[128];
    RECT rect, frame;
    int32_t style, ex;
    int minimized, cloaked, hidden;
} Win;

static Win wins[256];
static int nwins, loaded;

static int rect_of(const char *s, RECT *r)
{
    int x, y, w, h;
    if (sscanf(s, "%d,%d,%d,%d", &x, &y, &w, &h) != 4) return 0;
    r->left = x; r->top = y; r->right = x + w; r->bottom = y + h;
    return 1;
}

/* Reads the desktop again; a line that does not parse is left out. Under the lock. */
static void load(void)
{
    const char *path = getenv("STANDIN_DESKTOP");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[1024];
    nwins = 0;
    loaded = 1;
    if (!f) return;
    while (nwins < 256 && fgets(line, sizeof line, f)) {
        Win w;
        char rect[64], *tok, *save;
        long long h;
        memset(&w, 0, sizeof w);
        if (line[0] == '#') continue;
        if (sscanf(line, "%lli %u %127s %63s %i %i", &h, &w.pid, w.cls, rect, &w.style, &w.ex) != 6
            || !rect_of(rect, &w.rect)) continue;
        w.h = (HWND)h;
        w.frame = w.rect;
        strtok_r(line, " \t\r\n", &save);
        for (int i = 0; i < 5; i++) strtok_r(NULL, " \t\r\n", &save);
        while ((tok = strtok_r(NULL, " \t\r\n", &save))) {
            if (!strncmp(tok, "owner=", 6)) w.owner = (HWND)strtoll(tok + 6, NULL, 0);
            else if (!strncmp(tok, "frame=", 6)) rect_of(tok + 6, &w.frame);
            else if (!strcmp(tok, "minimized")) w.minimized = 1;
            else if (!strcmp(tok, "cloaked")) w.cloaked = 1;
            else if (!strcmp(tok, "hidden")) w.hidden = 1;
        }
        wins[nwins++] = w;
    }
    fclose(f);
}

/* The desktop window with this handle, copied out; 0 when there is none. */
static int find(HWND h, Win *out)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    if (!loaded) load();
    for (int i = 0; i < nwins && !found; i++)
        if (h && wins[i].h == h) { *out = wins[i]; found = 1; }
    pthread_mutex_unlock(&lock);
    return found;
}

/* ---- the program's own windows ---- */

typedef struct { HWND h; RECT rect; int placed, visible; } Own;
static Own owns[128];
static int nowns;

/* The entry of one of the program's windows, made on first use; NULL for a desktop window or 0. */
static Own *own(HWND h)
{
    Win w;
    if (!h || find(h, &w)) return NULL;
    for (int i = 0; i < nowns; i++) if (owns[i].h == h) return &owns[i];
    if (nowns == 128) return NULL;
    memset(&owns[nowns], 0, sizeof(Own));
    owns[nowns].h = h;
    return &owns[nowns++];
}

static int known(HWND h)
{
    Win w;
    int k;
    if (find(h, &w)) return 1;
    pthread_mutex_lock(&lock);
    k = own(h) != NULL;
    pthread_mutex_unlock(&lock);
    return k;
}

/* ---- the X server ---- */

static Display *dpy;

static Display *x(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

DWORD GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (DWORD)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* ---- user32 ---- */

typedef BOOL (*EnumProc)(HWND, intptr_t);

BOOL EnumWindows(EnumProc proc, intptr_t param)
{
    HWND list[256];
    int n;
    pthread_mutex_lock(&lock);
    load();
    n = nwins;
    for (int i = 0; i < n; i++) list[i] = wins[i].h;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < n; i++) if (!proc(list[i], param)) break;
    return 1;
}

BOOL GetWindowRect(HWND h, RECT *r)
{
    Win w;
    Own *o;
    int ok = 0;
    if (find(h, &w)) { *r = w.rect; return 1; }
    pthread_mutex_lock(&lock);
    o = own(h);
    if (o && o->placed) { *r = o->rect; ok = 1; }
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL IsWindowVisible(HWND h)
{
    Win w;
    Own *o;
    int v;
    if (find(h, &w)) return !w.hidden;
    pthread_mutex_lock(&lock);
    o = own(h);
    v = o && o->visible;
    pthread_mutex_unlock(&lock);
    return v;
}

DWORD GetWindowThreadProcessId(HWND h, DWORD *pid)
{
    Win w;
    DWORD p = find(h, &w) ? w.pid : known(h) ? (DWORD)getpid() : 0;
    if (pid) *pid = p;
    return p;
}

int GetClassNameW(HWND h, uint16_t *name, int max)
{
    Win w;
    int n = 0;
    if (!find(h, &w) || max <= 0) return 0;
    for (; w.cls[n] && n < max - 1; n++) name[n] = (unsigned char)w.cls[n];
    name[n] = 0;
    return n;
}

int32_t GetWindowLongW(HWND h, int index)
{
    Win w;
    if (!find(h, &w)) return 0;
    return index == -16 ? w.style : index == -20 ? w.ex : 0;
}

HWND GetWindow(HWND h, unsigned cmd)
{
    Win w;
    return cmd == 4 && find(h, &w) ? w.owner : 0; /* GW_OWNER */
}

BOOL IsIconic(HWND h)
{
    Win w;
    return find(h, &w) && w.minimized;
}

/* The first window of that class; the title is not kept. */
HWND FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    HWND found = 0;
    (void)title;
    pthread_mutex_lock(&lock);
    if (!loaded) load();
    for (int i = 0; i < nwins && !found && cls; i++) {
        int k = 0;
        while (wins[i].cls[k] && cls[k] == (unsigned char)wins[i].cls[k]) k++;
        if (!wins[i].cls[k] && !cls[k]) found = wins[i].h;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

HWND GetForegroundWindow(void)
{
    HWND front = 0;
    pthread_mutex_lock(&lock);
    load();
    for (int i = 0; i < nwins && !front; i++) if (!wins[i].hidden) front = wins[i].h;
    pthread_mutex_unlock(&lock);
    return front;
}

BOOL ShowWindow(HWND h, int cmd)
{
    Own *o;
    int was = 0;
    pthread_mutex_lock(&lock);
    if ((o = own(h))) { was = o->visible; o->visible = cmd != 0; }
    pthread_mutex_unlock(&lock);
    return was;
}

BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned flags)
{
    Own *o;
    (void)after;
    pthread_mutex_lock(&lock);
    if ((o = own(h))) {
        int w = o->rect.right - o->rect.left, ht = o->rect.bottom - o->rect.top;
        if (!(flags & 0x2)) { o->rect.left = x; o->rect.top = y; }      /* SWP_NOMOVE */
        if (!(flags & 0x1)) { w = cx; ht = cy; }                        /* SWP_NOSIZE */
        o->rect.right = o->rect.left + w;
        o->rect.bottom = o->rect.top + ht;
        o->placed = 1;
        if (flags & 0x40) o->visible = 1;                               /* SWP_SHOWWINDOW */
        if (flags & 0x80) o->visible = 0;                               /* SWP_HIDEWINDOW */
    }
    pthread_mutex_unlock(&lock);
    return known(h);
}

BOOL SetLayeredWindowAttributes(HWND h, DWORD key, unsigned char alpha, DWORD flags)
{
    (void)key; (void)alpha; (void)flags;
    return known(h);
}

BOOL UpdateLayeredWindow(HWND h, void *dst, POINT *at, SIZE *size, void *src, POINT *from, DWORD key,
                         void *blend, DWORD flags)
{
    Own *o;
    (void)dst; (void)src; (void)from; (void)key; (void)blend; (void)flags;
    pthread_mutex_lock(&lock);
    if ((o = own(h))) {
        if (at) { o->rect.right += at->x - o->rect.left; o->rect.bottom += at->y - o->rect.top;
                  o->rect.left = at->x; o->rect.top = at->y; }
        if (size) { o->rect.right = o->rect.left + size->cx; o->rect.bottom = o->rect.top + size->cy; }
        o->placed = 1;
    }
    pthread_mutex_unlock(&lock);
    return o != NULL;
}

/* The high bit while the pointer's button for that key is down: left, right, middle. */
int16_t GetAsyncKeyState(int key)
{
    unsigned mask = key == 1 ? Button1Mask : key == 2 ? Button3Mask : key == 4 ? Button2Mask : 0, state = 0;
    Window root, child;
    int rx, ry, wx, wy;
    pthread_mutex_lock(&lock);
    if (mask && x()) XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &wx, &wy, &state);
    pthread_mutex_unlock(&lock);
    return (state & mask) ? (int16_t)0x8000 : 0;
}

typedef struct { unsigned cbSize; DWORD dwTime; } LASTINPUTINFO;

/* The tick of the last input, from the X server's idle time. Ticks and idle are read a moment
 * apart, so an estimate that is only a few ms newer than the last is the same input. */
BOOL GetLastInputInfo(LASTINPUTINFO *info)
{
    static DWORD last;
    static int have;
    XScreenSaverInfo *ss;
    int ok = 0;
    if (!info || info->cbSize != sizeof(LASTINPUTINFO)) return 0;
    pthread_mutex_lock(&lock);
    if (x() && (ss = XScreenSaverAllocInfo())) {
        if (XScreenSaverQueryInfo(dpy, DefaultRootWindow(dpy), ss)) {
            DWORD at = GetTickCount() - (DWORD)ss->idle;
            if (!have || (int32_t)(at - last) > 20) last = at;
            have = ok = 1;
            info->dwTime = last;
        }
        XFree(ss);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* A placeholder picture of the window: a caption strip over a body, in colours of its own.
 * Under Mono the HDC is libgdiplus's Graphics, which stays busy while the HDC is out, so it is
 * given back for the painting and taken out again. */
BOOL PrintWindow(HWND h, void *hdc, unsigned flags)
{
    typedef int (*GetDC_t)(void *, void **);
    typedef int (*ReleaseDC_t)(void *, void *);
    typedef int (*Fill_t)(uint32_t, void **);
    typedef int (*Rect_t)(void *, void *, int, int, int, int);
    typedef int (*Delete_t)(void *);
    static void *lib;
    Win w;
    void *brush, *dc;
    (void)flags;
    if (!hdc || !find(h, &w)) return 0;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    if (!lib) lib = dlopen("libgdiplus.so", RTLD_LAZY | RTLD_NOLOAD);
    if (!lib) return 0;
    GetDC_t get = (GetDC_t)dlsym(lib, "GdipGetDC");
    ReleaseDC_t release = (ReleaseDC_t)dlsym(lib, "GdipReleaseDC");
    Fill_t fill = (Fill_t)dlsym(lib, "GdipCreateSolidFill");
    Rect_t rect = (Rect_t)dlsym(lib, "GdipFillRectangleI");
    Delete_t del = (Delete_t)dlsym(lib, "GdipDeleteBrush");
    if (!get || !release || !fill || !rect || !del) return 0;
    int width = w.rect.right - w.rect.left, height = w.rect.bottom - w.rect.top;
    int caption = height / 8 > 24 ? height / 8 : 24;
    uint32_t hue = (uint32_t)w.h * 2654435761u;
    uint32_t colours[2] = { 0xFF000000u | (hue & 0x7F7F7F), 0xFF000000u | ((hue >> 8) & 0x3F3F3F) | 0xC0C0C0 };
    release(hdc, hdc);
    for (int i = 0; i < 2; i++) {
        if (fill(colours[i], &brush) != 0) continue;
        if (i == 0) rect(hdc, brush, 0, 0, width, caption);
        else rect(hdc, brush, 0, caption, width, height - caption);
        del(brush);
    }
    get(hdc, &dc);
    return 1;
}

void *RegisterPowerSettingNotification(HWND h, void *setting, DWORD flags)
{
    (void)setting; (void)flags;
    return h ? (void *)h : NULL;
}

BOOL UnregisterPowerSettingNotification(void *handle) { return handle != NULL; }

BOOL DestroyIcon(void *icon) { return icon != NULL; }

/* The one X screen is the one monitor. */
void *MonitorFromRect(RECT *r, DWORD flags)
{
    (void)r; (void)flags;
    return (void *)1;
}

/* ---- gdi32: memory DCs and DIB sections ---- */

#define DC_TAG 0x44434443u
#define DIB_TAG 0x44494221u
typedef struct { uint32_t tag; void *selected; } DC;
typedef struct { uint32_t tag; void *bits; } DIB;
typedef struct { uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount; } BITMAPINFOHEADER;

static DIB stock = { DIB_TAG, NULL }; /* the 1x1 bitmap a new DC holds */

void *CreateCompatibleDC(void *hdc)
{
    DC *dc = calloc(1, sizeof(DC));
    (void)hdc;
    dc->tag = DC_TAG;
    dc->selected = &stock;
    return dc;
}

void *CreateDIBSection(void *hdc, BITMAPINFOHEADER *info, unsigned usage, void **bits, void *section, DWORD offset)
{
    DIB *dib;
    (void)hdc; (void)usage; (void)section; (void)offset;
    if (!info || info->biBitCount != 32 || info->biWidth <= 0 || info->biHeight == 0) return NULL;
    dib = calloc(1, sizeof(DIB));
    dib->tag = DIB_TAG;
    dib->bits = calloc((size_t)info->biWidth * abs(info->biHeight), 4);
    if (bits) *bits = dib->bits;
    return dib;
}

void *SelectObject(void *hdc, void *obj)
{
    DC *dc = hdc;
    void *was;
    if (!dc || dc->tag != DC_TAG || !obj || ((DIB *)obj)->tag != DIB_TAG) return NULL;
    was = dc->selected;
    dc->selected = obj;
    return was;
}

BOOL DeleteObject(void *obj)
{
    DIB *dib = obj;
    if (!dib || dib->tag != DIB_TAG) return 0;
    if (dib != &stock) { dib->tag = 0; free(dib->bits); free(dib); }
    return 1;
}

BOOL DeleteDC(void *hdc)
{
    DC *dc = hdc;
    if (!dc || dc->tag != DC_TAG) return 0;
    dc->tag = 0;
    free(dc);
    return 1;
}

/* ---- dwmapi ---- */

typedef struct { DWORD dwFlags; RECT dest, src; unsigned char opacity; BOOL visible, clientOnly; } THUMBNAIL;
typedef struct { intptr_t id; HWND dest, src; THUMBNAIL props; } Thumb;
static Thumb thumbs[1024];
static intptr_t nextThumb = 0x7000;

HRESULT DwmRegisterThumbnail(HWND dest, HWND src, intptr_t *thumb)
{
    Own *o;
    HRESULT hr = E_INVALIDARG;
    if (!thumb || !dest || !src || !known(src)) return E_INVALIDARG;
    *thumb = 0;
    pthread_mutex_lock(&lock);
    o = own(dest); /* only the program's own windows take thumbnails */
    for (int i = 0; o && i < 1024; i++)
        if (!thumbs[i].id) {
            thumbs[i].id = *thumb = nextThumb++;
            thumbs[i].dest = dest;
            thumbs[i].src = src;
            hr = S_OK;
            break;
        }
    pthread_mutex_unlock(&lock);
    return hr;
}

static Thumb *thumb_of(intptr_t id)
{
    for (int i = 0; id && i < 1024; i++) if (thumbs[i].id == id) return &thumbs[i];
    return NULL;
}

HRESULT DwmUpdateThumbnailProperties(intptr_t id, const THUMBNAIL *props)
{
    Thumb *t;
    pthread_mutex_lock(&lock);
    if ((t = thumb_of(id)) && props) t->props = *props;
    pthread_mutex_unlock(&lock);
    return t && props ? S_OK : E_INVALIDARG;
}

HRESULT DwmUnregisterThumbnail(intptr_t id)
{
    Thumb *t;
    pthread_mutex_lock(&lock);
    if ((t = thumb_of(id))) memset(t, 0, sizeof *t);
    pthread_mutex_unlock(&lock);
    return t ? S_OK : E_INVALIDARG;
}

/* Waits for the next tick of a 60 Hz clock, as composition waits for the display. */
HRESULT DwmFlush(void)
{
    struct timespec now, until;
    const long long frame = 1000000000LL / 60;
    clock_gettime(CLOCK_MONOTONIC, &now);
    long long ns = (long long)now.tv_sec * 1000000000LL + now.tv_nsec, next = (ns / frame + 1) * frame;
    until.tv_sec = next / 1000000000LL;
    until.tv_nsec = next % 1000000000LL;
    clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &until, NULL);
    return S_OK;
}

HRESULT DwmSetWindowAttribute(HWND h, DWORD attr, const void *value, DWORD size)
{
    (void)attr; (void)value; (void)size;
    return known(h) ? S_OK : E_HANDLE;
}

/* The frame bounds (9) and the cloak (14) of a desktop window. */
HRESULT DwmGetWindowAttribute(HWND h, DWORD attr, void *value, DWORD size)
{
    Win w;
    if (!find(h, &w)) return E_HANDLE;
    if (attr == 9 && size >= sizeof(RECT)) { *(RECT *)value = w.frame; return S_OK; }
    if (attr == 14 && size >= 4) { *(int32_t *)value = w.cloaked ? 2 : 0; return S_OK; }
    return E_INVALIDARG;
}

/* ---- shell32, shcore, winmm, kernel32 ---- */

/* Busy while a visible window without a caption covers the whole screen; the desktop itself
 * (Progman, WorkerW) does not count. */
HRESULT SHQueryUserNotificationState(int *state)
{
    int busy = 0, sw, sh;
    if (!state) return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    load();
    if (x()) {
        sw = DisplayWidth(dpy, DefaultScreen(dpy));
        sh = DisplayHeight(dpy, DefaultScreen(dpy));
        for (int i = 0; i < nwins && !busy; i++) {
            Win *w = &wins[i];
            busy = !w->hidden && !w->minimized && (w->style & WS_CAPTION) != WS_CAPTION
                && strcmp(w->cls, "Progman") && strcmp(w->cls, "WorkerW")
                && w->rect.left <= 0 && w->rect.top <= 0 && w->rect.right >= sw && w->rect.bottom >= sh;
        }
    }
    pthread_mutex_unlock(&lock);
    *state = busy ? 2 : 5; /* QUNS_BUSY, QUNS_ACCEPTS_NOTIFICATIONS */
    return S_OK;
}

HRESULT GetDpiForMonitor(void *monitor, int type, unsigned *dpiX, unsigned *dpiY)
{
    HRESULT hr = E_FAIL;
    (void)type;
    if (!monitor) return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    if (x()) {
        int s = DefaultScreen(dpy), mmw = DisplayWidthMM(dpy, s), mmh = DisplayHeightMM(dpy, s);
        if (mmw > 0 && mmh > 0) {
            *dpiX = (unsigned)(DisplayWidth(dpy, s) * 25.4 / mmw + 0.5);
            *dpiY = (unsigned)(DisplayHeight(dpy, s) * 25.4 / mmh + 0.5);
            hr = S_OK;
        }
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

unsigned timeBeginPeriod(unsigned ms) { return ms ? 0 : 97; } /* TIMERR_NOCANDO for 0 */
unsigned timeEndPeriod(unsigned ms) { return ms ? 0 : 97; }

typedef struct {
    unsigned char ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    DWORD BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

static int read_word(const char *dir, const char *name, const char *file, char *out, size_t n)
{
    char path[512];
    FILE *f;
    snprintf(path, sizeof path, "%s/%s/%s", dir, name, file);
    if (!(f = fopen(path, "r"))) return 0;
    int ok = fgets(out, (int)n, f) != NULL;
    fclose(f);
    out[strcspn(out, "\r\n")] = 0;
    return ok;
}

/* On line, on battery while a battery discharges, unknown where there is no power supply. */
BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *p)
{
    const char *dir = "/sys/class/power_supply";
    DIR *d = opendir(dir);
    struct dirent *e;
    int any = 0, discharging = 0, battery = 0;
    char type[64], status[64];
    if (!p) return 0;
    while (d && (e = readdir(d))) {
        if (e->d_name[0] == '.' || !read_word(dir, e->d_name, "type", type, sizeof type)) continue;
        any = 1;
        if (!strcmp(type, "Battery")) {
            battery = 1;
            if (read_word(dir, e->d_name, "status", status, sizeof status) && !strcmp(status, "Discharging"))
                discharging = 1;
        }
    }
    if (d) closedir(d);
    memset(p, 0, sizeof *p);
    p->ACLineStatus = discharging ? 0 : any ? 1 : 255;
    p->BatteryFlag = battery ? 255 : 128; /* unknown charge, or no battery */
    p->BatteryLifePercent = 255;
    p->BatteryLifeTime = p->BatteryFullLifeTime = (DWORD)-1;
    return 1;
}
