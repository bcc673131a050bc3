/* Stand-in for the Windows kernel32 calls the Core makes, for running its tests on Linux.
   Built by gcc into the test output as kernel32.dll, which .NET on Linux loads for
   DllImport("kernel32.dll"). Job objects take every call and do nothing; process handles
   and waitable timers are "not granted", as the callers expect when Windows refuses them. */
#include <stdint.h>

typedef int BOOL;
typedef intptr_t HANDLE;

HANDLE CreateJobObjectW(HANDLE attributes, const void *name) { (void)attributes; (void)name; return 1; }
BOOL SetInformationJobObject(HANDLE job, int cls, void *info, int len) { (void)job; (void)cls; (void)info; (void)len; return 1; }
BOOL AssignProcessToJobObject(HANDLE job, HANDLE process) { (void)job; (void)process; return 1; }
HANDLE OpenProcess(uint32_t access, BOOL inherit, int pid) { (void)access; (void)inherit; (void)pid; return 0; }
BOOL SetPriorityClass(HANDLE process, uint32_t cls) { (void)process; (void)cls; return 0; }
BOOL CloseHandle(HANDLE h) { (void)h; return 1; }
HANDLE CreateWaitableTimerExW(HANDLE attributes, const void *name, uint32_t flags, uint32_t access)
{ (void)attributes; (void)name; (void)flags; (void)access; return 0; }
BOOL SetWaitableTimer(HANDLE t, int64_t *due, int period, HANDLE fn, HANDLE arg, BOOL resume)
{ (void)t; (void)due; (void)period; (void)fn; (void)arg; (void)resume; return 0; }
BOOL QueryFullProcessImageNameW(HANDLE p, uint32_t flags, void *name, int *size) { (void)p; (void)flags; (void)name; (void)size; return 0; }
