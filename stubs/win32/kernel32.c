/*
 * Stand-in for the Windows kernel32 functions that the licence runtime imports, for running it
 * under Mono on Linux. Only the called functions, with the argument types the imports declare,
 * done with POSIX calls. A handle is a file descriptor; 0xFFFFFFFF is the invalid handle.
 */
#include <fcntl.h>
#include <stdint.h>
#include <sys/stat.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define CREATE_ALWAYS 2u
#define OPEN_EXISTING 3u
#define INVALID_HANDLE 0xFFFFFFFFu

/* The pseudo-handle of the calling process. */
intptr_t GetCurrentProcess(void)
{
    return -1;
}

/* Ends this process with the given exit code; no other process can be ended here. */
int32_t TerminateProcess(intptr_t process, uint32_t exit_code)
{
    if (process != -1)
        return 0;
    _exit((int)exit_code);
}

/* Windows names a stream of a folder "dir:stream"; here the name is a plain file path. */
uint32_t CreateFileA(const char *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    int fd;
    (void)share; (void)security; (void)flags; (void)template_file;
    if ((access & GENERIC_READ) && disposition == OPEN_EXISTING)
        fd = open(name, O_RDONLY);
    else if ((access & GENERIC_WRITE) && disposition == CREATE_ALWAYS)
        fd = open(name, O_WRONLY | O_CREAT | O_TRUNC, 0644);
    else
        return INVALID_HANDLE;
    return fd < 0 ? INVALID_HANDLE : (uint32_t)fd;
}

uint32_t GetFileSize(uint32_t handle, uint32_t *size_high)
{
    struct stat st;
    if (fstat((int)handle, &st) != 0)
        return INVALID_HANDLE;
    if (size_high)
        *size_high = (uint32_t)((uint64_t)st.st_size >> 32);
    return (uint32_t)st.st_size;
}

int32_t ReadFile(uint32_t handle, uint8_t *buffer, uint32_t count, uint32_t *done, void *overlapped)
{
    uint32_t total = 0;
    (void)overlapped;
    while (total < count) {
        ssize_t n = read((int)handle, buffer + total, count - total);
        if (n < 0)
            return 0;
        if (n == 0)
            break;
        total += (uint32_t)n;
    }
    if (done)
        *done = total;
    return 1;
}

int32_t WriteFile(uint32_t handle, const uint8_t *buffer, uint32_t count, uint32_t *done, void *overlapped)
{
    uint32_t total = 0;
    (void)overlapped;
    while (total < count) {
        ssize_t n = write((int)handle, buffer + total, count - total);
        if (n <= 0)
            return 0;
        total += (uint32_t)n;
    }
    if (done)
        *done = total;
    return 1;
}

int32_t CloseHandle(uint32_t handle)
{
    return close((int)handle) == 0;
}

/* With no module handle: the path of this process's executable, cut to the buffer. */
uint32_t GetModuleFileNameA(void *module, char *buffer, int32_t size)
{
    ssize_t n;
    if (module != NULL || size <= 0)
        return 0;
    n = readlink("/proc/self/exe", buffer, (size_t)size - 1);
    if (n < 0)
        return 0;
    buffer[n] = '\0';
    return (uint32_t)n;
}
