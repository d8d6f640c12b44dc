/* Shared by the native stand-ins: appends one line to the events file named by STUB_EVENTS,
   so a run can read what the code asked of the desktop. */
#include <stdio.h>
#include <stdlib.h>
#include <stdarg.h>
#include <stdint.h>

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

/* UTF-8 to UTF-16 (surrogate pairs for the rest), at most max - 1 units and a 0; the count. */
static int to_utf16(const char *s, uint16_t *out, int max)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n < max - 1) {
        unsigned c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0xF) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3F; }
        if (c > 0xFFFF && n < max - 2) { c -= 0x10000; out[n++] = 0xD800 | (c >> 10); out[n++] = 0xDC00 | (c & 0x3FF); }
        else out[n++] = (uint16_t)c;
    }
    if (max > 0) out[n] = 0;
    return n;
}
