/* Stand-in for the kernel32 functions Mono lacks: one console session, number 1; no WOW64 file
   redirection to turn off; the thread id; LoadLibrary/GetProcAddress over dlopen/dlsym; no debugger
   to take OutputDebugString's text. */
#include "stub.h"

int Wow64DisableWow64FsRedirection(void **oldValue) { if (oldValue) *oldValue = 0; return 1; }

unsigned int WTSGetActiveConsoleSessionId(void) { return 1; }

int ProcessIdToSessionId(unsigned int processId, unsigned int *sessionId) { *sessionId = 1; return 1; }

void OutputDebugString(const void *text) { }

#include <dlfcn.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

unsigned int GetCurrentThreadId(void) { return (unsigned int)syscall(SYS_gettid); }

/* LoadLibrary (UTF-16 path, as CharSet.Unicode passes it; backslashes taken as separators) and
   GetProcAddress over dlopen/dlsym. */
void *LoadLibrary(const uint16_t *path)
{
    char utf8[4096];
    size_t n = 0;
    for (; *path && n < sizeof utf8 - 4; path++) {
        unsigned c = *path;
        if (c == '\\') utf8[n++] = '/';  /* a Windows path's separator */
        else if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = 0xC0 | (c >> 6); utf8[n++] = 0x80 | (c & 0x3F); }
        else { utf8[n++] = 0xE0 | (c >> 12); utf8[n++] = 0x80 | ((c >> 6) & 0x3F); utf8[n++] = 0x80 | (c & 0x3F); }
    }
    utf8[n] = 0;
    return dlopen(utf8, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
