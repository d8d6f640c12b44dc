/* The stand-in desktop shared by the native stand-ins: the description file named by STUB_DESKTOP,
   one window or control a line, tab-separated (lines starting with # are comments):
     handle parent pid process class title aid type x y width height value state
   parent 0 is a top window; type is a UI Automation control type name (Window, Button, Edit, ...);
   state is a comma list of flags (checked, selected, hidden, iconic, foreground, focus).
   The window or control at a point is the deepest visible one whose rectangle holds it, the later
   of siblings (the later line) on top; user32, UI Automation and MSAA all answer so.
   The managed stand-ins (stubs/UIAutomation, stubs/MSAA) read the same file. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define DESK_MAX 512
#define DESK_TEXT 256

typedef struct {
    long handle, parent;
    int pid;
    char process[64], cls[DESK_TEXT], title[DESK_TEXT], aid[DESK_TEXT], type[64];
    int x, y, w, h;
    char value[DESK_TEXT], state[DESK_TEXT];
} desk_window;

static desk_window desk[DESK_MAX];
static int desk_count = -1;

static void desk_field(char **p, char *out, size_t size)
{
    size_t n = strcspn(*p, "\t\r\n");
    size_t c = n < size ? n : size - 1;
    memcpy(out, *p, c);
    out[c] = 0;
    *p += n;
    if (**p == '\t') (*p)++;
}

/* Read again whenever the file named, or its modification time, changed (the managed stand-ins write to it). */
static void desk_load(void)
{
    static char loaded_path[1024];
    static struct timespec loaded_time;
    const char *path = getenv("STUB_DESKTOP");
    struct stat st;
    int have = path && stat(path, &st) == 0;
    if (desk_count >= 0 && have && !strcmp(loaded_path, path)
        && st.st_mtim.tv_sec == loaded_time.tv_sec && st.st_mtim.tv_nsec == loaded_time.tv_nsec) return;
    if (desk_count >= 0 && !have && !loaded_path[0]) return;
    snprintf(loaded_path, sizeof loaded_path, "%s", have ? path : "");
    if (have) loaded_time = st.st_mtim;
    desk_count = 0;
    FILE *f = have ? fopen(path, "r") : NULL;
    if (!f) return;
    char line[2048], num[32];
    while (desk_count < DESK_MAX && fgets(line, sizeof line, f)) {
        if (line[0] == '#' || line[0] == '\n' || line[0] == '\r') continue;
        desk_window *d = &desk[desk_count];
        char *p = line;
        desk_field(&p, num, sizeof num); d->handle = atol(num);
        desk_field(&p, num, sizeof num); d->parent = atol(num);
        desk_field(&p, num, sizeof num); d->pid = atoi(num);
        desk_field(&p, d->process, sizeof d->process);
        desk_field(&p, d->cls, sizeof d->cls);
        desk_field(&p, d->title, sizeof d->title);
        desk_field(&p, d->aid, sizeof d->aid);
        desk_field(&p, d->type, sizeof d->type);
        desk_field(&p, num, sizeof num); d->x = atoi(num);
        desk_field(&p, num, sizeof num); d->y = atoi(num);
        desk_field(&p, num, sizeof num); d->w = atoi(num);
        desk_field(&p, num, sizeof num); d->h = atoi(num);
        desk_field(&p, d->value, sizeof d->value);
        desk_field(&p, d->state, sizeof d->state);
        if (d->handle) desk_count++;
    }
    fclose(f);
}

static desk_window *desk_find(long handle)
{
    desk_load();
    for (int i = 0; i < desk_count; i++)
        if (desk[i].handle == handle) return &desk[i];
    return NULL;
}

static int desk_has(const desk_window *d, const char *flag)
{
    size_t n = strlen(flag);
    for (const char *s = d->state; (s = strstr(s, flag)); s += n)
        if ((s == d->state || s[-1] == ',') && (s[n] == 0 || s[n] == ',')) return 1;
    return 0;
}
