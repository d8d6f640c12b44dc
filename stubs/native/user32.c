/* Stand-in for user32.dll on the stand-in desktop (desktop.h): window queries answer from the
   description file, and input calls (SendInput, mouse_event, keybd_event, PostMessage,
   SetCursorPos, SetForegroundWindow, ShowWindow) are appended to the events file (STUB_EVENTS). */
#include "stub.h"
#include "desktop.h"
#include <stdint.h>

#define DESKTOP_HANDLE 0x10010L

static long foreground = -1;
static int cursor_x, cursor_y;

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { int type; int pad; union { struct { int dx, dy, mouseData; unsigned flags, time; void *extra; } mi;
    struct { short vk, scan; unsigned flags, time; void *extra; } ki; } u; } INPUT;
typedef struct { int cbSize, flags; void *active, *focus, *capture, *menuOwner, *moveSize, *caret; RECT rcCaret; } GUITHREADINFO;

static int utf16_equals(const uint16_t *w, const char *s)
{
    uint16_t buf[DESK_TEXT];
    to_utf16(s, buf, DESK_TEXT);
    for (int i = 0;; i++) {
        if (w[i] != buf[i]) return 0;
        if (!w[i]) return 1;
    }
}

static long top_of(long h)
{
    desk_window *d;
    while ((d = desk_find(h)) && d->parent) h = d->parent;
    return d ? h : 0;
}

void *GetDesktopWindow(void) { return (void *)DESKTOP_HANDLE; }

void *GetParent(void *hwnd)
{
    desk_window *d = desk_find((long)hwnd);
    return d && d->parent ? (void *)d->parent : NULL;
}

/* GA_PARENT 1, GA_ROOT 2, GA_ROOTOWNER 3 */
void *GetAncestor(void *hwnd, unsigned flags)
{
    if (flags == 1) { desk_window *d = desk_find((long)hwnd); return d ? (void *)(d->parent ? d->parent : DESKTOP_HANDLE) : NULL; }
    return (void *)top_of((long)hwnd);
}

/* GW_HWNDNEXT 2, GW_CHILD 5; other commands find nothing. */
void *GetWindow(void *hwnd, unsigned cmd)
{
    desk_load();
    long h = (long)hwnd;
    if (cmd == 5) {
        long parent = h == DESKTOP_HANDLE ? 0 : h;
        for (int i = 0; i < desk_count; i++) if (desk[i].parent == parent) return (void *)desk[i].handle;
    } else if (cmd == 6) {
        return hwnd; /* GW_ENABLEDPOPUP: the model has no pop-ups, and Windows then gives the window itself */
    } else if (cmd == 2) {
        desk_window *d = desk_find(h);
        if (!d) return NULL;
        for (desk_window *n = d + 1; n < desk + desk_count; n++) if (n->parent == d->parent) return (void *)n->handle;
    }
    return NULL;
}

void *GetTopWindow(void *hwnd) { return GetWindow(hwnd ? hwnd : (void *)DESKTOP_HANDLE, 5); }

void *FindWindowEx(void *parent, void *after, const uint16_t *cls, const uint16_t *title)
{
    desk_load();
    long p = (long)parent == DESKTOP_HANDLE ? 0 : (long)parent;
    int started = after == NULL;
    for (int i = 0; i < desk_count; i++) {
        if (desk[i].parent != p) continue;
        if (!started) { started = desk[i].handle == (long)after; continue; }
        if (cls && !utf16_equals(cls, desk[i].cls)) continue;
        if (title && !utf16_equals(title, desk[i].title)) continue;
        return (void *)desk[i].handle;
    }
    return NULL;
}

int GetClassName(void *hwnd, uint16_t *buf, int max)
{
    desk_window *d = desk_find((long)hwnd);
    if ((long)hwnd == DESKTOP_HANDLE) return to_utf16("#32769", buf, max);
    return d ? to_utf16(d->cls, buf, max) : 0;
}

int GetWindowText(void *hwnd, uint16_t *buf, int max)
{
    desk_window *d = desk_find((long)hwnd);
    return d ? to_utf16(d->title, buf, max) : (max > 0 ? (buf[0] = 0) : 0);
}

/* GWL_STYLE -16: WS_VISIBLE 0x10000000 | WS_CHILD 0x40000000 for controls; GWL_EXSTYLE -20: 0. */
int GetWindowLong(void *hwnd, int index)
{
    desk_window *d = desk_find((long)hwnd);
    if (!d || index != -16) return 0;
    return (desk_has(d, "hidden") ? 0 : 0x10000000) | (d->parent ? 0x40000000 : 0);
}

int GetDlgCtrlID(void *hwnd) { desk_window *d = desk_find((long)hwnd); return d && d->parent ? (int)d->handle : 0; }

/* The desktop (and no window) belongs to the system's first process: pid 0, Windows' idle process,
   is no process here, so pid 1 stands for it. */
