/* Shared by the native stand-ins: appends one line to the events file named by STUB_EVENTS,
   so a run can read what the code asked of the desktop. */
#include <stdio.h>
#include <stdlib.h>
#include <stdarg.h>

static void stub_event(const char *fmt, ...)
{
    const char *path = getenv("STUB_EVENTS");
    if (!path || !*path) return;
    FILE *f = fopen(path, "a");
    if (!f) return;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}
