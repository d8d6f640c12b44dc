/* Stand-in for UBInput.dll, the keyboard-input driver: it records every key and flag it is
   given, and the service installs, in the events file (STUB_EVENTS). */
#include "stub.h"

int KeyboardButton(short virtualKey, short flags)
{
    stub_event("UBInput.KeyboardButton %d %d", virtualKey, flags);
    return 1;
}

void InstallInputService(void) { stub_event("UBInput.InstallInputService"); }

void UninstallInputService(void) { stub_event("UBInput.UninstallInputService"); }