int GetWindowThreadProcessId(void *hwnd, int *pid)
{
    desk_window *d = desk_find((long)hwnd);
    int p = d ? d->pid : (!hwnd || (long)hwnd == DESKTOP_HANDLE) ? 1 : 0;
    if (pid) *pid = p;
    return p;
}

int GetWindowRect(void *hwnd, RECT *r)
{
    desk_window *d = desk_find((long)hwnd);
    if (!d) return 0;
    r->left = d->x; r->top = d->y; r->right = d->x + d->w; r->bottom = d->y + d->h;
    return 1;
}

int IsWindowVisible(void *hwnd) { desk_window *d = desk_find((long)hwnd); return d && !desk_has(d, "hidden"); }

int IsIconic(void *hwnd) { desk_window *d = desk_find((long)hwnd); return d && desk_has(d, "iconic"); }

void *GetForegroundWindow(void)
{
    desk_load();
    if (foreground < 0) {
        foreground = 0;
        for (int i = 0; i < desk_count; i++) if (desk_has(&desk[i], "foreground")) foreground = desk[i].handle;
    }
    return (void *)foreground;
}

int SetForegroundWindow(void *hwnd)
{
    if (!desk_find((long)hwnd)) return 0;
    foreground = (long)hwnd;
    stub_event("user32.SetForegroundWindow %ld", (long)hwnd);
    return 1;
}

int ShowWindow(void *hwnd, int cmd) { stub_event("user32.ShowWindow %ld %d", (long)hwnd, cmd); return 1; }

int GetSystemMetrics(int index) { return index == 0 ? 1920 : index == 1 ? 1080 : 0; }

int GetCursorPos(POINT *p) { p->x = cursor_x; p->y = cursor_y; return 1; }

int SetCursorPos(int x, int y)
{
    cursor_x = x; cursor_y = y;
    stub_event("user32.SetCursorPos %d %d", x, y);
    return 1;
}

int PostMessage(void *hwnd, unsigned msg, int wparam, int lparam)
{
    stub_event("user32.PostMessage %ld 0x%x %d %d", (long)hwnd, msg, wparam, lparam);
    return 1;
}

unsigned SendInput(unsigned count, INPUT *inputs, int size)
{
    for (unsigned i = 0; i < count; i++) {
        if (inputs[i].type == 0)
            stub_event("user32.SendInput mouse %d %d 0x%x %d", inputs[i].u.mi.dx, inputs[i].u.mi.dy, inputs[i].u.mi.flags, inputs[i].u.mi.mouseData);
        else
            stub_event("user32.SendInput key %d %d 0x%x", inputs[i].u.ki.vk, inputs[i].u.ki.scan, inputs[i].u.ki.flags);
    }
    return count;
}

void mouse_event(unsigned flags, int dx, int dy, int data, int extra)
{
    /* MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE: the position in 0..65535 screen units. */
    if ((flags & 0x8001) == 0x8001) {
        cursor_x = (int)((long)dx * (GetSystemMetrics(0) - 1) / 65535);
        cursor_y = (int)((long)dy * (GetSystemMetrics(1) - 1) / 65535);
    }
    stub_event("user32.mouse_event 0x%x %d %d %d", flags, dx, dy, data);
}

static int caps_lock;

/* Caps Lock (0x14) toggles on its key-down, as on a keyboard. */
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, int extra)
{
    if (vk == 0x14 && !(flags & 2)) caps_lock = !caps_lock;
    stub_event("user32.keybd_event %d %d 0x%x", vk, scan, flags);
}

/* Only the toggle state of Caps Lock is kept. */
int GetKeyboardState(unsigned char *state)
{
    memset(state, 0, 256);
    state[0x14] = (unsigned char)caps_lock;
    return 1;
}

/* MAPVK_VK_TO_VSC: a plain scan code for letters, digits and the usual keys. */
unsigned MapVirtualKey(int code, unsigned type) { return type == 0 ? (unsigned)(code & 0xFF) : 0; }

/* The US layout: the key in the low byte, shift state (1 = Shift) in the high byte. */
short VkKeyScan(uint16_t ch)
{
    static const char shifted[] = "~!@#$%^&*()_+{}|:\"<>?";
    static const char plain[] = "`1234567890-=[]\\;',./";
    static const unsigned char vks[] = {0xC0,0x31,0x32,0x33,0x34,0x35,0x36,0x37,0x38,0x39,0x30,0xBD,0xBB,0xDB,0xDD,0xDC,0xBA,0xDE,0xBC,0xBE,0xBF};
    if (ch >= 'a' && ch <= 'z') return (short)(ch - 'a' + 'A');
    if (ch >= 'A' && ch <= 'Z') return (short)(0x100 | ch);
    if (ch == ' ') return 0x20;
    if (ch == '\r' || ch == '\n') return 0x0D;
    if (ch == '\t') return 0x09;
    for (int i = 0; plain[i]; i++) {
        if (ch == (uint16_t)plain[i]) return vks[i];
        if (ch == (uint16_t)shifted[i]) return (short)(0x100 | vks[i]);
    }
    return -1;
}

