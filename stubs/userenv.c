/*
 * Stand-in for userenv.dll, so that NorvoTec.exe runs under Mono off Windows (built as
 * libuserenv.so beside it). There is no Group Policy here to refresh, so it succeeds.
 */
#include <stdint.h>

int RefreshPolicyEx(int machine, uint32_t flags)
{
    (void)machine; (void)flags;
    return 1;
}
