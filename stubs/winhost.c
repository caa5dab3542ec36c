/* Stand-in for the Windows host (user32, gdi32, kernel32, shell32) under Mono on Linux.
 * Only the calls that Native declares, with the real Win32 signatures: CPU and memory come from
 * /proc, the shell state and the taskbar from environment variables, and the compositor
 * (UpdateLayeredWindow) prints each frame to stderr and, with FRAME_PNG set, saves it there.
 * Mono's GetHbitmap and GetHicon hand out libgdiplus images, so those are freed as such.
 * Build: gcc -shared -fPIC -o libwinhost.so winhost.c -lgdiplus */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } CLSID;
typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* libgdiplus */
int GdipDisposeImage(void *image);
int GdipSaveImageToFile(void *image, const WCHAR *file, const CLSID *encoder, const void *params);

/* ---- kernel32 ---- */

BOOL GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long u, n, s, i, io = 0, irq = 0, sirq = 0, steal = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &io, &irq, &sirq, &steal);
    fclose(f);
    if (got < 4) return 0;
    int64_t unit = 10000000 / sysconf(_SC_CLK_TCK); /* clock ticks to 100 ns */
    *idle = (int64_t)(i + io) * unit;
    *kernel = (int64_t)(s + irq + sirq + steal) * unit + *idle; /* as on Windows, kernel includes idle */
    *user = (int64_t)(u + n) * unit;
    return 1;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char line[256];
    unsigned long long total = 0, avail = 0;
    if (m->dwLength != sizeof *m) return 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        sscanf(line, "MemTotal: %llu kB", &total);
        sscanf(line, "MemAvailable: %llu kB", &avail);
    }
    fclose(f);
    if (total == 0) return 0;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    return 1;
}

/* ---- shell32 ---- */

int SHQueryUserNotificationState(int *state)
{
    const char *path = getenv("QUNS_FILE");
    FILE *f = path ? fopen(path, "r") : NULL;
    *state = 5; /* QUNS_ACCEPTS_NOTIFICATIONS */
    if (f) {
        if (fscanf(f, "%d", state) != 1) *state = 5;
        fclose(f);
    }
    return 0; /* S_OK */
}

/* ---- user32: the taskbar ---- */

#define TRAY_WND   ((void *)0x7A1)
#define NOTIFY_WND ((void *)0x7A2)

static int wide_is(const WCHAR *w, const char *s)
{
    if (!w) return 0;
    while (*s && *w == (WCHAR)*s) { w++; s++; }
    return *w == 0 && *s == 0;
}

void *FindWindowW(const WCHAR *cls, const WCHAR *name)
{
    return wide_is(cls, "Shell_TrayWnd") && getenv("TASKBAR_RECT") ? TRAY_WND : NULL;
}

void *FindWindowExW(void *parent, void *after, const WCHAR *cls, const WCHAR *name)
{
    return parent == TRAY_WND && wide_is(cls, "TrayNotifyWnd") && getenv("NOTIFY_RECT") ? NOTIFY_WND : NULL;
}

BOOL GetWindowRect(void *wnd, RECT *r)
{
    const char *v = wnd == TRAY_WND ? getenv("TASKBAR_RECT") : wnd == NOTIFY_WND ? getenv("NOTIFY_RECT") : NULL;
    return v && sscanf(v, "%d,%d,%d,%d", &r->left, &r->top, &r->right, &r->bottom) == 4;
}

/* ---- user32 and gdi32: windows, DCs and the compositor ---- */

typedef struct { void *bitmap; } DC;
static DC screen_dc;

BOOL ShowWindow(void *wnd, int cmd)
{
    fprintf(stderr, "ShowWindow %s\n", cmd == 0 ? "hide" : "show");
    return 1;
}

BOOL SetWindowPos(void *wnd, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }

void *GetDC(void *wnd) { return &screen_dc; }
int ReleaseDC(void *wnd, void *dc) { return 1; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(DC)); }
BOOL DeleteDC(void *dc) { free(dc); return 1; }

void *SelectObject(void *dc, void *obj)
{
    void *old = ((DC *)dc)->bitmap;
    ((DC *)dc)->bitmap = obj;
    return old;
}

BOOL DeleteObject(void *obj) { return obj && GdipDisposeImage(obj) == 0; }
BOOL DestroyIcon(void *icon) { return icon && GdipDisposeImage(icon) == 0; }

BOOL UpdateLayeredWindow(void *wnd, void *dst, POINT *pos, SIZE *size, void *src, POINT *srcPos,
                         uint32_t key, void *blend, uint32_t flags)
{
    static const CLSID png = { 0x557CF406, 0x1A04, 0x11D3, { 0x9A, 0x73, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E } };
    const char *out = getenv("FRAME_PNG");
    fprintf(stderr, "UpdateLayeredWindow x=%d y=%d w=%d h=%d\n", pos->x, pos->y, size->cx, size->cy);
    if (out && src && ((DC *)src)->bitmap) {
        WCHAR wide[4096];
        size_t i;
        for (i = 0; out[i] && i < 4095; i++) wide[i] = (unsigned char)out[i];
        wide[i] = 0;
        return GdipSaveImageToFile(((DC *)src)->bitmap, wide, &png, NULL) == 0;
    }
    return 1;
}
