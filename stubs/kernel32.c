/* Stand-in for the few kernel32 device-I/O calls DiskIo makes, for running on Linux, where no Windows disk
 * device can be had. Built as build/stubs/libkernel32.so; Mono loads it for [DllImport("kernel32")] through
 * LD_LIBRARY_PATH. Every open is refused with ERROR_ACCESS_DENIED, so the app takes its path for a disk it
 * may not open, as on Windows without the rights. */
#include <errno.h>
#include <stdint.h>

/* Mono's SetLastError = true takes errno as the Win32 error after the call. */
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6

static unsigned int error_mode;

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *template_file)
{
    (void)name; (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    errno = ERROR_ACCESS_DENIED;
    return (void *)-1; /* INVALID_HANDLE_VALUE */
}

/* Never reached with a real handle, since no open succeeds. */
int DeviceIoControl(void *device, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
                    uint32_t *returned, void *overlapped)
{
    (void)device; (void)code; (void)in; (void)in_size; (void)out; (void)out_size; (void)overlapped;
    if (returned) { *returned = 0; }
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}
