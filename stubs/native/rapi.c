/*
 * Stand-in for rapi.dll, Windows' Remote API to a connected Windows Mobile device, built as
 * librapi.so for Mono on Linux. The device is a local folder: the environment variable
 * RAPI_DEVICE_DIR names the folder that is the device's root, so "\Storage Card\show.mpg" is
 * "$RAPI_DEVICE_DIR/Storage Card/show.mpg". Without that variable, or when the folder is not
 * there, no device is connected: the connection event is never signalled.
 * Only the calls that RAPIWrap makes are here. A device file handle is a file descriptor;
 * the connection event is an eventfd that kernel32's WaitForSingleObject (stubs/native/kernel32.c)
 * waits on. A failing call leaves its Windows error code in errno, where Mono's SetLastError
 * reads it.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef int32_t HRESULT;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#if defined(__i386__)
#define WINAPI __attribute__((stdcall))
#else
#define WINAPI
#endif

#define EXPORT __attribute__((visibility("default")))

#define S_OK 0
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u

typedef struct {
    DWORD cbSize;
    HANDLE heRapiInit;
    HRESULT hrRapiInit;
} RAPIINIT;

static int init_event = -1;

/* The Windows error code for an errno of a failed file call. */
static int win32_error(int e)
{
    switch (e) {
    case ENOENT: case ENOTDIR: return 3;  /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: case EROFS: return 5; /* ERROR_ACCESS_DENIED */
    case EBADF: return 6;                 /* ERROR_INVALID_HANDLE */
    case EEXIST: return 80;               /* ERROR_FILE_EXISTS */
    case ENOSPC: return 112;              /* ERROR_DISK_FULL */
    default: return 31;                   /* ERROR_GEN_FAILURE */
    }
}

/* HRESULT CeRapiInitEx(RAPIINIT *): returns at once; heRapiInit is signalled, with hrRapiInit
   S_OK, when the device is connected, here at once if its folder is there. */
EXPORT HRESULT WINAPI CeRapiInitEx(RAPIINIT *init)
{
    const char *dir = getenv("RAPI_DEVICE_DIR");
    struct stat st;
    if (init_event < 0)
        init_event = eventfd(0, EFD_CLOEXEC);
    init->heRapiInit = (HANDLE)(intptr_t)init_event;
    if (dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode)) {
        init->hrRapiInit = S_OK;
        if (eventfd_write(init_event, 1) != 0) return (HRESULT)0x80004005; /* E_FAIL */
    }
    return S_OK;
}

/* HRESULT CeRapiUninit(void): ends the connection; the event is made anew by the next init. */
EXPORT HRESULT WINAPI CeRapiUninit(void)
{
    if (init_event >= 0) close(init_event);
    init_event = -1;
    return S_OK;
}

/* HANDLE CeCreateFile(LPCWSTR name, DWORD access, DWORD share, LPSECURITY_ATTRIBUTES,
                       DWORD disposition, DWORD flags, HANDLE template): name is a device path,
   '\' separated, from the device's root. */
EXPORT HANDLE WINAPI CeCreateFile(const WCHAR *name, DWORD access, DWORD share, int32_t security,
                                  DWORD disposition, DWORD flags, HANDLE template_file)
{
    static const int dispositions[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    const char *dir = getenv("RAPI_DEVICE_DIR");
    char *path, *p;
    size_t i, n = 0;
    int fd, mode;
    (void)share; (void)security; (void)flags; (void)template_file;
    if (!dir || disposition < 1 || disposition > 5) {
        errno = 87; /* ERROR_INVALID_PARAMETER */
        return INVALID_HANDLE_VALUE;
    }
    while (name[n]) n++;
    path = malloc(strlen(dir) + 1 + 3 * n + 1);
    strcpy(path, dir);
    p = path + strlen(path);
    *p++ = '/';
    /* UTF-16 to UTF-8, with '\' as '/' */
    for (i = 0; i < n; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && name[i + 1] >= 0xDC00 && name[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    mode = (access & GENERIC_READ) && (access & GENERIC_WRITE) ? O_RDWR : (access & GENERIC_WRITE) ? O_WRONLY : O_RDONLY;
    fd = open(path, mode | dispositions[disposition] | O_CLOEXEC, 0644);
    free(path);
    if (fd < 0) {
        errno = win32_error(errno);
        return INVALID_HANDLE_VALUE;
    }
    return (HANDLE)(intptr_t)fd;
}

/* BOOL CeWriteFile(HANDLE, LPCVOID buffer, DWORD count, LPDWORD written, LPOVERLAPPED) */
EXPORT BOOL WINAPI CeWriteFile(HANDLE file, const void *buffer, DWORD count, DWORD *written,
                               int32_t overlapped)
{
    DWORD done = 0;
    (void)overlapped;
    while (done < count) {
        ssize_t n = write((int)(intptr_t)file, (const char *)buffer + done, count - done);
        if (n < 0 && errno == EINTR) continue;
        if (n < 0) {
            *written = done;
            errno = win32_error(errno);
            return 0;
        }
        done += (DWORD)n;
    }
    *written = done;
    return 1;
}

/* BOOL CeCloseHandle(HANDLE) */
EXPORT BOOL WINAPI CeCloseHandle(HANDLE handle)
{
    if (close((int)(intptr_t)handle) != 0) {
        errno = win32_error(errno);
        return 0;
    }
    return 1;
}
