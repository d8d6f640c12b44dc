/* Stand-in for the script host's GlobalHook.dll (mouse/keyboard hooks and shell helpers): the
   process name of a window comes from the stand-in desktop; Explorer and desktop icons are not
   here; the licence check always refuses. */
#include "desktop.h"
#include <stdint.h>

int GetWindowExeName(void *hwnd, uint16_t *name, int max)
{
    desk_window *d = desk_find((long)hwnd);
    int n = 0;
    if (d) for (; d->process[n] && n < max - 1; n++) name[n] = (unsigned char)d->process[n];
    if (max > 0) name[n] = 0;
    return n;
}

int ExeFileFromExplorer(void *top, int x, int y, uint16_t *exe, int max) { return 0; }

int ExeFileFromDesktop(void *top, int x, int y, uint16_t *target, int max) { return 0; }

int GetLicense(const uint16_t *licence, uint16_t *result, int max) { if (max > 0) result[0] = 0; return 0; }
