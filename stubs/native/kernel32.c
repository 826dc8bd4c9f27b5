/*
 * Stand-in for the few kernel32.dll entry points that the project's own code calls for
 * standby and wake timers, built as libkernel32.so for Mono on Linux. Each call answers
 * success; nothing keeps the machine awake or wakes it up here.
 * Windows' BOOL is a 4-byte int. The timer name is never read, so the A and W names of
 * CreateWaitableTimer are the same function.
 * It also stands in for WaitForSingleObject, on the one kind of handle that is waited on here:
 * a file descriptor that is readable once signalled (the RAPI stand-in's connection event, an
 * eventfd), and for WritePrivateProfileStringA, which writes a key into an INI file for real.
 * A failing call leaves its Windows error code in errno, where Mono's SetLastError reads it.
 */
#include <errno.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define TRUE 1
#define ES_CONTINUOUS 0x80000000u

#if defined(__i386__)
#define WINAPI __attribute__((stdcall))
#else
#define WINAPI
#endif

#define EXPORT __attribute__((visibility("default")))

static DWORD execution_state = ES_CONTINUOUS;
static intptr_t next_handle = 0x1000;

/* EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags): returns the previous state.
   Without ES_CONTINUOUS the call is a one-time reset and the state stays as it was. */
EXPORT DWORD WINAPI SetThreadExecutionState(DWORD flags)
{
    DWORD previous = execution_state;
    if (flags & ES_CONTINUOUS) execution_state = flags;
    return previous;
}

/* HANDLE CreateWaitableTimer(LPSECURITY_ATTRIBUTES, BOOL bManualReset, LPCTSTR lpTimerName) */
EXPORT HANDLE WINAPI CreateWaitableTimer(void *attributes, BOOL manual_reset, const void *name)
{
    (void)attributes; (void)manual_reset; (void)name;
    return (HANDLE)__sync_add_and_fetch(&next_handle, 4);
}

EXPORT HANDLE WINAPI CreateWaitableTimerA(void *attributes, BOOL manual_reset, const void *name)
{
    return CreateWaitableTimer(attributes, manual_reset, name);
}

EXPORT HANDLE WINAPI CreateWaitableTimerW(void *attributes, BOOL manual_reset, const void *name)
{
    return CreateWaitableTimer(attributes, manual_reset, name);
}

/* BOOL SetWaitableTimer(HANDLE, const LARGE_INTEGER *pDueTime, LONG lPeriod,
                         PTIMERAPCROUTINE, LPVOID, BOOL fResume) */
EXPORT BOOL WINAPI SetWaitableTimer(HANDLE timer, const int64_t *due_time, int32_t period,
                                    void *routine, void *arg, BOOL resume)
{
    (void)timer; (void)due_time; (void)period; (void)routine; (void)arg; (void)resume;
    return TRUE;
}

/* BOOL CancelWaitableTimer(HANDLE) */
EXPORT BOOL WINAPI CancelWaitableTimer(HANDLE timer)
{
    (void)timer;
    return TRUE;
}

/* BOOL CloseHandle(HANDLE) */
EXPORT BOOL WINAPI CloseHandle(HANDLE handle)
{
    (void)handle;
    return TRUE;
}

#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define ERROR_INVALID_HANDLE 6
#define ERROR_TIMEOUT 1460

/* DWORD WaitForSingleObject(HANDLE, DWORD dwMilliseconds): the handle is a file descriptor,
   signalled when it is readable; INFINITE (0xFFFFFFFF) is -1 to poll. */
EXPORT DWORD WINAPI WaitForSingleObject(HANDLE handle, int32_t milliseconds)
{
    struct pollfd p;
    int n;
    p.fd = (int)(intptr_t)handle;
    p.events = POLLIN;
    do n = poll(&p, 1, milliseconds < 0 ? -1 : milliseconds);
    while (n < 0 && errno == EINTR);
    if (n == 1 && !(p.revents & POLLNVAL)) return WAIT_OBJECT_0;
    errno = n == 0 ? ERROR_TIMEOUT : ERROR_INVALID_HANDLE;
    return n == 0 ? WAIT_TIMEOUT : WAIT_FAILED;
}

