/*
 * Stand-in for iphlpapi.dll, so that NorvoTec.exe runs under Mono off Windows (built as
 * libiphlpapi.so beside it). ConvertInterfaceAliasToLuid looks the alias up among this machine's
 * network interfaces and fails for an unknown one, as Windows does.
 */
#include <net/if.h>
#include <stdint.h>

#define ERROR_INVALID_PARAMETER 87u

uint32_t ConvertInterfaceAliasToLuid(const uint16_t *alias, uint64_t *luid)
{
    char name[IF_NAMESIZE];
    size_t i = 0;
    if (!alias || !luid) return ERROR_INVALID_PARAMETER;
    for (; alias[i]; i++)
    {
        if (i + 1 == sizeof name || alias[i] > 0x7f) return ERROR_INVALID_PARAMETER;
        name[i] = (char)alias[i];
    }
    name[i] = 0;
    unsigned index = if_nametoindex(name);
    if (index == 0) return ERROR_INVALID_PARAMETER;
    /* NET_LUID keeps the interface index in bits 24 to 47. */
    *luid = (uint64_t)index << 24;
    return 0;
}
