/* Stand-in for the COM apartment calls C#/WinRT makes through api-ms-win-core-com-l1-1-0.dll,
   for running the Core's tests on Linux. Built by gcc into the test output under that name.
   C#/WinRT takes a reference on the multithreaded apartment before it activates anything and
   gives it back when its module object is finalized; without these two entry points that
   finalizer throws DllNotFoundException and ends the test host at the next collection. Here they
   keep the count. Activation itself still fails (there is no WinRT on Linux), as the callers
   expect off Windows. */
#include <stdint.h>

static long mta_users;

int32_t CoIncrementMTAUsage(intptr_t *cookie)
{
    *cookie = (intptr_t)__atomic_add_fetch(&mta_users, 1, __ATOMIC_SEQ_CST);
    return 0; /* S_OK */
}

int32_t CoDecrementMTAUsage(intptr_t cookie)
{
    (void)cookie;
    __atomic_sub_fetch(&mta_users, 1, __ATOMIC_SEQ_CST);
    return 0;
}