/* Whether line (len bytes) is "[section]", ignoring case and blanks around the name. */
static int is_section(const char *line, size_t len, const char *section)
{
    const char *end;
    size_t n = strlen(section);
    while (len && (*line == ' ' || *line == '\t')) line++, len--;
    if (!len || *line != '[' || !(end = memchr(line, ']', len))) return 0;
    line++;
    while (line < end && (*line == ' ' || *line == '\t')) line++;
    while (end > line && (end[-1] == ' ' || end[-1] == '\t')) end--;
    return (size_t)(end - line) == n && strncasecmp(line, section, n) == 0;
}

/* Whether line (len bytes) is "key=...", ignoring case and blanks around the key. */
static int is_key(const char *line, size_t len, const char *key)
{
    const char *eq;
    size_t n = strlen(key);
    while (len && (*line == ' ' || *line == '\t')) line++, len--;
    if (!(eq = memchr(line, '=', len))) return 0;
    while (eq > line && (eq[-1] == ' ' || eq[-1] == '\t')) eq--;
    return (size_t)(eq - line) == n && strncasecmp(line, key, n) == 0;
}

/* BOOL WritePrivateProfileStringA(LPCSTR section, LPCSTR key, LPCSTR value, LPCSTR file):
   sets "key=value" in "[section]" of the INI file, replacing the key's line, or adding it at the
   end of the section, or adding the section at the end of the file (which is made if missing).
   Lines are written with CRLF, as Windows does. */
EXPORT BOOL WINAPI WritePrivateProfileStringA(const char *section, const char *key,
                                              const char *value, const char *path)
{
    FILE *f;
    char *text = NULL;
    size_t size = 0, pos = 0, insert = (size_t)-1, replace_end = 0;
    int in_section = 0;
    f = fopen(path, "rb");
    if (f) {
        size_t got;
        char buf[4096];
        while ((got = fread(buf, 1, sizeof buf, f)) > 0) {
            text = realloc(text, size + got);
            memcpy(text + size, buf, got);
            size += got;
        }
        fclose(f);
    }
    /* Finds where the new line goes: over the key's line (insert..replace_end), or after the
       last non-blank line of the section (insert == replace_end). */
    while (pos < size) {
        char *nl = memchr(text + pos, '\n', size - pos);
        size_t next = nl ? (size_t)(nl - text) + 1 : size, len = next - pos, lead = 0;
        while (len && (text[pos + len - 1] == '\n' || text[pos + len - 1] == '\r')) len--;
        while (lead < len && (text[pos + lead] == ' ' || text[pos + lead] == '\t')) lead++;
        if (lead < len && text[pos + lead] == '[') {
            if (in_section) break;
            in_section = is_section(text + pos, len, section);
            if (in_section) insert = replace_end = next;
        } else if (in_section && is_key(text + pos, len, key)) {
            insert = pos;
            replace_end = next;
            break;
        } else if (in_section && len) {
            insert = replace_end = next;
        }
        pos = next;
    }
    f = fopen(path, "wb");
    if (!f) {
        free(text);
        errno = 5; /* ERROR_ACCESS_DENIED */
        return 0;
    }
    if (insert == (size_t)-1) {
        fwrite(text, 1, size, f);
        if (size && text[size - 1] != '\n') fputs("\r\n", f);
        fprintf(f, "[%s]\r\n%s=%s\r\n", section, key, value);
    } else {
        fwrite(text, 1, insert, f);
        if (insert && text[insert - 1] != '\n') fputs("\r\n", f);
        fprintf(f, "%s=%s\r\n", key, value);
        fwrite(text + replace_end, 1, size - replace_end, f);
    }
    free(text);
    return fclose(f) == 0;
}
