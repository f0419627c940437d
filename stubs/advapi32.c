/*
 * Stand-in for the service-control calls of advapi32.dll, so that NorvoTec.exe runs under Mono off
 * Windows (built as libadvapi32.so beside it). It is a machine with no Windows services: the
 * manager opens, and no service does (ERROR_SERVICE_DOES_NOT_EXIST), so no service is running and
 * no control reaches one. Mono reads errno as the last Win32 error.
 */
#include <errno.h>
#include <stdint.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_SERVICE_DOES_NOT_EXIST 1060

static int managerToken;

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    (void)machine; (void)database; (void)access;
    return &managerToken;
}

void *OpenServiceW(void *manager, const uint16_t *name, uint32_t access)
{
    (void)name; (void)access;
    errno = manager == &managerToken ? ERROR_SERVICE_DOES_NOT_EXIST : ERROR_INVALID_HANDLE;
    return 0;
}

/* Only a service handle takes these, and none is ever handed out. */
int ControlService(void *service, uint32_t control, void *status)
{
    (void)service; (void)control; (void)status;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

int QueryServiceStatusEx(void *service, int level, void *status, int size, int *needed)
{
    (void)service; (void)level; (void)status; (void)size; (void)needed;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

int CloseServiceHandle(void *handle)
{
    if (handle == &managerToken) return 1;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}