short GetKeyState(int vk) { return 0; }

int GetGUIThreadInfo(int thread, GUITHREADINFO *info)
{
    long fg = (long)GetForegroundWindow();
    info->active = (void *)fg;
    info->focus = (void *)fg;
    desk_load();
    for (int i = 0; i < desk_count; i++)
        if (desk_has(&desk[i], "focus")) info->focus = (void *)desk[i].handle;
    return 1;
}

int AttachThreadInput(void *attach, void *to, int flag) { return 1; }

/* The window or control at the point (the rule in desktop.h); the desktop if none. */
void *WindowFromPhysicalPoint(POINT p)
{
    desk_load();
    long found = DESKTOP_HANDLE, parent = 0;
    for (int deeper = 1; deeper; parent = found) {
        deeper = 0;
        for (int i = 0; i < desk_count; i++) {
            desk_window *d = &desk[i];
            if (d->parent != parent || desk_has(d, "hidden") || p.x < d->x || p.y < d->y || p.x >= d->x + d->w || p.y >= d->y + d->h) continue;
            found = d->handle;
            deeper = 1;
        }
    }
    return (void *)found;
}

typedef int (*enum_proc)(void *hwnd, void *lparam);

static int is_below(long h, long ancestor)
{
    desk_window *d;
    while ((d = desk_find(h)) && d->parent) { if (d->parent == ancestor) return 1; h = d->parent; }
    return 0;
}

/* Every descendant of the parent (top windows for the desktop), in description order. */
int EnumChildWindows(void *parent, enum_proc proc, void *lparam)
{
    desk_load();
    long handles[DESK_MAX];
    int n = 0;
    for (int i = 0; i < desk_count; i++)
        if ((long)parent == DESKTOP_HANDLE || !parent ? 1 : is_below(desk[i].handle, (long)parent)) handles[n++] = desk[i].handle;
    for (int i = 0; i < n; i++) if (!proc((void *)handles[i], lparam)) break;
    return 1;
}

int EnumDesktopWindows(void *desktop, enum_proc proc, void *lparam)
{
    desk_load();
    long handles[DESK_MAX];
    int n = 0;
    for (int i = 0; i < desk_count; i++) if (!desk[i].parent) handles[n++] = desk[i].handle;
    for (int i = 0; i < n; i++) if (!proc((void *)handles[i], lparam)) break;
    return 1;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    stub_event("user32.SetWindowPos %ld %ld %d %d %d %d 0x%x", (long)hwnd, (long)after, x, y, cx, cy, flags);
    return 1;
}

/* Registered messages are numbered from 0xC000 by name. */
unsigned RegisterWindowMessage(const uint16_t *name)
{
    unsigned h = 0;
    for (; *name; name++) h = h * 31 + *name;
    return 0xC000 | (h & 0x3FFF);
}

/* No window here answers a sent message. */
long SendMessage(int hwnd, unsigned msg, int wparam, int *lparam)
{
    stub_event("user32.SendMessage %d 0x%x %d", hwnd, msg, wparam);
    return 0;
}

/* Thread message queues: PostThreadMessage appends, GetMessage waits on the calling thread's. */
#include <pthread.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef struct { void *hwnd; unsigned message; intptr_t wparam, lparam; unsigned time; POINT pt; } MSG;
typedef struct { int thread; MSG msg; } queued;
static queued queue[256];
static int queue_len;
static pthread_mutex_t queue_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queue_cond = PTHREAD_COND_INITIALIZER;

int PostThreadMessage(int thread, unsigned msg, int wparam, int lparam)
{
    stub_event("user32.PostThreadMessage %d 0x%x %d %d", thread, msg, wparam, lparam);
    pthread_mutex_lock(&queue_lock);
    int ok = queue_len < 256;
    if (ok) queue[queue_len++] = (queued){ thread, { 0, msg, wparam, lparam, 0, { 0, 0 } } };
    pthread_cond_broadcast(&queue_cond);
    pthread_mutex_unlock(&queue_lock);
    return ok;
}

/* WM_QUIT (0x12) gives 0, any other message 1. */
int GetMessage(MSG *out, void *hwnd, unsigned min, unsigned max)
{
    int self = (int)syscall(SYS_gettid);
    pthread_mutex_lock(&queue_lock);
    for (;;) {
        for (int i = 0; i < queue_len; i++) {
            if (queue[i].thread != self) continue;
            *out = queue[i].msg;
            for (int j = i + 1; j < queue_len; j++) queue[j - 1] = queue[j];
            queue_len--;
            pthread_mutex_unlock(&queue_lock);
            return out->message != 0x12;
        }
        pthread_cond_wait(&queue_cond, &queue_lock);
    }
}

int EnumWindows(enum_proc proc, void *lparam) { return EnumDesktopWindows(0, proc, lparam); }
