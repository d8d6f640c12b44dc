/* Stand-in for the kernel32 functions Mono lacks. There is one console session, number 1,
   and no WOW64 file redirection to turn off. */
#include "stub.h"

int Wow64DisableWow64FsRedirection(void **oldValue) { if (oldValue) *oldValue = 0; return 1; }

unsigned int WTSGetActiveConsoleSessionId(void) { return 1; }

int ProcessIdToSessionId(unsigned int processId, unsigned int *sessionId) { *sessionId = 1; return 1; }
