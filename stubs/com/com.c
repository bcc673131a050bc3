/* Stand-in for the Windows COM apartment calls (api-ms-win-core-com-l1-1-0.dll) that the WinRT
   projection makes when the Core first asks for Windows text recognition. Built by gcc into the
   test output. Without it the projection's module finalizer throws DllNotFoundException on Linux
   and ends the test host; with it the apartment calls succeed and do nothing, and the WinRT
   activation that follows fails as "not available", which the Core already handles. */
#include <stdint.h>

int32_t CoIncrementMTAUsage(intptr_t *cookie) { if (cookie) *cookie = 1; return 0; }
int32_t CoDecrementMTAUsage(intptr_t cookie) { (void)cookie; return 0; }
